/*
 * Hosts ProviderBioFragment in the shared single-fragment layout under the doctor-on-call title,
 * and opens the error page if that setup throws.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // The doctor on call's bio (ProviderBioFragment loads the doctor itself).
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class DoctorOnCallActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // The shared helper sets the toolbar layout and commits the fragment immediately.
                VisitReviewActivity.ShowSingleFragment(this, new ProviderBioFragment(), Resource.String.doctor_on_call_title);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load doctor on call page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }
    }
}
