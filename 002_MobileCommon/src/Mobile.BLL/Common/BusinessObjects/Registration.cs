/*
 * Registration and dependent-management logic sits between the app's screens and two service
 * layers, and it validates the fields of the registration forms. Static methods call a new
 * RegistrationService for steps before there is an account, and for a few dependent actions. The
 * instance methods use a PatientDetailService built from the current User.Instance credentials.
 * Every service call is wrapped so that any exception is logged and turned into a response with
 * Successful set to false, so callers only need to check Successful. The instance state links the
 * steps: VerifyEligibility fills UserEligibility, and AddUser then sends it, so eligibility must
 * succeed before AddUser is called.
 */
using Android.App;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.Util.Common.Analytics;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Mobile.BLL.Common.BusinessObjects
{
    /// <summary>
    /// Marked serializable, so binary serialization of an instance also needs every field and
    /// property type it holds to be serializable.
    /// </summary>
    [Serializable()]
    public class Registration
    {

        public bool CheckForPrimary { get; set; }

        // Eligibility
        public bool IsEmailInvite;
        public bool IsPrimary;
        public string PatientIdEncrypted;

        public static readonly float MAX_INSURANCE_PHOTO_WIDTH = 1920;
        public static readonly float MAX_INSURANCE_PHOTO_HEIGHT = 1920;

        public string Code { get; set; }
        public EligibilityStatus EligibilityStatus { get; set; }
        public string HipaaUrl { get; set; }

        public string TermsAndConditionsUrl { get; set; }

        public PatientRegistration PatientRegistration { get; set; }

        public PlanInfo PlanInfo { get; set; }
        public List<SecurityQuestion> SecurityQuestions { get; set; }
        /// <summary>
        /// Set by VerifyEligibility on success and then filled in and sent by AddUser; it stays
        /// null until eligibility succeeds.
        /// </summary>
        public NewUserEligibility UserEligibility { get; set; }

        /// <summary>
        /// Read by ValidateCreateAccountPassword, which checks each entry in list order; when it is
        /// null, every password passes that check.
        /// </summary>
        public List<PasswordRequirements> PasswordRequirements { get; set; }

        public List<CreateAccountSecurityQuestion> CreateAccountSecurityQuestions { get; set; }

        public CreateAccountSettings Settings { get; set; }

        /// <summary>
        /// Create-account form values. The static CreateAccount takes its values as arguments, so
        /// these properties are not read anywhere in this class.
        /// </summary>
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string MiddleName { get; set; }

        public DateTime DateOfBirth { get; set; }

        public string EmailAddress { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public List<CreateAccountSecurityQuestion> SecurityQuestionAnswers { get; set; }

        public string BranchLinkRegisterInviteToken { get; set; }

        public string ScheduledVisitId { get; set; }

        public string ScheduledVisitToken { get; set; }

        /// <summary>
        /// Each call creates a fresh RegistrationService. A thrown exception is logged and returned
        /// as an empty response with Successful false, so the caller never sees the exception.
        /// </summary>
        public static async Task<GetAccountCreationOptionsResponse> StartCreateAccount()
        {
            try
            {
                var result = await new RegistrationService().StartCreateAccount();
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.StartCreateAccount failed");
                return new GetAccountCreationOptionsResponse { Successful = false };
            }

        }

        /// <summary>
        /// Forwards the candidate user name unchanged to the service. Availability or format is
        /// decided by the server response, not checked locally.
        /// </summary>
        public static async Task<GetUserNameValidationResponse> ValidateUserName(String userName)
        {
            try
            {
                var result = await new RegistrationService().ValidateUserName(userName);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.ValidateUserName failed");
                return new GetUserNameValidationResponse { Successful = false };
            }
        }

        /// <summary>
        /// Passes every argument straight through to the service in the same order. The invite
        /// token and the scheduled-visit token and id may be null when the user did not arrive
        /// through those paths.
        /// </summary>
        public static async Task<CreateAccountResponse> CreateAccount(string firstName, string lastName, string middleName, DateTime dateOfBirth, string emailAddress, string userName,
            string password, List<CreateAccountSecurityQuestion> securityQuestionAnswers, string branchInviteToken, string scheduledVisitToken, string scheduledVisitId)
        {
            try
            {
                var result = await new RegistrationService().CreateAccount(firstName, lastName, middleName, dateOfBirth, emailAddress,
                    userName, password, securityQuestionAnswers, branchInviteToken, scheduledVisitToken, scheduledVisitId);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.Create Account failed");
                return new CreateAccountResponse { Successful = false };
            }
        }

        /// <summary>
        /// contactId is optional and passed through as null when it is omitted.
        /// </summary>
        public static async Task<RegistrationStartResponse> StartRegistration(string contactId = null)
        {
            try
            {
                var result = await new RegistrationService().StartRegistration(contactId);
                // The placeholder is applied only when the response carries a RegistrationStart. A
                // response without one is returned unchanged.
                if(result.RegistrationStart != null)
                {
                    if(string.IsNullOrEmpty(result.RegistrationStart.RegistrationLabel))
                    {
                        // An empty or null label from the server is replaced by the localized
                        // placeholder, so screens can show the label without their own null check.
                        result.RegistrationStart.RegistrationLabel = Localize.PlaceholderRegistrationLabel.t(global::Android.App.Application.Context.ApplicationContext);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.StartRegistration failed");
                return new RegistrationStartResponse { Successful = false };
            }
        }

        public static async Task<PatientRelationshipsResponse> GetRelationshipTypes()
        {
            try
            {
                var result = await new RegistrationService().GetPatientRelationships();
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetPatientRelationships failed");
                return new PatientRelationshipsResponse { Successful = false };
            }
        }

        /// <summary>
        /// The patient and contact ids are optional and default to null. They are forwarded as
        /// given, together with the email.
        /// </summary>
        public static async Task<EmailAddressExistsResponse> CheckEmailAdressExists(String email, string patientIdEncrypted = null,string crmContactID=null)
        {
            try
            {
                var result = await new RegistrationService().CheckEmailAdressExists(email, patientIdEncrypted,crmContactID);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.CheckEmailAddressExists failed");
                return new EmailAddressExistsResponse { Successful = false };
            }
        }

        /// <summary>
        /// An instance method, because a successful check is stored on this object for the later
        /// AddUser call. It returns the service's eligibility response, or a failed
        /// PatientRegistrationResponse on exception.
        /// </summary>
        public async Task<ServiceResponse> VerifyEligibility(String fname, String mname, String lname, DateTime dob, Guid? employerAccountId,
            String subscriberId, String regCode, long relationshipTypeId, string primaryfname, string primarymname, string primarylname, DateTime? primarydob)
        {
            try
            {
                // Clears any benefits start date left from an earlier check, so a stale date is
                // not kept when this check does not report one.
                User.Instance.BenefitsStartDate = null;
                var result = await new RegistrationService().CheckEligibility(dob, fname, mname, lname, employerAccountId, subscriberId, regCode, relationshipTypeId, primaryfname, primarymname, primarylname, primarydob);
                // Only the first message is looked at, and the code is lowercased first, so
                // "BEN_FUTURE" and "ben_future" both match. Any other failure stays a failure.
                if (!result.Successful && result.Messages != null && result.Messages.Count > 0 && result.Messages[0].Code.ToLower().Equals("ben_future"))
                {
                    try
                    {
                        // Parsing runs in its own try block, so a bad value is logged and the
                        // response simply stays unsuccessful, without reaching the outer catch.
                        User.Instance.BenefitsStartDate = result.ParseAssociatedValueDateTime();
                        if (User.Instance.BenefitsStartDate.HasValue)
                        {
                            Logger.Instance.Info("Future benefits start date: {0}", User.Instance.BenefitsStartDate);
                            // A future benefits start date counts as eligible: the response is
                            // flipped to success, so the code below stores the eligibility and the
                            // user can carry on with registration.
                            result.Successful = true;
                        }
                        else
                        {
                            Logger.Instance.Warn($"Missing future benefits start date.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Failed processing future benefits code");
                    }
                }

                // This also runs for the future-benefits case once it has been flipped to success.
                if (result.Successful)
                {
                    UserEligibility = result.NewUserEligibility;
                    // The employer account, subscriber id and registration code the user entered
                    // overwrite those in the returned eligibility information, so AddUser later
                    // sends exactly what was typed.
                    UserEligibility.EligibilityInformation.EmployerAccountId = employerAccountId;
                    UserEligibility.EligibilityInformation.SubscriberId = subscriberId;
                    UserEligibility.EligibilityInformation.RegistrationCode = regCode;

                    // The URLs are trimmed with a null-conditional call, so a missing URL stays
                    // null instead of throwing.
                    HipaaUrl = result.NewUserEligibility.HipaaUrl?.Trim();

                    TermsAndConditionsUrl = result.NewUserEligibility.TermsAndConditionsUrl?.Trim();
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.CheckEligibility failed");
                return new PatientRegistrationResponse { Successful = false };
            }
        }

        /// <summary>
        /// Relies on UserEligibility from a successful VerifyEligibility. If it is null, the
        /// property writes throw, the catch logs the exception and a failed response is returned.
        /// confirmPassword is accepted but not used here.
        /// </summary>
        public async Task<ServiceResponse> AddUser(string email, string username, string password, string confirmPassword, string appVersion)
        {
            try
            {
                var server = new RegistrationService();

                // An empty user name falls back to the email, so the email becomes the login name.
                if (string.IsNullOrEmpty(username))
                    username = email;

                UserEligibility.EmailAddress = email;
                // The trimmed name is what gets registered, and the same trimmed value is used for
                // the login below, so the two match.
                UserEligibility.UserName = username.Trim();
                UserEligibility.Password = password;

                // Sends the whole eligibility object, now holding email, user name and password,
                // to the service together with the app version.
                var result = await server.AddUser(UserEligibility, appVersion);
                if (result.Successful)
                {
                    GoogleAnalyticsManager.Instance.Track_App_Event(GoogleAnalyticsManager.EventCategories.REGISTRATION.ToString(),
                        GoogleAnalyticsManager.Events.SUCCESS.ToString());

                    //Logging in after the creation of the account makes sure the new user is logged in,
                    //and the flow from here will be the same as if the user successfully logged in through the app login.
                    var userAccount = new UserAccount();
                    // On success, the login result is returned instead of the add-user result. A
                    // caller therefore sees a failure if the account was created but the login
                    // then failed.
                    return await userAccount.LogIn(username.Trim(), password, appVersion, ssoLogin: false, branchLinkJoinScheduledVisitToken: null);
                }
                else //registration failed
                {
                    // A failed registration is tracked as FAILURE, and the service response is
                    // returned as is so its messages reach the caller.
                    GoogleAnalyticsManager.Instance.Track_App_Event(GoogleAnalyticsManager.EventCategories.REGISTRATION.ToString(), GoogleAnalyticsManager.Events.FAILURE.ToString());
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.CheckEligibility failed");
                // Exceptions get their own FAILURE_EXCEPTION event, so analytics can tell them
                // apart from failures reported by the server.
                GoogleAnalyticsManager.Instance.Track_App_Event(GoogleAnalyticsManager.EventCategories.REGISTRATION.ToString(),
                    GoogleAnalyticsManager.Events.FAILURE_EXCEPTION.ToString());
                return new PatientRegistrationResponse { Successful = false };
            }
        }

        /// <summary>
        /// The patient-detail wrappers below all follow one pattern. They build a
        /// PatientDetailService from the current User.Instance user name and password, log a debug
        /// line on success and return the response. A failure from the server is passed back
        /// unchanged.
        /// </summary>
        public async Task<GetInsuranceInfoResponse> GetInsuranceInfo()
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).GetInsuranceInfo();
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.GetInsuranceInfo succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetInsuranceInfo failed");
                return new GetInsuranceInfoResponse { Successful = false };
            }
        }

        public async Task<GetPatientRelationshipsResponse> GetPatientRelationships()
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).GetPatientRelationships();
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.GetPatientRelationships succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetPatientRelationships failed");
                return new GetPatientRelationshipsResponse { Successful = false };
            }
        }

        /// <summary>
        /// The real-time insurance flag defaults to false and is forwarded as given.
        /// </summary>
        public async Task<GetPatientInsuranceInfoResponse> GetPatientInsuranceInfo(string patientIdEncrypted, bool isRTEInsurnaceEnabled = false)
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).GetPatientInsuranceInfo(patientIdEncrypted, isRTEInsurnaceEnabled);
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.GetPatientInsuranceInfo succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetPatientInsuranceInfo failed");
                return new GetPatientInsuranceInfoResponse { Successful = false };
            }
        }

        /// <summary>
        /// The card images are passed as strings, front and back separately. Null subscriber date
        /// of birth is allowed and forwarded.
        /// </summary>
        public async Task<ServiceResponse> AddPatientInsuranceInfo(string patientIdEncrypted, string insuranceId, string subscriberId, string subscriberFirstName,
            string subscriberLastName, DateTime? subscriberDob, string subscriberGroupNumber, string alternateName,
            string relationshipId, string insuranceCardImageDataFront,  string insuranceCardImageDataBack)
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).AddPatientInsuranceInfo(patientIdEncrypted, insuranceId, subscriberId, subscriberFirstName,
                subscriberLastName, subscriberDob, subscriberGroupNumber, alternateName,
                    relationshipId, insuranceCardImageDataFront, insuranceCardImageDataBack);
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.AddPatientInsuranceInfo succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.AddPatientInsuranceInfo failed");
                return new ServiceResponse { Successful = false };
            }
        }

        public async Task<ServiceResponse> DeletePatientInsuranceInfo(string patientIdEncrypted, string patientInsuranceId)
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).DeletePatientInsuranceInfo(patientIdEncrypted, patientInsuranceId);
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.DeletePatientInsuranceInfo succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.DeletePatientInsuranceInfo failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// isInsuranceCardImageDeleted is forwarded together with the new image data, so the
        /// service can tell a removed image apart from one that was left unchanged.
        /// </summary>
        public async Task<UpdatePatientRetailInsuranceResponse> UpdatePatientInsuranceInfo(string patientIdEncrypted, string patientInsuranceId, string insuranceId,
            string subscriberid, string subscriberFirstName, string subscriberLastName, DateTime? subscriberDateOfBirth, string subscriberGroupNumber, string alternateInsuranceName,
            bool isRTE, string relationshipId, bool isInsuranceCardImageDeleted, string insuranceCardImageDataFront, string insuranceCardImageDataBack)
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password)
                    .UpdatePatientInsuranceInfo(patientIdEncrypted, patientInsuranceId, insuranceId, subscriberid, subscriberFirstName, subscriberLastName,
                        subscriberDateOfBirth, subscriberGroupNumber, alternateInsuranceName, isRTE, relationshipId, isInsuranceCardImageDeleted, insuranceCardImageDataFront, insuranceCardImageDataBack);
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.UpdatePatientInsuranceInfo succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.UpdatePatientInsuranceInfo failed");
                return new UpdatePatientRetailInsuranceResponse { Successful = false };
            }
        }

        /// <summary>
        /// Keyed by an encrypted visit id rather than a patient id. saveInsurance is nullable and
        /// forwarded as is, so null is sent distinctly from false.
        /// </summary>
        public async Task<UseSavedOrNewInsuranceInfoResponse> UseSavedOrNewInsurance(string visitIdEncrypted, string patientInsuranceId, string insuranceId,
            string subscriberid, bool? saveInsurance, string subscriberFirstName, string subscriberLastName,
            DateTime? subscriberDateOfBirth, string subscriberGroupNumber, string alternateInsuranceName, string relationshipId,
            string insuranceCardImageDataFront, string insuranceCardImageDataBack)
        {
            try
            {
                var response = await new PatientDetailService(User.Instance.UserName, User.Instance.Password)
                    .UseSavedOrNewInsurance(visitIdEncrypted, patientInsuranceId, insuranceId, subscriberid, saveInsurance,
                        subscriberFirstName, subscriberLastName, subscriberDateOfBirth, subscriberGroupNumber, alternateInsuranceName, relationshipId,
                        insuranceCardImageDataFront, insuranceCardImageDataBack);
                if (response.Successful)
                {
                    Logger.Instance.Debug("Registration.UseSavedOrNewInsurance succeeded");
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.UseSavedOrNewInsurance failed");
                return new UseSavedOrNewInsuranceInfoResponse { Successful = false };
            }
        }

        /// <summary>
        /// Unlike the wrappers above, there is no success log here; the result is returned
        /// directly.
        /// </summary>
        public async Task<ServiceResponse> SendInsuranceCardToEhr(string patientInsuranceId)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).SendInsuranceCardToEhr(patientInsuranceId);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.SendInsuranceCardToEhr failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// Besides returning the response, it refreshes the cached plan info and patient list on
        /// User.Instance when the call succeeds.
        /// </summary>
        public async Task<ServiceResponse> GetDependentsInfo(String patientIdEncrypted)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).GetDependentInfo(patientIdEncrypted);

                // Same future-benefits handling as in VerifyEligibility. The benefits start date
                // is not cleared beforehand here, so it is changed only when this branch runs.
                if (!result.Successful && result.Messages != null && result.Messages.Count > 0 && result.Messages[0].Code.ToLower().Equals("ben_future"))
                {
                    try
                    {
                        User.Instance.BenefitsStartDate = result.ParseAssociatedValueDateTime();
                        if (User.Instance.BenefitsStartDate.HasValue)
                        {
                            Logger.Instance.Info("Future benefits start date: {0}", User.Instance.BenefitsStartDate);
                            result.Successful = true;
                        }
                        else
                        {
                            Logger.Instance.Warn($"Missing future benefits start date.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Failed processing future benefits code");
                    }
                }

                // Also true after the future-benefits flip, so the plan and patients from that
                // response are cached too.
                if (result.Successful)
                {
                    // Writes the backing fields of User.Instance directly, replacing the cached
                    // plan and patient list with the ones from the response.
                    User.Instance._planInfo = result.PlanInfo;
                    User.Instance._userPatients = result.Patients;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetDependentInfo failed");
                return new ServiceResponse { Successful = false };
            }
        }
        /// <summary>
        /// On success, caches both the unregistered patients and the care authorization from the
        /// same response on User.Instance.
        /// </summary>
        public async Task<ServiceResponse> GetUnRegisteredDependents()
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).GetUnRegisteredDependents();
                if (result.Successful)
                {
                    User.Instance._unregisteredPatients = result.Patients;
                    User.Instance._careAuthorization = result.CareAuthorization;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.GetDependentInfo failed");
                return new ServiceResponse { Successful = false };
            }
        }
        /// <summary>
        /// The list of patients to add is forwarded as is. On success, the cached
        /// registered-patient list is replaced by the list the server returns, not by merging in
        /// patientList.
        /// </summary>
        public async Task<ServiceResponse> AddUnRegisteredDependents(List<Patient> patientList)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).AddUnRegisteredDependents(patientList);
                if (result.Successful)
                {
                    User.Instance._userPatients = result.Patients;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.AddUnRegisteredDependents failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// On success, it assigns the Patients property rather than the _userPatients field that
        /// the methods above write.
        /// </summary>
        public async Task<ServiceResponse> AddDependent(String firstName, String lastName,
            long relationshipTypeId, string gender, DateTime dob, Guid employerAccountId, String subscriberId, long patientLanguageId, bool isHearingImpaired)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).AddDependent(firstName, lastName, relationshipTypeId, gender, dob,
                                    employerAccountId, subscriberId, patientLanguageId, isHearingImpaired);
                if (result.Successful)
                {
                    User.Instance.Patients = result.Patients;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.AddDependent failed");
                return new ServiceResponse { Successful = false };
            }
        }



        /// <summary>
        /// Attaches a service code to the given patient, using the current user's credentials. The
        /// result is returned without touching any cached state.
        /// </summary>
        public static async Task<ServiceResponse> AddService(string patientIdEncrypted, string code)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).AddServiceCode(patientIdEncrypted, code);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add service code failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// Sends an invite for the dependent to the given email. No local state changes.
        /// </summary>
        public static async Task<ServiceResponse> InviteAdultDependent(string email, string patientIdEncrypted)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).InviteAdultDependent(email, patientIdEncrypted);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.InviteAdultDependent failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// On success, the cached patient list is replaced with the server's list, so the deleted
        /// dependent disappears without a separate refresh.
        /// </summary>
        public static async Task<ServiceResponse> DeleteDependent(string patientIdEncrypted)
        {
            try
            {
                var result = await new PatientDetailService(User.Instance.UserName, User.Instance.Password).DeleteDependent(patientIdEncrypted);
                if (result.Successful)
                {
                    User.Instance.Patients = result.Patients;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.InviteAdultDependent failed");
                return new ServiceResponse { Successful = false };
            }
        }

        /// <summary>
        /// Unlike DeleteDependent, it leaves the cached patient list as it is, even on success.
        /// </summary>
        public static async Task<ServiceResponse> RemoveAssociation(string patientIdEncrypted)
        {
            try
            {
                
                var result = await new PatientDetailService(User.Instance.UserName , User.Instance.Password ).RemoveAssociation(patientIdEncrypted);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.RemoveAssociation failed");
                return new ServiceResponse { Successful = false };
            }
        }

        #region Validation

        /// <summary>
        /// Returns true when there is an error. The four containers always come back non-null, but
        /// they are filled only when the quick check finds a problem.
        /// </summary>
        public static bool ValidatePrimaryResistrationFields(string fname, string lname, string dob, string relationship,
            out ValidationContainer vcFname, out ValidationContainer vcLname, out ValidationContainer vcDOB, out ValidationContainer vcRelationship)
        {
            bool hasError = false;

            vcFname = new ValidationContainer();
            vcLname = new ValidationContainer();
            vcDOB = new ValidationContainer();
            vcRelationship = new ValidationContainer();

            // Any one missing field, or a bad date, sends all four fields through their full
            // validators. Every field then shows its own messages, not only the field that tripped
            // the check.
            if (string.IsNullOrEmpty(fname) || string.IsNullOrEmpty(lname) || 
                string.IsNullOrEmpty(dob) || string.IsNullOrEmpty(relationship) ||
                ValidatePrimaryDOB(dob).HasErrors())
            {
                hasError = true;
                
                vcFname.Merge(ValidatePrimaryFirstName(fname));
                vcLname.Merge(ValidatePrimaryLastName(lname));
                vcDOB.Merge(ValidatePrimaryDOB(dob));
                vcRelationship.Merge(ValidatePrimaryRelationship(relationship));
            }

            return hasError;
        }

        public static ValidationContainer ValidatePrimaryFirstName(string name)
        {
            return CommonFieldValidator.StringRequired(name, "validation_reg_first_name_empty");
        }

        public static ValidationContainer ValidatePrimaryLastName(string name)
        {
            return CommonFieldValidator.StringRequired(name, "validation_reg_last_name_empty");
        }

        /// <summary>
        /// The date-format check runs only after the required check passes, so an empty value gives
        /// just the "empty" message and not a second "invalid" one.
        /// </summary>
        public static ValidationContainer ValidatePrimaryDOB(string dob)
        {
            var result = CommonFieldValidator.StringRequired(dob, "validation_reg_dob_empty");

            if (!result.HasErrors())
            {
                result.Merge( CommonFieldValidator.StringIsDate(dob, "validation_date_invalid"));
            }

            return result;
        }

        public static ValidationContainer ValidatePrimaryRelationship(string name)
        {
            return CommonFieldValidator.StringRequired(name, "validation_reg_relationship_empty");
        }

        public static ValidationContainer ValidateFirstName(string name)
        {
            return new ValidationContainer();
        }

        public static ValidationContainer ValidateLastName(string name)
        {
            return new ValidationContainer();
        }

        public static ValidationContainer ValidateDob(string date)
        {
            var result = CommonFieldValidator.StringRequired(date, "validation_reg_dob_empty");

            if(!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringIsDate(date, "validation_date_invalid"));
            }
            return result;
        }

        /// <summary>
        /// Rejects today and any later date. Both sides are cut to .Date, so the time of day plays
        /// no part.
        /// </summary>
        public static ValidationContainer ValidateDatePriorToToday(string date)
        {
            var result = CommonFieldValidator.StringRequired(date, "validation_reg_datePriorToToday_empty");

            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringIsDate(date, "validation_datePriorToToday_invalid"));

                // DateTime.Parse is reached only after StringIsDate reported no error.
                if (!result.HasErrors() && DateTime.Parse(date).Date >= DateTime.Now.Date)
                {
                    result.Add(ValidationMessageType.Error, "validation_datePriorToToday_invalid");
                }
            }
            return result;
        }

        public static ValidationContainer ValidateEmployerOrInsuranceProvider(string employeeOrInsuranceProvider)
        {
            return CommonFieldValidator.StringRequired(employeeOrInsuranceProvider, "validation_reg_employer_or_insurance_provider_empty");
        }

        public static ValidationContainer ValidateMemberOrSubscriberId(string subscriberId)
        {
            return CommonFieldValidator.StringRequired(subscriberId, "validation_reg_member_or_subscriber_id_empty");
        }

        public static ValidationContainer ValidateCode(string code)
        {
            return CommonFieldValidator.StringRequired(code, "validation_reg_code_empty");
        }

        /// <summary>
        /// Name-character rules run only when the name is present, so a blank name reports only
        /// "empty".
        /// </summary>
        public static ValidationContainer ValidateSelfFirstName(string name)
        {
            var result = CommonFieldValidator.StringRequired(name, "validation_reg_first_name_empty");
            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.ValidateName(name, "validation_firstname_characters"));
            }
            return result;
        }

        public static ValidationContainer ValidateSelfLastName(string name)
        {
            var result = CommonFieldValidator.StringRequired(name, "validation_reg_last_name_empty");

            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.ValidateName(name, "validation_lastname_characters"));
            }
            return result;
        }

        /// <summary>
        /// No required check here: a middle name is optional, and only its characters are
        /// validated.
        /// </summary>
        public static ValidationContainer ValidateSelfMiddleName(string name)
        {
            return CommonFieldValidator.ValidateMiddleName(name, "validation_middlename_characters");
        }

        /// <summary>
        /// The person must be at least PatientRegistration.ADULT_AGE years old. A birth date later
        /// than now minus that many years fails.
        /// </summary>
        public static ValidationContainer ValidateSelfDob(string date)
        {
            var result = CommonFieldValidator.StringRequired(date, "validation_reg_dob_empty");
            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringIsDate(date, "validation_date_invalid"));

                if (!result.HasErrors())
                {
                    // The parsed date is at midnight and DateTime.Now includes the time of day.
                    // The comparison is strict, so a date exactly on the cutoff passes.
                    if (DateTime.Parse(date) > DateTime.Now.AddYears(-PatientRegistration.ADULT_AGE))
                    {
                        result.Add(ValidationMessageType.Error, "validation_reg_dob_invalid");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same shape as ValidateSelfDob, with the age limit given by the caller. With minimumAge
        /// 13, a birth date less than 13 years before now fails.
        /// </summary>
        public static ValidationContainer ValidateCreateAccountDob(string date, int minimumAge)
        {
            var result = CommonFieldValidator.StringRequired(date, "validation_reg_dob_empty");
            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringIsDate(date, "validation_date_invalid"));

                if (!result.HasErrors())
                {
                    if (DateTime.Parse(date) > DateTime.Now.AddYears(-minimumAge))
                    {
                        // This error is a formatted, localized sentence holding the minimum age,
                        // not a fixed message key like the other errors in this class.
                        result.Add(ValidationMessageType.Error, string.Format(Localize.TextCreateAccountDOBErrorMinAge.t(Application.Context.ApplicationContext),minimumAge));
                    }
                }
            }
            return result;
        }

        public static ValidationContainer ValidateEmailAddress(string email)
        {
            var result = CommonFieldValidator.StringRequired(email, "validation_reg_email_empty");

            if (!result.HasErrors())
            {
                // Accepts letters, digits and . _ % + - before the @, and letters, digits, dots
                // and hyphens after it, ending in a dot and 2 to 4 letters. A final part of 5 or
                // more letters is rejected.
                if (!Regex.IsMatch(email, "^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$"))
                {
                    result.Add(ValidationMessageType.Error, "validation_reg_email_invalid");
                }
            }
            return result;
        }

        /// <summary>
        /// Uses IsNullOrWhiteSpace, so a name made only of spaces is rejected as empty.
        /// </summary>
        public static ValidationContainer ValidateUsername(string name)
        {
            var result = new ValidationContainer();

            if (string.IsNullOrWhiteSpace(name))
            {
                result.Add(ValidationMessageType.Error, "validation_reg_username_empty");
            }

            return result;
        }

        /// <summary>
        /// The checks run in order: required, then at least 8 characters, then the character rules.
        /// Each stage runs only if the stages before it passed, so at most one error is reported.
        /// </summary>
        public static ValidationContainer ValidatePassword(string password)
        {
            var result = CommonFieldValidator.StringRequired(password, "validation_reg_password_empty");

            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringMinLength(password, 8, "validation_password_invalid"));

                if (!result.HasErrors())
                {
                    // Needs an uppercase letter, a lowercase letter, and at least one digit or one
                    // of #?!@$%^&*-. "Password" fails for lacking the third; "Password1" passes.
                    bool hasSpecial = Regex.IsMatch(password, "^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9#?!@$%^&*-]).+$");
                    Logger.Instance.Debug("Password has special = {0}", hasSpecial);
                    if (!hasSpecial)
                    {
                        result.Add(ValidationMessageType.Error, "validation_password_invalid");
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// An instance method, because the rules come from this object's PasswordRequirements. Each
        /// rule's regex must match the password, and a failing rule's own message becomes the error
        /// text.
        /// </summary>
        public ValidationContainer ValidateCreateAccountPassword(string password)
        {
            var result = new ValidationContainer();
            if (PasswordRequirements != null)
            {
                foreach (PasswordRequirements passwordOption in PasswordRequirements)
                {
                    if (!Regex.IsMatch(password, passwordOption.Expression))
                    {
                        result.Add(ValidationMessageType.Error, passwordOption.Message);
                        break; // only the first failing requirement is reported
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// The check is exact and case-sensitive: "abc" against "ABC" reports a mismatch. A blank
        /// confirmation against a non-blank password also reports a mismatch.
        /// </summary>
        public static ValidationContainer ValidateConfirmPassword(string confirmPassword, string password)
        {
            var result = new ValidationContainer();

            if ((string.IsNullOrWhiteSpace(confirmPassword) && !string.IsNullOrWhiteSpace(password)) ||
                !confirmPassword.Equals(password))
            {
                result.Add(ValidationMessageType.Error, "validation_reg_password_mismatch");
            }

            return result;
        }

        public static ValidationContainer ValidateSecurityQuestion(string question)
        {
            return CommonFieldValidator.StringRequired(question, "validation_reg_security_question_empty");
        }

        public static ValidationContainer ValidateSecurityAnswer(string answer)
        {
            return CommonFieldValidator.StringRequired(answer, "validation_reg_security_answer_empty");
        }

        public static ValidationContainer ValidateDependentFirstName(string name)
        {
            return CommonFieldValidator.StringRequired(name, "validation_reg_first_name_empty");
        }

        public static ValidationContainer ValidateDependentLastName(string name)
        {
            return CommonFieldValidator.StringRequired(name, "validation_reg_last_name_empty");
        }

        /// <summary>
        /// A dependent may be any age, but the birth date must be strictly before today; today's
        /// date fails.
        /// </summary>
        public static ValidationContainer ValidateDependentDob(string date)
        {
            var result = CommonFieldValidator.StringRequired(date, "validation_reg_dob_empty");

            if (!result.HasErrors())
            {
                result.Merge(CommonFieldValidator.StringIsDate(date, "validation_date_invalid"));

                if (!result.HasErrors())
                {
                    DateTime birthDate = DateTime.Parse(date);
                    if (birthDate.Date >= DateTime.Now.Date)
                    {
                        result.Add(ValidationMessageType.Error, "validation_reg_dependent_dob_invalid");
                    }
                }
            }
            return result;
        }

        public static ValidationContainer ValidateDependentRelationship(string relationship)
        {
            return CommonFieldValidator.StringRequired(relationship, "validation_reg_relationship_empty");
        }


        
        /// <summary>
        /// Gives a rating rather than a pass or fail. Empty text gives an empty container, fewer
        /// than 8 characters is an error, and otherwise a score starting at 1 selects the message.
        /// </summary>
        public static ValidationContainer ValidatePasswordStrength(string text)
        {
            var result = new ValidationContainer();

            if (!string.IsNullOrEmpty(text))
            {
                if (text.Length < 8)
                {
                    result.Add(ValidationMessageType.Error, "validation_password_strength_too_short");
                }
                else
                {
                    int strength = 1;
                    // Adds a point for having both lowercase and uppercase letters, in either
                    // order.
                    if (Regex.IsMatch(text, "([a-z].*[A-Z])|([A-Z].*[a-z])"))
                    {
                        strength++;
                    }

                    // Adds a point when letters and digits both appear anywhere in the text.
                    if (Regex.IsMatch(text, "[a-zA-Z]") && Regex.IsMatch(text, "[0-9]"))
                    {
                        strength++;
                    }

                    // Adds a point for at least one of the listed symbols. A second point below
                    // needs two of them next to each other, so "ab!!" scores for both checks.
                    if (Regex.IsMatch(text, "[*&^%$#@!?_~]"))
                    {
                        strength++;
                    }

                    if (Regex.IsMatch(text, "[*&^%$#@!?_~]{2}"))
                    {
                        strength++;
                    }

                    // Worked examples: "password" scores 1 and is too weak. "password1" scores 2
                    // and is good. "Passw0rd" scores 3 (mixed case, letters with a digit) and is
                    // strong. Note that a strong rating is added as Info, while good is added as
                    // Success.
                    if (strength < 2)
                    {
                        result.Add(ValidationMessageType.Error, "validation_password_strength_too_weak");
                    }
                    else if (strength == 2)
                    {
                        result.Add(ValidationMessageType.Success, "validation_password_strength_good");
                    }
                    else
                    {
                        result.Add(ValidationMessageType.Info, "validation_password_strength_strong");
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
