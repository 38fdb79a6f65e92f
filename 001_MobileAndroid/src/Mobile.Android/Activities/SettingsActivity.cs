using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.SAL.Common;
using Mobile.Util.Common;
using Mobile.Util.Common.Logging;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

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
                SetContentView(Resource.Layout.activity_settings);
                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.stToolbar));
                SupportActionBar.SetTitle(Resource.String.settings_title);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                FindViewById<TextView>(Resource.Id.txtSettingsVersion).Text = string.Format(GetString(Resource.String.select_current_evisit_header_version), AppInfo.GetAppVersion());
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
