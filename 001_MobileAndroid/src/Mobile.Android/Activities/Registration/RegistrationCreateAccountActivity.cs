/*
 * Runs the account-creation step of registration: it collects an email, username, password and
 * password confirmation, plus two agreement checkboxes, and then creates the account. OnCreate
 * reads a JSON-serialized Registration and a visit id from the Intent and wires the views through
 * BuildFields. TryEnableSubmit keeps Save disabled until all four texts are non-blank and both
 * boxes are checked. Saving runs ValidateFields and asks the service whether the email already
 * exists; AddUser then creates the user on a thread-pool thread and returns to the UI thread to
 * open the security-questions screen or show errors. The registration, the visit id and the
 * first-load flag survive activity recreation through the instance-state bundle.
 */
using System;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Android.UIUtilities;
using Mobile.Android.Adapters;
using Mobile.Util.Common.Logging;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.DOL.Common;
using System.Threading.Tasks;
using Mobile.Util.Common.Validation;
using Java.Util;
using AndroidX.AppCompat.App;
using Newtonsoft.Json;
using AndroidX.AppCompat.Widget;
using Mobile.Util.Common.Localization;

namespace Mobile.Android
{
    /// <summary>
    /// Registration Create Account Activity.
    /// </summary>
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
	public class RegistrationCreateAccountActivity : BaseActivity
    {
		/// <summary>
		/// Stays true until the first OnResume, so the benefits grace-period alert is shown once.
		/// It is saved in the bundle, so a recreated activity restores false and does not show the
		/// alert again.
		/// </summary>
		bool _firstLoad = true;
        EditText _txtEmail;
        EditTextUtil _txtEmailUtil;
        EditText _txtUserName;
        EditTextUtil _txtUserNameUtil;
        EditText _txtPassword;
        EditTextUtil _txtPasswordUtil;
        EditText _txtPasswordConfirm;
        EditTextUtil _txtPasswordConfirmUtil;
        CheckBox _chkAgreeToTerms;
        CheckBox _chkAgreeToPolicies;
        Button _btnSave;
        /// <summary>
        /// Deserialized from the Intent extra and later replaced by the bundle copy on restore. It
        /// supplies the greeting name and the two document URLs, and it performs AddUser.
        /// </summary>
        Mobile.BLL.Common.BusinessObjects.Registration _registration;
        /// <summary>
        /// Never read here except to pass it unchanged to the security-questions activity and into
        /// the saved-state bundle.
        /// </summary>
        string _scheduledVisitId;

        protected override void OnCreate(Bundle bundle)
        {
			try
			{
                base.OnCreate(bundle);
                // Set our view from the "main" layout resource.
                SetContentView(Resource.Layout.RegistrationCreateAccountPage);

                AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar_registration_start);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.create_account_heading);


