/*
 * Checks the dependents screens against the server state: listing, adding a new patient after form
 * validation, removing one, inviting an adult dependent by email and removing the user's own
 * patient. It also checks where a user with no patients is sent. PatientIds reads the patient id
 * list of a user by index into the server's Users array, so assertions compare the UI with the
 * Store directly. Index 0 is taken as the default SignIn account and index 1 as the casey account.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class DependentsTests : AppTest
    {
        /// <summary>
        /// Reads the live Store on every call, so it reflects whatever the app changed since the
        /// last call.
        /// </summary>
        static string[] PatientIds(int user) => ((JsonArray)global::Server.App.Current.Arr("Users")[user]["PatientIds"]).Select(i => (string)i).ToArray();

        [Fact]
        public void Dependents_Are_Listed_Added_And_Removed()
        {
            SignIn();
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Click("home_button_dependents");
            Assert.Contains("\"Sam Demo\"", Screen);
            Assert.Contains("\"Alex Demo\"", Screen);

            Host.Menu("action_add");
            Assert.Contains("\"Jo Demo\"", Screen); // a listed patient waiting to be activated
            Host.Item("patientRecyclerView", 1);
            Host.Click("btnNext");
            // Pressing Next with empty fields shows the first-name error, read from the error text
            // of the rendered field.
            Assert.Contains("txtFirstName TextInputEditText error=Please enter the first name.", Screen);
            Host.Type("txtFirstName", "Pat");
            Host.Type("txtLastName", "Demo");
            Host.Click("txtDob");
            // A birth date in the future is refused and the form stays open; the account still
            // holds 3 patient ids, so nothing was added.
            Host.Dialog("2090-01-01");
            Host.Select("spinnerGender", 1);
            Host.Select("spinnerRelationship", 3);
            Host.Click("btnNext");
            Assert.Contains("error=The date of birth must be in the past.", Screen);
            Assert.Equal("AddPatientDemographicsActivity", Host.CurrentActivity.GetType().Name);
            Assert.Equal(3, PatientIds(0).Length);

            Host.Click("txtDob");
            Host.Dialog("1960-07-08");
            Host.Click("btnNext");
            // With a 1960 birth date the new patient is an adult, so no care authorization step is
            // shown.
            Assert.DoesNotContain("care_authorization", Screen); // an adult: no care authorization
            Host.Click("btn_reg_register");
            Assert.Equal("DependentsActivity", Host.CurrentActivity.GetType().Name);
            Assert.Contains("\"Pat Demo\"", Screen);
            // Registering adds one id to the account, taking it from 3 to 4.
            Assert.Equal(4, PatientIds(0).Length);

            // Index 2 of the list is the dependent to remove; the dialog the long press opens
            // names that dependent.
            Host.LongPress("dependentsList", 2);
            Assert.Contains("Alex Demo", Host.Screen());
            Host.Dialog("Remove");
            Assert.DoesNotContain("\"Alex Demo\"", Screen);
            // P102 is that dependent's id, which must be gone from the account's list on the
            // server.
            Assert.DoesNotContain("P102", PatientIds(0));

            Host.Click("infra_dependent_invite"); // invite the adult dependent to an account of their own
            Host.Type("EditText", "pat@example");
            // An address without a full domain keeps Send disabled, and typing the complete
            // address enables it.
            Assert.Contains("[Send](disabled)", Screen);
            Host.Type("EditText", "pat@example.com");
            Host.Dialog("Send");
            Assert.Contains(global::Server.App.Current.Arr("Invites").OfType<JsonObject>(), i => (string)i["Email"] == "pat@example.com");

            // Index 0 is the user's own patient; removing it also clears PatientIdEncrypted on the
            // account, not just the list entry.
            Host.LongPress("dependentsList", 0);   // the user's own patient
            Host.Dialog("Remove");
            Assert.DoesNotContain("\"Dana Demo\"", Screen);
            Assert.Null((string)global::Server.App.Current.Arr("Users")[0]["PatientIdEncrypted"]);
        }

        [Fact]
        public void User_Without_Patients_Is_Sent_To_Add_One()
        {
            // Clearing both the patient list and the primary patient id before sign-in makes this
            // account one with no patient.
            var casey = (JsonObject)global::Server.App.Current.Arr("Users")[1];
            casey["PatientIds"] = new JsonArray();
            casey["PatientIdEncrypted"] = null;
            SignIn("casey", "Casey1234");
            Assert.Contains("There is no patient on your account yet.", Screen);
            Host.Dialog("Yes");
            Assert.Equal("AddPatientActivity", Host.CurrentActivity.GetType().Name);
            Host.Click("btnRegisteringMyself");
            // Registering oneself fills the form from the account, so only gender and birth date
            // are entered.
            Assert.Contains("txtFirstName TextInputEditText \"Casey\"", Screen);
            Host.Select("spinnerGender", 1);
            Host.Click("txtDob");
            Host.Dialog("1990-03-04");
            Host.Click("btnNext");
            Assert.Equal("PatientDetailsActivity", Host.CurrentActivity.GetType().Name); // registered: the setup wizard starts
            Assert.Contains("txt_email EditText \"casey@example.com\"", Screen);
            // casey is the same JsonObject the Store holds, so the new primary patient id can be
            // read without looking it up again.
            Assert.NotNull((string)casey["PatientIdEncrypted"]);
        }
    }
}
