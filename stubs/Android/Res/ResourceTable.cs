// Stand-in for Xamarin.Android's resource id table (Resource.designer.cs lookups) and Android's framework ids (android.R).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
    // Maps resource ids to (type, name) both ways, read from the app's generated Mobile.Android.Resource class.
    public static class ResourceTable
    {
        static readonly Dictionary<int, (string Type, string Name)> _byId = new();
        static readonly Dictionary<(string, string), int> _byName = new();
        static readonly Dictionary<string, int> _byNameNoCase = new(StringComparer.OrdinalIgnoreCase); // aapt lower-cases file names
        static int _next = 0x7f900000;

        public static Assembly App { get; private set; }
        public static string ResourcesDir { get; private set; }

        // A resource file by folder and name; names match without case, as aapt lower-cases them.
        public static string FindFile(string folder, string name)
        {
            var dir = ResourcesDir ?? "Resources";
            if (!System.IO.Directory.Exists(dir)) return null;
            foreach (var d in System.IO.Directory.GetDirectories(dir, folder + "*").OrderBy(d => d.Length))
            {
                var f = System.IO.Path.Combine(d, name + ".xml");
                if (System.IO.File.Exists(f)) return f;
                f = System.IO.Directory.GetFiles(d, "*.xml").FirstOrDefault(x => string.Equals(System.IO.Path.GetFileNameWithoutExtension(x), name, StringComparison.OrdinalIgnoreCase));
                if (f != null) return f;
            }
            return null;
        }

        static ResourceTable() { Framework.Register(); }

        public static void Load(Assembly app, string resourcesDir)
        {
            App = app;
            ResourcesDir = resourcesDir;
            var root = app.GetType("Mobile.Android.Resource");
            if (root != null)
                foreach (var nested in root.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var type = nested.Name switch { "Attribute" => "attr", "Dimension" => "dimen", var n => n.ToLowerInvariant() };
                    foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                        if (f.FieldType == typeof(int)) Add(type, f.Name, (int)f.GetValue(null));
                }
            Android.Content.Res.Resources.Instance.Load(resourcesDir);
        }

        internal static void Add(string type, string name, int id)
        {
            _byId[id] = (type, name);
            _byName[(type, name)] = id;
            _byNameNoCase.TryAdd(type + "/" + name, id);
        }

        public static string NameOf(int id) => _byId.TryGetValue(id, out var e) ? e.Name : null;
        public static string TypeOf(int id) => _byId.TryGetValue(id, out var e) ? e.Type : null;

        public static int IdOf(string type, string name)
        {
            if (name == null) return 0;
            return _byName.TryGetValue((type, name), out var id) ? id
                : _byName.TryGetValue((type, name.Replace('.', '_')), out id) ? id
                : _byNameNoCase.TryGetValue(type + "/" + name.Replace('.', '_'), out id) ? id : 0;
        }

        // Ids named in resources but missing from the generated table (e.g. @+id in a layout) get a fresh one.
        internal static int IdOrNew(string type, string name)
        {
            var id = IdOf(type, name);
            // Unlike aapt, which assigns every @+id its id at build time, a name missing from the
            // generated table gets one here when first resolved, counting up from _next, so its
            // value depends on the order of lookups.
            if (id == 0) Add(type, name, id = _next++);
            return id;
        }

        // "@+id/x", "@id/x", "@string/x", "@android:id/text1" -> id; "?attr/..." and literals -> 0
        public static int Resolve(string reference)
        {
            // Theme references such as ?attr/x, which Android resolves against the current theme,
            // give 0 in this stub, as do plain literals.
            if (string.IsNullOrEmpty(reference) || reference[0] != '@') return 0;
            var s = reference.Substring(1).TrimStart('+');
            bool framework = s.StartsWith("android:");
            if (framework) s = s.Substring(8);
            int slash = s.IndexOf('/');
            if (slash < 0) return 0;
            var type = s.Substring(0, slash); var name = s.Substring(slash + 1);
            // Only the framework ids, layouts and colours registered from Android.Resource are
            // known here; any other @android: name gives 0, though android.R defines far more.
            if (framework) return IdOf(type, "android:" + name);
            return type == "id" && reference.StartsWith("@+") ? IdOrNew(type, name) : IdOf(type, name);
        }
    }
}

namespace Android.Runtime
{
    // Xamarin's hook for library resource ids; the ids here are final already.
    public static class ResourceIdManager { public static void UpdateIdValues() { } }
}

namespace Android
{
    // android.R: the framework ids and layouts the app uses.
    public sealed partial class Resource
    {
        public static class Id
        {
            public const int Text1 = 0x01020014, Text2 = 0x01020015, Home = 0x0102002c, List = 0x0102000a, Empty = 0x01020004, Content = 0x01020002, Icon = 0x01020006;
        }
        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003, SimpleSpinnerItem = 0x01090008, SimpleSpinnerDropDownItem = 0x01090009,
                SimpleListItemSingleChoice = 0x0109000f, SimpleListItemMultipleChoice = 0x01090010, SelectDialogItem = 0x01090011;
        }
        public static class Color
        {
            public const int White = 0x0106000b, Black = 0x0106000c, Transparent = 0x0106000d, DarkerGray = 0x01060000;
        }
    }
}

namespace Android.Runtime
{
    static class Framework
    {
        internal static void Register()
        {
            void Reg(Type t, string type)
            {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    ResourceTable.Add(type, "android:" + ToSnake(f.Name), (int)f.GetValue(null));
            }
            Reg(typeof(Android.Resource.Id), "id");
            Reg(typeof(Android.Resource.Layout), "layout");
            Reg(typeof(Android.Resource.Color), "color");
        }

        static string ToSnake(string pascal)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < pascal.Length; i++)
            {
                var c = pascal[i];
                if (char.IsUpper(c) && i > 0) sb.Append('_');
                else if (char.IsDigit(c) && i > 0 && !char.IsDigit(pascal[i - 1])) { sb.Append(c); continue; }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
