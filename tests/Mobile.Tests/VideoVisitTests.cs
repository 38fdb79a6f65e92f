/*
 * Drives the app end to end through a host harness and checks both the rendered screen text and
 * visit V200's record on the in-process server. The first test signs in as a patient and enters
 * the waiting room. It uses the call-back, photo-upload and participants panels, then simulates
 * remote users joining to exercise the call controls before ending the visit. The second test
 * launches as a guest through a participant-token feature link, then signs in as the patient and
 * cancels. Steps within each test rely on the state left by the steps before them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DORVINIX.Mobile.Core;
using Mobile.Android;
using Xunit;

namespace Mobile.Tests
{
    public class VideoVisitTests : AppTest
    {
        /// <summary>
        /// Expression-bodied, so every access runs a fresh lookup in the server's Visits collection
        /// and reflects changes made by earlier steps.
        /// </summary>
        static JsonObject V200 => global::Server.App.Current.Find("Visits", "PatientVisitIdEncrypted", "V200");
        static VideoManager Video => VideoManager.Instance;

        /// <summary>
        /// Simulates a remote participant joining by video id, routed through Host.Run like the tap
        /// sequence further down.
        /// </summary>
        void Join(string videoId) => Host.Run(() => Video.JoinRemoteUser(videoId));

        [Fact]
        public void Waiting_Room_Then_Provider_Joins_Call_Controls_And_End_Call()
        {
            SignIn("casey", "Casey1234");
            Host.Click("home_button_recent_visits");
            Host.Item("recentvisits_recyclerView", 1);
            Assert.Contains("txtPatientsWaiting TextView \"You are next\"", Screen);
            Assert.Contains("advertisement_video_view CustomVideoView https://zenratia.example.org/ads/welcome.mp4", Screen);

            Host.Click("call_back_layout");
            Host.Type("EditText", "4155550199");
            Host.Dialog("OK");
            // The number typed into the call-back dialog is stored on the visit record.
            Assert.Equal("4155550199", (string)V200["VisitPhoneNumber"]);
            Host.Click("upload_photos_layout");
            Host.Dialog("Take Photo with Camera");
            Host.Dialog("OK");
            Assert.Single((JsonArray)V200["Images"]);
            Host.Click("participants_layout");
            Assert.Contains("infra_participant_name TextView \"Gran Case\"", Screen);
            // Local video is not published while the patient is only waiting.
            Assert.False(Video.PublishingVideo);

            Join("2");
            Assert.Contains("remote_video ParticipantVideoView video=[Dr. Maya Lin, MD connected video audio]", Screen);
            Host.Dialog("OK");
            // Dismissing the dialog after the provider joins turns on video, audio and
            // speakerphone together and moves the visit status to 3.
            Assert.True(Video.PublishingVideo && Video.PublishingAudio && Video.SpeakerphoneEnabled);
            Assert.Equal(3, (int)V200["VisitStatus"]);
            Host.Click("audioButton");
            Assert.False(Video.PublishingAudio);
            Host.Click("videoButton");
            Assert.False(Video.PublishingVideo);
            // Captures the current camera first, so the check holds whichever camera was active at
            // the start.
            bool front = Video.UsingFrontCamera;
            Host.Click("btnCamera");
            Assert.NotEqual(front, Video.UsingFrontCamera);
            Join("11");
            // Two taps on the family thumbnail swap it into the main remote view, which is why the
            // second joined user then appears there.
            Host.Run(() => { var v = Host.FindView("thumbnail_video_family"); v.PerformTap(); v.PerformTap(); }); // double tap swaps
            Assert.Contains("remote_video ParticipantVideoView video=[Gran Case connected video audio]", Screen);

            Host.Click("btnPhone");
            Host.Dialog("End Visit");
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
        }

        [Fact]
        public void Guest_Ends_On_Exam_Complete_And_Patient_Cancel_Cancels_On_Server()
        {
            // The feature key and participant token open the exam room directly, with no sign-in,
            // and mark the guest as connected on the server.
            Launch(new Dictionary<string, object> { ["~feature"] = "connectparticipant", ["participantToken"] = "GUEST-TOKEN-1" });
            Assert.Equal("ExamRoomActivity", Host.CurrentActivity.GetType().Name);
            Assert.Equal("G200", ZenraTiaApplication.CurrentParticipantIdEncrypted);
            Assert.True((bool)((JsonArray)V200["Participants"]).Single()["IsConnected"]);
            Join("2");
            Assert.Contains("remote_video ParticipantVideoView video=[Dr. Maya Lin, MD connected video audio]", Screen);
            Host.Click("btnPhone");
            Host.Dialog("End Visit");
            // A guest who ends the call lands on the exam-complete screen, while the patient in
            // the first test returns home.
            Assert.Equal("ExamCompleteActivity", Host.CurrentActivity.GetType().Name);

            SignIn("casey", "Casey1234");
            Host.Click("home_button_recent_visits");
            Host.Item("recentvisits_recyclerView", 1);
            Host.Click("doctor_bio_layout");
            Host.Dialog("Yes");
            Host.Dialog("OK");
            // Cancelling from the doctor-bio panel sets status 6 on the server.
            Assert.Equal(6, (int)V200["VisitStatus"]);
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
        }
    }
}
