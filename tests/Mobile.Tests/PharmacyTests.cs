/*
 * Tests the pharmacy step of the eVisit wizard, reached through EVisitSteps.ToPharmacy. It covers
 * adding a pharmacy by search, deleting one by long press, and search validation and filters. An
 * added pharmacy is selected and saved to P100's PharmacyIds, which SavedPharmacyIds rereads on
 * each call.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class PharmacyTests : AppTest
    {
        static JsonArray SavedPharmacyIds() => (JsonArray)global::Server.App.Current.Find("Patients", "PatientIdEncrypted", "P100")["PharmacyIds"];

        [Fact]
        public void Add_Pharmacy_By_Zip_Selects_It_Long_Press_Deletes_And_Continue_Saves_It()
        {
            SignIn();
            EVisitSteps.ToPharmacy(Host);
            Assert.Contains("Market Street Pharmacy", Screen);
            Host.Click("btnAddPharmacy");
            Host.Select("spnTypeOfSearch", 2);
            Host.Type("etZip", "94105");
            Host.Click("btnSearch");
            Assert.Equal("PharmacySearchResultsActivity", Host.ActivityName());
            Assert.Contains("infra_pharmacy_name TextView \"Mission Drugs\"", Screen);
            // Picking result index 1 returns to the wizard with that pharmacy selected. Its id 2
            // is already stored on the patient before continuing.
            Host.Item("lvPharmacyResults", 1);

            Assert.Equal("EVisitActivity", Host.ActivityName());
            Assert.Contains("infra_pharmacy_selected RadioButton checked\n      infra_pharmacy_name TextView \"Mission Drugs\"", Screen);
            Assert.Contains(SavedPharmacyIds(), id => (long)id == 2);
            // With a pharmacy selected, the continue button is enabled.
            Assert.DoesNotContain("btnSaveAndContinue Button \"Save and Continue\" enabled=false", Screen);

            // Long press on item 0 with "OK" removes the first pharmacy, id 1, from both the
            // screen and the store.
            Host.LongPress("lstPharmaciesList", 0);
            Host.Dialog("OK");
            Assert.DoesNotContain("Market Street Pharmacy", Screen);
            Assert.DoesNotContain(SavedPharmacyIds(), id => (long)id == 1);

            Host.Click("btnSaveAndContinue");
            Assert.Contains("evToolbar Toolbar title=\"Payment\"", Screen);
            // Continuing stores the selected pharmacy, id 2, on the newest visit.
            Assert.Equal(2, global::Server.Json.L(EVisitSteps.Visit("P100"), "PharmacyId"));
        }

        [Fact]
        public void Search_Rejects_Short_Zip_Reports_No_Match_And_Filters_By_City_And_Location()
        {
            SignIn();
            EVisitSteps.ToPharmacy(Host);
            Host.Click("btnAddPharmacy");
            Host.Select("spnTypeOfSearch", 2);
            Host.Type("etZip", "941");
            Host.Click("btnSearch");
            // A 3-digit ZIP shows an inline error, stays on the search screen and opens no dialog.
            Assert.Contains("txtZipError TextView \"The ZIP code must have 5 digits.\"", Screen);
            Assert.Equal("PharmacySearchActivity", Host.ActivityName());
            Assert.Null(Host.CurrentDialog);

            // Search type 3 uses city and state. An unmatched city gives a dialog, and a matching
            // city lists only its own pharmacies.
            Host.Select("spnTypeOfSearch", 3);
            Host.Type("etCity", "Nowhere");
            Host.Select("spnState", 5);
            Host.Click("btnSearch");
            Assert.Contains("No pharmacies match your search.", Screen);
            Host.Dialog("OK");

            Host.Type("etCity", "Oakland");
            Host.Click("btnSearch");
            Assert.Contains("Oakland Family Pharmacy", Screen);
            Assert.DoesNotContain("Mission Drugs", Screen);
            Host.Back();

            // Search type 1, with no other input, lists a pharmacy from the wizard list but not
            // the Oakland one.
            Host.Select("spnTypeOfSearch", 1);
            Host.Click("btnSearch");
            Assert.Contains("Market Street Pharmacy", Screen);
            Assert.DoesNotContain("Oakland Family Pharmacy", Screen);
        }
    }
}
