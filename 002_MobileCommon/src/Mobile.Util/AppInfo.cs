/*
 * Gives the app's version, preferring the Android package's version name and falling back to the
 * assembly version.
 */
using System;
using System.Reflection;
using Android.Content.PM;
using Mobile.Util.Common.Logging;

namespace Mobile.Util.Common
{
    public static class AppInfo
    {
        // The installed app's version name (e.g. "4.2.0"); the assembly's version when the package can't be read.
        public static string GetAppVersion()
        {
            try
            {
                var context = global::Android.App.Application.Context;
                if (context != null)
                {
                    PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                    if (!string.IsNullOrWhiteSpace(info?.VersionName))
                    {
                        return info.VersionName;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("AppInfo: package version unavailable ({0})", ex.Message);
            }
            Version version = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version ?? new Version(1, 0, 0);
            return version.ToString(3);
        }
    }
}
