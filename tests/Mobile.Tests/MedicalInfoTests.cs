/*
 * Edits a patient's medical information: medications, allergies, conditions and social history. It
 * checks that the menu save stores them in order and that they reappear when the screen is
 * reopened. It also checks that leaving with unsaved changes and answering "No" keeps the stored
 * values.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class MedicalInfoTests : AppTest
    {
        /// <summary>
        /// Reads P100's named list and projects one field, Description by default, into strings.
        /// Whole lists can then be compared in order with Assert.Equal.
        /// </summary>
        static string[] Saved(string list, string field = "Description") =>
            ((JsonArray)global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P100")[list]).Select(x => (string)x[field]).ToArray();

        /// <summary>
        /// Does not sign in itself: the caller signs in and clears the home dialog first. Option 1
        /// of the first dependent is the medical information screen.
        /// </summary>
        void ToMedicalInfo()
        {
            Host.Click("home_button_dependents");
            Host.Item("dependentsList", 0);
            Host.Item("rvPatientOptions", 1);
        }

        [Fact]
        public void Medications_Allergies_Conditions_And_Social_History_Are_Saved_And_Reopened()
        {
            SignIn();
            if (Host.CurrentDialog != null) Host.Dialog("No");
            ToMedicalInfo();
            Assert.Contains("txtMedName TextView \"Lisinopril 10 mg tablet\"", Screen);

            Host.Click("btnAddMedication");
            // A search with no match shows the empty-view text; the second search takes the first
            // result.
            Host.Type("textViewSearch", "zzz");
            Host.Enter("textViewSearch");
            Assert.Contains("viewEmpty TextView \"No medications found.\"", Screen);
            Host.Type("textViewSearch", "ibu");
            Host.Enter("textViewSearch");
            Host.Item("listViewMedications", 0);
            Host.Type("medicationdetails_edt_enterDosage", "400 mg");
            // Frequency index 3 displays "As needed", and index 2 later displays "Twice a day".
            Host.Select("medicationdetails_spn_selectFrequency", 3);
            Host.Click("buttonMedicationDetailsSave");
            Assert.Contains("txtMedDetails TextView \"400 mg, As needed\"", Screen);
            // The added medication is item 1 and is edited in place. The original at item 0 is
            // then long-pressed away, so one medication at 600 mg remains.
            Host.Item("rvMedications", 1);
            Host.Type("medicationdetails_edt_enterDosage", "600 mg");
            Host.Select("medicationdetails_spn_selectFrequency", 2);
            Host.Click("buttonMedicationDetailsSave");
            Assert.Contains("txtMedDetails TextView \"600 mg, Twice a day\"", Screen);
            Host.LongPress("rvMedications", 0);
            Host.Dialog("Yes");
            Assert.DoesNotContain("Lisinopril", Screen);

            Host.Click("btnAddAllergy");
            // A drug allergy is found by search, while a non-drug one is picked from a spinner;
            // both get a reaction text.
            Host.Dialog("Drug");
            Host.Type("textViewSearch", "amox");
            Host.Enter("textViewSearch");
            Host.Item("listViewMedications", 0);
            Host.Type("allergydetails_txt_enterAllergyReaction", "Rash");
            Host.Click("allergydetails_btn_addAllergy");
            Host.Click("btnAddAllergy");
            Host.Dialog("Non-drug");
            Host.Select("allergydetails_spinner_selectAllergy", 1);
            Host.Type("allergydetails_txt_enterAllergyReaction", "Swelling");
            Host.Click("allergydetails_btn_addAllergy");

            Host.Click("btnAddMedicalCondition");
            Host.Dialog("Diabetes");
            Host.Click("btnAddMedicalCondition");
            // "Other" opens a text entry, and the typed name is added as a condition.
            Host.Dialog("Other");
            Host.Type("EditText", "Migraine");
            Host.Dialog("OK");
            Host.Check("rbSocialHistoryYes");
            Host.Menu("actionMenuSave");

            // Stored lists keep the existing entries first, followed by the new ones in the order
            // they were added.
            Assert.Equal(new[] { "Ibuprofen 200 mg tablet" }, Saved("Medications"));
            Assert.Equal(new[] { "600 mg" }, Saved("Medications", "Dosage"));
            Assert.Equal(new[] { "Penicillin", "Amoxicillin 500 mg capsule", "Peanuts" }, Saved("Allergies"));
            Assert.Equal(new[] { "Hypertension", "Diabetes", "Migraine" }, Saved("MedicalConditions"));
            Assert.Equal(new[] { "Yes" }, Saved("SocialHistory", "AnswerValue"));

            Host.Back();
            Host.Item("rvPatientOptions", 1);
            Assert.Contains("txtMedDetails TextView \"600 mg, Twice a day\"", Screen);
            Assert.Contains("txtAllergyName TextView \"Peanuts\"", Screen);
            Assert.Contains("txtMedConditionName TextView \"Migraine\"", Screen);
            Assert.Contains("rbSocialHistoryYes RadioButton \"Yes\" checked", Screen);

            // Changing the answer and going Back raises the unsaved-changes prompt. "No" leaves to
            // ProfileActivity, and the stored answer stays "Yes".
            Host.Check("rbSocialHistoryNo");
            Host.Back();
            Assert.Contains("You have unsaved changes. Save them before leaving?", Screen);
            Host.Dialog("No");
            Assert.Equal("ProfileActivity", Host.ActivityName());
            Assert.Equal(new[] { "Yes" }, Saved("SocialHistory", "AnswerValue"));
        }
    }
}
