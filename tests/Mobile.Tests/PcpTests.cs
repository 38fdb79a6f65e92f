/*
 * Exercises the primary care physician screens for a dependent. ToPcp signs in, opens the first
 * dependent and then its third option. From there the test searches, picks, clears and hand-enters
 * a physician. Each save is checked against patient P100 read fresh through Patient. P101's birth
 * date is moved to seventeen years ago, so the second dependent is checked for the child title.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class PcpTests : AppTest
    {
        /// <summary>
        /// Read again on every call, so each assertion sees the latest server state.
        /// </summary>
        static JsonObject Patient() => global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P100");

        void ToPcp()
        {
            SignIn();
            // Dismisses any prompt left by SignIn before navigating.
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Click("home_button_dependents");
            Host.Item("dependentsList", 0);
            Host.Item("rvPatientOptions", 2);
        }

        [Fact]
        public void Search_And_Pick_A_Physician_Then_None_Then_Enter_One_By_Hand()
        {
            // Set before ToPcp signs in, so the new date is in place when the dependents load.
            global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P101")["DateOfBirth"] = System.DateTime.Today.AddYears(-17).ToString("s");
            ToPcp();
            Assert.Contains("txtPcp TextView \"Grace Hopper MD", Screen);
            Host.Click("btnChangePCP");
            Host.Type("txtPcpSearchName", "zzzz");
            Host.Click("btnPcpSearch");
            Assert.Contains("txtPcpNoResults TextView \"No physicians were found.\"", Screen);
            Host.Type("txtPcpSearchName", "turing");
            Host.Click("btnPcpSearch");
            Host.Item("rvPcpResults", 0);
            Host.Click("btnSavePCP");
            // A physician picked from search is saved with IsUploadedFromFile true.
            Assert.Equal(("Turing", true), ((string)Patient()["PrimaryPhysician"]["LastName"], (bool)Patient()["PrimaryPhysician"]["IsUploadedFromFile"]));

            Host.Check("rbNoPcp");
            // Leaving with an unsaved "No" asks to save; answering Yes removes both the physician
            // and the flag.
            Host.Back();
            Assert.Contains("Save changes to the primary care physician?", Screen);
            Host.Dialog("Yes");
            Assert.False((bool)Patient()["HasPrimaryCarePhysician"]);
            Assert.Null(Patient()["PrimaryPhysician"]);

            Host.Back();
            Host.Item("rvPatientOptions", 2);
            Assert.Contains("rbNoPcp RadioButton \"No\" checked", Screen);
            Host.Check("rbYesPcp");
            // Choosing Yes opens the change screen directly.
            Assert.Equal("PcpChangeActivity", Host.ActivityName());
            Host.Type("txtPcpFirstName", "Marie");
            Host.Click("btnPcpUseManual");
            // Manual entry without a last name shows an error on that field.
            Assert.Contains("txtPcpLastName EditText hint=\"Last name\" error=", Screen);
            Host.Type("txtPcpLastName", "Curie");
            Host.Click("btnPcpUseManual");
            Assert.Contains("txtPcp TextView \"Marie Curie\"", Screen);
            Host.Click("btnSavePCP");
            Assert.Equal(("Curie", true), ((string)Patient()["PrimaryPhysician"]["LastName"], (bool)Patient()["HasPrimaryCarePhysician"]));
            // A physician entered by hand is saved without IsUploadedFromFile.
            Assert.Null(Patient()["PrimaryPhysician"]["IsUploadedFromFile"]);

            // Sam is seventeen today: still a child on the physician screen, as on the option that opens it.
            Host.Back();
            Host.Back();
            // Two Backs return to the dependents list; index 1 is the second dependent.
            Host.Item("dependentsList", 1);
            Host.Item("rvPatientOptions", 2);
            Assert.Contains("title=\"Child's Primary Care Physician\"", Screen);
        }
    }
}
