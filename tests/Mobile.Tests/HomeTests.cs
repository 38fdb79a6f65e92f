/*
 * Exercises the home screen against the server store: stored data shown after sign-in, the
 * upcoming-visit pager and its cancel action, drawer items and the add-service flow. It also
 * checks that user and plan settings hide home features, which the second test edits in the store
 * before SignIn so the home screen loads them.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class HomeTests : AppTest
    {
        [Fact]
        public void Home_Shows_Server_Data_Acts_On_Upcoming_Visits_And_Adds_A_Service()
        {
            SignIn();
            Host.Dialog("No");
            Assert.Contains("title=\"Welcome, Dana\"", Screen);
            Assert.Contains("Estimated wait time: 15 minutes", Screen);
            Assert.Contains("home_doctor_name TextView \"Dr. Maya Lin, MD\"", Screen);
            Assert.Contains("Alex Demo", Screen);
            // The pager shows one visit at a time with a "[current/total]" marker, so page 1 shows
            // "[2/2]". The test returns to page 0 so that cancel acts on the first visit.
            Host.Select("HomeUpcomingVisitPager", 1);
            Assert.Contains("Sam Demo", Screen);
            Assert.Contains("[2/2]", Screen);
            Host.Select("HomeUpcomingVisitPager", 0);

            Host.Click("HomeUpcomingVisit_cancel");
            // Cancel needs a "Yes" confirmation and then an "OK"; afterwards only the second visit
            // remains.
            Host.Dialog("Yes");
            Host.Dialog("OK");
            Assert.DoesNotContain("Alex Demo", Screen);
            Assert.Contains("Sam Demo", Screen);

            Host.Click("home_side_menu_container");
            Assert.Contains("bffTv_docBio TextView \"Board-certified family physician.\"", Screen);
            Host.Back();
            Host.Click("home_button_conditions");
            Assert.Contains("\"Asthma\"", Screen);
            Host.Back();

            // Menu("home") opens the drawer. Each tuple pairs a drawer item with the activity it
            // must open, and Back returns to home before the next item.
            Host.Menu("home");
            Assert.Contains("nav_addService MenuItem \"Add Service\"", Screen);
            foreach (var (item, screen) in new[] { ("nav_changePassword", "ChangePasswordActivity"), ("nav_securityQuestions", "RegistrationSecurityQuestionsActivity"),
                ("nav_paymentOptions", "PaymentOptionsActivity"), ("nav_integratedDevice", "TytoIntegrationActivity"), ("nav_helpClinicalSupport", "WebViewActivity") })
            {
                Host.Menu(item);
                Assert.Equal(screen, Host.CurrentActivity.GetType().Name);
                Host.Back();
            }

            Host.Menu("nav_addService");
            // Patient list index 1 is the patient the store later shows as P101. An invalid code
            // shows an error dialog before the valid code is tried.
            Host.Item("lvAddServicePatients", 1);
            Host.Type("txtServiceCode", "BOGUS");
            Host.Click("btnAddService");
            Assert.Contains("That service code is not valid.", Screen);
            Host.Dialog("OK");
            Host.Type("txtServiceCode", "WELLNESS2026");
            Host.Click("btnAddService");
            Host.Dialog("OK");
            Assert.Equal("HomeActivity", Host.CurrentActivity.GetType().Name);
            var sam = global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P101");
            // The accepted code becomes the first entry of that patient's Services array.
            Assert.Equal("WELLNESS2026", (string)sam["Services"][0]);

            Host.Menu("nav_logout");
            Host.Dialog("Yes");
            Assert.Equal("LoginActivity", Host.CurrentActivity.GetType().Name);
        }

        [Fact]
        public void No_Patients_Prompts_To_Add_One_And_Plan_Hides_Drawer_Items()
        {
            var store = global::Server.App.Current;
            // An empty PatientIds array makes sign-in prompt to add a patient. Turning off add
            // service and the plan's device flag removes those two drawer items.
            store.Find("Users", "UserName", "casey")["PatientIds"] = new JsonArray();
            store.Find("Users", "UserName", "casey")["LoginSettings"]["PatientAddServiceEnabled"] = false;
            store.Set("Plan:HasTytoDeviceService", "false");
            SignIn("casey", "Casey1234");
            Assert.Contains("Add Patient", Screen);
            Host.Dialog("No");
            Host.Menu("home");
            Assert.Contains("nav_logout", Screen);
            Assert.DoesNotContain("Integrated Device", Screen);
            Assert.DoesNotContain("nav_addService", Screen);
            Host.Menu("home");
            // With no patients, the visit button asks about adding one, and "Yes" opens
            // AddPatientActivity.
            Host.Click("home_visit_button_container");
            Host.Dialog("Yes");
            Assert.Equal("AddPatientActivity", Host.CurrentActivity.GetType().Name);
        }
    }
}