                // Both extras are read before BuildFields. Any exception up to the end of this
                // block goes to the catch, which opens the error page.
                _registration = JsonConvert.DeserializeObject<Mobile.BLL.Common.BusinessObjects.Registration>(Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION));
                _scheduledVisitId = this.Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);

                BuildFields();

                _btnSave = FindViewById<Button>(Resource.Id.btnSave);
                // The async delegate awaits OnSaveClicked, which catches its own exceptions and
                // reports them with an alert.
                _btnSave.Click += async delegate { 
                    await OnSaveClicked(); 
                };

                // Runs once _btnSave exists. If BuildFields stopped partway and left a field null,
                // this leaves Save disabled rather than enabled.
                TryEnableSubmit();
			}
			catch (System.Exception ex)
			{
				// Setup failures are logged and ErrorPageActivity is started; this activity is not
				// finished here.
				Logger.Instance.Error(ex, "Failed to load create registration account activity");
				//Set error page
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
            // Android calls OnRestoreInstanceState before OnResume, so a restored false flag is
            // already in place when this check runs.
            if (this._firstLoad)
            {
                this._firstLoad = false;
                if (User.Instance.HasFutureBenefits)
                {
                    // The start date is formatted with the short date pattern and placed into the
                    // localized grace-period message.
                    DateTime dt = User.Instance.BenefitsStartDate.Value;
                    string message = string.Format(GetString(Resource.String.registration_benefits_grace_period_message), dt.ToShortDateString());
                    MessageAlert.ShowAlertOk(this,
                        GetString(Resource.String.lbl_information),
                        message);
                }
            }

            // Runs on every resume, so the greeting is rebuilt from the eligibility first and last
            // name joined by a single space and then inserted into lbl_hello_name.
            if (_registration != null)
            {
				var fullName = string.Format("{0} {1}", _registration.UserEligibility.EligibilityInformation.FirstName, _registration.UserEligibility.EligibilityInformation.LastName);
                var tv = this.FindViewById<TextView>(Resource.Id.tv_registration_username);
                string text = GetString(Resource.String.lbl_hello_name);
                tv.Text = string.Format(text, fullName);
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
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            try
            {
                // The keys "1", "2" and "3" must match the ones read in OnRestoreInstanceState.
                // The registration is stored as JSON so that it can be deserialized back into a
                // new object.
                outState.PutBoolean("1", this._firstLoad);
                outState.PutString("2", JsonConvert.SerializeObject(this._registration));
                outState.PutString("3", this._scheduledVisitId);
            }
            catch (Exception ex)
            {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "RegistrationCreateAccountActivity:OnSaveInstanceState - Error saving data.");
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);

            try
            {
                // The bundle values overwrite what OnCreate already read from the Intent. A
                // missing key gives false for the flag and null for the strings.
                this._firstLoad = savedInstanceState.GetBoolean("1");
                string str = savedInstanceState.GetString("2");
                _registration = JsonConvert.DeserializeObject<Mobile.BLL.Common.BusinessObjects.Registration>(str);
                _scheduledVisitId = savedInstanceState.GetString("3");
            }
            catch (Exception ex)
            {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "RegistrationCreateAccountActivity:OnRestoreInstanceState - Error restoring data.");
            }
        }

        /// <summary>
        /// Each EditTextUtil ties an input to its title and error TextViews, and ValidateFields and
        /// OnPasswordTextChanged later report through it. An exception here is only logged, which
        /// can leave later fields null; TryEnableSubmit then treats them as missing.
        /// </summary>
        private void BuildFields()
        {
            try
            {
                //Email
                var emailTitle = FindViewById<TextView>(Resource.Id.til_registration_email);
                _txtEmail = FindViewById<EditText>(Resource.Id.edt_registration_email);
                var emailError = FindViewById<TextView>(Resource.Id.vs_registration_email);
                _txtEmailUtil = new EditTextUtil(_txtEmail, emailTitle, emailError);

                //Username
                var userNameTitle = FindViewById<TextView>(Resource.Id.til_registration_username);
                _txtUserName = FindViewById<EditText>(Resource.Id.edt_registration_username);
                var userNameError = FindViewById<TextView>(Resource.Id.vs_registration_username);
                _txtUserNameUtil = new EditTextUtil(_txtUserName, userNameTitle, userNameError);

                //Password
                var passwordTitle = FindViewById<TextView>(Resource.Id.til_registration_password);
                _txtPassword = FindViewById<EditText>(Resource.Id.edt_registration_password);
                var passwordError = FindViewById<TextView>(Resource.Id.vs_registration_password);
                _txtPasswordUtil = new EditTextUtil(_txtPassword, passwordTitle, passwordError);
                // The password field gets two TextChanged handlers: this one for the strength
                // display and OnTextChanged below for the Save state.
                _txtPassword.TextChanged += OnPasswordTextChanged;

                //Confirm password
                var passwordConfirmTitle = FindViewById<TextView>(Resource.Id.til_registration_password_confirm);
                _txtPasswordConfirm = FindViewById<EditText>(Resource.Id.edt_registration_password_confirm);
                var passwordConfirmError = FindViewById<TextView>(Resource.Id.vs_registration_password_confirm);
                _txtPasswordConfirmUtil = new EditTextUtil(_txtPasswordConfirm, passwordConfirmTitle, passwordConfirmError);

                var btnViewPoliciesAndProcedures = FindViewById<Button>(Resource.Id.btn_registration_view_policies_and_procedures);
                btnViewPoliciesAndProcedures.Click += OnViewPoliciesAndProceduresClicked;

                var btnViewTermsAndConditions = FindViewById<Button>(Resource.Id.btn_registration_view_terms_and_conditions);
                btnViewTermsAndConditions.Click += OnViewTermsAndConditionsClicked;

                _chkAgreeToTerms = FindViewById<CheckBox>(Resource.Id.chk_registration_agree_to_terms);
                _chkAgreeToPolicies = FindViewById<CheckBox>(Resource.Id.chk_registration_agree_to_terms_of_use);

                //events
                _txtEmail.TextChanged += OnTextChanged; 
                _txtUserName.TextChanged += OnTextChanged;
                _txtPassword.TextChanged += OnTextChanged;
                _txtPasswordConfirm.TextChanged += OnTextChanged;
                // Toggling either checkbox re-evaluates the Save button the same way a text edit
                // does.
                _chkAgreeToTerms.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) => { TryEnableSubmit(); };
                _chkAgreeToPolicies.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) => { TryEnableSubmit(); };

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Build fields failed");
            }
        }

        /// <summary>
        /// The strength is recomputed from the full current text on every edit and shown through
        /// the password's EditTextUtil. This is separate from the ValidatePassword check applied at
        /// save time.
        /// </summary>
        private void OnPasswordTextChanged(object sender, global::Android.Text.TextChangedEventArgs e)
        {
            try
            {
                ValidationContainer vc = Registration.ValidatePasswordStrength(_txtPassword.Text);
                _txtPasswordUtil.DisplayPasswordStrength(vc);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On password text changed");
            }
        }

        private void OnTextChanged(object sender, global::Android.Text.TextChangedEventArgs e)
        {
            TryEnableSubmit();
        }


        /// <summary>
        /// Only checks that values are present: whitespace-only text counts as empty, so an email
        /// of three spaces keeps Save disabled. Format and match rules are checked later in
        /// ValidateFields.
        /// </summary>
        private void TryEnableSubmit()
        {
            try
            {
                // Guards against views that were not found or assigned; in that case the button is
                // disabled immediately.
                if (_txtEmail == null || _txtPassword == null || _txtPasswordConfirm == null || _txtUserName == null || _chkAgreeToTerms == null || _chkAgreeToPolicies == null)
                {
                    _btnSave.Enabled = false;
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtEmail.Text) == false &&
                string.IsNullOrWhiteSpace(_txtPassword.Text) == false &&
                string.IsNullOrWhiteSpace(_txtPasswordConfirm.Text) == false &&
                string.IsNullOrWhiteSpace(_txtUserName.Text) == false &&
                    _chkAgreeToTerms.Checked == true &&
                    _chkAgreeToPolicies.Checked == true)
                {
                    _btnSave.Enabled = true;
                }
                else
                {
                    _btnSave.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Try enable submit failed");
            }
        }

        private void OnViewTermsAndConditionsClicked(object sender, EventArgs e)
        {
            // A URL ending in ".pdf", compared case-insensitively so ".PDF" also matches, opens in
            // the Google Docs web viewer. Any other URL opens in the embedded web view. Both are
            // titled as the user agreement.
            string url = _registration.TermsAndConditionsUrl;
			try
			{
				if (url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				{
					UIHelper.StartGoogleDocsWebViewActivity(
						this,
						url,
						this.GetString(Resource.String.lbl_title_user_agreement));
				}
				else
				{
					UIHelper.EmbeddedWebViewActivity(
						this,
						url,
						this.GetString(Resource.String.lbl_title_user_agreement),
						false);
				}
			}
			catch (System.Exception ex)
			{
				Logger.Instance.Error(ex, "Failed to load Terms and Conditions");
			}
        }

        private void OnViewPoliciesAndProceduresClicked(object sender, EventArgs e)
        {
            // Uses the same PDF-or-web-view choice as the terms handler, but with HipaaUrl and the
            // privacy-policy title.
            string url = _registration.HipaaUrl;
			try
			{
				if (url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				{
					UIHelper.StartGoogleDocsWebViewActivity(
						this,
						url,
						this.GetString(Resource.String.lbl_title_privacy_policy));
				}
				else
				{
					UIHelper.EmbeddedWebViewActivity(
						this,
						url,
						this.GetString(Resource.String.lbl_title_privacy_policy),
						false);
				}
			}
			catch (System.Exception ex)
			{
				Logger.Instance.Error(ex, "Failed to load Privacy Policy");
			}
        }

        /// <summary>
        /// Validation runs first, and its failures are shown inline by each field. The progress
        /// view lasts only as long as the using block. An email that already exists asks the user
        /// to confirm, a new email goes straight to AddUser, and a failed check shows the service
        /// messages.
        /// </summary>
        private async Task OnSaveClicked()
        {
			try
			{
                if (!ValidateFields())
                {
                    return;
                }
                using (new ProgressView(this, this.GetString(Resource.String.lbl_saving_please_wait), this.GetString(Resource.String.text_sending_dots)))
                {
                    // see if this email is valid/ can be used by the user
                    EmailAddressExistsResponse response = await Registration.CheckEmailAdressExists(this._txtEmail.Text.ToString(), null, null);
                    if (response.Successful)
                    {
                        if (response.EmailExists)
                        {
                            // show message that email address already exists
                            var alert = new Mobile.Android.UIUtilities.Alert(this, Localize.AlertTitleEmailAddressExisits.t(this), string.Format(Localize.TextEmailAddressAlreadyExists.t(this), _txtEmail.Text.ToString()));
                            // Choosing OK still calls AddUser even though the email exists. Cancel
                            // passes a null action, so it only closes the dialog.
                            alert.SetPositiveButton(this.GetString(Resource.String.lbl_ok), this.AddUser);
                            alert.SetNegativeButton(this.GetString(Resource.String.lbl_dialog_cancel), (Action)null);
                            alert.Show();
                        }
                        else
                        {
                            // user can be added
                            this.AddUser();
                        }
                        
                    }
                    else
                    {
                        // error from verify email; show error
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.err_oops, response.Messages);
                    }
                }
			}
			catch (System.Exception ex)
			{
				Logger.Instance.Error(ex, "Failed to save registration information");
				MessageAlert.ShowAlertOk(this, "", this.GetString(Resource.String.lbl_error_unable_to_save));
			}
        }

        /// <summary>
        /// Shows its own progress view because the one in OnSaveClicked may already be disposed.
        /// The AddUser service call runs on a thread-pool thread, and the result is handled back on
        /// the UI thread.
        /// </summary>
        private void AddUser()
        {

            ProgressView pv = new ProgressView(this, this.Resources.GetString(Resource.String.lbl_saving_please_wait), this.Resources.GetString(Resource.String.text_sending_dots));

			System.Threading.ThreadPool.QueueUserWorkItem(async a =>
                    {
                        // The four entered values are sent together with the app version obtained
                        // from AppInfo.
                        var sr = await _registration.AddUser(_txtEmail.Text, _txtUserName.Text, _txtPassword.Text, _txtPasswordConfirm.Text, Util.Common.AppInfo.GetAppVersion());

                        this.RunOnUiThread(() =>
                        {
                            //run on UI thread
                            if (pv != null)
                                pv.Dispose();

                            if (sr.Successful)
                            {
                                Intent i = new Intent(this.ApplicationContext, typeof(RegistrationSecurityQuestionsActivity));
                                // Passes a true flag for the security-questions extra and forwards
                                // the visit id received at startup.
                                i.PutExtra(ApplicationSession.EXTRA_REGISTRATION_SECURITY_QUESTIONS, true);
                                i.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, _scheduledVisitId);
                                this.StartActivity(i);
                                // Finishing removes this screen from the back stack, so Back from
                                // the security questions does not return to account creation.
                                Finish();
                            }
                            else
                            {
                                // On failure the user stays on this screen with their entries in
                                // place and sees the service messages under the oops heading.
                                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.err_oops, sr.Messages);
                            }
                        });



                    });
        }

        /// <summary>
        /// Every validator runs even after one fails, so all four fields show their errors at the
        /// same time; the result is false if any fails. Any exception also returns false, which
        /// cancels the save.
        /// </summary>
        private bool ValidateFields()
        {
			try
			{
                bool isValid = true;
                // Trimming writes back into the field, so both the email-exists check and AddUser
                // use the trimmed address.
                this._txtEmail.Text = this._txtEmail.Text.Trim(); //Trim trailing spaces.
                ValidationContainer vc = Registration.ValidateEmailAddress(this._txtEmail.Text);
                if (!this._txtEmailUtil.DisplayValidation(vc))
                    isValid = false;

                vc = Registration.ValidateUsername(this._txtUserName.Text);
                if (!this._txtUserNameUtil.DisplayValidation(vc))
                    isValid = false;

                vc = Registration.ValidatePassword(this._txtPassword.Text);
                if (!this._txtPasswordUtil.DisplayValidation(vc))
                    isValid = false;

                // The confirmation is validated against the current password text, so the two
                // fields are compared as they stand at save time.
                vc = Registration.ValidateConfirmPassword(this._txtPasswordConfirm.Text, this._txtPassword.Text);
                if (!this._txtPasswordConfirmUtil.DisplayValidation(vc))
                    isValid = false;

                return isValid;
			}
			catch (System.Exception ex)
			{
				Logger.Instance.Error(ex, "Validate fields failed");
                return false;
			}
        }
    }
}
