/*
 * Shows a system-error page whose button and the back key both lead to the home screen if a user
 * is signed in, or to the login screen otherwise, and then close this page.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    // Shown when a screen fails to load: says so and offers the way back home.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ErrorPageActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_error_page);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.epToolbar));
            SupportActionBar.SetTitle(Resource.String.alert_app_system_error_title);
            FindViewById<Button>(Resource.Id.btnErrorPageHome).Click += (sender, e) => OnBackPressed();
        }

        /// <summary>
        /// The base method is not called; each path launches the next screen first and then
        /// finishes this one.
        /// </summary>
        public override void OnBackPressed()
        {
            if (Mobile.BLL.Common.BusinessObjects.User.Instance.IsLoggedIn)
            {
                UIHelper.LaunchHomeActivity(this);
            }
            else
            {
                UIHelper.LaunchLoginActivity(this);
            }
            Finish();
        }
    }
}
