/*
 * Gives typed methods for the "PatientDetail" group of operations: insurance records, dependents,
 * contact and demographic data, primary care physician, medical history, profile picture, Tyto
 * pairing and registration. Each method is a single expression that passes an operation name, plus
 * an anonymous argument object where there are inputs, to the inherited Call, and returns Call's
 * task as it is, so nothing here awaits, retries or inspects results. Call receives the anonymous
 * object's property names, not the C# parameter names, and several differ, so renaming a parameter
 * is harmless while renaming a property changes what Call gets. The second namespace block
 * declares the response types used as Call's type argument; all derive from ServiceResponse and
 * hold only settable properties with no initializers, so a fresh instance has null lists and
 * default values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    /// <summary>
    /// The constructor only hands the fixed name "PatientDetail" and the two credentials to
    /// ServiceBase; this class keeps no state of its own.
    /// </summary>
    public class PatientDetailService : ServiceBase
    {
        public PatientDetailService(string userName, string password) : base("PatientDetail", userName, password) { }

        /// <summary>
        /// Takes no inputs, so only the operation name reaches Call; the response pairs the
        /// insurance list with label strings and a default for the save-for-future-visits choice.
        /// </summary>
        public Task<GetInsuranceInfoResponse> GetInsuranceInfo() => Call<GetInsuranceInfoResponse>("GetInsuranceInfo");

        public Task<GetPatientRelationshipsResponse> GetPatientRelationships() => Call<GetPatientRelationshipsResponse>("GetPatientRelationships");

        /// <summary>
        /// isRTEInsuranceEnabled is sent as IsRTEInsuranceEnabled unchanged; patientIdEncrypted is
        /// not checked here, so null or empty values go to Call as they are.
        /// </summary>
        public Task<GetPatientInsuranceInfoResponse> GetPatientInsuranceInfo(string patientIdEncrypted, bool isRTEInsuranceEnabled)
            => Call<GetPatientInsuranceInfoResponse>("GetPatientInsuranceInfo", new { PatientIdEncrypted = patientIdEncrypted, IsRTEInsuranceEnabled = isRTEInsuranceEnabled });

        /// <summary>
        /// Eleven positional parameters, eight of them strings in a row, so swapped arguments still
        /// compile; named arguments avoid that. subscriberDob is sent as SubscriberDateOfBirth and
        /// alternateName as AlternateInsuranceName. No record id goes in; the response's
        /// PatientInsuranceId has the same name as the parameter that DeletePatientInsuranceInfo,
        /// UpdatePatientInsuranceInfo and SendInsuranceCardToEhr take.
        /// </summary>
        public Task<UpdatePatientRetailInsuranceResponse> AddPatientInsuranceInfo(string patientIdEncrypted, string insuranceId, string subscriberId, string subscriberFirstName,
            string subscriberLastName, DateTime? subscriberDob, string subscriberGroupNumber, string alternateName, string relationshipId,
            string insuranceCardImageDataFront, string insuranceCardImageDataBack)
            => Call<UpdatePatientRetailInsuranceResponse>("AddPatientInsuranceInfo", new { PatientIdEncrypted = patientIdEncrypted, InsuranceId = insuranceId,
                SubscriberId = subscriberId, SubscriberFirstName = subscriberFirstName, SubscriberLastName = subscriberLastName, SubscriberDateOfBirth = subscriberDob,
                SubscriberGroupNumber = subscriberGroupNumber, AlternateInsuranceName = alternateName, RelationshipId = relationshipId,
                InsuranceCardImageDataFront = insuranceCardImageDataFront, InsuranceCardImageDataBack = insuranceCardImageDataBack });

        /// <summary>
        /// Returns the bare ServiceResponse, so no insurance list comes back; refreshing the list
        /// takes a separate GetPatientInsuranceInfo call.
        /// </summary>
        public Task<ServiceResponse> DeletePatientInsuranceInfo(string patientIdEncrypted, string patientInsuranceId)
            => Call<ServiceResponse>("DeletePatientInsuranceInfo", new { PatientIdEncrypted = patientIdEncrypted, PatientInsuranceId = patientInsuranceId });

        /// <summary>
        /// Fourteen parameters. Compared with AddPatientInsuranceInfo it adds patientInsuranceId to
        /// pick the record, isRTE (sent as IsRTE) and isInsuranceCardImageDeleted, a boolean sent
        /// alongside the two image strings rather than inferred from them.
        /// </summary>
        public Task<UpdatePatientRetailInsuranceResponse> UpdatePatientInsuranceInfo(string patientIdEncrypted, string patientInsuranceId, string insuranceId,
            string subscriberId, string subscriberFirstName, string subscriberLastName, DateTime? subscriberDateOfBirth, string subscriberGroupNumber,
            string alternateInsuranceName, bool isRTE, string relationshipId, bool isInsuranceCardImageDeleted, string insuranceCardImageDataFront, string insuranceCardImageDataBack)
            => Call<UpdatePatientRetailInsuranceResponse>("UpdatePatientInsuranceInfo", new { PatientIdEncrypted = patientIdEncrypted, PatientInsuranceId = patientInsuranceId,
                InsuranceId = insuranceId, SubscriberId = subscriberId, SubscriberFirstName = subscriberFirstName, SubscriberLastName = subscriberLastName,
                SubscriberDateOfBirth = subscriberDateOfBirth, SubscriberGroupNumber = subscriberGroupNumber, AlternateInsuranceName = alternateInsuranceName,
                IsRTE = isRTE, RelationshipId = relationshipId, IsInsuranceCardImageDeleted = isInsuranceCardImageDeleted,
                InsuranceCardImageDataFront = insuranceCardImageDataFront, InsuranceCardImageDataBack = insuranceCardImageDataBack });

        /// <summary>
        /// Keyed by visit rather than patient. It carries both a saved-record id
        /// (patientInsuranceId) and the full set of new-insurance fields in one payload;
        /// saveInsurance is bool?, so null is passed as null rather than becoming false. The
        /// response adds a nullable Copay to the insurance info.
        /// </summary>
        public Task<UseSavedOrNewInsuranceInfoResponse> UseSavedOrNewInsurance(string visitIdEncrypted, string patientInsuranceId, string insuranceId,
            string subscriberId, bool? saveInsurance, string subscriberFirstName, string subscriberLastName, DateTime? subscriberDateOfBirth,
            string subscriberGroupNumber, string alternateInsuranceName, string relationshipId, string insuranceCardImageDataFront, string insuranceCardImageDataBack)
            => Call<UseSavedOrNewInsuranceInfoResponse>("UseSavedOrNewInsurance", new { VisitIdEncrypted = visitIdEncrypted, PatientInsuranceId = patientInsuranceId,
                InsuranceId = insuranceId, SubscriberId = subscriberId, SaveInsurance = saveInsurance, SubscriberFirstName = subscriberFirstName,
                SubscriberLastName = subscriberLastName, SubscriberDateOfBirth = subscriberDateOfBirth, SubscriberGroupNumber = subscriberGroupNumber,
                AlternateInsuranceName = alternateInsuranceName, RelationshipId = relationshipId,
                InsuranceCardImageDataFront = insuranceCardImageDataFront, InsuranceCardImageDataBack = insuranceCardImageDataBack });

        /// <summary>
        /// Only the insurance record id is sent; no patient or visit id goes with it.
        /// </summary>
        public Task<ServiceResponse> SendInsuranceCardToEhr(string patientInsuranceId)
            => Call<ServiceResponse>("SendInsuranceCardToEhr", new { PatientInsuranceId = patientInsuranceId });

        /// <summary>
        /// GetDependentInfo, GetUnRegisteredDependents, AddUnRegisteredDependents, AddDependent and
        /// DeleteDependent all return DependentsResponse, so each yields the same shape of plan
        /// info, patient list and care authorization.
        /// </summary>
        public Task<DependentsResponse> GetDependentInfo(string patientIdEncrypted)
            => Call<DependentsResponse>("GetDependentInfo", new { PatientIdEncrypted = patientIdEncrypted });

        public Task<DependentsResponse> GetUnRegisteredDependents() => Call<DependentsResponse>("GetUnRegisteredDependents");

        /// <summary>
        /// The whole list goes under the single property Patients; null or empty lists are not
        /// checked here.
        /// </summary>
        public Task<DependentsResponse> AddUnRegisteredDependents(List<Patient> patients)
            => Call<DependentsResponse>("AddUnRegisteredDependents", new { Patients = patients });

        /// <summary>
        /// dob is a non-nullable DateTime, unlike the nullable subscriber dates in the insurance
        /// methods, so a date must always be supplied; it is sent as DateOfBirth. employerAccountId
        /// is a Guid, and relationshipTypeId and patientLanguageId are long.
        /// </summary>
        public Task<DependentsResponse> AddDependent(string firstName, string lastName, long relationshipTypeId, string gender, DateTime dob,
            Guid employerAccountId, string subscriberId, long patientLanguageId, bool isHearingImpaired)
            => Call<DependentsResponse>("AddDependent", new { FirstName = firstName, LastName = lastName, RelationshipTypeId = relationshipTypeId, Gender = gender,
                DateOfBirth = dob, EmployerAccountId = employerAccountId, SubscriberId = subscriberId, PatientLanguageId = patientLanguageId, IsHearingImpaired = isHearingImpaired });

        /// <summary>
        /// The code string is sent exactly as given; nothing here trims or validates it.
        /// </summary>
        public Task<ServiceResponse> AddServiceCode(string patientIdEncrypted, string code)
            => Call<ServiceResponse>("AddServiceCode", new { PatientIdEncrypted = patientIdEncrypted, Code = code });

        /// <summary>
        /// The email comes first and the patient id second, the reverse of most methods here; both
        /// are strings, so a swap compiles.
        /// </summary>
        public Task<ServiceResponse> InviteAdultDependent(string email, string patientIdEncrypted)
            => Call<ServiceResponse>("InviteAdultDependent", new { Email = email, PatientIdEncrypted = patientIdEncrypted });

        public Task<DependentsResponse> DeleteDependent(string patientIdEncrypted)
            => Call<DependentsResponse>("DeleteDependent", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// Returns the bare ServiceResponse, whereas DeleteDependent, with the same single input,
        /// returns DependentsResponse.
        /// </summary>
        public Task<ServiceResponse> RemoveAssociation(string patientIdEncrypted)
            => Call<ServiceResponse>("RemoveAssociation", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// The questions go under Questions with no patient id, unlike the other update methods in
        /// this class.
        /// </summary>
        public Task<ServiceResponse> UpdateSecurityQuestions(List<UserSecurityQuestion> questions)
            => Call<ServiceResponse>("UpdateSecurityQuestions", new { Questions = questions });

        public Task<PatientContactInfoResponse> ContactInfo(string patientIdEncrypted)
            => Call<PatientContactInfoResponse>("ContactInfo", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// No patient id parameter: only the PatientContact object and the IsPatientCreation flag
        /// reach Call.
        /// </summary>
        public Task<PatientContactInfoResponse> UpdateContactInfo(PatientContact contactInfo, bool isPatientCreation)
            => Call<PatientContactInfoResponse>("UpdateContactInfo", new { PatientContact = contactInfo, IsPatientCreation = isPatientCreation });

        /// <summary>
        /// Takes no inputs; the response pairs the account list with a SubscriberIdPrompt string.
        /// </summary>
        public Task<EligibilityAccountsResponse> GetEligibilityAccounts() => Call<EligibilityAccountsResponse>("GetEligibilityAccounts");

        public Task<PatientSettingsResponse> GetPatientSettings() => Call<PatientSettingsResponse>("GetPatientSettings");

        public Task<CustomDemographicsResponse> GetCustomDemographics(string patientIdEncrypted)
            => Call<CustomDemographicsResponse>("GetCustomDemographics", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// Only the answers are sent, but CustomDemographicsResponse returns both questions and
        /// answers, so one reply can refresh both lists.
        /// </summary>
        public Task<CustomDemographicsResponse> UpdateCustomDemographics(string patientIdEncrypted, List<DemographicAnswer> answers)
            => Call<CustomDemographicsResponse>("UpdateCustomDemographics", new { PatientIdEncrypted = patientIdEncrypted, Answers = answers });

        public Task<PatientLanguagesResponse> GetLanguages() => Call<PatientLanguagesResponse>("GetLanguages");

        /// <summary>
        /// GetPcp, SavePcpFromManual and SavePcpFromSearch share PatientPcpResponse, whose
        /// HasPrimaryCarePhysician is bool? and so can stay unset.
        /// </summary>
        public Task<PatientPcpResponse> GetPcp(string patientIdEncrypted)
            => Call<PatientPcpResponse>("GetPcp", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// Only this variant sends HasPcp; SavePcpFromSearch sends the physician object alone. pcp
        /// is a reference passed through unchecked, so null is possible.
        /// </summary>
        public Task<PatientPcpResponse> SavePcpFromManual(bool hasPcp, PrimaryCarePhysician pcp, string patientIdEncrypted)
            => Call<PatientPcpResponse>("SavePcpFromManual", new { HasPcp = hasPcp, Pcp = pcp, PatientIdEncrypted = patientIdEncrypted });

        public Task<PatientPcpResponse> SavePcpFromSearch(PrimaryCarePhysician pcp, string patientIdEncrypted)
            => Call<PatientPcpResponse>("SavePcpFromSearch", new { Pcp = pcp, PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// Takes no inputs; the result is nested in a CoreServicesInfo under DorvoraCoreServices.
        /// </summary>
        public Task<VerifyCoreServicesResponse> VerifyCoreServices() => Call<VerifyCoreServicesResponse>("VerifyCoreServices");

        public Task<PatientDetailsResponse> Details(string patientIdEncrypted)
            => Call<PatientDetailsResponse>("Details", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// Parameter and payload names differ: hasMedications becomes HasPatientMedications,
        /// hasMedicationAllergies becomes HasPatientAllergies, hasMedicalConditions becomes
        /// HasPatientMedicalConditions, and the lists become PatientMedications, PatientAllergies
        /// and PatientMedicalConditions, matching PatientDetailsResponse. The response's flags are
        /// bool?, so they must be resolved to bool before being passed here, and socialHistory is a
        /// bare list while the response wraps it in SocialHistoryInfo.
        /// </summary>
        public Task<PatientDetailsResponse> Update(string patientIdEncrypted, bool hasMedications, bool hasMedicationAllergies, bool hasMedicalConditions,
            List<Medication> medications, List<Allergy> allergies, List<MedicalCondition> conditions, List<SocialHistoryQuestion> socialHistory)
            => Call<PatientDetailsResponse>("Update", new { PatientIdEncrypted = patientIdEncrypted, HasPatientMedications = hasMedications,
                HasPatientAllergies = hasMedicationAllergies, HasPatientMedicalConditions = hasMedicalConditions, PatientMedications = medications,
                PatientAllergies = allergies, PatientMedicalConditions = conditions, SocialHistory = socialHistory });

        /// <summary>
        /// LastProfileUpdate, ClearProfilePicture and SaveProfilePicture share
        /// ProfilePictureResponse, which returns a Path and a nullable LastProfileUpdate time.
        /// </summary>
        public Task<ProfilePictureResponse> LastProfileUpdate(string patientIdEncrypted)
            => Call<ProfilePictureResponse>("LastProfileUpdate", new { PatientIdEncrypted = patientIdEncrypted });

        public Task<ProfilePictureResponse> ClearProfilePicture(string patientIdEncrypted)
            => Call<ProfilePictureResponse>("ClearProfilePicture", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// imageData is a string, whereas PatientVisitService.AddImage takes bytes; filename is
        /// sent as FileName.
        /// </summary>
        public Task<ProfilePictureResponse> SaveProfilePicture(string patientIdEncrypted, string imageData, string filename)
            => Call<ProfilePictureResponse>("SaveProfilePicture", new { PatientIdEncrypted = patientIdEncrypted, ImageData = imageData, FileName = filename });

        /// <summary>
        /// ssid and ssidPassword go into the argument object exactly as given; this method
        /// identifies a patient, while GetTytoStationPairingInfo sends StationId instead and
        /// returns the same TytoPairingResponse.
        /// </summary>
        public Task<TytoPairingResponse> GetTytoPairingInfo(string patientIdEncrypted, string ssid, string ssidPassword)
            => Call<TytoPairingResponse>("GetTytoPairingInfo", new { PatientIdEncrypted = patientIdEncrypted, Ssid = ssid, SsidPassword = ssidPassword });

        public Task<TytoPairingResponse> GetTytoStationPairingInfo(string stationId, string ssid, string ssidPassword)
            => Call<TytoPairingResponse>("GetTytoStationPairingInfo", new { StationId = stationId, Ssid = ssid, SsidPassword = ssidPassword });

        public Task<TytoTermsResponse> GetTytoTermsInfo() => Call<TytoTermsResponse>("GetTytoTermsInfo");

        /// <summary>
        /// Takes no inputs; the response bundles lists of accounts, genders, languages,
        /// relationships and configurable fields with eligibility options, care authorization and
        /// RegistrationSettings.
        /// </summary>
        public Task<RegistrationOptionsResponse> GetRegistrationOptions() => Call<RegistrationOptionsResponse>("GetRegistrationOptions");

        /// <summary>
        /// relationshipId is long? and sent as RelationshipId; demographics and eligibility go as
        /// whole objects. The response returns an id in PatientIdEncryped together with a patient
        /// list.
        /// </summary>
        public Task<AddPatientResponse> AddPatient(CreateRegistrationDemographics demographics, long? relationshipId, CreateRegistrationEligibility eligibility,
            bool careAuthorizationAccepted, bool registeringMyself)
            => Call<AddPatientResponse>("AddPatient", new { Demographics = demographics, RelationshipId = relationshipId, Eligibility = eligibility,
                CareAuthorizationAccepted = careAuthorizationAccepted, RegisteringMyself = registeringMyself });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    /// <summary>
    /// The label properties are plain strings supplied with the response; no label text is fixed in
    /// this code.
    /// </summary>
    public class GetInsuranceInfoResponse : ServiceResponse
    {
        public List<RetailInsuranceInfo> RetailInsuranceInfo { get; set; }
        public string InsuranceNameLabel { get; set; }
        public string SubscriberIdLabel { get; set; }
        public string SubscriberGroupNumberLabel { get; set; }
        public string SubscriberFirstNameLabel { get; set; }
        public string SubscriberLastNameLabel { get; set; }
        public string SubscriberDOBLabel { get; set; }
        public string InsuranceRelationshipToSubscriberLabel { get; set; }
        public bool InsuranceSaveForFutureVisitsDefaultValue { get; set; }
    }

    /// <summary>
    /// Relationships uses the same RegistrationRelationship type that
    /// RegistrationOptionsResponse.Relationships holds.
    /// </summary>
    public class GetPatientRelationshipsResponse : ServiceResponse
    {
        public List<RegistrationRelationship> Relationships { get; set; }
    }

    public class GetPatientInsuranceInfoResponse : ServiceResponse
    {
        public List<PatientRetailInsuranceInfo> PatientRetailInsuranceInfo { get; set; }
    }

    /// <summary>
    /// Returned by both AddPatientInsuranceInfo and UpdatePatientInsuranceInfo; PatientInsuranceId
    /// is a string, matching the type of the id parameter the insurance methods take.
    /// </summary>
    public class UpdatePatientRetailInsuranceResponse : ServiceResponse
    {
        public string PatientInsuranceId { get; set; }
        public PatientRetailInsuranceInfo PatientRetailInsuranceInfo { get; set; }
    }

    /// <summary>
    /// Copay is decimal?, so a missing amount stays null rather than reading as 0.
    /// </summary>
    public class UseSavedOrNewInsuranceInfoResponse : ServiceResponse
    {
        public PatientRetailInsuranceInfo PatientRetailInsuranceInfo { get; set; }
        public decimal? Copay { get; set; }
    }

    /// <summary>
    /// All three properties are references with no initializer, so any of them can be null on a new
    /// instance.
    /// </summary>
    public class DependentsResponse : ServiceResponse
    {
        public PlanInfo PlanInfo { get; set; }
        public List<Patient> Patients { get; set; }
        public CareAuthorization CareAuthorization { get; set; }
    }

    public class PatientContactInfoResponse : ServiceResponse
    {
        public PatientContact PatientContact { get; set; }
    }

    /// <summary>
    /// SubscriberIdPrompt travels with the account list; its property name EligibilityAccount is
    /// singular although it holds a List.
    /// </summary>
    public class EligibilityAccountsResponse : ServiceResponse
    {
        public string SubscriberIdPrompt { get; set; }
        public List<EligibilityAccount> EligibilityAccount { get; set; }
    }

    public class PatientSettingsResponse : ServiceResponse
    {
        public PatientSettings PatientSettings { get; set; }
    }

    public class CustomDemographicsResponse : ServiceResponse
    {
        public List<DemographicQuestion> Questions { get; set; }
        public List<DemographicAnswer> Answers { get; set; }
    }

    public class PatientLanguagesResponse : ServiceResponse
    {
        public List<Language> Languages { get; set; }
    }

    /// <summary>
    /// HasPrimaryCarePhysician being bool? gives three states: true, false and unset.
    /// </summary>
    public class PatientPcpResponse : ServiceResponse
    {
        public bool? HasPrimaryCarePhysician { get; set; }
        public PrimaryCarePhysician Pcp { get; set; }
    }

    /// <summary>
    /// Both properties are plain values; EncryptedRSAString is carried only as text and nothing
    /// here reads or transforms it.
    /// </summary>
    public class CoreServicesInfo
    {
        public bool HasCoreServices { get; set; }
        public string EncryptedRSAString { get; set; }
    }

    public class VerifyCoreServicesResponse : ServiceResponse
    {
        public CoreServicesInfo DorvoraCoreServices { get; set; }
    }

    public class SocialHistoryInfo
    {
        public List<SocialHistoryQuestion> Questions { get; set; }
    }

    /// <summary>
    /// Lists without the Patient prefix (Allergies, MedicalConditions, MedicationFrequencies) sit
    /// beside the Patient-prefixed ones; only the Patient-prefixed lists and the three flags have
    /// matching names in the Update payload.
    /// </summary>
    public class PatientDetailsResponse : ServiceResponse
    {
        public bool? HasPatientMedications { get; set; }
        public bool? HasPatientAllergies { get; set; }
        public bool? HasPatientMedicalConditions { get; set; }
        public List<Allergy> Allergies { get; set; }
        public List<MedicalCondition> MedicalConditions { get; set; }
        public List<MedicationFrequency> MedicationFrequencies { get; set; }
        public List<Medication> PatientMedications { get; set; }
        public List<Allergy> PatientAllergies { get; set; }
        public List<MedicalCondition> PatientMedicalConditions { get; set; }
        /// <summary>
        /// Wraps the questions, so passing them back to Update means reading
        /// SocialHistory.Questions and sending that list.
        /// </summary>
        public SocialHistoryInfo SocialHistory { get; set; }
    }

    /// <summary>
    /// Path and LastProfileUpdate are the only fields; LastProfileUpdate is nullable, so no time
    /// can be represented as null.
    /// </summary>
    public class ProfilePictureResponse : ServiceResponse
    {
        public string Path { get; set; }
        public DateTime? LastProfileUpdate { get; set; }
    }

    public class TytoPairingResponse : ServiceResponse
    {
        public string PairingCode { get; set; }
    }

    public class TytoTermsResponse : ServiceResponse
    {
        public string TermsText { get; set; }
        public string TermsUrl { get; set; }
    }

    /// <summary>
    /// Held by RegistrationOptionsResponse.Eligibility: one Label string plus the list of
    /// eligibility types.
    /// </summary>
    public class RegistrationEligibilityOptions
    {
        public string Label { get; set; }
        public List<RegistrationEligibilityType> Types { get; set; }
    }

    public class RegistrationSettings
    {
        /// <summary>
        /// An int with no initializer, so it reads as 0 when not set.
        /// </summary>
        public int MinAgeForSelfRegistration { get; set; }
    }

    public class RegistrationOptionsResponse : ServiceResponse
    {
        public List<RegistrationAccount> Accounts { get; set; }
        public CareAuthorization CareAuthorization { get; set; }
        public List<RegistrationConfigurableField> ConfigurableFields { get; set; }
        public RegistrationEligibilityOptions Eligibility { get; set; }
        public List<RegistrationGender> Genders { get; set; }
        public List<RegistrationLanguage> Languages { get; set; }
        public List<RegistrationRelationship> Relationships { get; set; }
        public RegistrationSettings Settings { get; set; }
    }

    /// <summary>
    /// Returned only by AddPatient; Patients is a list reference and may be null on a new instance.
    /// </summary>
    public class AddPatientResponse : ServiceResponse
    {
        public string PatientIdEncryped { get; set; }
        public List<Patient> Patients { get; set; }
    }
}
