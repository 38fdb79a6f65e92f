/*
 * Ends a guest's visit flow on a fixed screen. OnCreate logs the participant token from the
 * launching intent, builds the toolbar and wires Done to GoBackRequested. GoBackRequested opens
 * the sign-in screen and finishes this activity, so it leaves the back stack.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Util.Common.Logging;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    // Shown to an invited guest when the video visit ends; Done returns to the sign-in screen.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ExamCompleteActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // The token is read only for this log line; a missing extra gives null, which the
                // string concatenation prints as empty.
                Logger.Instance.Info("Exam complete for participant token " + Intent.GetStringExtra(ApplicationSession.EXTRA_NOTIF_PARTICIPANT_TOKEN));

                SetContentView(Resource.Layout.activity_exam_complete);
                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.ecToolbar));
                SupportActionBar.SetTitle(Resource.String.exam_complete_title);
                FindViewById<Button>(Resource.Id.btnExamCompleteDone).Click += (sender, e) => GoBackRequested();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load exam complete page.");
                // Any failure while building the page, such as a missing toolbar or button, opens
                // the error page instead of crashing; this activity is not finished and stays
                // beneath it.
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void GoBackRequested()
        {
            UIHelper.LaunchLoginActivity(this);
            Finish();
        }
    }
}
