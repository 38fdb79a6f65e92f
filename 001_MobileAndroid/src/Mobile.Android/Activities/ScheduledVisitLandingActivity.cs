/*
 * Shows a landing screen for a scheduled visit and sends the user either to login or to account
 * creation. OnCreate reads a JSON-serialized Registration and a requesting-person flag from the
 * launching intent, and both button handlers depend on them. The login path forwards the visit id
 * and token so the login screen can continue to the visit. The create-account path picks one of
 * two account screens from the flag. Back navigation clears the visit id and token on the held
 * registration, then returns to login and closes this screen.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using System;
using Button = Android.Widget.Button;

namespace Mobile.Android
{
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ScheduledVisitLandingActivity : BaseActivity
    {
        /// <summary>
        /// Registration deserialized in OnCreate; both button handlers read its scheduled visit id
        /// and token, and the create-account path re-serializes all of it.
        /// </summary>
        private Registration _registration;
        /// <summary>
        /// When true, account creation goes to CreateAccountUserLoginActivity; otherwise it goes to
        /// RegistrationActivity. It defaults to false when the extra is absent.
        /// </summary>
        private bool _hasRequestingPersonId;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            try
            {
                base.OnCreate(savedInstanceState);
                SetContentView(Resource.Layout.ScheduledVisitLanding);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetTitle(Resource.String.TitleScheduledVisit);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                _registration = JsonConvert.DeserializeObject<Registration>(Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION));
                _hasRequestingPersonId = Intent.GetBooleanExtra(ApplicationSession.EXTRA_HAS_REQUESTING_PERSON_ID, false);

                Button _loginButton = FindViewById<Button>(Resource.Id.buttonLogin);
                var _loginClicked = new EventHandler(OnLoginClicked);
                // Delegates built from the same method and instance compare equal, so this removal
                // detaches any earlier OnLoginClicked subscription before exactly one is added.
                _loginButton.Click -= _loginClicked;
                _loginButton.Click += _loginClicked;
                FindViewById<Button>(Resource.Id.buttonCreateAccount).Click += (object sender, EventArgs e) => OnCreateAccountClicked();
            }
            catch (Exception e)
            {
                // Any failure during setup is logged and the error page is started; this activity
                // is not finished here.
                Logger.Instance.Error(e, "Failed to load scheduled visit loading page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void OnLoginClicked(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(LoginActivity));
            // ClearTop with SingleTop reuses a LoginActivity already in the task and drops the
            // activities above it, instead of stacking a new instance.
            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            // The action value and the visit extras let the login screen carry on to the scheduled
            // visit; the landing-page flag records where the flow began.
            intent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "viewscheduledvisit");
            intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, _registration.ScheduledVisitId);
            intent.PutExtra(ApplicationSession.EXTRA_VISIT_TOKEN, _registration.ScheduledVisitToken);
            intent.PutExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, true);
            StartActivity(intent);
        }

        void OnCreateAccountClicked()
        {
            if (_hasRequestingPersonId)
            {
                var intent = new Intent(this, typeof(CreateAccountUserLoginActivity));
                // The whole registration is re-serialized, so the next screen gets the same JSON
                // shape this activity was given.
                intent.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(_registration));
                intent.PutExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, true);
                StartActivity(intent);
            }
            else
            {
                var intentCreateAccount = new Intent(this, typeof(RegistrationActivity));
                intentCreateAccount.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(this._registration));
                // Unlike the other branch, the registration screen also gets the visit id as its
                // own extra.
                intentCreateAccount.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, _registration.ScheduledVisitId);
                intentCreateAccount.PutExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, true);
                StartActivity(intentCreateAccount);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        public override void OnBackPressed()
        {
            // Back presses skip the base behaviour and run the override below.
            GoBackRequested();
        }
        protected override void GoBackRequested()
        {
            try
            {
                // The visit id and token are cleared on the held object before leaving; the login
                // intent below carries no registration.
                _registration.ScheduledVisitToken = null;
                _registration.ScheduledVisitId = null;

                var intent = new Intent(this, typeof(LoginActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);
                // Finish removes this landing screen, so going back from login does not return
                // here.
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On back pressed failed");
            }
        }
    }
}
