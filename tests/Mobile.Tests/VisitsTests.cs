/*
 * Walks the visit-history screen for a signed-in user and checks each row action on screen and in
 * visit V102's server record. The actions run in order: confirm, request reschedule, invite a
 * guest with e-mail validation, edit and remove that guest, then cancel. Each step relies on the
 * state left by the one before.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class VisitsTests : AppTest
    {
        /// <summary>
        /// Performs a fresh server lookup on each call, so every assertion sees the current record.
        /// </summary>
        static JsonObject Visit(string id) => global::Server.App.Current.Find("Visits", "PatientVisitIdEncrypted", id);

        [Fact]
        public void Visit_History_Sections_Row_Actions_And_Participants()
        {
            SignIn();
            // Declines a prompt shown after sign-in so the home screen is reachable.
            Host.Dialog("No");
            Host.Click("home_button_recent_visits");
            Assert.Contains("section_title TextView \"Scheduled Visit\"", Screen);
            Assert.Contains("section_title TextView \"Past Visits\"", Screen);
            Assert.Contains("Alex Demo", Screen);

            Host.Click("visit_item_confirm_button");
            Host.Dialog("OK");
            Assert.True((bool)Visit("V102")["IsConfirmed"]);
            // Once the visit is confirmed, its confirm button is no longer rendered.
            Assert.DoesNotContain("visit_item_confirm_button", Screen);
            Host.Click("visit_item_reschedule_button");
            Host.Dialog("Yes");
            Host.Dialog("OK");
            Assert.True((bool)Visit("V102")["RescheduleRequested"]);

            Host.Click("visit_item_add_references_button");
            Host.Click("btnInviteParticipant");
            Host.Type("txtMemberName", "Gran Demo");
            Host.Type("txtMemberEmail", "gran-at-example");
            Host.Click("btnSendInvite");
            // The malformed address is rejected with an inline error, and the later Single check
            // shows no participant was added by this attempt.
            Assert.Contains("error=Please enter a valid e-mail address.", Screen);
            Host.Type("txtMemberEmail", "gran@example.com");
            Host.Click("btnSendInvite");
            // Later checks reuse this array instance, so they pass only if the edit and the
            // removal change it in place.
            var guests = (JsonArray)Visit("V102")["Participants"];
            Assert.Equal("gran@example.com", (string)guests.Single()["ParticipantEmail"]);
            Host.Click("infra_participant_open");
            Host.Type("txtMemberName", "Granny Demo");
            Host.Click("btnSendInvite");
            Assert.Equal("Granny Demo", (string)guests.Single()["ParticipantName"]);
            Host.Click("infra_participant_remove");
            // Removing a guest needs no confirmation dialog.
            Assert.Null(Host.CurrentDialog);
            Assert.Empty(guests);
            Host.Back();

            Host.Click("visit_item_cancel_button");
            Host.Dialog("Yes");
            Host.Dialog("OK");
            Assert.Equal(6, (int)Visit("V102")["VisitStatus"]);
            // A cancelled visit drops out of the history list.
            Assert.DoesNotContain("Alex Demo", Screen);
        }
    }
}
