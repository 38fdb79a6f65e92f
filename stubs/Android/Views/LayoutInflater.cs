// Stand-in for Android's android.view.LayoutInflater: builds views from Resources/layout/*.xml by tag name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    /// <summary>
    /// Builds view trees from layout XML found through ResourceTable. Each element's tag is mapped
    /// to a loaded View type by reflection, which is constructed with (Context, IAttributeSet) or
    /// else (Context). Each view then gets layout params and the common attributes, and its
    /// children are added recursively. The include, merge, fragment and requestFocus elements are
    /// handled separately. Parsed documents are cached in static fields shared by all inflaters,
    /// and so are resolved types and the type index once ResourceTable.App is set.
    /// </summary>
    public class InflateException : Exception
    {
        public InflateException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly ConcurrentDictionary<string, XDocument> _docs = new();
        static readonly ConcurrentDictionary<string, Type> _types = new(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, Type> _allViews;
        static readonly object _lock = new();

        public LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var name = ResourceTable.NameOf(resource) ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{resource:x}");
            XElement top;
            if (name.StartsWith("android:")) top = FrameworkLayout(name);
            else top = Load(name).Root;
            if (top.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(top, root);
                return root;
            }
            var view = Create(top, root);
            if (root != null && attachToRoot) { root.AddView(view); return root; }
            return view;
        }

        /// <summary>
        /// Every android: layout becomes a single TextView with id text1 in this stub, unlike
        /// Android, which inflates the framework's own layout.
        /// </summary>
        static XElement FrameworkLayout(string name) => new XElement("TextView", new XAttribute(XName.Get("id", AndroidNs), "@android:id/text1"));

        const string AndroidNs = "http://schemas.android.com/apk/res/android";

        static XDocument Load(string name) => _docs.GetOrAdd(name, n =>
        {
            var file = ResourceTable.FindFile("layout", n);
            if (file == null) throw new InflateException($"Layout file not found: layout/{n}.xml");
            return XDocument.Load(file);
        });

        void AddChildren(XElement parentElement, ViewGroup parent)
        {
            foreach (var e in parentElement.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "requestFocus": parent.RequestFocus(); continue;
                    case "include":
                        var layoutId = ResourceTable.Resolve((string)e.Attribute("layout"));
                        if (layoutId == 0) throw new InflateException("<include> names no layout: " + e);
                        var doc = Load(ResourceTable.NameOf(layoutId));
                        if (doc.Root.Name.LocalName == "merge") { AddChildren(doc.Root, parent); continue; }
                        var inc = Create(doc.Root, parent);
                        var attrs = new XmlAttributeSet(e);
                        // Only id and visibility are taken from the include tag here, unlike
                        // Android, which also lets it override layout_width, layout_height and
                        // other layout attributes.
                        if (attrs.Get("id") is string id) inc.Id = ResourceTable.Resolve(id);
                        if (attrs.Get("visibility") is string vis) inc.Visibility = ParseVisibility(vis);
                        parent.AddView(inc);
                        continue;
                    case "fragment":
                        var fa = new XmlAttributeSet(e);
                        var fview = AndroidX.Fragment.App.FragmentManager.InflateFragment(Context, fa.Get("name") ?? fa.Get("class"), ResourceTable.Resolve(fa.Get("id")), fa.Get("tag"), parent);
                        fview.LayoutParameters = LayoutParams(fa);
                        parent.AddView(fview);
                        continue;
                    default:
                        parent.AddView(Create(e, parent));
                        continue;
                }
            }
        }

        View Create(XElement e, ViewGroup parent)
        {
            var tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            var type = ResolveType(tag) ?? throw new InflateException($"Binary XML: Error inflating class {tag}: no such view type");
            var attrs = new XmlAttributeSet(e);
            View view;
            try
            {
                var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                view = ctor != null ? (View)ctor.Invoke(new object[] { Context, attrs })
                    : (View)(type.GetConstructor(new[] { typeof(Context) }) ?? throw new MissingMethodException(type.FullName + "(Context, IAttributeSet)")).Invoke(new object[] { Context });
            }
            catch (TargetInvocationException ex) { throw new InflateException($"Binary XML: Error inflating class {tag}", ex.InnerException); }
            view.LayoutParameters = LayoutParams(attrs);
            Apply(view, attrs);
            if (view is ViewGroup g) AddChildren(e, g);
            return view;
        }

        static ViewGroup.LayoutParams LayoutParams(XmlAttributeSet a)
        {
            int Size(string s) => s switch
            {
                null or "wrap_content" => ViewGroup.LayoutParams.WrapContent, "match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent,
                _ => (int)Dimension(s)
            };
            var lp = new ViewGroup.MarginLayoutParams(Size(a.Get("layout_width")), Size(a.Get("layout_height")));
            // Only the overall layout_margin is read here; per-side margins are not applied,
            // unlike Android.
            if (a.Get("layout_margin") is string m) { int v = (int)Dimension(m); lp.SetMargins(v, v, v, v); }
            return lp;
        }

        static float Dimension(string s)
        {
            var res = Android.Content.Res.Resources.Instance;
            if (s.StartsWith("@")) { var id = ResourceTable.Resolve(s); return id != 0 ? res.GetDimension(id) : 0; }
            return res.ParseDimension(s);
        }

        internal static ViewStates ParseVisibility(string v) => v switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };

        static string Str(string v)
        {
            if (v == null) return null;
            if (v.StartsWith("@string/") || v.StartsWith("@android:string/"))
            {
                var id = ResourceTable.Resolve(v);
                return id != 0 ? Android.Content.Res.Resources.Instance.GetString(id) : v.Substring(v.IndexOf('/') + 1);
            }
            return v.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
        }

        // The common attributes every view honours; views read their own in OnInflate.
        void Apply(View view, XmlAttributeSet a)
        {
            view.Attributes = a;
            if (a.Get("id") is string id) view.Id = ResourceTable.Resolve(id);
            if (a.Get("tag") is string tag) view.Tag = Str(tag);
            if (a.Get("visibility") is string vis) view.Visibility = ParseVisibility(vis);
            if (a.Get("enabled") == "false") view.Enabled = false;
            if (a.Get("clickable") is string cl) view.Clickable = cl == "true";
            if (a.Get("focusable") is string fo) view.Focusable = fo == "true";
            if (a.Get("focusableInTouchMode") is string ft) { view.FocusableInTouchMode = ft == "true"; if (ft == "true") view.Focusable = true; }
            if (a.Get("contentDescription") is string cd) view.ContentDescription = Str(cd);
            if (a.Get("background") is string bgc && bgc.StartsWith("#")) view.Background = new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.ParseColor(bgc));
            if (a.Get("background") is string bg && bg.StartsWith("@") && ResourceTable.Resolve(bg) is int bgId && bgId != 0)
                view.Background = ResourceTable.TypeOf(bgId) == "color" ? new Android.Graphics.Drawables.ColorDrawable(Android.Content.Res.Resources.Instance.GetColor(bgId)) : Android.Content.Res.Resources.Instance.GetDrawable(bgId);
            if (view is TextView tv)
            {
                if (a.Get("text") is string text) tv.Text = Str(text);
                if (a.Get("hint") is string hint) tv.Hint = Str(hint);
                if (a.Get("inputType") is string it) tv.InputType = InputType(it);
            }
            if (view is CompoundButton cb && a.Get("checked") == "true") cb.Checked = true;
            if (view is LinearLayout ll && a.Get("orientation") == "vertical") ll.Orientation = Orientation.Vertical;
            if (view is ImageView iv && a.Get("src") is string src && ResourceTable.Resolve(src) is int srcId && srcId != 0) iv.SetImageResource(srcId);
            if (view is Spinner sp && a.Get("entries") is string entries && ResourceTable.Resolve(entries) is int arr && arr != 0)
                sp.Adapter = new ArrayAdapter<string>(Context, Android.Resource.Layout.SimpleSpinnerItem, Android.Content.Res.Resources.Instance.GetStringArray(arr));
            if (view is AbsListView lv && a.Get("choiceMode") is string cm) lv.ChoiceMode = cm == "singleChoice" ? ChoiceMode.Single : cm == "multipleChoice" ? ChoiceMode.Multiple : ChoiceMode.None;
            view.OnInflate(a);
        }

        static Android.Text.InputTypes InputType(string s)
        {
            Android.Text.InputTypes t = 0;
            foreach (var part in s.Split('|'))
                t |= part.Trim() switch
                {
                    "text" => Android.Text.InputTypes.ClassText, "number" => Android.Text.InputTypes.ClassNumber, "phone" => Android.Text.InputTypes.ClassPhone,
                    "date" or "datetime" => Android.Text.InputTypes.ClassDatetime,
                    "textPassword" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword,
                    "numberPassword" => Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberVariationPassword,
                    "textEmailAddress" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress,
                    "textPersonName" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPersonName,
                    "textMultiLine" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagMultiLine,
                    "textCapWords" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapWords,
                    "textCapSentences" => Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapSentences,
                    "numberDecimal" => Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal,
                    _ => 0
                };
            return t;
        }

        // Tag -> view type: framework short names, Java package names of AndroidX/Material/FFImageLoading,
        // and the app's own views by .NET name, namespace matched without case.
        public static Type ResolveType(string tag) => ResourceTable.App == null ? Find(tag) : _types.GetOrAdd(tag, Find);

        static Type Find(string t)
        {
            {
                var views = AllViews();
                if (!t.Contains('.'))
                {
                    foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                        if (views.TryGetValue(ns + t, out var ft)) return ft;
                    return null;
                }
                var name = t;
                foreach (var (from, to) in PackageMap) if (name.StartsWith(from, StringComparison.OrdinalIgnoreCase)) { name = to + name.Substring(from.Length); break; }
                if (views.TryGetValue(name, out var type)) return type;
                var simple = t.Substring(t.LastIndexOf('.') + 1);
                // As a fallback, this stub accepts any single loaded view type whose simple name
                // matches, ignoring case, unlike Android, which loads the exact class name given
                // in the tag.
                var bySimple = views.Values.Where(v => v.Name.Equals(simple, StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
                return bySimple.Count == 1 ? bySimple[0] : null;
            }
        }

        static readonly (string, string)[] PackageMap =
        {
            ("com.google.android.material.", "Google.Android.Material."),
            ("android.support.design.widget.TextInput", "Google.Android.Material.TextField.TextInput"),
            ("android.support.design.widget.", "Google.Android.Material.Navigation."),
            ("android.support.v7.widget.RecyclerView", "AndroidX.RecyclerView.Widget.RecyclerView"),
            ("android.support.v7.widget.CardView", "AndroidX.CardView.Widget.CardView"),
            ("android.support.v7.widget.", "AndroidX.AppCompat.Widget."),
            ("android.support.v4.view.ViewPager", "AndroidX.ViewPager.Widget.ViewPager"),
            ("android.support.v4.widget.DrawerLayout", "AndroidX.DrawerLayout.Widget.DrawerLayout"),
            ("android.support.v4.widget.SwipeRefreshLayout", "AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout"),
            ("android.support.v4.widget.", "AndroidX.Core.Widget."),
        };

        static Dictionary<string, Type> AllViews()
        {
            lock (_lock)
            {
                if (_allViews != null) return _allViews;
                var d = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                    foreach (var ty in types)
                        if (!ty.IsAbstract && typeof(View).IsAssignableFrom(ty) && ty.FullName != null) d.TryAdd(ty.FullName.Replace('+', '.'), ty);
                }
                if (ResourceTable.App == null) return d;
                return _allViews = d;
            }
        }
    }
}
