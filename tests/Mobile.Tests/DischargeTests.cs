/*
 * Opens a completed visit from recent visits and walks its discharge screens and the files it
 * hands to an external viewer. It then changes the visit on the server and checks that the screens
 * follow. Opened reads the file behind the last external intent, so each check must come right
 * after the click that opened that file. orders holds the DiagnosticOrders array inside the Store
 * itself, so adding to it changes what the server returns next.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class DischargeTests : AppTest
    {
        // The file the last "other app" (a PDF viewer) was handed.
        string Opened() => File.ReadAllText(Host.LastExternal.Data.Path);

        [Fact]
        public void Completed_Visit_Shows_Discharge_Instructions_Prescriptions_Pharmacy_Files_And_Orders()
        {
            var orders = (JsonArray)global::Server.App.Current.Find("Visits", "PatientVisitIdEncrypted", "V100")["Discharge"]["DiagnosticOrders"];
            SignIn();
            Host.Dialog("No");
            Host.Click("home_button_recent_visits");
            // Item 4 of the recent visits list is the visit used here; opening it first shows a
            // feedback prompt, which is declined.
            Host.Item("recentvisits_recyclerView", 4);
            Assert.Contains("Your Feedback", Screen);
            Host.Dialog("No");
            Assert.Contains("txvwVisitReasonDiagnosis TextView \"Viral pharyngitis\"", Screen);
            Assert.Contains("txvwVisitProvider TextView \"Dr. Maya Lin, MD\"", Screen);

            Host.Click("btnViewPatientInfo");
            Assert.Contains("Rest and drink plenty of fluids.", Screen);
            Host.Item("lvReferenceDocuments", 0);
            Assert.Contains("url=https://zenratia.example.org/ref/sore-throat.pdf", Screen);
            Host.Back();
            Host.Back();
            Host.Click("btnViewPrescriptions");
            Assert.Contains("Ibuprofen 200 mg tablet", Screen);
            Host.Back();
            Host.Click("btViewPharmacy");
            Assert.Contains("txtDischargePharmacyName TextView \"Market Street Pharmacy\"", Screen);
            Host.Back();

            Host.Click("btOpenReceipt");
            Assert.Contains("receipt R-100", Opened());
            Host.Click("btnOpenEvisitRecord");
            Assert.Contains("Visit chart V100: Sore throat - Viral pharyngitis", Opened());
            Host.Click("btnOpenWorkSchoolNote");
            // The work/school note is checked only for the PDF signature at its start.
            Assert.StartsWith("%PDF", Opened());
            Host.Click("btnDiagnosticOrders");
            Assert.Contains("Diagnostic order L1: Rapid strep test", Opened());

            // With a second order, the diagnostic orders button shows a chooser dialog instead of
            // opening the single file directly as before.
            orders.Add(new JsonObject { ["OrderId"] = "R1", ["Type"] = "Radiology", ["Description"] = "Chest X-ray", ["SubmittedDate"] = "2026-11-02T15:52:00Z",
                ["DiagnosticOrderUrl"] = "api/PatientVisit/ChartPdf?visitId=V100&order=R1" });
            Host.Back();
            Host.Item("recentvisits_recyclerView", 4);
            Host.Click("btnDiagnosticOrders");
            Assert.Contains("[dialog] Diagnostic Orders", Screen);
            Assert.Contains("R1 Radiology Order", Screen);
            // Item 1 is the added order, whose URL points at ChartPdf with order=R1.
            Host.Item("rvDiagnosticOrders", 1);
            Assert.Contains("Diagnostic order R1: Chest X-ray", Opened());

            // The visit is reopened from the list after this change, so the screen reads the new
            // status.
            global::Server.App.Current.Find("Visits", "PatientVisitIdEncrypted", "V100")["VisitStatus"] = 4; // exam complete, discharge not ready
            Host.Back();
            Host.Back();
            Host.Item("recentvisits_recyclerView", 4);
            Assert.Contains("This visit has been closed.", Screen);
        }
    }
}
