// Stand-in for Android's android.content.res.Resources and android.util (DisplayMetrics, TypedValue, IAttributeSet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Content.Res
{
    // The app's values (strings, arrays, colours, dimens, ...) read from Resources/values*/*.xml.
    public class Resources : Java.Lang.Object
    {
        public static Resources Instance { get; } = new Resources();
        readonly Dictionary<(string, string), XElement> _values = new();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();

        internal void Load(string resourcesDir)
        {
            _values.Clear();
            if (!Directory.Exists(resourcesDir)) return;
            // plain values/ wins over qualified folders (values-v21, values-es ...)
            var dirs = Directory.GetDirectories(resourcesDir, "values*").OrderBy(d => Path.GetFileName(d) == "values" ? 0 : 1).ThenBy(d => d, StringComparer.Ordinal);
            foreach (var dir in dirs)
                foreach (var file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                    {
                        var name = (string)e.Attribute("name");
                        if (name == null) continue;
                        var type = e.Name.LocalName switch
                        {
                            "string-array" or "integer-array" or "array" => "array",
                            "item" => (string)e.Attribute("type") ?? "item",
                            var t => t
                        };
                        _values.TryAdd((type, name), e);
                        if (type == "id") ResourceTable.IdOrNew("id", name);
                    }
        }

        XElement Value(int id, string type)
        {
            var name = ResourceTable.NameOf(id);
            var t = ResourceTable.TypeOf(id) ?? type;
            if (name == null || !_values.TryGetValue((t, name), out var e))
                throw new NotFoundException($"Resource ID #0x{id:x} ({t}/{name})");
            return e;
        }

        // "@string/x" style references are followed; other text is unescaped as aapt does.
        string Text(string raw, string type)
        {
            if (raw == null) return "";
            var s = raw.Trim();
            if (s.StartsWith("@") && !s.StartsWith("@android:"))
            {
                var id = ResourceTable.Resolve(s);
                if (id != 0 && _values.TryGetValue((ResourceTable.TypeOf(id), ResourceTable.NameOf(id)), out var e)) return Text(e.Value, type);
            }
            if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s.Substring(1, s.Length - 2);
            else s = Regex.Replace(s, @"\s+", " ");
            return Regex.Replace(s, @"\\(u[0-9a-fA-F]{4}|.)", m => m.Groups[1].Value switch
            {
                "n" => "\n", "t" => "\t", var u when u.Length == 5 => ((char)Convert.ToInt32(u.Substring(1), 16)).ToString(), var c => c
            });
        }

        public string GetString(int id) => Text(Value(id, "string").Value, "string");
        public string GetString(int id, params object[] formatArgs) => JavaFormat(GetString(id), formatArgs);
        public string GetText(int id) => GetString(id);
        public string[] GetStringArray(int id) => Value(id, "array").Elements("item").Select(i => Text(i.Value, "string")).ToArray();
        public bool GetBoolean(int id) => Text(Value(id, "bool").Value, "bool") == "true";
        public Color GetColor(int id) => ParseColor(Value(id, "color").Value);
        /// <summary>
        /// The theme is ignored; the colour comes from the values files alone.
        /// </summary>
        public Color GetColor(int id, Theme theme) => GetColor(id);
        public float GetDimension(int id) => ParseDimension(Text(Value(id, "dimen").Value, "dimen"));
        /// <summary>
        /// Only the resource name is recorded; no drawable file is read or decoded.
        /// </summary>
        public Drawable GetDrawable(int id) => new Drawable { ResourceName = ResourceTable.NameOf(id) ?? throw new NotFoundException($"Resource ID #0x{id:x}") };
        public Drawable GetDrawable(int id, Theme theme) => GetDrawable(id);
        /// <summary>
        /// The package argument is ignored.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) => ResourceTable.IdOf(defType, name);

        internal Color ParseColor(string raw)
        {
            var s = Text(raw, "color");
            if (s.StartsWith("?")) return Color.Black; // a theme attribute: no theme here
            if (s.StartsWith("@android:color/")) return s.EndsWith("white") ? Color.White : s.EndsWith("black") ? Color.Black : Color.Transparent;
            return Color.ParseColor(s);
        }

        internal float ParseDimension(string s)
        {
            var m = Regex.Match(s ?? "", @"^(-?[\d.]+)\s*([a-z]*)$");
            if (!m.Success) return 0;
            var v = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value switch
            {
                "dp" or "dip" => v * DisplayMetrics.Density, "sp" => v * DisplayMetrics.ScaledDensity, "pt" => v * DisplayMetrics.Xdpi / 72f,
                "in" => v * DisplayMetrics.Xdpi, "mm" => v * DisplayMetrics.Xdpi / 25.4f, _ => v
            };
        }

        // Java's String.format conversions (%s, %1$s, %d, %.2f, %%, %n) on .NET values.
        public static string JavaFormat(string format, object[] args)
        {
            // With no arguments the format is returned untouched, so %% and %n stay as written,
            // unlike Java's String.format, which converts them.
            if (args == null || args.Length == 0) return format;
            int next = 0;
            return Regex.Replace(format, @"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([a-zA-Z%])", m =>
            {
                var conv = m.Groups[5].Value;
                if (conv == "%") return "%";
                if (conv == "n") return "\n";
                int idx = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
                // A null or missing argument prints as an empty string under %s, because
                // Convert.ToString gives empty for null, and as 0 under %d, where Java prints null
                // or throws MissingFormatArgumentException.
                object a = idx < args.Length ? args[idx] : null;
                if (a is Java.Lang.Object jo) a = Java.Lang.Object.ToValue(jo);
                // Conversions other than d, f, x and b (such as e, c, o or h) fall to the last
                // branch and print the value as text; the +, space, ( and # flags and any
                // precision on %s are ignored.
                string text = conv.ToLowerInvariant() switch
                {
                    "d" => Convert.ToInt64(a, CultureInfo.InvariantCulture).ToString(m.Groups[2].Value.Contains(',') ? "N0" : "D", CultureInfo.CurrentCulture),
                    "f" => Convert.ToDouble(a, CultureInfo.InvariantCulture).ToString("F" + (m.Groups[4].Success ? m.Groups[4].Value : "6"), CultureInfo.CurrentCulture),
                    "x" => Convert.ToInt64(a, CultureInfo.InvariantCulture).ToString("x"),
                    "b" => a is bool b ? (b ? "true" : "false") : (a != null ? "true" : "false"),
                    _ => a is bool bb ? (bb ? "true" : "false") : Convert.ToString(a, CultureInfo.CurrentCulture) ?? "null"
                };
                if (conv == "S" || conv == "X") text = text.ToUpperInvariant();
                if (m.Groups[3].Success) { int w = int.Parse(m.Groups[3].Value); text = m.Groups[2].Value.Contains('-') ? text.PadRight(w) : text.PadLeft(w, m.Groups[2].Value.Contains('0') ? '0' : ' '); }
                return text;
            });
        }

        public class Theme : Java.Lang.Object { }
        public class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }
    }

    public class Configuration : Java.Lang.Object
    {
        public Android.Content.Res.Orientation Orientation { get; set; } = Orientation.Portrait;
    }
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 3f;
        public float ScaledDensity { get; set; } = 3f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Xdpi { get; set; } = 480f;
        public float Ydpi { get; set; } = 480f;
        public override string ToString() => $"DisplayMetrics{{density={Density}, width={WidthPixels}, height={HeightPixels}, scaledDensity={ScaledDensity}, xdpi={Xdpi}, ydpi={Ydpi}}}";
    }

    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

    public class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit switch
        {
            ComplexUnitType.Dip => value * metrics.Density, ComplexUnitType.Sp => value * metrics.ScaledDensity,
            ComplexUnitType.Pt => value * metrics.Xdpi / 72f, ComplexUnitType.In => value * metrics.Xdpi,
            ComplexUnitType.Mm => value * metrics.Xdpi / 25.4f, _ => value
        };
    }

    // The attributes of one layout element, as handed to a view's (Context, IAttributeSet) constructor.
    public interface IAttributeSet : Android.Runtime.IJavaObject, IDisposable { }

    public class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly List<XAttribute> _attrs;
        public XmlAttributeSet(XElement element) { _attrs = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
        // By local name in any namespace (android:, app:, none).
        public string Get(string name) => _attrs.FirstOrDefault(a => a.Name.LocalName == name)?.Value;
    }
}
