/*
 * Runs the app end to end against the in-process server and checks how Home shows core-service
 * consults: the count per status that CoreSDKManager reports, the status text on each card, and
 * where the buttons lead. Each test signs in through the login screen and declines the first
 * dialog Home shows. It then drives the screens by view id and reads the rendered Screen text. The
 * second test also changes a consult inside the SDK object after Home has drawn it, finds the
 * failed call in the server's EventLog, and then signs in a second user.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Mobile.BLL.Common.BusinessObjects;
using Xunit;

namespace Mobile.Tests
{
    public class CoreServicesTests : AppTest
    {
        [Fact]
        public void Home_Shows_Consult_Cards_Opens_Message_Center_And_Begins_Video()
        {
            SignIn();
            Host.Dialog("No");
            var sdk = CoreSDKManager.Instance;
            // The five counts are compared as one tuple, so a failure shows all of them together;
            // their order is requested, locked, proposed, canceled, unknown.
            Assert.Equal((1, 2, 1, 1, 1), (sdk.RequestedMessageCount(), sdk.LockedMessageCount(), sdk.ProposedMessageCount(), sdk.CanceledMessageCount(), sdk.UnknownMessageCount()));
            foreach (var status in new[] { "Visit requested", "Video visit with Riley Park is scheduled", "Phone visit with Jordan Reyes is scheduled",
                "Riley Park proposed a visit", "Visit with Jordan Reyes was cancelled", "Visit status unknown" })
                Assert.Contains("statusTextView TextView \"" + status + "\"", Screen);

            // Each button is expected to open its SDK screen, and Back returns to Home before the
            // next button is tried.
            Host.Click("takeActionButton");
            Assert.Contains("== SdkActivity \"Video Consult\" ==", Screen);
            Assert.Contains("with Riley Park", Screen);
            Host.Back();
            Host.Click("messageCenterButton");
            Assert.Contains("== SdkActivity \"Message Center\" ==", Screen);
            Assert.Contains("Started with Riley Park", Screen);
            Host.Back();

            // The eVisit wizard offers the user's own core consult as a service line: picking it requests one.
            Host.Click("home_visit_button_container");
            // Index 1 in the patient dropdown and item 2 in the service-line list are positions in
            // the seeded lists, so reordering the seed changes what these pick.
            Host.Select("eV_patient_dropdown", 1);
            Host.Click("eV_patient_save_button");
            Host.Click("tvServiceLineTextField");
            Host.Item("lvItems", 2);
            // Picking the core consult line ends the wizard back on Home and adds one requested
            // consult, taking the count from 1 to 2.
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            Assert.Equal(2, sdk.RequestedMessageCount());
        }

        [Fact]
        public void SDK_Error_Is_Logged_And_Next_User_Without_Core_Services_Sees_No_Cards()
        {
            SignIn();
            Host.Dialog("No");
            // The platform cancels the video consult after Home showed it.
            var sdk = global::MobileSDK.MobileSDK.GetInstance(Host.Application);
            // Only the SDK's own consult object is changed, not the server, so Home still shows
            // the old card while the start-video call made from it fails.
            sdk.Consults.First(c => c.Status == "Locked" && c.CommunicationMethod == "Video").Status = "Canceled";
            Host.Click("takeActionButton");
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            // Last() reads the newest EventLog entry, so the failed SDK call must be the final
            // event logged before this line.
            var log = global::Server.App.Current.Arr("EventLog").OfType<JsonObject>().Last();
            Assert.Equal("Start Video Consult sdk call failed", (string)log["Message"]);
            Assert.Equal("error", (string)log["Severity"]);

            Host.Menu("nav_logout");
            Host.Dialog("Yes");
            // Sign-out is checked on the SDK object before the second user signs in, without
            // relaunching the app.
            Assert.False(sdk.IsLoggedIn);
            Host.Type("loginUserNameText", "casey");
            Host.Type("loginPasswordText", "Casey1234");
            Host.Click("loginSubmitButton");
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            // The second user is expected to have no core services, so no consult card text may be
            // left over from the first user.
            Assert.DoesNotContain("Behavioral Health Visit", Screen);
        }
    }
}
