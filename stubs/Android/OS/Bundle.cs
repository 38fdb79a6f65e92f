// Stand-in for Android's android.os.Bundle: a keyed bag of values, kept by reference.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    public interface IParcelable : Android.Runtime.IJavaObject, IDisposable { }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Bundle() { }
        public Bundle(Bundle other) { if (other != null) PutAll(other); }

        public bool ContainsKey(string key) => key != null && _values.ContainsKey(key);
        public void Remove(string key) => _values.Remove(key);
        public void PutAll(Bundle other) { foreach (var kv in other._values) _values[kv.Key] = kv.Value; }

        internal void Set(string key, object value) => _values[key] = value;
        public object Get(string key) => key != null && _values.TryGetValue(key, out var v) ? v : null;
        T Read<T>(string key, T defaultValue) => key != null && _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public void PutString(string key, string value) => Set(key, value);
        public void PutInt(string key, int value) => Set(key, value);
        public void PutBoolean(string key, bool value) => Set(key, value);

        public string GetString(string key) => Read<string>(key, null);
        public string GetString(string key, string defaultValue) => Read(key, defaultValue);
        public int GetInt(string key, int defaultValue = 0) => Read(key, defaultValue);
        /// <summary>
        /// An int stored under the key reads back as a long here, whereas Android's Bundle returns
        /// the default for a wrong type.
        /// </summary>
        public long GetLong(string key, long defaultValue = 0) => Get(key) is int i ? i : Read(key, defaultValue);
        public bool GetBoolean(string key, bool defaultValue = false) => Read(key, defaultValue);
        public string[] GetStringArray(string key) => Read<string[]>(key, null);
        /// <summary>
        /// Any stored value comes back wrapped, not only parcelables.
        /// </summary>
        public Java.Lang.Object GetParcelable(string key) => Java.Lang.Object.FromValue(Get(key));
    }
}
