/*
 * Profile data for patients and the signed-in user: the patient record with its eligibility and
 * visit flags, contact details, user info, and lookup items for languages, relationships and
 * states, plus a latitude/longitude pair. Derived read-only properties work out a display name,
 * the current age and a preferred phone number on each read. Age and the age thresholds built on
 * it are marked JsonIgnore, so they are never written out and are always recomputed from
 * DateOfBirth against the device's local date.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mobile.DOL.Common
{
    public class Patient
    {
        public string PatientIdEncrypted { get; set; }
        public string ContactId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string Gender { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Relationship { get; set; }
        public int RelationshipId { get; set; }
        public string ProfilePictureUrl { get; set; }
        public int? StateId { get; set; }
        public long? PatientLanguageId { get; set; }
        public bool IsHearingImpaired { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsAdultDependent { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that omits this field leaves the patient eligible.
        /// </summary>
        public bool IsEligible { get; set; } = true;
        public bool HasAddress { get; set; }
        public bool MustUpdateProfile { get; set; }
        public string PatientMustUpdateProfileMessage { get; set; }
        public bool CareAuthorizationAccepted { get; set; }
        public bool HasPatientAllergies { get; set; }
        public bool HasPatientMedicalConditions { get; set; }
        public bool HasPatientMedications { get; set; }
        public bool HasMissingRteSubscriberId { get; set; }
        public bool HasRteBenefits { get; set; }
        public bool RetailInsuranceCaptureEnabled { get; set; }
        public bool? HasUpcomingScheduledVisit { get; set; }
        public string ActiveVisitIdEncrypted { get; set; }
        public string ScheduledVisitIdEncrypted { get; set; }
        public string RequestingUserIdEncrypted { get; set; }
        public PrimaryCarePhysician PrimaryPhysician { get; set; }

        public string DisplayName
        {
            // string.Join treats a null name as empty, and Trim removes the space that is left
            // behind. For example, only a FirstName of "Ann" gives "Ann", and no names at all give
            // an empty string.
            get { return string.Join(" ", new[] { FirstName, LastName }).Trim(); }
        }

        [JsonIgnore]
        public int Age
        {
            get
            {
                DateTime today = DateTime.Today;
                // Starts from the difference in years, then takes one off if this year's birthday
                // is still ahead. For example, for someone born in June, checked in March 24
                // calendar years later, the difference is 24 but the birthday has not come yet, so
                // the age is 23.
                int age = today.Year - DateOfBirth.Year;
                // today.AddYears(-age) moves today back by the candidate age, so a birth date
                // after that point means the birthday has not yet come this year.
                if (DateOfBirth.Date > today.AddYears(-age)) age--;
                return age;
            }
        }

        [JsonIgnore]
        public bool Is17 { get { return Age >= 17; } }

        [JsonIgnore]
        public bool Is18 { get { return Age >= 18; } }
    }

    public class PatientContact
    {
        public string PatientIdEncrypted { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string EmailAddress { get; set; }
        public string HomePhone { get; set; }
        public string MobilePhone { get; set; }
        public string Gender { get; set; }
        public long? PatientLanguageId { get; set; }
        public bool IsHearingImpaired { get; set; }
        public int? StatedHeight { get; set; }
        public int? StatedWeight { get; set; }

        public string PrimaryPhoneNumber
        {
            // A mobile number that is null, empty or only whitespace falls back to HomePhone,
            // which is returned as it is, even if it is null.
            get { return !string.IsNullOrWhiteSpace(MobilePhone) ? MobilePhone : HomePhone; }
        }
    }

    public class UserInfo
    {
        public string UserIdEncrypted { get; set; }
        public string PatientIdEncrypted { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public DateTime? DateOfBirth { get; set; }

        public string UserFullName
        {
            // Built the same way as Patient.DisplayName: missing names leave no extra spaces.
            get { return string.Join(" ", new[] { FirstName, LastName }).Trim(); }
        }
    }

    public class Language
    {
        /// <summary>
        /// An empty constructor alongside the full one, so instances can also be built by setting
        /// properties one at a time.
        /// </summary>
        public Language() { }

        public Language(long patientLanguageId, string name, string code, int displayOrder)
        {
            PatientLanguageId = patientLanguageId;
            Name = name;
            Code = code;
            DisplayOrder = displayOrder;
        }

        public long PatientLanguageId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int DisplayOrder { get; set; }

        public override string ToString() { return Name; }
    }

    public class Relationship
    {
        public int RelationshipTypeId { get; set; }
        public string RelationshipType { get; set; }

        public override string ToString() { return RelationshipType; }
    }

    public class RegistrationRelationship
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString() { return Name; }
    }

    public class State
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        /// <summary>
        /// Defaults to true when the payload does not set it.
        /// </summary>
        public bool IsSupportedState { get; set; } = true;
        public bool DisplayOverflowProviderWarning { get; set; }
        public string OverflowProviderWarningTitle { get; set; }
        public string OverflowProviderWarningMessage { get; set; }
        public string PrivacyPolicyUrl { get; set; }
        public string TermsAndConditionsUrl { get; set; }

        public override string ToString() { return Name; }
    }

    public class GeoLocation
    {
        public float Latitude { get; set; }
        public float Longitude { get; set; }
    }
}
