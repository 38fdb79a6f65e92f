/*
 * Shows two read-only lines on a toolbar page: the app version and the base environment URL. The
 * values are read once in OnCreate and do not refresh while the page is open.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.SAL.Common;
using Mobile.Util.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // App settings: the app version and the server it talks to.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SettingsActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentViewWithToolbar(Resource.Layout.activity_settings, Resource.Id.stToolbar, Resource.String.settings_title);

                // Borrows the version format string from the visit-picker header and fills its
                // placeholder with the app version.
                FindViewById<TextView>(Resource.Id.txtSettingsVersion).Text = string.Format(GetString(Resource.String.select_current_evisit_header_version), AppInfo.GetAppVersion());
                // Shows the base URL that the service configuration currently holds.
                FindViewById<TextView>(Resource.Id.txtSettingsServer).Text = ServiceConfiguration.GetBaseEnvironmentUrl();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load settings page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }
    }
}
