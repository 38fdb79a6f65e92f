/*
 * Drives the app's deep-link handling end to end through the test host. Each test launches or
 * opens a link dictionary built by Link, then checks the current activity, the rendered screen
 * text and, where it matters, records read through Server.App.Current. The tests cover a
 * scheduled-visit link carried through account creation, launch links checked by issuer and by the
 * state of the app's own request, a feature that waits for sign-in, a repeated click while signed
 * in, and server selection on the splash screen.
 */
using System.Collections.Generic;
using Mobile.Android;
using Mobile.SAL.Common;
using Xunit;

namespace Mobile.Tests
{
    public class DeepLinkTests : AppTest
    {
        /// <summary>
        /// Null when no activity is current, as after backing out of server selection at the end of
        /// this class.
        /// </summary>
        string Activity => Host.CurrentActivity?.GetType().Name;

        /// <summary>
        /// Builds the link payload. "~feature" holds the feature, and each "key=value" argument
        /// adds an entry: the text before the first '=' is the key, and the text after it, up to
        /// any second '=', is the value. For example, "contactId=C300" gives key "contactId" with
        /// value "C300". A repeated key overwrites the earlier value.
        /// </summary>
        static Dictionary<string, object> Link(string feature, params string[] keyValues)
        {
            var link = new Dictionary<string, object> { ["~feature"] = feature };
            foreach (var kv in keyValues) link[kv.Split('=')[0]] = kv.Split('=')[1];
            return link;
        }

        [Fact]
        public void ScheduledVisitLink_CreateAccount_CarriesTheVisitOn()
        {
            Launch(Link("viewscheduledvisit", "contactId=C300", "visitId=V300", "visitToken=SCHED-TOKEN-300"));
            // The link opens a landing screen rather than login, so the visit data has to travel
            // through registration.
            Assert.Equal("ScheduledVisitLandingActivity", Activity);
            Host.Click("buttonCreateAccount");
            Host.Type("txtUserName", "jordang");
            Host.Type("txtPassword", "Secret123");
            Host.Type("txtPasswordConfirmation", "Secret123");
            Host.Check("chkConsent");
            Host.Click("btnNext");
            Host.Click("btnSecurityQuestion1");
            Host.Item("lstQuestions", 0);
            Host.Type("txtQuestion1Response", "Rex");
            Host.Click("btnSecurityQuestion2");
            Host.Item("lstQuestions", 2);
            Host.Type("txtQuestion2Response", "Austin");
            Host.Click("btnCreateAccount");
            // Account creation leads straight into the exam room, so the visit from the link
            // outlived every registration step.
            Assert.Equal("ExamRoomActivity", Activity);
            Assert.Contains("Jordan Guest", Screen);
            // The new user, looked up by user name, is tied on the server to patient P300.
            Assert.Equal("P300", (string)global::Server.App.Current.Find("Users", "UserName", "jordang")["PatientIdEncrypted"]);
        }

        [Fact]
        public void EpicLinks_SignInThroughSso_UnknownServerIsRefused()
        {
            // The same launch code is refused for an issuer the app does not recognise and
            // accepted for the expected one.
            Launch(Link("epicehrlaunch", "launch=EPIC-LAUNCH-1", "iss=https://evil.example.org/epic"));
            Assert.Equal("LoginActivity", Activity);
            Assert.Contains("Unknown identity provider.", Screen);

            Launch(Link("epicehrlaunch", "launch=EPIC-LAUNCH-1", "iss=https://fhir.example.org/epic"));
            Assert.Equal("HomeActivity", Activity);
            Assert.Contains("Welcome, Dana", Screen);

            // The code comes back with the state of the app's own request (Sign in with MyChart), and only then signs in.
            Launch(Link("epicdirectlaunch", "code=EPIC-CODE-1"));
            // A code with no state does not sign in.
            Assert.NotEqual("HomeActivity", Activity);
            Launch();
            Host.Click("Button");
            // The state is the text after "state=" in the external address opened by the sign-in
            // button.
            string state = Host.LastExternal.Data.ToString().Split("state=")[1];
            Launch(Link("epicdirectlaunch", "code=EPIC-CODE-1", "state=" + state));
            Assert.Equal("HomeActivity", Activity);
            // Signing in through the identity provider sets this flag on the user singleton.
            Assert.True(Mobile.BLL.Common.BusinessObjects.User.Instance.UsingIDPAuthorization);
        }

        [Fact]
        public void SdkLink_FlagReachesHome_AfterSignIn()
        {
            // Signed out, the link falls back to login with a toast while the requested feature is
            // held for after sign-in.
            Launch(Link("sdkmessagecenter"));
            Assert.Equal("LoginActivity", Activity);
            Assert.Equal("Please sign in to view your messages.", Host.LastToast);
            Host.Type("loginUserNameText", "demo");
            Host.Type("loginPasswordText", "Demo1234");
            Host.Click("loginSubmitButton");
            // Home took the flag and opened the message centre.
            Assert.Equal("SdkActivity", Activity);
            Assert.Contains("== SdkActivity \"Message Center\" ==", Screen);
        }

        [Fact]
        public void LinkWhileSignedIn_AsksToSignOut_AndTheSameClickTwiceIsIgnored()
        {
            SignIn();
            // Clears any prompt left by SignIn so the link is opened from home.
            if (Host.CurrentDialog != null) Host.Dialog("No");
            // "+click_timestamp" marks the click; reopening with the same value at the end raises
            // no prompt.
            Host.OpenLink(Link("login", "+click_timestamp=42"));
            Assert.Contains("Sign Out Required", Screen);
            Host.Dialog("OK");
            Assert.Equal("HomeActivity", Activity);
            Assert.Null(Host.CurrentDialog);
            Host.OpenLink(Link("login", "+click_timestamp=42"));
            Assert.Equal("HomeActivity", Activity);
            Assert.Null(Host.CurrentDialog);
        }

        [Fact]
        public void ServerSelection_LeavingWithoutOneClosesTheApp_TheChoiceIsKept()
        {
            // The splash flag is static. The finally block restores it and clears the stored
            // server address so other tests start without a selection.
            ZenraTiaApplication.splashScreenEnabled = true;
            try
            {
                Launch();
                Assert.Equal("ServerInstanceSelectActivity", Activity);
                Host.Back();
                // Leaving selection without a choice closes the app, so no activity remains.
                Assert.Null(Activity);

                Launch();
                Host.Item("lvItems", 0);
                Assert.Equal("LoginActivity", Activity);
                Assert.Contains("Select Server", Screen);
                Launch();
                Assert.Equal("LoginActivity", Activity);
                // The choice is stored, so later launches go straight to login with this address.
                Assert.Equal("http://127.0.0.1:5080/", ServiceConfiguration.GetSplashScreenServerUrl());
            }
            finally
            {
                ServiceConfiguration.UpdateSplashScreenServerUrl(null);
                ZenraTiaApplication.splashScreenEnabled = false;
            }
        }
    }
}
