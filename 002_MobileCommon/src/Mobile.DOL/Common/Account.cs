/*
 * Data transfer objects for account, login and registration: security questions, password rules,
 * identity providers, plan and login settings, and the requests and option lists used when
 * registering a new user. They hold data only; User reads LoginSettings, IdentityProvider and
 * InsuranceInformation lists, and several option types override ToString to return their display
 * text. Lists and nested objects that have initialisers start as empty instances rather than null.
 */
using System;
using System.Collections.Generic;

namespace Mobile.DOL.Common
{
    public class SecurityQuestion
    {
        public long QuestionId { get; set; }
        public string Question { get; set; }

        /// <summary>
        /// Returns the question text, so converting one of these to a string gives readable text.
        /// </summary>
        public override string ToString() { return Question; }
    }

    public class UserSecurityQuestion
    {
        public long UserSecurityQuestionId { get; set; }
        public long QuestionId { get; set; }
        public string QuestionAnswer { get; set; }
    }

    public class CreateAccountSecurityQuestion
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Answer { get; set; }

        public override string ToString() { return Text; }
    }

    public class PasswordRequirements
    {
        public string Expression { get; set; }
        public string Message { get; set; }
    }

    public class CreateAccountSettings
    {
        public string ConsentText { get; set; }
        public string PrivacyPolicyText { get; set; }
        public string PrivacyPolicyUrl { get; set; }
        public string TermsAndConditionsText { get; set; }
        public string TermsAndConditionsUrl { get; set; }
    }

    public class IdentityProvider
    {
        /// <summary>
        /// User.GetIdentityProvider matches this value ignoring case.
        /// </summary>
        public string Type { get; set; }
        public string Name { get; set; }
        public string AuthorityUrl { get; set; }
        public string ClientId { get; set; }
        public string ButtonName { get; set; }
        public string RedirectUri { get; set; }
    }

    public class PlanInfo
    {
        public string OrganizationName { get; set; }
        public string OrganizationLogoPath { get; set; }
        /// <summary>
        /// Nullable here, while User.Copay is a plain float.
        /// </summary>
        public float? Copay { get; set; }
        public bool DisplayCoBranding { get; set; }
        public string CoBrandingMessage { get; set; }
        /// <summary>
        /// Defaults to true, so dependents are allowed unless a response sets it to false.
        /// </summary>
        public bool CanAddDependents { get; set; } = true;
        public bool HasRteClasses { get; set; }
        /// <summary>
        /// Nullable: null means no value was supplied, unlike HasRteClasses, which defaults to
        /// false.
        /// </summary>
        public bool? HasTytoDeviceService { get; set; }
        public List<InsuranceInformation> InsuranceInformation { get; set; } = new List<InsuranceInformation>();
    }

    public class LoginSettings
    {
        public bool HidePatientOnDemandRequest { get; set; }
        public bool HideProviderOnCall { get; set; }
        public bool MandatoryPrimaryPhysicianCapture { get; set; }
        /// <summary>
        /// Read by User.PatientAddServiceEnabled, which treats missing settings as false.
        /// </summary>
        public bool PatientAddServiceEnabled { get; set; }
        public int RegistrationRequiresPatientCreation { get; set; }
        public string RequestAVisitText { get; set; }
        /// <summary>
        /// Returned by User.GetScheduledVisitConnectDuration, which gives 0 when settings are
        /// missing.
        /// </summary>
        public int ScheduledVisitConnectDuration { get; set; }
        /// <summary>
        /// Used by User.GetSupportPhoneNumber only when ClientPhoneSupport is blank.
        /// </summary>
        public string SupportPhoneNumber { get; set; }
        public string DorvoraHealthMessage { get; set; }
    }

    public class PatientSettings
    {
        public bool IsCustomPatientDemographicsEnabled { get; set; }
    }

    public class CareAuthorization
    {
        public string Label { get; set; }
        public string Text { get; set; }
    }

    // What the server offers for self-registration (from StartRegistration or an invite).
    public class RegistrationStart
    {
        public string RegistrationLabel { get; set; }
        public string RegistrationCode { get; set; }
        public bool IsListedRegistrationSupported { get; set; }
        public bool IsUnlistedRegistrationSupported { get; set; }
        public bool IsUnlistedDefaultRegistrationSupported { get; set; }
        public bool IsUnlistedDependentRegistrationSupported { get; set; }
        public string RegistrationCompanyPrompt { get; set; }
        public string RegistrationFamilyMemberPrompt { get; set; }
        public string RegistrationCodePrompt { get; set; }
        public string RegistrationOtherPrompt { get; set; }
        public string RegistrationSubscriberIdPrompt { get; set; }
        /// <summary>
        /// Both lists start empty, so a response without accounts or relationship types still
        /// leaves lists to iterate.
        /// </summary>
        public List<EmployerAccounts> Accounts { get; set; } = new List<EmployerAccounts>();
        public List<Relationship> RelationshipTypes { get; set; } = new List<Relationship>();
    }

    public class NewUserEligibility
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string EmailAddress { get; set; }
        public string HipaaUrl { get; set; }
        public string TermsAndConditionsUrl { get; set; }
        /// <summary>
        /// Created up front so callers can set eligibility fields without allocating the object
        /// first.
        /// </summary>
        public EligibilityInformation EligibilityInformation { get; set; } = new EligibilityInformation();
    }

    public class CreateRegistrationEligibility
    {
        public string TypeCode { get; set; }
        /// <summary>
        /// Nullable Guid: null when no account is chosen.
        /// </summary>
        public Guid? AccountId { get; set; }
        public string SubscriberId { get; set; }
        public string RegistrationCode { get; set; }
        /// <summary>
        /// Has no initialiser, so it stays null unless assigned, unlike ConfigurableFields below.
        /// </summary>
        public CreateRegistrationDemographics FamilyMemberDemographics { get; set; }
    }

    public class CreateRegistrationDemographics
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Nullable so an unentered birth date can be told apart from a real one.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }
        public string EmailAddress { get; set; }
        public int GenderId { get; set; }
        public bool IsPatientSpouse { get; set; }
        /// <summary>
        /// Starts empty; each entry pairs an Id with the entered Value.
        /// </summary>
        public List<CreateRegistrationConfigurableField> ConfigurableFields { get; set; } = new List<CreateRegistrationConfigurableField>();
    }

    public class CreateRegistrationConfigurableField
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class RegistrationGender
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString() { return Name; }
    }

    public class RegistrationLanguage
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString() { return Name; }
    }

    public class RegistrationConfigurableField
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Label { get; set; }
        public bool IsRequired { get; set; }
    }

    public class RegistrationAccount
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsSubscriberIdRequired { get; set; }
        public string SubscriberIdLabel { get; set; }

        public override string ToString() { return Name; }
    }

    public class RegistrationEligibilityType
    {
        public string Code { get; set; }
        public string Label { get; set; }
    }
}

namespace Mobile.DOL.Common
{
    /// <summary>
    /// Explicit values pin the numbers; Unknown = 0 is also what an unset field of this type holds.
    /// </summary>
    public enum EligibilityStatus
    {
        Unknown = 0,
        Eligible = 1,
        Ineligible = 2,
        Undetermined = 3
    }
}
