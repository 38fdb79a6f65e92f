// Stand-in for Android's android.view menus (IMenu, IMenuItem, MenuInflater reading Resources/menu) and a text picture of a view tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Widget;

namespace Android.Views
{
    public interface IMenuItem : IJavaObject, IDisposable
    {
        int ItemId { get; }
        int GroupId { get; }
        int Order { get; }
        string Title { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsCheckable { get; }
        bool IsChecked { get; }
        Drawable Icon { get; }
        IMenuItem SetTitle(string title);
        IMenuItem SetTitle(int titleRes);
        IMenuItem SetTitle(Java.Lang.ICharSequence title);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetCheckable(bool checkable);
        IMenuItem SetChecked(bool isChecked);
        IMenuItem SetIcon(int iconRes);
        IMenuItem SetIcon(Drawable icon);
    }

    public interface IMenu : IJavaObject, IDisposable
    {
        int Size();
        IMenuItem GetItem(int index);
        IMenuItem FindItem(int id);
        IMenuItem Add(string title);
        IMenuItem Add(int groupId, int itemId, int order, string title);
        void Clear();
        bool HasVisibleItems { get; }
        void SetGroupVisible(int group, bool visible);
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal MenuItem(Menu menu, int group, int id, int order, string title) { Menu = menu; GroupId = group; ItemId = id; Order = order; Title = title; }
        internal Menu Menu { get; }
        internal bool SingleChoice;
        public int ItemId { get; }
        public int GroupId { get; }
        public int Order { get; }
        public string Title { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public bool IsCheckable { get; private set; }
        public bool IsChecked { get; private set; }
        public Drawable Icon { get; private set; }
        public IMenuItem SetTitle(string title) { Title = title; return this; }
        public IMenuItem SetTitle(int titleRes) => SetTitle(Android.Content.Res.Resources.Instance.GetString(titleRes));
        public IMenuItem SetTitle(Java.Lang.ICharSequence title) => SetTitle(title?.ToString());
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
        public IMenuItem SetChecked(bool isChecked)
        {
            if (isChecked && SingleChoice) foreach (var o in Menu.Items.Where(i => i.GroupId == GroupId && i.SingleChoice)) o.IsChecked = false;
            IsChecked = isChecked; return this;
        }
        public IMenuItem SetIcon(int iconRes) { Icon = Android.Content.Res.Resources.Instance.GetDrawable(iconRes); return this; }
        public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
        public override string ToString() => Title;
    }

    public class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new();
        public Menu(Context context) { Context = context; }
        public Context Context { get; }
        public int Size() => Items.Count;
        public IMenuItem GetItem(int index) => Items[index];
        /// <summary>
        /// Only this menu's own items are searched; Android's findItem also looks through submenus,
        /// which this stub never builds.
        /// </summary>
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
        public IMenuItem Add(string title) => Add(0, 0, 0, title);
        public IMenuItem Add(int titleRes) => Add(Android.Content.Res.Resources.Instance.GetString(titleRes));
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem(this, groupId, itemId, order, title);
            int at = Items.FindLastIndex(i => i.Order <= order);
            Items.Insert(at + 1, item);
            return item;
        }
        public void Clear() => Items.Clear();
        public bool HasVisibleItems => Items.Any(i => i.IsVisible);
        public void SetGroupVisible(int group, bool visible) { foreach (var i in Items.Where(i => i.GroupId == group)) i.SetVisible(visible); }
        internal void Render(StringBuilder sb, int indent)
        {
            foreach (var i in Items.Where(i => i.IsVisible))
                sb.Append(' ', indent * 2).Append(Runtime.ResourceTable.NameOf(i.ItemId) ?? "-").Append(" MenuItem \"").Append(i.Title).Append('"')
                  .Append(i.IsChecked ? " checked" : "").Append(i.IsEnabled ? "" : " enabled=false").AppendLine();
        }
    }

