/*
 * Drives the eVisit request wizard through the host UI and checks both the screens and the server
 * store's Visits records. EVisitSteps holds the shared path: ToMedical walks the patient step,
 * ToPharmacy extends it through the medical step, and Visit and Entered read back the newest
 * stored visit for a patient. Visit uses Last, so it throws when the patient has no stored visit.
 * Each test signs in first and then reuses these steps or walks the steps itself. It ends by
 * checking the activity reached and the stored visit. One test sets a server billing flag mid-flow
 * and another edits a stored visit before signing in, so the order of those steps matters.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Android.Host;
using Xunit;

namespace Mobile.Tests
{
    // The eVisit wizard's steps as a user walks them (shared with PharmacyTests).
    static class EVisitSteps
    {
        /// <summary>
        /// Returns the runtime type name of the current activity, so assertions can name screens
        /// such as "ExamRoomActivity" as plain strings.
        /// </summary>
        public static string ActivityName(this AndroidHost h) => h.CurrentActivity.GetType().Name;

        // Home visit button -> patient step (Dana, California, Urgent Care, video, last visit, invited family member) -> medical step.
        public static void ToMedical(AndroidHost h)
        {
            // The guard lets the step run whether or not the home screen opened a dialog after
            // sign-in.
            if (h.CurrentDialog != null) h.Dialog("No");
            h.Click("home_visit_button_container");
            // Patient dropdown index 1 and then the first service line item; the tests later read
            // the visit back under P100 with service line SL1.
            h.Select("eV_patient_dropdown", 1);
            h.Click("eV_patient_save_button");
            h.Click("tvServiceLineTextField");
            h.Item("lvItems", 0);
            h.Check("rbVideo");
            h.Click("eV_patient_save_button");
            h.Click("tvLastVisitTextField");
            h.Dialog("2026-11-01");
            h.Click("eV_patient_save_button");
            h.Click("tvInviteTextField");
            h.Type("txtMemberName", "Pat Family");
            h.Type("txtMemberEmail", "pat@example.com");
            h.Click("btnSendInvite");
            Assert.Contains("pat@example.com", h.Screen());
            // The same save button ends each patient sub-step, so it is pressed four times in all
            // (patient, service line, last visit, invite).
            h.Click("eV_patient_save_button");
            // Reaching the Medical toolbar is this step's postcondition, which ToPharmacy and the
            // tests build on.
            Assert.Contains("evToolbar Toolbar title=\"Medical\"", h.Screen());
        }

        // Medical step: a photo, the reason and the questions -> pharmacy step.
        public static void ToPharmacy(AndroidHost h)
        {
            // Builds on ToMedical, so the caller must already be signed in on the home screen.
            ToMedical(h);
            // One picture added with "Take Photo" is why the stored visit's Images array later
            // holds exactly one entry.
            h.Item("rv_evisit_add_pictures", 0);
            h.Dialog("Take Photo");
            // A reason must be picked here, because saving without one keeps the wizard on
            // Medical, as the second test shows.
            h.Select("spn_evisit_medical_reason", 1);
            h.Select("spn_Pregnancy", 2);
            h.Select("spn_Breastfeeding", 2);
            h.Check("rb_pcpYes");
            h.Click("btn_save_and_continue");
            Assert.Contains("evToolbar Toolbar title=\"Pharmacy\"", h.Screen());
        }

        // The visit this test requested (the newest of the patient's); whether it went through the waiting room (on to the exam).
        public static JsonObject Visit(string patientId) => global::Server.App.Current.Arr("Visits").OfType<JsonObject>()
            .Last(v => (string)v["PatientIdEncrypted"] == patientId);
        /// <summary>
        /// True only when EnteredWaitingRoom is present and the VisitStatus read through Json.L is
        /// 2 or 3. It is false if EnteredWaitingRoom is missing, or if the status is 0, as a later
        /// test sets it.
        /// </summary>
        public static bool Entered(JsonObject v) => v["EnteredWaitingRoom"] != null && global::Server.Json.L(v, "VisitStatus") is 2 or 3;
    }

    public class EVisitTests : AppTest
    {
        [Fact]
        public void Request_Visit_With_Coupon_To_Zero_Fee_Enters_Waiting_Room()
        {
            // The coupon takes the $40.00 copay to zero, so the visit starts with no card and no
            // insurance.
            SignIn();
            EVisitSteps.ToPharmacy(Host);
            Host.Item("lstPharmaciesList", 0);
            Host.Click("btnSaveAndContinue");
            Host.Item("rvInsuranceOptions", 1);   // continue without insurance
            Assert.Contains("Your copay for this visit is $40.00", Screen);
            Host.Type("txt_couponCode", "FREEVISIT");
            Host.Click("btn_applyCoupon");
            Assert.Contains("Coupon accepted: FREEVISIT", Screen);
            Host.Dialog("OK");
            // The fee screen is only reached after the coupon dialog is closed with "OK".
            Host.Click("btnSaveAndContinue");
            Assert.Contains("There is no fee for this visit.", Screen);
            Assert.Contains("Market Street Pharmacy", Screen);
            Host.Check("chk_consent_to_treatment");
            Host.Click("start_visit_button");

            // Landing on ExamRoomActivity is the visible sign of entry. The store checks then
            // confirm what each step saved: service line SL1, the first listed pharmacy (id 1), no
            // insurance id and the one photo.
            Assert.Equal("ExamRoomActivity", Host.ActivityName());
            var visit = EVisitSteps.Visit("P100");
            Assert.True(EVisitSteps.Entered(visit));
            Assert.Equal("SL1", (string)visit["ServiceLineId"]);
            Assert.Equal(1, global::Server.Json.L(visit, "PharmacyId"));
            Assert.Null((string)visit["PatientInsuranceId"]);
            Assert.Single((JsonArray)visit["Images"]);
        }

        /// <summary>
        /// Covers two failure paths in one run. The medical step rejects a save with no reason, and
        /// starting the visit with the card on file is declined until the server's BillingPaid flag
        /// is set.
        /// </summary>
        [Fact]
        public void Missing_Reason_Blocks_Step_And_Card_Fee_Is_Declined_Unless_Billing_Pays()
        {
            SignIn();
            EVisitSteps.ToMedical(Host);
            // Pressing save before any reason is chosen shows the reason message and leaves the
            // toolbar on Medical.
            Host.Click("btn_save_and_continue");
            Assert.Contains("tv_evisit_medical_validation_reason TextView \"Please select the reason for your visit.\"", Screen);
            Assert.Contains("evToolbar Toolbar title=\"Medical\"", Screen);

            Host.Select("spn_evisit_medical_reason", 1);
            Host.Select("spn_Pregnancy", 2);
            Host.Select("spn_Breastfeeding", 2);
            // The primary care answer is "No" here, while ToPharmacy answers "Yes"; either lets
            // the step continue.
            Host.Check("rb_pcpNo");
            Host.Click("btn_save_and_continue");
            Host.Item("lstPharmaciesList", 0);
            Host.Click("btnSaveAndContinue");
            // The second continue is pressed without choosing an insurance option, after which the
            // card on file appears.
            Host.Click("btnSaveAndContinue");
            Assert.Contains("txt_card_number TextView \"Visa **** 1111\"", Screen);
            Host.Click("btnChangeInsurance");
            Assert.Contains("evToolbar Toolbar title=\"Payment\"", Screen);
            Host.Click("btnSaveAndContinue");
            Host.Check("chk_consent_to_treatment");
            Host.Click("start_visit_button");
            // A declined payment keeps the wizard open as EVisitActivity, and the newest visit
            // must not count as entered.
            Assert.Contains("Your payment was declined. Please use another card.", Screen);
            Assert.Equal("EVisitActivity", Host.ActivityName());
            Assert.False(EVisitSteps.Entered(EVisitSteps.Visit("P100")));

            Host.Dialog("OK");
            // BillingPaid is set on the server app only after the decline dialog is closed. The
            // retry presses start_visit_button again from the same screen, without refilling any
            // step.
            global::Server.App.BillingPaid = true;
            Host.Click("start_visit_button");
            Assert.Equal("ExamRoomActivity", Host.ActivityName());
            Assert.True(EVisitSteps.Entered(EVisitSteps.Visit("P100")));
        }

        /// <summary>
        /// Walks the patient step by hand instead of calling ToMedical, because it picks location
        /// index 2, service line index 1 and a provider. That service line is covered, so no
        /// pharmacy and no card are used.
        /// </summary>
        [Fact]
        public void Zero_Copay_Service_Line_With_Chosen_Provider_Needs_No_Card()
        {
            SignIn();
            // Answers "No" without the guard ToMedical uses, so this test expects the home dialog
            // to be open after sign-in.
            Host.Dialog("No");
            Host.Click("home_visit_button_container");
            Host.Select("eV_patient_dropdown", 1);
            Host.Click("eV_patient_save_button");
            Host.Click("tvLocationTextField");
            Host.Item("lvItems", 2);
            Assert.Contains("label TextView \"New York\"", Screen);
            Host.Click("tvServiceLineTextField");
            Host.Item("lvItems", 1);
            Host.Click("eV_patient_save_button");
            Host.Click("tvProviderTextField");
            Host.Item("listView1", 0);
            Assert.Contains("label TextView \"Dr. Ruth Okafor, PsyD\"", Screen);
            Host.Click("eV_patient_save_button");
            Host.Click("tvLastVisitTextField");
            Host.Dialog("2026-10-01");
            Host.Click("eV_patient_save_button");
            // The second save in a row passes the invite sub-step without inviting anyone.
            Host.Click("eV_patient_save_button");
            Host.Select("spn_evisit_medical_reason", 1);
            Host.Click("btn_save_and_continue");
            Host.Check("rbContinueWithoutPharmacy");
            Host.Click("btnSaveAndContinue");
            // On the covered service line, the payment step shows a coverage message instead of a
            // copay, and the consent text is specific to that service line.
            Assert.Contains("This visit is covered by your plan.", Screen);
            Host.Click("btnSaveAndContinue");
            Assert.Contains("I consent to receive behavioral health care by video.", Screen);
            Host.Check("chk_consent_to_treatment");
            Host.Click("start_visit_button");

            Assert.Equal("ExamRoomActivity", Host.ActivityName());
            var visit = EVisitSteps.Visit("P100");
            Assert.True(EVisitSteps.Entered(visit));
            // The provider picked as the first item of listView1 is stored on the visit as D102.
            Assert.Equal("D102", (string)visit["ProviderIdEncrypted"]);
        }

        [Fact]
        public void Scheduled_Visit_Connect_Runs_Short_Flow_To_Waiting_Room()
        {
            // V101 is edited in the store before SignIn, so the home pager loads it with status 0
            // and service line SL1.
            var v101 = global::Server.App.Current.Find("Visits", "PatientVisitIdEncrypted", "V101");
            v101["VisitStatus"] = 0;           // not yet confirmed: the short flow asks for payment
            v101["ServiceLineId"] = "SL1";
            SignIn();
            Host.Dialog("No");
            Host.Select("HomeUpcomingVisitPager", 1);
            Assert.Contains("Sam Demo", Screen);
            Host.Click("HomeUpcomingVisit_connect");

            // Connecting to the unconfirmed visit opens VisitPaymentActivity instead of the
            // wizard. A coupon plus insurance option 0 then lead straight to the exam room.
            Assert.Equal("VisitPaymentActivity", Host.ActivityName());
            Host.Type("txt_couponCode", "FREEVISIT");
            Host.Click("btn_applyCoupon");
            Host.Dialog("OK");
            Host.Item("rvInsuranceOptions", 0);
            Host.Click("btnSaveAndContinue");

            Assert.Equal("ExamRoomActivity", Host.ActivityName());
            // The check reads the v101 object fetched from the store at the start of the test.
            Assert.True(EVisitSteps.Entered(v101));
        }
    }
}
