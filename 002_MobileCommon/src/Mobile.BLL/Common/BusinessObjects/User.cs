/*
 * Holds the signed-in session as one process-wide User reached through Instance, since the
 * constructor is private. UpdateUserAfterLogin fills credentials, organization details, visits,
 * patients and settings in one call, and Logout clears them again along with the service bearer
 * and refresh tokens. Derived properties such as UserPatient, UserDependents, IsLoggedIn and the
 * settings getters are computed from the stored fields each time they are read, so they reflect
 * whatever was last assigned. Screens and services share this one instance, so any code that
 * writes a field changes what every reader sees.
 */
using System;
using System.Collections.Generic;
using Mobile.DOL.Common;
using Mobile.SAL.Common;
using Mobile.Util.Common.Localization;

namespace Mobile.BLL.Common.BusinessObjects
{
    // The signed-in user: credentials, plan, patients and active visits, kept for the session.
    public class User
    {
        /// <summary>
        /// Created once when the class is initialised; every caller of Instance gets this same
        /// object.
        /// </summary>
        private static readonly User _instance = new User();
        public static User Instance { get { return _instance; } }

        private User() { }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; private set; }
        public string UserIdEncrypted { get; private set; }
        public string PatientIdEncrypted { get; set; }
        public string OrganizationName { get; private set; }
        public string OrganizationLogoPath { get; private set; }
        public float Copay { get; private set; }
        public bool DisplayCoBranding { get; private set; }
        public bool PasswordChangeRequired { get; set; }
        public bool HasRteClasses { get; private set; }
        public bool HasTytoDeviceService { get; private set; }
        public bool HasCoreServices { get; set; }
        public bool UsingIDPAuthorization { get; set; }
        public string ScheduledVisitIdEncrypted { get; set; }
        public DateTime? BenefitsStartDate { get; set; }
        public UserInfo UserInfo { get; private set; }
        public List<InsuranceInformation> InsuranceInfo { get; private set; }
        public PatientSettings PatientSettings { get; set; }
        public List<PatientVisit> ActiveVisits { get; private set; } = new List<PatientVisit>();

        // from the app version check
        public Version AvailableAppVersion { get; set; }
        public Version MinimumSupportedVersion { get; set; }
        public string AppDownloadUrl { get; set; }
        public string GoogleAnalyticsId { get; set; }
        public List<IdentityProvider> IdpList { get; set; }
        public string ClientPhoneSupport { get; set; }
        public bool ForceSsoLogin { get; set; }

        public PlanInfo _planInfo;
        public LoginSettings _loginSettings;
        /// <summary>
        /// Starts as an empty list, not null, so UserPatient and UserDependents have something to
        /// search before login.
        /// </summary>
        public List<Patient> _userPatients = new List<Patient>();
        public List<Patient> _unregisteredPatients;
        public CareAuthorization _careAuthorization;

        // One storage: services set _userPatients, screens read Patients.
        public List<Patient> Patients
        {
            get { return _userPatients; }
            // A null assignment is stored as an empty list, so setting Patients to null does not
            // leave the Find calls below without a list.
            set { _userPatients = value ?? new List<Patient>(); }
        }

        public Patient UserPatient
        {
            // Finds the patient whose encrypted ID equals PatientIdEncrypted; null when that ID is
            // unset or no patient matches, which IsMissingPatientForms reads as missing forms.
            get { return PatientIdEncrypted == null ? null : _userPatients.Find(p => p.PatientIdEncrypted == PatientIdEncrypted); }
        }

        public List<Patient> UserDependents
        {
            // Everyone except the user's own record; while PatientIdEncrypted is null the
            // condition holds for each patient, so the whole list is returned.
            get { return _userPatients.FindAll(p => PatientIdEncrypted == null || p.PatientIdEncrypted != PatientIdEncrypted); }
        }

        /// <summary>
        /// An empty password still counts as logged in; only a null password or an empty user name
        /// does not.
        /// </summary>
        public bool IsLoggedIn { get { return !string.IsNullOrEmpty(UserName) && Password != null; } }

        /// <summary>
        /// Compares calendar dates only: a start date of today gives false, tomorrow gives true.
        /// </summary>
        public bool HasFutureBenefits { get { return BenefitsStartDate.HasValue && BenefitsStartDate.Value.Date > DateTime.Now.Date; } }

        public bool IsMissingPatientForms { get { return UserPatient == null; } }

        public bool PatientAddServiceEnabled { get { return _loginSettings != null && _loginSettings.PatientAddServiceEnabled; } }

