/*
 * Drives the patient profile screens through Host and checks two things: the text that Screen
 * shows, and what the server store holds, read back through Patient. The first test edits an
 * existing dependent. It covers the unsaved-changes prompt, a rejected ZIP that leaves the stored
 * value alone, a save confirmed over a shared email, and then adding and removing a photo. The
 * second test seeds a listed unregistered patient before sign-in, walks the setup wizard one
 * activity at a time, and then adds and activates one more dependent by hand. Each step relies on
 * the screen the previous one left open, so the order of Host calls matters.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class ProfileTests : AppTest
    {
        /// <summary>
        /// Returns the record in the server's "Patients" collection whose PatientIdEncrypted equals
        /// id. Reading it after a save shows what reached the server, not just what the form
        /// displays.
        /// </summary>
        static JsonObject Patient(string id) => global::Server.App.Current.Find("Patients", "PatientIdEncrypted", id);

        [Fact]
        public void Patient_Details_Are_Saved_And_Photo_Uploaded_And_Removed()
        {
            SignIn();
            // If a dialog is open right after sign-in, answering "No" closes it so the next click
            // reaches the home screen.
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Click("home_button_dependents");
            Host.Item("dependentsList", 0);
            Assert.Contains("txtName TextView \"Insurance\"", Screen);
            Assert.Contains("Select an option for Dana Demo", Screen);
            Host.Item("rvPatientOptions", 0);
            // The first entry of rvPatientOptions opens the details form prefilled with the stored
            // address.
            Assert.Contains("txt_street_1 EditText \"100 Market St\"", Screen);
            Host.Type("txt_height", "6");
            Host.Back();
            // Leaving with a typed but unsaved height raises the prompt. After Cancel the test
            // reopens the form from the options list, so later typing starts from stored values.
            Assert.Contains("You have unsaved changes.", Screen);
            Host.Dialog("Cancel");
            Host.Item("rvPatientOptions", 0);

            Host.Type("txt_zip", "12");
            Host.Click("btn_save");
            Assert.Contains("txt_zip_error TextView \"The ZIP code must have 5 digits.\"", Screen);
            // The two-digit ZIP fails validation, so the server's ZipCode still holds 94105.
            Assert.Equal("94105", (string)Patient("P100")["Contact"]["ZipCode"]);

            Host.Type("txt_zip", "94110");
            Host.Type("txt_street_1", "200 Pine St");
            Host.Type("txt_mobile_phone", "4155550199");
            Host.Select("spn_language", 2);
            Host.Type("txt_height", "5");
            Host.Type("txt_height_inches", "8");
            Host.Type("txt_weight", "150");
            Host.Type("txt_email", "alex@example.com");
            Host.Click("btn_save");
            // The shared email needs confirming, and the contact is read back only after "Yes".
            Assert.Contains("The email address alex@example.com is used by another account.", Screen);
            Host.Dialog("Yes");
            var contact = Patient("P100")["Contact"];
            // Height is stored in inches: 5 feet and 8 inches give 5 × 12 + 8 = 68. The chosen
            // spinner position 2 comes back as PatientLanguageId 2.
            Assert.Equal(("200 Pine St", "94110", "alex@example.com", 2L, 68L, 150L), ((string)contact["Address1"], (string)contact["ZipCode"],
                (string)contact["EmailAddress"], (long)contact["PatientLanguageId"], (long)contact["StatedHeight"], (long)contact["StatedWeight"]));
            Host.Back();
            Host.Item("rvPatientOptions", 0);
            Assert.Contains("txt_street_1 EditText \"200 Pine St\"", Screen);
            Assert.Contains("spn_language Spinner selection=2 \"Spanish\"", Screen);
            // Ten bare digits typed earlier come back formatted as (415) 555-0199 when the form
            // reopens.
            Assert.Contains("txt_mobile_phone EditText \"(415) 555-0199\"", Screen);

            Host.Click("btn_change_profile_picture");
            Host.Dialog("Choose from Gallery");
            // The gallery choice sets ProfilePicture on the server record. Removal is checked
            // through ProfilePictureUrl being null.
            Assert.NotNull((string)Patient("P100")["ProfilePicture"]);
            Assert.Contains("img_profile_picture ImageViewAsync image=Bitmap", Screen);
            Host.Click("btn_change_profile_picture");
            Host.Dialog("Remove Photo");
            Assert.Null((string)Patient("P100")["ProfilePictureUrl"]);
        }

        [Fact]
        public void Activating_A_Listed_Patient_Runs_The_Setup_Wizard_Then_Offers_The_Other_Listed_Dependents()
        {
            // Seeds unregistered dependent P104 (Max) for user "demo" before sign-in, so the
            // server lists him among the dependents shown after activation.
            global::Server.App.Current.Add("UnregisteredDependents", new JsonObject { ["PatientIdEncrypted"] = "P104", ["ContactId"] = "C104", ["FirstName"] = "Max",
                ["LastName"] = "Demo", ["DateOfBirth"] = "2018-01-02T00:00:00", ["Gender"] = "M", ["Relationship"] = "Child", ["UserName"] = "demo", ["RelationshipId"] = 3 });
            SignIn();
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Click("home_button_dependents");
            Host.Menu("action_add");
            Host.Item("patientRecyclerView", 0);
            // Accepting consent opens PatientDetailsActivity for the first listed patient, which
            // the later checks show to be P103.
            Host.Dialog("I Agree");
            Assert.Equal("PatientDetailsActivity", Host.CurrentActivity.GetType().Name);
            Host.Type("txt_height", "4");
            Host.Type("txt_weight", "80");
            Host.Type("txt_street_1", "1 Elm St");
            Host.Type("txt_city", "Oakland");
            Host.Select("spn_state", 5);
            Host.Type("txt_zip", "94607");
            Host.Click("btn_save");
            // Saving without a language shows the language error. Once a language is picked, the
            // save clears MustUpdateProfile on P103.
            Assert.Contains("txt_language_error TextView \"Please select a preferred language.\"", Screen);
            Host.Select("spn_language", 1);
            Host.Click("btn_save");
            Assert.False((bool)Patient("P103")["MustUpdateProfile"]);

            // The "#0" and "#1" suffixes address the first and second demographics buttons. The
            // second question takes picks at positions 1 and 4; the screen joins them as "Asian,
            // White" and the server stores "Asian|White".
            Host.Click("demographics_value#0");
            Host.Item("rvDialogItems", 1);
            Host.Click("demographics_value#1");
            Host.Item("rvDialogItems", 1);
            Host.Item("rvDialogItems", 4);
            Host.Dialog("Close");
            Assert.Contains("demographics_value Button \"Asian, White\"", Screen);
            Host.Click("btnNext");
            Assert.Equal("Asian|White", (string)Patient("P103")["DemographicAnswers"][1]["Value"]);

            // Each wizard step is saved or finished to reach the next one: medical info, primary
            // care provider, insurance, then dependent management.
            Assert.Equal("MedicalInfoActivity", Host.CurrentActivity.GetType().Name);
            Host.Menu("actionMenuSave");
            Assert.Equal("PcpActivity", Host.CurrentActivity.GetType().Name);
            Host.Click("btnSavePCP");
            Assert.Equal("InsuranceActivity", Host.CurrentActivity.GetType().Name);
            Host.Menu("action_done");

            Assert.Equal("ManageDependentsActivity", Host.CurrentActivity.GetType().Name);
            // Selects the first listed dependent, then adds Lee by hand. Later the
            // fpc_radio_female choice is found stored as Gender "F".
            Host.Item("rvDependents", 0);
            Host.Click("lnAdd");
            Host.Type("me_add_first_name_edit", "Lee");
            Host.Type("me_add_last_name_edit", "Demo");
            Host.Click("me_add_dob_edit");
            Host.Dialog("2019-02-03");
            Host.Check("fpc_radio_female");
            Host.Select("me_add_relationship_spinner", 3);
            Host.Select("me_add_spinner_language", 1);
            Host.Click("me_add_save_btn");
            Assert.Contains("txtName TextView \"Lee Demo\"", Screen);
            // Activation lands on DependentsActivity, which lists the wizard patient, the seeded
            // one and the hand-added one.
            Host.Click("bActivateDependents");
            Assert.Equal("DependentsActivity", Host.CurrentActivity.GetType().Name);
            Assert.Contains("\"Jo Demo\"", Screen);
            Assert.Contains("\"Max Demo\"", Screen);
            Assert.Contains("\"Lee Demo\"", Screen);
            Assert.Equal("F", (string)global::Server.App.Current.Find("Patients", "FirstName", "Lee")["Gender"]);
        }
    }
}
