/*
 * Asks the server to start a password reset for the user name or email entered.
 * SubmitResetPassword hides the keyboard, validates the trimmed text through UserAccount, and on
 * success calls ResetPassword under a progress view. One alert reports all outcomes. Only a
 * successful reset sets _resetComplete and wires the alert's OK button to
 * OnPasswordSubmitCompleted, which then leaves the page through GoBackRequested. Failures only
 * show a message and leave the user on the page to retry.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Android.UIUtilities;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using System;
using System.Threading.Tasks;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
    public class ResetPasswordActivity : BaseActivity
    {
        private EditTextUtil _emailUtil;

        /// <summary>
        /// Set true only after a successful server response. OnPasswordSubmitCompleted checks it
        /// before leaving the page.
        /// </summary>
        private bool _resetComplete;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {

                base.OnCreate(bundle);

                Logger.Instance.Info("Reset password activity launched");

                SetContentView(Resource.Layout.reset_password_page);

                Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
                this.SetSupportActionBar(toolbar);
                this.SupportActionBar.SetTitle(Resource.String.title_reset_password);
                this.SupportActionBar.SetDisplayShowHomeEnabled(true);
                this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                Button btnReset = FindViewById<Button>(Resource.Id.btnReset);
                // Fire-and-forget async handler; SubmitResetPassword catches its own exceptions.
                btnReset.Click += async (sender, e) => await SubmitResetPassword();

                InitializeTextFields();

                _resetComplete = false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load reset password page.");
                StartActivity(typeof(ErrorPageActivity));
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

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.registration_general, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The menu's go-back item uses the same exit path as a completed reset; other items
            // are left to the base class.
            if (item.ItemId == Resource.Id.menu_go_back)
            {
                GoBackRequested();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void InitializeTextFields()
        {
            try
            {

                EditText emailField = FindViewById<EditText>(Resource.Id.email);
                TextView emailLabel = FindViewById<TextView>(Resource.Id.email_label);
                TextView emailValidation = FindViewById<TextView>(Resource.Id.email_field_text_validation);

                // _emailUtil is used later by ValidateEmail to show the result. The validation
                // TextView is attached through CreateWatermark instead of the constructor.
                _emailUtil = new EditTextUtil(emailField, emailLabel);
                _emailUtil.CreateWatermark(emailValidation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Initialize text fields failed");
            }
        }

        private async Task SubmitResetPassword()
        {
            try
            {

                UIHelper.HideSoftKeyboard(this);

                EditText emailField = FindViewById<EditText>(Resource.Id.email);
                UserAccount userAccount = new UserAccount();
                if (ValidateEmail(userAccount, emailField))
                {
                    using (new ProgressView(this, GetString(Resource.String.progress_title_resetpassword), GetString(Resource.String.progress_message_resetpassword)))
                    {
                        ServiceResponse response = await userAccount.ResetPassword(emailField.Text.Trim());

                        Alert alert = new Alert(this, Resources.GetString(Resource.String.progress_title_resetpassword), "");

                        // A null response shows a generic error. An unsuccessful one shows the
                        // server's messages, and neither adds a button that leaves the page.
                        if (response == null)
                        {
                            alert.SetMessage(GetString(Resource.String.generic_error_message));
                        }
                        else if (!response.Successful)
                        {
                            alert.SetMessage(response.Messages);
                        }
                        else
                        {
                            _resetComplete = true;
                            alert.SetPositiveButton(GetString(Resource.String.alert_ok), OnPasswordSubmitCompleted);
                            // The localized check-email text is formatted with the support phone
                            // number as its argument.
                            alert.SetMessage(String.Format(Localize.TextCheckEmail.t(this), User.Instance.GetSupportPhoneNumber()));
                        }

                        alert.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Submit reset password failed");
            }
        }

        private bool ValidateEmail(UserAccount userAccount, EditText email)
        {
            try
            {
                // Any exception makes this return false, which stops the submission.
                ValidationContainer emailValidation = userAccount.ValidateUserNameEmail(email.Text.Trim());
                return _emailUtil.DisplayValidation(emailValidation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate email failed");
                return false;
            }
        }

        private void OnPasswordSubmitCompleted()
        {
            try
            {
                // Leaves the page only after a successful reset, even though this handler is wired
                // only on that path.
                if (_resetComplete)
                {
                    GoBackRequested();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Submit password complete failed");
            }
        }
    }
}
