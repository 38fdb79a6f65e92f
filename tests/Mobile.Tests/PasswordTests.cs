/*
 * Covers three password flows: reset through an e-mailed link, a change from the drawer, and the
 * forced change of a temporary password. Each ends by signing in or landing on home, which
 * DismissHomeDialog checks before it clears an optional dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class PasswordTests : AppTest
    {
        void DismissHomeDialog()
        {
            // Asserting the home activity first makes a failed sign-in or change fail here, not on
            // a later click.
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            if (Host.CurrentDialog != null) Host.Dialog("No");
        }

        [Fact]
        public void Reset_By_Email_Then_Link_Sets_New_Password()
        {
            Launch();
            Host.Click("loginResetLoginButton");
            Host.Type("email", "nobody@example.com");
            Host.Click("btnReset");
            // An unknown address gets an error dialog. A known one reports that mail was sent, and
            // the app stays on login.
            Assert.Contains("No account uses that e-mail address", Screen);
            Host.Dialog("OK");
            Host.Type("email", "demo@example.com");
            Host.Click("btnReset");
            Assert.Contains("Please check your email", Screen);
            Host.Dialog("OK");
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);

            // The newest Outbox entry holds the reset token. OpenLink passes the token with the
            // feature name and encrypted user id as link data, which opens ForgotPasswordActivity.
            var mail = global::Server.App.Current.Arr("Outbox").OfType<JsonObject>().Last();
            Host.OpenLink(new Dictionary<string, object> { ["~feature"] = "resetpassword", ["passwordResetToken"] = (string)mail["Token"], ["encryptedUserId"] = "U100" });
            Assert.Equal("ForgotPasswordActivity", Host.CurrentActivity.GetType().Name);
            Host.Select("challenge_questions", 1);
            Host.Type("challenge_answer", "Cat");
            Host.Type("new_password", "Fresh2026");
            Host.Type("new_password_confirm", "Fresh2026");
            Host.Click("btn_reset_password");
            // A wrong security answer blocks the reset. Only the answer is retyped, and success
            // shows a toast and returns to login.
            Assert.Contains("The answer to the security question is not correct.", Screen);
            Host.Dialog("OK");
            Host.Type("challenge_answer", "Rex");
            Host.Click("btn_reset_password");
            Assert.Equal("Your password has been reset.", Host.LastToast);
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);

            // The old password is refused and the new one signs in, showing the reset was stored.
            SignIn("demo", "Demo1234");
            Assert.Contains("The user name or password you entered is incorrect.", Screen);
            SignIn("demo", "Fresh2026");
            DismissHomeDialog();
        }

        [Fact]
        public void Change_Password_From_Drawer_Checks_Fields_Then_Changes()
        {
            SignIn();
            DismissHomeDialog();
            Host.Menu("nav_changePassword");
            Host.Type("txtCurrentPassword", "Demo1234");
            Host.Type("txtNewPassword", "short");
            Host.Type("txtConfirmPassword", "other");
            Host.Click("btnChangePassword");
            // One press shows both errors at once: under 8 characters and not matching.
            Assert.Contains("txtNewPassword EditText \"*****\" error=The password must have at least 8 characters", Screen);
            Assert.Contains("error=The passwords do not match.", Screen);
            Host.Type("txtNewPassword", "Better2026");
            Host.Type("txtConfirmPassword", "Better2026");
            Host.Click("btnChangePassword");
            Assert.Contains("Your password has been changed.", Screen);
            Host.Dialog("OK");
            DismissHomeDialog();

            SignIn("demo", "Better2026");
            DismissHomeDialog();
        }

        [Fact]
        public void Temporary_Password_Must_Be_Changed_Before_Home()
        {
            // Marks the first user's password as temporary through a colon path before sign-in, so
            // sign-in demands a change before home.
            global::Server.App.Current.Set("Users:0:TemporaryPassword", "true");
            SignIn();
            Assert.Contains("Your password must be changed before you continue.", Screen);
            Host.Dialog("OK");
            Host.Type("txtCurrentPassword", "Demo1234");
            Host.Type("txtNewPassword", "Better2026");
            Host.Type("txtConfirmPassword", "Better2026");
            Host.Click("btnChangePassword");
            Host.Dialog("OK");
            DismissHomeDialog();
        }
    }
}
