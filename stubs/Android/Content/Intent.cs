// Stand-in for Android's android.content.Intent: target, action, data, flags and extras (kept by reference).
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NoHistory = 0x40000000, SingleTop = 0x20000000, NewTask = 0x10000000,
        ClearTop = 0x04000000, ExcludeFromRecents = 0x00800000, ClearTask = 0x00008000,
        GrantReadUriPermission = 0x1, GrantWriteUriPermission = 0x2
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW", ActionMain = "android.intent.action.MAIN", ActionPick = "android.intent.action.PICK",
            CategoryDefault = "android.intent.category.DEFAULT", CategoryLauncher = "android.intent.category.LAUNCHER";

        Bundle _extras;
        readonly List<string> _categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { SetClass(packageContext, type); }
        public Intent(Intent other)
        {
            // A null source gives an empty intent here, whereas Android's copy constructor throws
            // a NullPointerException.
            if (other == null) return;
            Action = other.Action; Data = other.Data; Type = other.Type; Component = other.Component; Flags = other.Flags;
            _categories.AddRange(other._categories);
            if (other._extras != null) _extras = new Bundle(other._extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ComponentName Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras => _extras == null ? null : new Bundle(_extras);

        public Intent SetClass(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        /// <summary>
        /// Categories are kept in a list, so adding one twice stores it twice, unlike Android,
        /// which keeps them as a set.
        /// </summary>
        public Intent AddCategory(string category) { _categories.Add(category); return this; }
        /// <summary>
        /// With no component and a null package manager this returns null, where Android would
        /// throw a NullPointerException.
        /// </summary>
        public ComponentName ResolveActivity(Android.Content.PM.PackageManager pm) => Component ?? pm?.ResolveIntent(this);

        Intent Put(string name, object value) { (_extras ??= new Bundle()).Set(name, value); return this; }
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, Bundle value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public void RemoveExtra(string name) => _extras?.Remove(name);

        public string GetStringExtra(string name) => _extras?.GetString(name);
        public long GetLongExtra(string name, long defaultValue) => _extras == null ? defaultValue : _extras.GetLong(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => _extras == null ? defaultValue : _extras.GetBoolean(name, defaultValue);
        public Java.Lang.Object GetParcelableExtra(string name) => _extras?.GetParcelable(name);
        public override string ToString() => $"Intent {{ act={Action} dat={Data} cmp={Component?.ClassName} }}";
    }
}