    // Reads Resources/menu/<name>.xml into a menu.
    public class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context) { Context = context; }
        public Context Context { get; }

        public void Inflate(int menuRes, IMenu menu)
        {
            var name = ResourceTable.NameOf(menuRes) ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{menuRes:x}");
            var file = ResourceTable.FindFile("menu", name);
            if (file == null) throw new InflateException("Menu file not found: menu/" + name + ".xml");
            Add(XDocument.Load(file).Root, menu, 0, false);
        }

        static void Add(XElement parent, IMenu menu, int group, bool single)
        {
            string A(XElement e, string n) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == n)?.Value;
            foreach (var e in parent.Elements())
            {
                if (e.Name.LocalName == "group")
                {
                    Add(e, menu, ResourceTable.Resolve(A(e, "id")), A(e, "checkableBehavior") == "single");
                    // A group's enabled attribute is never read here, unlike Android, which gives
                    // its value to every item of the group.
                    if (A(e, "visible") == "false") menu.SetGroupVisible(ResourceTable.Resolve(A(e, "id")), false);
                    continue;
                }
                // Child elements of an item, such as a nested menu, are skipped, so no submenu is
                // made; Android inflates such a menu as the item's submenu.
                if (e.Name.LocalName != "item") continue;
                var title = A(e, "title");
                if (title != null && title.StartsWith("@")) title = Android.Content.Res.Resources.Instance.GetString(ResourceTable.Resolve(title));
                int.TryParse(A(e, "orderInCategory"), out var order);
                var item = menu.Add(group, ResourceTable.Resolve(A(e, "id")), order, title);
                if (item is MenuItem mi) mi.SingleChoice = single;
                // A group whose checkableBehavior is all leaves its items uncheckable here unless
                // each says checkable itself, unlike Android, which makes every item of that group
                // checkable.
                if (single || A(e, "checkable") == "true") item.SetCheckable(true);
                if (A(e, "checked") == "true") item.SetChecked(true);
                if (A(e, "visible") == "false") item.SetVisible(false);
                if (A(e, "enabled") == "false") item.SetEnabled(false);
                if (A(e, "icon") is string icon && ResourceTable.Resolve(icon) is int iconId && iconId != 0) item.SetIcon(iconId);
            }
        }
    }

    // One line per shown view, indented by depth: id name (or '-'), type, and its text and state.
    // Plain layouts without an id (list rows aside) add no line of their own: their children stand at their depth.
    public static class ViewDump
    {
        static readonly HashSet<Type> Plain = new() { typeof(LinearLayout), typeof(RelativeLayout), typeof(FrameLayout), typeof(ScrollView) };

        public static void Render(View root, StringBuilder sb, int indent)
        {
            if (root == null || root.Visibility != ViewStates.Visible) return;
            var name = root.Id != View.NoId && root.Id != 0 ? ResourceTable.NameOf(root.Id) : null;
            if (name == null && Plain.Contains(root.GetType()) && root.Enabled && !(root.Parent is AdapterView || root.Parent is AndroidX.RecyclerView.Widget.RecyclerView))
            {
                var pg = (ViewGroup)root;
                for (int i = 0; i < pg.ChildCount; i++) Render(pg.GetChildAt(i), sb, indent);
                return;
            }
            sb.Append(' ', indent * 2).Append(name ?? "-").Append(' ').Append(root.GetType().Name);
            if (root is TextView tv)
            {
                bool secret = (tv.InputType & (Android.Text.InputTypes)0xff0) == Android.Text.InputTypes.TextVariationPassword;
                if (!string.IsNullOrEmpty(tv.Text)) sb.Append(" \"").Append(secret ? new string('*', tv.Text.Length) : Escape(tv.Text)).Append('"');
                else if (!string.IsNullOrEmpty(tv.Hint)) sb.Append(" hint=\"").Append(Escape(tv.Hint)).Append('"');
            }
            else if (!string.IsNullOrEmpty(root.ContentDescription)) sb.Append(" [").Append(Escape(root.ContentDescription)).Append(']');
            var state = root.DumpState();
            if (!string.IsNullOrEmpty(state)) sb.Append(' ').Append(state);
            if (!root.Enabled) sb.Append(" enabled=false");
            if (root.IsFocused) sb.Append(" focused");
            sb.AppendLine();
            if (root is ViewGroup g && !(root is Spinner))
                for (int i = 0; i < g.ChildCount; i++) Render(g.GetChildAt(i), sb, indent + 1);
        }

        static string Escape(string s) => (s.Length > 80 ? s.Substring(0, 77) + "..." : s).Replace("\n", "\\n");
    }
}
