/*
 * Collects the username, password, confirmation and consent for a new account, then hands the
 * Registration on to the security question screen. The Registration arrives as JSON. If it has no
 * Settings, OnResume loads the password rules, security questions and settings from the service,
 * and then fills in the policy links and consent text. Next validates the fields locally and asks
 * the service whether the username is free. Only then does it copy the credentials into the
 * registration and start the next screen. Back goes to the login screen when the user arrived with
 * an invite token.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using Google.Android.Material.TextField;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Analytics;
using Mobile.Android.UIUtilities;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

using Newtonsoft.Json;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class CreateAccountUserLoginActivity : BaseActivity
    {
        Registration _registration;
        TextInputEditText   _txtUserName;
        TextInputEditText _txtPassword;
        TextInputEditText _txtPasswordConfirmation;
        CheckBox _chkConsent;
        /// <summary>
        /// Read from the intent. When true, it keeps the already-have-an-account option hidden.
        /// </summary>
        bool _fromScheduledVisitLandingPage = false;
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                //set the view layout resource
                SetContentView(Resource.Layout.create_account_user_login_layout);

                //set the action bar text and inflate the custom action bar
                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolBar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetTitle(Resource.String.create_account_title);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);

                //extract the registration information.
                string json = Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION);
                _registration = JsonConvert.DeserializeObject<Registration>(json);
                _fromScheduledVisitLandingPage = Intent.GetBooleanExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, false);

                //assign UI actions
                FindViewById<Button>(Resource.Id.btnNext).Click += async delegate { await OnNextClicked(); };

                //create references to the views
                _ = FindViewById<TextView>(Resource.Id.txtViewPoliciesAndProcedures);
                _txtUserName = FindViewById<TextInputEditText>(Resource.Id.txtUserName);
                _txtPassword = FindViewById<TextInputEditText>(Resource.Id.txtPassword);
                _txtPasswordConfirmation = FindViewById<TextInputEditText>(Resource.Id.txtPasswordConfirmation);
                _chkConsent = FindViewById<CheckBox>(Resource.Id.chkConsent);

                //handle checkbox changes
                _chkConsent.CheckedChange += delegate {
                    bool valid = false;

                    // Passing a null error clears the consent error as soon as the checkbox is
                    // toggled.
                    SetFieldError(_chkConsent, null, ref valid);
                };

                //add the invite token to the registration object
                //this will be null if they are creating an account from the landing page and not the branch link
                _registration.BranchLinkRegisterInviteToken = Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION_INVITE_TOKEN);

                //initialize the fields
                if (_registration.Settings != null) {
                    // Runs only when settings came with the intent. Otherwise OnResume fetches
                    // them, and GetCreateAccountOptions calls InitializeFields afterwards.
                    InitializeFields();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load create account user login page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();

            //call the api to get password requirements and load security questions
            //this is required because the user may have come to this screen from when we had to
            //get a bearer token and reload the app
            if (_registration.Settings == null)
            {
                // Runs on every resume while Settings is still null, so a load that failed is
                // tried again on the next return. The async lambda starts the load without
                // OnResume waiting for it.
                RunOnUiThread(async () =>
                {
                    await GetCreateAccountOptions();
                });
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Fills the policy and terms buttons and the consent text from Settings. Each button
        /// handler is removed before it is added, so repeated calls leave one subscription.
        /// </summary>
        private void InitializeFields() {
            var btnPolicies = FindViewById<Button>(Resource.Id.btnViewPoliciesAndProcedures);
            btnPolicies.Text = _registration.Settings.PrivacyPolicyText;
            btnPolicies.Click -= OnViewPoliciesAndProceduresClicked;
            btnPolicies.Click += OnViewPoliciesAndProceduresClicked;

            var btnTACPolicies = FindViewById<Button>(Resource.Id.btnViewTermsAndConditions);
            btnTACPolicies.Text = _registration.Settings.TermsAndConditionsText;
            btnTACPolicies.Click -= OnViewTermsAndConditionsClicked;
            btnTACPolicies.Click += OnViewTermsAndConditionsClicked;

            var txtConsent = FindViewById<TextView>(Resource.Id.txtConsent);
            txtConsent.Text = _registration.Settings.ConsentText
                .Replace("{{TERMS_AND_CONDITIONS}}", _registration.Settings.TermsAndConditionsText)
                .Replace("{{PRIVACY_POLICY}}", _registration.Settings.PrivacyPolicyText);
            // Tapping the consent text toggles the checkbox as if the checkbox itself were tapped.
            txtConsent.Click += delegate
            {
                _chkConsent.PerformClick();
            };

            // The sign-in shortcut appears only when a scheduled visit token exists and the user
            // did not come from the scheduled visit landing page.
            if (_registration.ScheduledVisitToken != null && !_fromScheduledVisitLandingPage) {
                var createAccountLayout = FindViewById<RelativeLayout>(Resource.Id.createAccountLayout);
                createAccountLayout.Visibility = ViewStates.Visible;
                var btnAlreadyHaveAccount = FindViewById<Button>(Resource.Id.btnAlreadyHaveAccount);
                btnAlreadyHaveAccount.Click -= OnAlreadyHaveAccountClicked;
                btnAlreadyHaveAccount.Click += OnAlreadyHaveAccountClicked;
            }
        }

        /// <summary>
        /// The username availability call runs only after local validation passes. A taken name
        /// shows an alert and keeps the user here, and a failed call shows the service messages.
        /// </summary>
        async Task OnNextClicked()
        {
            UIHelper.HideSoftKeyboard(this);

            //validate fields. If they are all valid then submit the registration.
            if (this.ValidateFields())
            {
                using (ProgressView pv = new ProgressView(this, GetString(Resource.String.please_wait)))
                {
                    var usernameCheckResponse = await Registration.ValidateUserName(_txtUserName.Text);

                    if (usernameCheckResponse.Successful)
                    {
                        if (usernameCheckResponse.validation.IsAvailable)
                        {
                            // Continue runs while the progress view is still open. The view is
                            // disposed when the using block ends.
                            Continue();
                        }
                        else {
                            MessageAlert.ShowAlertOk(this, GetString(Resource.String.user_name_unavailable_title), GetString(Resource.String.user_name_unavailable_body));
                        }
                    }
                    else
                    {
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.network_error_title, usernameCheckResponse.Messages);
                    }
                }
            }
        }

        void OnViewTermsAndConditionsClicked(object sender, System.EventArgs e) {
            string url = _registration.Settings.TermsAndConditionsUrl;

            //the server should return the right URL, but if it doesn't, this handles it.
            try {
                // PDF links open through StartGoogleDocsWebViewActivity and other links open in
                // the embedded web view. The check ignores case, so ".PDF" also matches.
                if (url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) {
                    UIHelper.StartGoogleDocsWebViewActivity(this, url, GetString(Resource.String.tac));
                } else {
                    UIHelper.EmbeddedWebViewActivity(this, url, GetString(Resource.String.tac));
                }
            } catch (Exception ex) {
                Logger.Instance.Error(ex, "Failed to load Terms and Conditions");
            }
        }

        void OnViewPoliciesAndProceduresClicked(object sender, System.EventArgs e)
        {
            string url = _registration.Settings.PrivacyPolicyUrl;

            //the server should return the right URL, but if it doesn't, this handles it.
            try {
                // Uses the same PDF routing as the terms link, with the privacy policy title.
                if (url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) {
                    UIHelper.StartGoogleDocsWebViewActivity(this, url, GetString(Resource.String.p_and_p));
                } else {
                    UIHelper.EmbeddedWebViewActivity(this, url, GetString(Resource.String.p_and_p));
                }
            } catch (Exception ex) {
                Logger.Instance.Error(ex, "Failed to load Privacy Policy");
            }
        }

        void OnAlreadyHaveAccountClicked(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(LoginActivity));
            // ClearTop with SingleTop brings an existing login screen forward and drops the
            // screens above it, and the scheduled visit token goes along as an extra.
            intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
            intent.PutExtra(ApplicationSession.SCHEDULED_VISIT_TOKEN, _registration.ScheduledVisitToken);
            StartActivity(intent);
        }
        
        /// <summary>
        /// The username and password are stored with surrounding whitespace trimmed. The whole
        /// registration, now holding the credentials, is serialized into the next screen's intent.
        /// This screen is not finished here.
        /// </summary>
        void Continue()
        {
            _registration.UserName = _txtUserName.Text.Trim();
            _registration.Password = _txtPassword.Text.Trim();

            //start the security questions activity with a registration obj
            Intent activity = new Intent(ApplicationContext, typeof(CreateAccountSecurityQuestionsActivity));
            activity.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(_registration));
            StartActivity(activity);
        }

        /// <summary>
        /// All errors are cleared first and each check then sets its own, so a field that is now
        /// valid loses its old message. Password rules are applied in order and stop at the first
        /// regex that fails, which shows that rule's message. Example: with a length rule listed
        /// before a digit rule, "abc" fails the length rule and only its message appears.
        /// </summary>
        bool ValidateFields()
        {
            try
            {
                bool valid = true;

                _txtUserName.Error = null;
                _txtPassword.Error = null;
                _txtPasswordConfirmation.Error = null;

                //validate password complexity
                if (_registration.PasswordRequirements != null) {
                    foreach (DOL.Common.PasswordRequirements req in _registration.PasswordRequirements) {
                        if (!Regex.IsMatch(_txtPassword.Text, req.Expression)) {
                            valid = false;
                            _txtPassword.Error = req.Message;
                            break;
                        }
                    }
                }

                //validate password confirmation and that the passwords match
                var confirmValidation = Registration.ValidateConfirmPassword(_txtPasswordConfirmation.Text, _txtPassword.Text);
                // DisplayValidationErrorForEditText shows the confirmation result on the
                // confirmation field and returns whether it passed.
                if (!this.DisplayValidationErrorForEditText(_txtPasswordConfirmation, confirmValidation))
                {
                    valid = false;
                }

                //validate that a user name was entered
                if (string.IsNullOrWhiteSpace(_txtUserName.Text)) {
                    valid = false;
                    _txtUserName.Error = GetString(Resource.String.username_invalid);
                } 

                //validate that the user has accepted the agreement
                if (!_chkConsent.Checked) {
                    // Because this is the last check, focus moves to the checkbox only when every
                    // earlier check passed and valid is still true.
                    SetFieldError(_chkConsent, "Please accept agreement.", ref valid);
                }

                return valid;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

        protected override void OnRestart()
        {
            base.OnRestart();
        }

        public override void OnBackPressed()
        {
            // With an invite token, the user goes to the login screen with the screens above it
            // cleared, and this screen finishes. Otherwise the base back handling runs.
            if (_registration.BranchLinkRegisterInviteToken != null) {        
                Intent intent = new Intent(this, typeof(LoginActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);
                Finish();
            } else {
                GoBackRequested();
            }
        }

        /// <summary>
        /// Sets or clears the error on a field. Only the first error in a pass takes focus, because
        /// focus is requested only while valid is still true. Valid is then set to false through
        /// the ref.
        /// </summary>
        void SetFieldError(TextView field, string error, ref bool valid) {
            if (!string.IsNullOrEmpty(error)) {
                field.Error = error;
                if (valid) {
                    field.RequestFocus();
                }
                valid = false;
            } else {
                field.Error = null;
            }
        }

        /// <summary>
        /// Loads the password rules, offered questions and settings under a progress view and
        /// stores them on the registration. ValidateFields, InitializeFields and the security
        /// question screen read them from there. An exception is only logged.
        /// </summary>
        async Task GetCreateAccountOptions() {
            try {
                GetAccountCreationOptionsResponse result;
                string title = GetString(Resource.String.registration_load_in_process_title);
                string message = GetString(Resource.String.please_wait);

                using (ProgressView pv = new ProgressView(this, title, message)) {
                    result = await Registration.StartCreateAccount();
                }
                
                if (result.Successful) {
                    Logger.Instance.Info("Retrieved CreateAccountOptions types: ");
                    _registration.PasswordRequirements = result.PasswordRequirements;
                    _registration.CreateAccountSecurityQuestions = result.SecurityQuestions;
                    _registration.Settings = result.Settings;
                    InitializeFields();
                } else {
                    // When the load fails, the alert's OK action leaves the screen through
                    // GoBackRequested, because the form cannot be shown without settings.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.network_error_title, result.Messages, () => {
                        GoBackRequested();
                    });
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "GetCreateAccountOptions failed");
	        }
        }
    }
}
