/*
 * Tests a patient's insurance list: adding a policy with card photos, editing it, deleting it by
 * long press, and payer-specific required-field errors. Each test reaches the list through
 * ToInsurance. It checks both the screen and patient P100's Insurances array, which Insurances()
 * rereads on every call so each check sees the current store.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class InsuranceTests : AppTest
    {
        /// <summary>
        /// Keeps only the JsonObject entries, so Single can pick records by their fields.
        /// </summary>
        static JsonObject[] Insurances() => ((JsonArray)global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P100")["Insurances"]).OfType<JsonObject>().ToArray();

        void ToInsurance()
        {
            SignIn();
            // The guard lets the path run whether or not home opened a dialog; option 3 of the
            // first dependent leads to the insurance list.
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Click("home_button_dependents");
            Host.Item("dependentsList", 0);
            Host.Item("rvPatientOptions", 3);
        }

        [Fact]
        public void Add_With_Card_Photos_Then_Edit_And_Long_Press_Delete()
        {
            ToInsurance();
            Assert.Contains("subscriber_id TextView \"ACM123456\"", Screen);
            Host.Menu("action_add");
            Host.Select("spinner_select_insurances", 1);
            Host.Type("edittext_enter_subscriber_id", "NEW987");
            Host.Type("edittext_enter_subscriber_first_name", "Dana");
            Host.Type("edittext_enter_subscriber_last_name", "Demo");
            Host.Click("edittext_enter_subscriber_dob");
            Host.Dialog("1985-04-12");
            Host.Select("spinner_select_relationship", 1);
            // The unnamed "Button" is clicked twice, each time choosing a gallery photo, and the
            // stored record then has both CardFront and CardBack set.
            Host.Click("Button");
            Host.Dialog("Select photo from gallery");
            Host.Click("Button");
            Host.Dialog("Select photo from gallery");
            Host.Click("btn_add_insurance");

            Assert.Equal("InsuranceActivity", Host.ActivityName());
            Assert.Contains("subscriber_id TextView \"NEW987\"", Screen);
            var added = Insurances().Single(i => (string)i["SubscriberId"] == "NEW987");
            // The three fields are compared as one tuple, so a mismatch reports all three values
            // together.
            Assert.Equal(("1", "Dana", "1"), ((string)added["InsuranceId"], (string)added["SubscriberFirstName"], (string)added["RelationshipToSubscriberId"]));
            Assert.NotNull((string)added["CardFront"]);
            Assert.NotNull((string)added["CardBack"]);

            // The new policy is item 1, after the existing one, and opening it shows the stored
            // front photo loaded as a bitmap.
            Host.Item("rv_insurance_list", 1);
            Assert.Contains("photoViewFrontSide InsurancePhotoView\n    - TextView \"Insurance Photo Front Side\"\n    - ImageViewAsync image=Bitmap", Screen);
            Host.Type("edittext_enter_subscriber_id", "bad!");
            // An id the payer does not recognise raises a prompt; after "Yes" the form is saved
            // again with a corrected id.
            Host.Click("btn_add_insurance");
            Assert.Contains("The subscriber id does not match the payer's records", Screen);
            Host.Dialog("Yes");
            Host.Type("edittext_enter_subscriber_id", "UPD555");
            Host.Click("btn_add_insurance");
            Assert.Contains("subscriber_id TextView \"UPD555\"", Screen);
            // Looking the record up by its PatientInsuranceId shows that the edit changed the same
            // record instead of adding another.
            Assert.Equal("UPD555", (string)Insurances().Single(i => (string)i["PatientInsuranceId"] == (string)added["PatientInsuranceId"])["SubscriberId"]);

            // Long press on item 1 with "Yes" deletes the edited policy, leaving only the
            // original.
            Host.LongPress("rv_insurance_list", 1);
            Host.Dialog("Yes");
            Assert.DoesNotContain("UPD555", Screen);
            Assert.Single(Insurances());
        }

        [Fact]
        public void Payer_Required_Fields_Show_Field_Errors_Without_Saving()
        {
            ToInsurance();
            Host.Menu("action_add");
            Host.Select("spinner_select_insurances", 1);
            // Saving payer 1 with empty fields puts errors on the subscriber id and relationship
            // fields.
            Host.Click("btn_add_insurance");
            Assert.Contains("edittext_enter_subscriber_id EditText hint=\"Subscriber ID\" error=The member ID is not valid.", Screen);
            Assert.Contains("spinner_select_relationship Spinner selection=0 \"Select relationship\" of 5 error=", Screen);

            // Payer 3 also needs an insurance name and payer 2 a group number; each shows a field
            // error on save.
            Host.Select("spinner_select_insurances", 3);
            Host.Type("edittext_enter_subscriber_id", "X12345");
            Host.Click("btn_add_insurance");
            Assert.Contains("edittext_enter_insurance_name EditText hint=\"Insurance name\" error=Please enter the insurance name.", Screen);

            Host.Select("spinner_select_insurances", 2);
            Host.Type("edittext_enter_subscriber_id", "X12345");
            Host.Click("btn_add_insurance");
            Assert.Contains("error=Please enter the group number.", Screen);
            // The form stays open and the store still holds only the original policy.
            Assert.Equal("AddInsuranceActivity", Host.ActivityName());
            Assert.Single(Insurances());
        }
    }
}
