/*
 * Models the discharge data for a finished visit: PatientDischarge bundles the summary, the
 * release-note PDF, the chosen pharmacy, reference links and pharmacy and prescription tracking.
 * GetInstructions joins the summary's instruction strings into one display text. Every list
 * property starts empty, so a fresh object has no null lists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mobile.DOL.Common
{
    // A finished visit's discharge: summary, documents, pharmacy and tracking.
    public class PatientDischarge
    {
        public Discharge Discharge { get; set; }
        public DischargeReleaseNote DischargeReleaseNote { get; set; }
        public Pharmacy Pharmacy { get; set; }
        public List<ReferenceDocument> ReferenceMaterials { get; set; } = new List<ReferenceDocument>();
        public VisitTracking VisitTracking { get; set; }

        // The provider's instructions, one paragraph each.
        public string GetInstructions()
        {
            // A missing Discharge or Instructions list yields an empty string rather than an
            // exception.
            if (Discharge?.Instructions == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (string instruction in Discharge.Instructions)
            {
                // Blank entries are skipped; each kept one is trimmed and followed by a blank
                // line, so ["Rest", " ", " Drink water "] gives "Rest", a blank line, then "Drink
                // water".
                if (!string.IsNullOrWhiteSpace(instruction)) sb.AppendLine(instruction.Trim()).AppendLine();
            }
            // TrimEnd removes the blank line left after the last instruction.
            return sb.ToString().TrimEnd();
        }
    }

    public class Discharge
    {
        public string VisitId { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        public DateTime VisitDate { get; set; }
        public string PatientFullName { get; set; }
        public string DoctorFullName { get; set; }
        public string ServiceLine { get; set; }
        public string Diagnosis { get; set; }
        public List<string> Instructions { get; set; } = new List<string>();
        public List<Prescription> Prescriptions { get; set; } = new List<Prescription>();
        public List<DiagnosticOrder> DiagnosticOrders { get; set; } = new List<DiagnosticOrder>();
        public bool PromptForSurvey { get; set; }
        public string SurveyUrl { get; set; }
    }

    public class DischargeReleaseNote
    {
        public byte[] Pdf { get; set; }
    }

    public class Prescription
    {
        public string Name { get; set; }
        public string Dosage { get; set; }
        public string Directions { get; set; }
        public int Quantity { get; set; }
        public int Refills { get; set; }
    }

    public class ReferenceDocument
    {
        public string Title { get; set; }
        public string URL { get; set; }

        public override string ToString() { return Title; }
    }

    public class VisitTracking
    {
        public List<TrackingRecord> Pharmacy { get; set; } = new List<TrackingRecord>();
        public List<TrackingRecord> Prescriptions { get; set; } = new List<TrackingRecord>();
    }

    public class TrackingRecord
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime Date { get; set; }
    }
}
