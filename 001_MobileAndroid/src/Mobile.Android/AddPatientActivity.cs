/*
 * Lets the user choose between registering themselves or someone else as a new patient, then opens
 * the demographics screen. Either button loads the registration options on a thread-pool thread
 * while a progress view shows, then returns to the UI thread to stop it and either record the
 * choice on the shared PatientRegistration singleton and open AddPatientDemographicsActivity, or
 * show the error. When the user already has a patient, the screen skips the choice and goes
 * straight on as "someone else".
 */
using AndroidX.AppCompat.Widget;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Android.UIUtilities;

namespace Mobile.Android
{
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class AddPatientActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                SetContentView(Resource.Layout.AddPatientActivity);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.add_patient);

                FindViewById<Button>(Resource.Id.btnRegisteringMyself).Click += delegate
                {
                    RetrievePatientDemographics(true);
                };

                var btnRegisteringSomeoneElse = FindViewById<Button>(Resource.Id.btnRegisteringSomeoneElse);
                btnRegisteringSomeoneElse.Click += delegate
                {
                    RetrievePatientDemographics(false);
                };

                // A user who already has a patient is not offered the "myself" path: the click
                // runs the "someone else" handler at once, and RetrievePatientDemographics later
                // closes this screen.
                if (User.Instance.UserPatient != null)
                {
                    btnRegisteringSomeoneElse.PerformClick();
                }

            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, "Add Patient Activity failed");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void RetrievePatientDemographics(bool registeringMyself)
        {
            var progress = new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleRetrievingRegistrationOptions, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));
            // The options request runs off the UI thread so the screen stays responsive, and every
            // view and activity call is moved back with RunOnUiThread.
            System.Threading.ThreadPool.QueueUserWorkItem(async o =>
            {
                RegistrationOptionsResponse response = await PatientRegistration.Instance.GetRegistrationOptions();

                RunOnUiThread(() =>
                {
                    // The progress view is stopped before branching, so it closes on both success
                    // and failure.
                    progress.Stop();

                    if (response.Successful)
                    {
                        // The choice is stored on the singleton rather than passed in the intent
                        // because the demographics screen reads it from there.
                        PatientRegistration.Instance._registeringMyself = registeringMyself;
                        var intent = new Intent(this, typeof(AddPatientDemographicsActivity));
                        StartActivity(intent);

                        // With an existing patient this screen was never really shown, so it is
                        // finished to keep Back from landing on it.
                        if (User.Instance.UserPatient != null) Finish();
                    }
                    else
                    {
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_app_system_error_title, response.Messages, () =>
                        {
                            // Same rule on failure: the screen closes only after the user
                            // dismisses the alert.
                            if (User.Instance.UserPatient != null) Finish();
                        });
                    }
                });
            });
        }
    }
}
