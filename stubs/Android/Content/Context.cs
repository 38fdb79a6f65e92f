// Stand-in for Android's android.content.Context and ContextWrapper.
using System;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;

namespace Android.Content
{
    /// <summary>
    /// Imitates context services: resources, strings, folders under the host's data folder,
    /// preferences, system services, and activity starts and broadcasts handed to the current host.
    /// </summary>
    public enum FileCreationMode { Private = 0, Append = 32768 }

    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method", ConnectivityService = "connectivity", WifiService = "wifi",
            NotificationService = "notification", LayoutInflaterService = "layout_inflater", LocationService = "location";

        protected Context() { }
        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Resources Resources => Resources.Instance;
        public virtual Context ApplicationContext => Android.App.Application.Context ?? this;
        public virtual string PackageName => AndroidHost.Current?.PackageName ?? "app";
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual Java.IO.File FilesDir => Dir("files");
        public virtual Java.IO.File CacheDir => Dir("cache");
        static Java.IO.File Dir(string name)
        {
            var path = System.IO.Path.Combine(AndroidHost.DataFolder, name);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);
        public string GetText(int resId) => Resources.GetString(resId);
        public Android.Graphics.Color GetColor(int resId) => Resources.GetColor(resId);
        public Android.Graphics.Drawables.Drawable GetDrawable(int resId) => Resources.GetDrawable(resId);

        public virtual void StartActivity(Intent intent) => AndroidHost.Current.StartActivity(this, intent, -1, null);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));
        /// <summary>
        /// The options bundle is ignored here, unlike Android.
        /// </summary>
        public virtual void StartActivity(Intent intent, Android.OS.Bundle options) => StartActivity(intent);
        public virtual void SendBroadcast(Intent intent) => AndroidHost.Current?.SendBroadcast(this, intent);
        /// <summary>
        /// Always returns null, while Android returns a matching sticky broadcast if one exists.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { AndroidHost.Current?.RegisterReceiver(receiver, filter); return null; }
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => AndroidHost.Current?.UnregisterReceiver(receiver);

        /// <summary>
        /// The mode is ignored here, unlike Android.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);
        public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(this, name);
        /// <summary>
        /// Every permission reports granted here, while Android reports denied for any not yet
        /// granted.
        /// </summary>
        public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;
    }

    public class ContextWrapper : Context
    {
        Context _base;
        public ContextWrapper() { }
        public ContextWrapper(Context baseContext) { _base = baseContext; }
        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        /// <summary>The activity behind a chain of wrappers, if any.</summary>
        internal static Android.App.Activity ActivityOf(Context c) { for (int i = 0; c != null && i < 10; i++) { if (c is Android.App.Activity a) return a; c = (c as ContextWrapper)?._base; } return null; }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className) { PackageName = packageName; ClassName = className; }
        public ComponentName(Context context, Type type) : this(context?.PackageName, type.FullName) { Type = type; }
        public string PackageName { get; }
        public string ClassName { get; }
        public Type Type { get; }
    }
}

