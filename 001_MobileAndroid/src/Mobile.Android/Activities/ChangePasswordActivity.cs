/*
 * Collects the current, new and confirmation passwords, validates all three, sends them to
 * UserAccount.ChangePassword and reports the result. ValidateFields runs before any network call.
 * On success, the result is set and the screen finishes only after the user dismisses the alert,
 * so a caller waiting on the result receives it at that moment. Failures show the server's
 * messages and keep the screen open.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // Change the signed-in user's password; when sign-in required it, returns Ok to LoginActivity.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ChangePasswordActivity : BaseActivity
    {
        private EditText _txtCurrentPassword;
        private EditText _txtNewPassword;
        private EditText _txtConfirmPassword;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                SetContentViewWithToolbar(Resource.Layout.activity_change_password, Resource.Id.cpToolbar, Resource.String.change_password_title);

                _txtCurrentPassword = FindViewById<EditText>(Resource.Id.txtCurrentPassword);
                _txtNewPassword = FindViewById<EditText>(Resource.Id.txtNewPassword);
                _txtConfirmPassword = FindViewById<EditText>(Resource.Id.txtConfirmPassword);
                FindViewById<Button>(Resource.Id.btnChangePassword).Click += async (sender, e) => await OnChangePasswordClicked();
            }
            catch (Exception ex)
            {
                // A load failure opens the error page; this activity itself is not finished.
                Logger.Instance.Error(ex, "Failed to load change password page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp; so that every field is validated and shows its own
        /// error in one pass; for example, an empty current password and a mismatched confirmation
        /// both appear, and the method returns false.
        /// </summary>
        private bool ValidateFields()
        {
            bool valid = UIHelper.DisplayValidationErrorForEditText(this, _txtCurrentPassword, UserAccount.ValidateCurrentPassword(_txtCurrentPassword.Text));
            valid &= UIHelper.DisplayValidationErrorForEditText(this, _txtNewPassword, UserAccount.ValidateNewPassword(_txtNewPassword.Text));
            // The confirmation is compared with the new password exactly as typed, with no
            // trimming.
            valid &= UIHelper.DisplayValidationErrorForEditText(this, _txtConfirmPassword, UserAccount.ValidateConfirmPassword(_txtConfirmPassword.Text, _txtNewPassword.Text));
            return valid;
        }

        private async Task OnChangePasswordClicked()
        {
            try
            {
                UIHelper.HideSoftKeyboard(this);
                if (!ValidateFields())
                {
                    return;
                }

                ServiceResponse response;
                using (new ProgressView(this, GetString(Resource.String.change_password_title), GetString(Resource.String.change_password_progress)))
                {
                    // All three fields are sent to the server, including the confirmation.
                    response = await new UserAccount().ChangePassword(_txtCurrentPassword.Text, _txtNewPassword.Text, _txtConfirmPassword.Text);
                }

                if (response.Successful)
                {
                    MessageAlert.ShowAlertOk(this, Resource.String.change_password_title, Resource.String.change_password_success, () =>
                    {
                        // The result is set before Finish so that it is delivered to the activity
                        // that started this one.
                        SetResult(Result.Ok);
                        Finish();
                    });
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.change_password_failed_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                // Only logged; no alert is shown and the screen stays as it was.
                Logger.Instance.Error(ex, "Change password failed");
            }
        }
    }
}
