/*
 * Launching without signing in opens the login screen, with the user name field and the
 * create-account button.
 */
using Xunit;

namespace Mobile.Tests
{
    public class LaunchTests : AppTest
    {
        [Fact]
        public void Launcher_Shows_SignIn_Screen()
        {
            Launch();
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);
            Assert.Contains("loginUserNameText", Screen);
            Assert.Contains("buttonCreateAccount", Screen);
        }
    }
}
