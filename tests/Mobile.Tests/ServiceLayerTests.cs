/*
 * Calls the app's business classes against the test server to check how the service layer reports
 * failures, handles its bearer token and picks its server address. The address follows the
 * MOBILE_SERVER_URL environment variable, which tests change between calls to reach a closed port
 * or a missing path. ServiceConfiguration holds process-wide state such as the token and the URL
 * overrides, and the URL test clears its overrides in a finally block. The remaining cases cover
 * pharmacy ordering and filtering and the server's password requirements.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.SAL.Common;
using Mobile.SAL.Common.ServiceAccess;
using Xunit;

namespace Mobile.Tests
{
    // The service layer's error paths and session handling, through the app's own business classes.
    public class ServiceLayerTests : AppTest
    {
        /// <summary>
        /// Loopback port 9, where a connection is expected to fail.
        /// </summary>
        const string DeadServer = "http://127.0.0.1:9/";

        [Fact]
        public async Task Unreachable_Or_Wrong_Server_Fails_With_A_Message_And_Sign_In_Shows_It()
        {
            // Kept so the real address can be restored for the screen part of the test.
            string url = Environment.GetEnvironmentVariable("MOBILE_SERVER_URL");
            Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", DeadServer);
            var down = await new UserAccount().LogIn("demo", "Demo1234", "1.0.0", false, null);
            Assert.False(down.Successful);
            // A connection failure comes back as code service_unavailable with a non-blank
            // message, and no user is signed in.
            Assert.Equal("service_unavailable", down.Messages[0].Code);
            Assert.False(string.IsNullOrWhiteSpace(down.Messages[0].Message));
            Assert.False(User.Instance.IsLoggedIn);

            // A path the server lacks yields an HTTP 404, reported as http_404.
            Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", url + "no-such-path/");
            var lost = await new UserAccount().LogIn("demo", "Demo1234", "1.0.0", false, null);
            Assert.False(lost.Successful);
            Assert.Equal("http_404", lost.Messages[0].Code);

            Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", url);
            Launch();
            // The app starts against the real server, and only the later login call uses the dead
            // address. The login screen stays open, shows "Sign In Failed", and stores no token.
            Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", DeadServer);
            Host.Type("loginUserNameText", "demo");
            Host.Type("loginPasswordText", "Demo1234");
            Host.Click("loginSubmitButton");
            Assert.Contains("Sign In Failed", Screen);
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);
            Assert.Null(ServiceConfiguration.BearerAuthToken);
        }

        [Fact]
        public async Task Signed_In_Calls_Carry_The_Bearer_Token_A_Stale_One_Gets_The_Servers_Message_Logout_Drops_It()
        {
            Assert.True((await new UserAccount().LogIn("demo", "Demo1234", "1.0.0", false, null)).Successful);
            Assert.True((await UserAccount.GetBearerTokenRequest()).Successful);
            User.Instance.Password = "no-longer-valid";   // only the token can authorize now
            // This succeeds even though the password was replaced, so the token alone authorized
            // it.
            var visits = await Visit.GetActiveVisits();
            Assert.True(visits.Successful);
            Assert.NotEmpty(User.Instance.ActiveVisits);

            // An unknown token gets auth_required, and the server's own text is passed through as
            // the message.
            ServiceConfiguration.BearerAuthToken = "stale-token";
            var stale = await Visit.GetActiveVisits();
            Assert.False(stale.Successful);
            Assert.Equal("auth_required", stale.Messages[0].Code);
            Assert.Equal("Please sign in again.", stale.Messages[0].Message);

            // Logout clears both the stored token and the signed-in state.
            User.Instance.Logout();
            Assert.Null(ServiceConfiguration.BearerAuthToken);
            Assert.False(User.Instance.IsLoggedIn);
        }

        [Fact]
        public void Server_Url_Test_Override_Beats_Invite_Beats_Splash_Choice_Beats_Environment()
        {
            // Each assignment outranks the ones before it: environment, then splash choice, then
            // invite, then test override. A URL without a trailing slash comes back with one
            // added.
            Launch();
            try
            {
                Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", "http://env.example.org");
                Assert.Equal("http://env.example.org/", ServiceConfiguration.ServerUrl);
                ServiceConfiguration.UpdateSplashScreenServerUrl("http://splash.example.org/");
                Assert.Equal("http://splash.example.org/", ServiceConfiguration.ServerUrl);
                ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = "http://invite.example.org";
                Assert.Equal("http://invite.example.org/", ServiceConfiguration.ServerUrl);
                ServiceConfiguration.UpdateTestServerUrl("http://test.example.org/");
                Assert.Equal("http://test.example.org/", ServiceConfiguration.ServerUrl);

                // Without the splash-screen picker the stored choice is not used at the next start.
                ServiceConfiguration.UpdateTestServerUrl(null);
                ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = null;
                // With false, the stored splash choice is ignored and the environment address
                // applies. With true it is loaded again, so the earlier
                // UpdateSplashScreenServerUrl call stored it.
                ServiceConfiguration.LoadSplashScreenServerUrl(false);
                Assert.Equal("http://env.example.org/", ServiceConfiguration.ServerUrl);
                ServiceConfiguration.LoadSplashScreenServerUrl(true);
                Assert.Equal("http://splash.example.org/", ServiceConfiguration.ServerUrl);
            }
            finally
            {
                // Clears all three overrides so later tests fall back to the environment address.
                ServiceConfiguration.UpdateTestServerUrl(null);
                ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = null;
                ServiceConfiguration.UpdateSplashScreenServerUrl(null);
            }
        }

        [Fact]
        public async Task Pharmacies_Outside_The_Visit_State_Come_Last_And_Retail_Filter_Keeps_Mail_Order_Only_For_A_State()
        {
            // Gives P100 pharmacy ids 4, 1, 5 before sign-in. With RestrictToState "CA" the result
            // order differs from that stored order.
            global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P100")["PharmacyIds"] = new JsonArray(4, 1, 5);
            Assert.True((await new UserAccount().LogIn("demo", "Demo1234", "1.0.0", false, null)).Successful);
            var pharmacy = new PatientPharmacy { RestrictToState = "CA" };
            Assert.True((await pharmacy.SearchByPatient("P100")).Successful);
            Assert.Equal(new[] { "MailMeds", "Market Street Pharmacy", "Empire Pharmacy" }, pharmacy.PatientPharmacies.Select(p => p.Name));

            var retail = new PharmacyService.PharmacyFilterByType(PharmacyService.PHARMACY_FILTER_BY_TYPE.Retail, "Retail");
            var mail = new PharmacyService.PharmacyFilterByType(PharmacyService.PHARMACY_FILTER_BY_TYPE.MailOrder, "Mail order");
            // With a state set, Retail also keeps the mail-order pharmacy. Without a state, Retail
            // drops it and MailOrder keeps only it.
            foreach (var (state, filter, names) in new[] { ("CA", retail, "MailMeds,Market Street Pharmacy,Empire Pharmacy"),
                (null, retail, "Market Street Pharmacy,Empire Pharmacy"), (null, mail, "MailMeds") })
            {
                pharmacy.RestrictToState = state;
                // SearchResults is refilled from PatientPharmacies before each filter, so one
                // row's filtering does not carry into the next.
                pharmacy.SearchResults = pharmacy.PatientPharmacies.ToList();
                pharmacy.FilterResults(filter);
                Assert.Equal(names, string.Join(",", pharmacy.SearchResults.Select(p => p.Name)));
            }
        }

        [Fact]
        public async Task Server_Password_Requirements_Report_The_First_One_Not_Met()
        {
            // The requirements come from the server. Each failing row reports only the first unmet
            // one: "12345678" is long enough but has no letter, and "abcdefgh" has letters but no
            // number.
            var options = await Registration.StartCreateAccount();
            Assert.True(options.Successful);
            var registration = new Registration { PasswordRequirements = options.PasswordRequirements };
            foreach (var (password, message) in new[] { ("abc1", "At least 8 characters"), ("12345678", "At least one letter"),
                ("abcdefgh", "At least one number"), ("abcdefg1", null) })
                Assert.Equal(message, registration.ValidateCreateAccountPassword(password).GetErrorMessages().SingleOrDefault()?.Message);
        }
    }
}
