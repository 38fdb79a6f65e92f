/*
 * Runs the app's account creation flows end to end and checks the server's Users and Patients
 * collections after each one. Three helpers bundle the repeated screen steps. VerifyEligibility
 * fills and submits the eligibility form, CreateAccount fills in credentials and terms, and
 * PickQuestion chooses a security question and types its answer. The helpers only type and click,
 * so each must be called while its own screen is current, in the order eligibility, account, then
 * questions. The tests cover a plain sign-up with a later answer change, an invite link, a
 * scheduled-visit link, and the alerts for failed eligibility, a taken user name and a shared
 * email.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class RegistrationTests : AppTest
    {
        /// <summary>
        /// Class name of the current activity, compared against the expected screen.
        /// </summary>
        string Activity => Host.CurrentActivity.GetType().Name;

        /// <summary>
        /// The server's user record with the given UserName.
        /// </summary>
        JsonObject ServerUser(string userName) => global::Server.App.Current.Find("Users", "UserName", userName);

        /// <summary>
        /// With a non-null code, takes the family-member path and types the promo or company code.
        /// With a null code, takes the employer or insurance path using the fixed member ID ACM777.
        /// The dob string is answered to the date picker dialog in yyyy-MM-dd form.
        /// </summary>
        void VerifyEligibility(string code = null, string first = "Jane", string last = "Roe", string dob = "1990-05-17")
        {
            Host.Click("buttonCreateAccount");
            Host.Type("edtFirstName", first);
            Host.Type("edtLastName", last);
            Host.Click("edtDOB");
            Host.Dialog(dob);
            if (code != null)
            {
                Host.Check("rbAccessReasonFamilyMember");
                Host.Type("edtAccessReasonPromoOrCompanyCode", code);
            }
            else
            {
                Host.Check("rbAccessReasonEmployerOrInsurance");
                Host.Type("edtMemberOrSubscriberId", "ACM777");
            }
            Host.Click("btnVerify");
        }

        /// <summary>
        /// Both terms boxes are checked and the two password fields match, so any alert after
        /// btnSave comes from the email or the user name.
        /// </summary>
        void CreateAccount(string email, string userName)
        {
            Host.Type("edt_registration_email", email);
            Host.Type("edt_registration_username", userName);
            Host.Type("edt_registration_password", "Secret123!");
            Host.Type("edt_registration_password_confirm", "Secret123!");
            Host.Check("chk_registration_agree_to_terms");
            Host.Check("chk_registration_agree_to_terms_of_use");
            Host.Click("btnSave");
        }

        /// <summary>
        /// Opens the picker with button, chooses the item at position in list, and types answer
        /// into answerField.
        /// </summary>
        void PickQuestion(string button, string list, int position, string answerField, string answer)
        {
            Host.Click(button);
            Host.Item(list, position);
            Host.Type(answerField, answer);
        }

        [Fact]
        public void CreateAccount_FromSignIn_ToHome_ThenSignsInLater_AndChangesAnAnswer()
        {
            Launch();
            VerifyEligibility();
            // "Hello, Jane Roe" shows that eligibility passed with the default name, date and
            // member ID.
            Assert.Contains("Hello, Jane Roe", Screen);
            CreateAccount("jane@example.com", "janeroe");
            PickQuestion("btnQuestion1", "lvItems", 0, "question_1_response", "Fluffy");
            PickQuestion("btnQuestion2", "lvItems", 2, "question_2_response", "Springfield");
            Host.Click("btnSave");
            Assert.Contains("Registration complete", Screen);
            Host.Dialog("OK");
            Assert.Equal("HomeActivity", Activity);
            Assert.Contains("Welcome, Jane", Screen);
            // The patient is found through the new user's PatientIdEncrypted. The picked date of
            // birth is stored at midnight, as 1990-05-17T00:00:00.
            Assert.Equal("1990-05-17T00:00:00", (string)global::Server.App.Current.Find("Patients", "PatientIdEncrypted", (string)ServerUser("janeroe")["PatientIdEncrypted"])["DateOfBirth"]);

            SignIn("janeroe", "Secret123!");
            Assert.Equal("HomeActivity", Activity);
            Host.Menu("nav_securityQuestions");
            // The security questions screen shows the stored first answer. Only that answer is
            // changed, so the server keeps the order Whiskers, Springfield.
            Assert.Contains("\"Fluffy\"", Screen);
            Host.Type("question_1_response", "Whiskers");
            Host.Click("btnSave");
            Assert.Equal("HomeActivity", Activity);
            var answers = ((JsonArray)ServerUser("janeroe")["SecurityQuestions"]).Select(q => (string)q["QuestionAnswer"]).ToList();
            Assert.Equal(new[] { "Whiskers", "Springfield" }, answers);
        }

        [Fact]
        public void InviteLink_CreatesAccountForInvitedPatient_SignedInAtHome()
        {
            Launch(new Dictionary<string, object> { ["~feature"] = "registerinvite", ["inviteToken"] = "INVITE-ADULT-1" });
            Assert.Equal("CreateAccountUserLoginActivity", Activity);
            Host.Type("txtUserName", "alexdemo");
            Host.Type("txtPassword", "Secret123");
            Host.Type("txtPasswordConfirmation", "Secret123");
            Host.Check("chkConsent");
            // This flow goes from credentials straight to security questions, with no eligibility
            // or email step.
            Host.Click("btnNext");
            PickQuestion("btnSecurityQuestion1", "lstQuestions", 1, "txtQuestion1Response", "Smith");
            PickQuestion("btnSecurityQuestion2", "lstQuestions", 3, "txtQuestion2Response", "Volvo");
            Host.Click("btnCreateAccount");
            Assert.Equal("HomeActivity", Activity);
            Assert.Contains("Welcome, Alex", Screen);
            var user = ServerUser("alexdemo");
            Assert.Equal("P102", (string)user["PatientIdEncrypted"]);
            Assert.Equal("alex@example.com", (string)user["Email"]);
        }

        [Fact]
        public void ScheduledVisitLink_Without_Requester_Registers_The_Patient_And_Connects_To_The_Visit()
        {
            // The link carries contact, visit and token. After registration the app opens
            // ExamRoomActivity, and the new user is linked to patient P301.
            Launch(new Dictionary<string, object> { ["~feature"] = "viewscheduledvisit", ["contactId"] = "C301", ["visitId"] = "V301", ["visitToken"] = "SCHED-TOKEN-301" });
            VerifyEligibility(null, "Robin", "Guest", "1988-06-01");
            CreateAccount("robin.guest@example.com", "robing");
            PickQuestion("btnQuestion1", "lvItems", 0, "question_1_response", "Fluffy");
            PickQuestion("btnQuestion2", "lvItems", 2, "question_2_response", "Springfield");
            Host.Click("btnSave");
            Host.Dialog("OK");
            Assert.Equal("ExamRoomActivity", Activity);
            Assert.Equal("P301", (string)ServerUser("robing")["PatientIdEncrypted"]);
        }

        [Fact]
        public void FailedEligibility_TakenUserName_And_ExistingEmail_ShowTheirAlerts()
        {
            Launch();
            // "NOPE" fails verification. After OK the form stays open, so only the code is
            // retyped, and "WELLNESS2026" passes.
            VerifyEligibility("NOPE");
            Assert.Contains("Could Not Verify", Screen);
            Host.Dialog("OK");
            Host.Type("edtAccessReasonPromoOrCompanyCode", "WELLNESS2026");
            Host.Click("btnVerify");
            Assert.Equal("RegistrationCreateAccountActivity", Activity);

            // "demo" is an existing user name. After the alert the same screen remains, and both
            // fields are retyped.
            CreateAccount("jane@example.com", "demo");
            Assert.Contains("That user name is already taken.", Screen);
            Host.Dialog("OK");
            // A shared e-mail: the app warns and lets the user go on.
            Host.Type("edt_registration_email", "demo@example.com");
            Host.Type("edt_registration_username", "janeroe");
            Host.Click("btnSave");
            Assert.Contains("An account with the email address demo@example.com already exists.", Screen);
            Host.Dialog("OK");
            // Once the shared-email warning is dismissed, the flow goes on to security questions,
            // and the user already exists on the server with that email.
            Assert.Equal("RegistrationSecurityQuestionsActivity", Activity);
            Assert.Equal("demo@example.com", (string)ServerUser("janeroe")["Email"]);
        }
    }
}
