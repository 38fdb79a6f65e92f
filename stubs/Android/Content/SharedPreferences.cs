// Stand-in for Android's SharedPreferences and android.preference.PreferenceManager: one JSON file per name in the host's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Host;

namespace Android.Content
{
    public interface ISharedPreferences : Android.Runtime.IJavaObject, IDisposable
    {
        IDictionary<string, object> All { get; }
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject, IDisposable
    {
        void Apply();
        ISharedPreferencesEditor Clear();
        bool Commit();
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
    }

    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> _open = new Dictionary<string, SharedPreferences>();
        readonly string _file;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        SharedPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var v = p.Value;
                _values[p.Name] = v.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => v.TryGetInt32(out var i) ? i : v.TryGetInt64(out var l) ? l : (object)(float)v.GetDouble(),
                    JsonValueKind.Null => null,
                    _ => v.GetString()
                };
            }
        }

        internal static ISharedPreferences Open(string name)
        {
            var file = Path.Combine(AndroidHost.DataFolder, "shared_prefs", name + ".json");
            lock (_open)
            {
                if (!_open.TryGetValue(file, out var p)) _open[file] = p = new SharedPreferences(file);
                return p;
            }
        }

        /// <summary>Forgets the loaded files (a new host start reads them again).</summary>
        internal static void Reset() { lock (_open) _open.Clear(); }

        /// <summary>
        /// Stored values are converted with Convert.ChangeType, so reading an int key through
        /// GetLong or GetString succeeds here, whereas Android throws ClassCastException when the
        /// stored type does not match.
        /// </summary>
        T Get<T>(string key, T def) { lock (_values) return key != null && _values.TryGetValue(key, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T)) : def; }
        public IDictionary<string, object> All { get { lock (_values) return new Dictionary<string, object>(_values); } }
        public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }
        public ISharedPreferencesEditor Edit() => new Editor(this);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);

        void Save(Dictionary<string, object> changes, bool clear)
        {
            lock (_values)
            {
                if (clear) _values.Clear();
                foreach (var kv in changes) if (kv.Value == null) _values.Remove(kv.Key); else _values[kv.Key] = kv.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonSerializer.Serialize(_values));
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences _prefs;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();
            bool _clear;
            public Editor(SharedPreferences prefs) { _prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { _changes[key] = value; return this; }
            /// <summary>
            /// Apply writes the file before returning, whereas Android updates memory at once and
            /// writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();
            /// <summary>
            /// Commit always returns true; a failed write throws from Save instead of giving false
            /// as in Android.
            /// </summary>
            public bool Commit() { _prefs.Save(_changes, _clear); _changes.Clear(); _clear = false; return true; }
            public ISharedPreferencesEditor Clear() { _clear = true; return this; }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context) =>
            Android.Content.SharedPreferences.Open((context?.PackageName ?? "app") + "_preferences");
    }
}
