/*
 * Plain data types for a patient's medical record: medications and their frequencies, allergies,
 * conditions, social history questions, demographic questions and answers, and the primary care
 * physician. A few helpers build display text by skipping blank parts, so a missing field leaves
 * no stray separator. The lookup types override ToString to return their description or name, so a
 * list of them shows that text wherever ToString is used. DemographicAnswer keeps one answer in
 * two forms, a pipe-joined string and a list, and switches between them as each form is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Mobile.DOL.Common
{
    public class Medication
    {
        public int MedicationId { get; set; }
        public long? PatientMedicationId { get; set; }
        public string Description { get; set; }
        public string Dosage { get; set; }
        public int MedicationFrequencyDirectionsId { get; set; }

        // "dosage, frequency" for the medication list.
        public string GetFormattedMedicationDetails(List<MedicationFrequency> frequencies)
        {
            // The ?. operator turns a null list into a null frequency, and Find also gives null
            // when no Id matches, so only the dosage is kept in either case. For example, "10 mg"
            // with a matching "Twice daily" gives "10 mg, Twice daily"; with no match it gives "10
            // mg"; with both blank it gives an empty string.
            MedicationFrequency frequency = frequencies?.Find(f => f.Id == MedicationFrequencyDirectionsId);
            return string.Join(", ", new[] { Dosage, frequency?.Name }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        public override string ToString() { return Description; }
    }

    public class MedicationFrequency
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString() { return Name; }
    }

    public class Allergy
    {
        public long AllergyId { get; set; }
        public int? MedicationId { get; set; }
        public string Description { get; set; }
        public string Reaction { get; set; }

        public override string ToString() { return Description; }
    }

    public class MedicalCondition
    {
        public int MedicalConditionId { get; set; }
        public int PatientMedicalConditionId { get; set; }
        public string Description { get; set; }

        public override string ToString() { return Description; }
    }

    public class SocialHistoryQuestion
    {
        public string SocialHistoryId { get; set; }
        public string Question { get; set; }
        public string QuestionForMinor { get; set; }
        public string AnswerValue { get; set; }
        public bool HasChanged { get; set; }
    }

    public class DemographicQuestion
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a question built in code can be enumerated
        /// without a null check.
        /// </summary>
        public List<string> Values { get; set; } = new List<string>();
    }

    public class DemographicAnswer
    {
        /// <summary>
        /// Only one of these is current at a time: once _values is set it wins over _value, and
        /// setting Value clears _values again.
        /// </summary>
        List<string> _values;
        string _value;

        public string Name { get; set; }

        // The answer as the server keeps it: values joined by '|'.
        public string Value
        {
            // The list, when present, is joined on read, so edits made through ValueAsList show up
            // here. For example, ["A","B"] reads as "A|B".
            get { return _values != null ? string.Join("|", _values) : _value; }
            // Dropping the list forces the next ValueAsList read to split this new string again,
            // rather than return a list made from the old one.
            set { _value = value; _values = null; }
        }

        /// <summary>
        /// Kept out of JSON so the answer is written only once, as the pipe-joined Value.
        /// </summary>
        [JsonIgnore]
        public List<string> ValueAsList
        {
            // Splits lazily and caches the result. A null or empty string gives an empty list, and
            // "A|B" gives ["A","B"]. The cached list itself is returned, so adding to it changes
            // Value.
            get { return _values ?? (_values = string.IsNullOrEmpty(_value) ? new List<string>() : _value.Split('|').ToList()); }
            set { _values = value; }
        }
    }

    public class PrimaryCarePhysician
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string Credentials { get; set; }
        public string PracticeName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public bool IsUploadedFromFile { get; set; }

        // "First Last Suffix, Credentials"
        public string GenerateNameFormat()
        {
            // Blank parts are dropped before joining. For example, "Ann", "Lee", a null suffix and
            // "MD" give "Ann Lee, MD"; with no credentials the result is just "Ann Lee".
            string name = string.Join(" ", new[] { FirstName, LastName, Suffix }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return string.IsNullOrWhiteSpace(Credentials) ? name : name + ", " + Credentials;
        }

        // Practice, address lines, "City, ST Zip", phone.
        public string GenerateDetailsFormat()
        {
            var sb = new StringBuilder();
            foreach (string line in new[] { PracticeName, Address1, Address2 })
            {
                if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line);
            }
            // Trimming spaces and commas removes the separators left by missing parts. For
            // example, only a city gives "Springfield", only state and zip give "IL 62701", and
            // nothing at all trims to empty, so no line is added.
            string cityLine = string.Format("{0}, {1} {2}", City, State, ZipCode).Trim(' ', ',');
            if (!string.IsNullOrWhiteSpace(cityLine)) sb.AppendLine(cityLine);
            if (!string.IsNullOrWhiteSpace(PhoneNumber)) sb.AppendLine(PhoneNumber);
            // TrimEnd drops the line break that the last AppendLine leaves.
            return sb.ToString().TrimEnd();
        }
    }
}
