// Stand-in for Android's BroadcastReceiver, IntentFilter, PackageManager, ContentResolver and the system services.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException() { }
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { public string Name { get; set; } public bool Exported { get; set; } public bool Enabled { get; set; } }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> _actions = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { _actions.Add(action); }
        public bool HasAction(string action) => _actions.Contains(action);
    }

    static class SystemServices
    {
        public static Java.Lang.Object Get(Context context, string name)
        {
            switch (name)
            {
                case Context.ConnectivityService: return new Android.Net.ConnectivityManager();
                case Context.WifiService: return new Android.Net.Wifi.WifiManager();
                case Context.NotificationService: return new Android.App.NotificationManager();
                case Context.InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                case Context.LayoutInflaterService: return Android.Views.LayoutInflater.From(context);
                case Context.LocationService: return new Android.Locations.LocationManager();
                default: return null;
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags] public enum PackageInfoFlags { Activities = 1, MetaData = 128, Permissions = 4096 }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public Bundle MetaData { get; internal set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();
        public class NameNotFoundException : Java.Lang.Exception { public NameNotFoundException(string name) : base(name) { } }

        static Manifest M => AndroidHost.Current?.Manifest ?? throw new NameNotFoundException("no manifest");
        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the host manifest's own package is known, so any other name throws
            // NameNotFoundException, whereas Android answers for any installed package.
            if (packageName != M.Package) throw new NameNotFoundException(packageName);
            // Metadata is filled in whatever the flags say, and every value is stored as a string;
            // Android leaves MetaData null without the MetaData flag and keeps typed values.
            var meta = new Bundle();
            foreach (var kv in M.MetaData) meta.PutString(kv.Key, kv.Value);
            return new ApplicationInfo { PackageName = M.Package, MetaData = meta };
        }
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != M.Package) throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = M.Package, VersionName = M.VersionName };
        }
        internal ComponentName ResolveIntent(Intent intent) => AndroidHost.Current?.Resolve(intent);
    }
}
