/*
 * Drives the login screen through Host. It checks the alerts for a missing and a wrong password,
 * submitting with the Enter key, logout, the remembered user name after relaunch, and the help
 * link. The second test sets the server's Android version data and expects a forced upgrade.
 */
using Xunit;

namespace Mobile.Tests
{
    public class SignInTests : AppTest
    {
        [Fact]
        public void SignIn_Remembers_UserName_Help_And_Logout()
        {
            Launch();
            // Checked before signing in, so the relaunch later shows "demo" already filled in.
            Host.Check("rememberUsernameCheckBox");
            Host.Type("loginUserNameText", "demo");
            Host.Click("loginSubmitButton");
            Assert.Contains("Please enter your user name and password.", Screen);
            Host.Dialog("OK");

            Host.Type("loginPasswordText", "wrong-password");
            Host.Click("loginSubmitButton");
            Assert.Contains("The user name or password you entered is incorrect.", Screen);
            Host.Dialog("OK");
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);

            Host.Type("loginPasswordText", "Demo1234");
            // Enter on the password field submits just as the button does.
            Host.Enter("loginPasswordText");
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            Assert.Contains("Welcome, Dana", Screen);
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Menu("nav_logout");
            Host.Dialog("Yes");
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);

            Launch();
            Assert.Contains("loginUserNameText EditText \"demo\"", Screen);
            Host.Click("helpImageView");
            Assert.Equal("WebViewActivity", Host.CurrentActivity.GetType().Name);
            Assert.Contains("/login/support", Screen);
        }

        [Fact]
        public void Newer_Minimum_Version_Forces_Upgrade()
        {
            global::Server.App.Current.Set("AppVersions:Android:Version", "2.1.0");
            global::Server.App.Current.Set("AppVersions:Android:MinimumSupportedVersion", "2.0.0");
            Launch();
            Assert.Contains("Versions older than 2.0.0 are no longer supported", Screen);
            // With no Cancel button the dialog cannot be dismissed. "Upgrade" sends an external
            // intent with a "details?id=" link and leaves no activity open.
            Assert.DoesNotContain("[Cancel]", Screen);
            Host.Dialog("Upgrade");
            Assert.Contains("details?id=", Host.ExternalIntents[0].Data.ToString());
            Assert.Empty(Host.Activities);
        }
    }
}