        /// <summary>
        /// Overwrites the session from a login response, with PasswordChangeRequired taken from the
        /// temporary-password flag; BenefitsStartDate, PatientSettings, _planInfo,
        /// _unregisteredPatients, _careAuthorization and the app-version fields are left as they
        /// were.
        /// </summary>
        public void UpdateUserAfterLogin(string userName, string displayName, string password, string userIdEncrypted, string organizationName,
            string organizationLogoPath, float copay, bool displayCoBranding, string patientIdEncrypted, List<PatientVisit> activeVisits,
            List<Patient> patients, bool temporaryPassword, bool hasRteClasses, bool hasTytoDeviceService, LoginSettings loginSettings,
            List<InsuranceInformation> insuranceInfo, UserInfo userInfo)
        {
            UserName = userName;
            DisplayName = displayName;
            Password = password;
            UserIdEncrypted = userIdEncrypted;
            OrganizationName = organizationName;
            OrganizationLogoPath = organizationLogoPath;
            Copay = copay;
            DisplayCoBranding = displayCoBranding;
            PatientIdEncrypted = patientIdEncrypted;
            UpdateActiveVisits(activeVisits);
            Patients = patients;
            PasswordChangeRequired = temporaryPassword;
            HasRteClasses = hasRteClasses;
            HasTytoDeviceService = hasTytoDeviceService;
            _loginSettings = loginSettings;
            InsuranceInfo = insuranceInfo;
            UserInfo = userInfo;
        }

        public void UpdateActiveVisits(List<PatientVisit> visits)
        {
            // A null list becomes empty so ActiveVisitById can call Find without a null check.
            ActiveVisits = visits ?? new List<PatientVisit>();
        }

        public PatientVisit ActiveVisitById(string patientVisitIdEncrypted)
        {
            // Returns the first visit with the same encrypted ID, or null if none matches.
            return ActiveVisits.Find(v => v.PatientVisitIdEncrypted == patientVisitIdEncrypted);
        }

        // The user has no patient record of their own, but is listed among the inactive ones.
        public bool IsSelfInactive()
        {
            // Relationship is compared ignoring case, so "self" and "Self" match; a patient with a
            // null Relationship does not.
            return _unregisteredPatients != null && _unregisteredPatients.Exists(p => "SELF".Equals(p.Relationship, StringComparison.OrdinalIgnoreCase));
        }

        public IdentityProvider GetIdentityProvider(string type)
        {
            // Returns null when IdpList is unset or no provider's Type matches, ignoring case.
            return IdpList?.Find(p => string.Equals(p.Type, type, StringComparison.OrdinalIgnoreCase));
        }

        public string GetSupportPhoneNumber()
        {
            // Prefers ClientPhoneSupport unless it is null, empty or whitespace; otherwise falls
            // back to the login settings, which gives null before login.
            return !string.IsNullOrWhiteSpace(ClientPhoneSupport) ? ClientPhoneSupport : _loginSettings?.SupportPhoneNumber;
        }

        // Minutes before a scheduled visit's start in which the patient may connect.
        public int GetScheduledVisitConnectDuration()
        {
            // Gives 0 when no login settings are loaded, for example after Logout.
            return _loginSettings != null ? _loginSettings.ScheduledVisitConnectDuration : 0;
        }

        public string GetDorvoraHealthTitle()
        {
            return Localize.TitleDorvoraHealthServices.t(global::Android.App.Application.Context);
        }

        public string GetDorvoraHealthMessage()
        {
            return _loginSettings?.DorvoraHealthMessage;
        }

        /// <summary>
        /// Resets session fields and tokens; AvailableAppVersion, MinimumSupportedVersion,
        /// AppDownloadUrl, GoogleAnalyticsId, IdpList, ClientPhoneSupport, ForceSsoLogin, Copay,
        /// DisplayCoBranding, HasRteClasses and HasTytoDeviceService keep their values.
        /// </summary>
        public void Logout()
        {
            UserName = null;
            Password = null;
            DisplayName = null;
            UserIdEncrypted = null;
            PatientIdEncrypted = null;
            OrganizationName = null;
            OrganizationLogoPath = null;
            PasswordChangeRequired = false;
            // Has to run before HasCoreServices is reset on the next line, otherwise the SDK
            // logout would be skipped.
            if (HasCoreServices) CoreSDKManager.Instance.Logout(global::Android.App.Application.Context);
            HasCoreServices = false;
            UsingIDPAuthorization = false;
            ScheduledVisitIdEncrypted = null;
            BenefitsStartDate = null;
            UserInfo = null;
            InsuranceInfo = null;
            PatientSettings = null;
            ActiveVisits = new List<PatientVisit>();
            _planInfo = null;
            _loginSettings = null;
            _userPatients = new List<Patient>();
            _unregisteredPatients = null;
            _careAuthorization = null;
            ServiceConfiguration.BearerAuthToken = null;
            ServiceConfiguration.RefreshToken = null;
        }
    }
}
