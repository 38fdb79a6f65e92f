/*
 * Runs the sign-up and eligibility steps against the Registration service through
 * ServiceBase.Call. With no credentials given, a request carries the session's bearer token when
 * ServiceConfiguration holds one, and otherwise no Authorization header. Each method maps its
 * parameters to JSON field names, several renamed on the way (dob as DateOfBirth,
 * branchInviteToken as InviteToken, primaryDob as PrimaryDateOfBirth). CheckEligibility's response
 * holds a NewUserEligibility, the same type AddUser sends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    // Sign-up calls: made before the user has an account, so no credentials.
    public class RegistrationService : ServiceBase
    {
        public RegistrationService() : base("Registration") { }

        public Task<GetAccountCreationOptionsResponse> StartCreateAccount() => Call<GetAccountCreationOptionsResponse>("StartCreateAccount");

        public Task<GetUserNameValidationResponse> ValidateUserName(string userName)
            => Call<GetUserNameValidationResponse>("ValidateUserName", new { UserName = userName });

        /// <summary>
        /// Sends the password in the request body. DateOfBirth goes out in Json.NET's default ISO
        /// 8601 form, and any null argument such as middleName is dropped from the JSON.
        /// </summary>
        public Task<CreateAccountResponse> CreateAccount(string firstName, string lastName, string middleName, DateTime dateOfBirth, string emailAddress,
            string userName, string password, List<CreateAccountSecurityQuestion> securityQuestionAnswers, string branchInviteToken,
            string scheduledVisitToken, string scheduledVisitId)
            => Call<CreateAccountResponse>("CreateAccount", new { FirstName = firstName, LastName = lastName, MiddleName = middleName, DateOfBirth = dateOfBirth,
                EmailAddress = emailAddress, UserName = userName, Password = password, SecurityQuestionAnswers = securityQuestionAnswers,
                InviteToken = branchInviteToken, ScheduledVisitToken = scheduledVisitToken, ScheduledVisitId = scheduledVisitId });

        public Task<RegistrationStartResponse> StartRegistration(string contactId)
            => Call<RegistrationStartResponse>("StartRegistration", new { ContactId = contactId });

        public Task<PatientRelationshipsResponse> GetPatientRelationships() => Call<PatientRelationshipsResponse>("GetPatientRelationships");

        /// <summary>
        /// The method name string is the URL segment, so it must keep this exact spelling to reach
        /// the same route even if the C# name changes.
        /// </summary>
        public Task<EmailAddressExistsResponse> CheckEmailAdressExists(string email, string patientIdEncrypted, string crmContactId)
            => Call<EmailAddressExistsResponse>("CheckEmailAdressExists", new { Email = email, PatientIdEncrypted = patientIdEncrypted, CrmContactId = crmContactId });

        /// <summary>
        /// The nullable employerAccountId and primaryDob are omitted when null, while
        /// relationshipTypeId is always sent, 0 included.
        /// </summary>
        public Task<PatientRegistrationResponse> CheckEligibility(DateTime dob, string firstName, string middleName, string lastName, Guid? employerAccountId,
            string subscriberId, string registrationCode, long relationshipTypeId, string primaryFirstName, string primaryMiddleName, string primaryLastName, DateTime? primaryDob)
            => Call<PatientRegistrationResponse>("CheckEligibility", new { DateOfBirth = dob, FirstName = firstName, MiddleName = middleName, LastName = lastName,
                EmployerAccountId = employerAccountId, SubscriberId = subscriberId, RegistrationCode = registrationCode, RelationshipTypeId = relationshipTypeId,
                PrimaryFirstName = primaryFirstName, PrimaryMiddleName = primaryMiddleName, PrimaryLastName = primaryLastName, PrimaryDateOfBirth = primaryDob });

        /// <summary>
        /// Answers with the base ServiceResponse, so only Successful and Messages come back.
        /// </summary>
        public Task<ServiceResponse> AddUser(NewUserEligibility eligibility, string appVersion)
            => Call<ServiceResponse>("AddUser", new { NewUserEligibility = eligibility, AppVersion = appVersion });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class GetAccountCreationOptionsResponse : ServiceResponse
    {
        public List<PasswordRequirements> PasswordRequirements { get; set; }
        public List<CreateAccountSecurityQuestion> SecurityQuestions { get; set; }
        public CreateAccountSettings Settings { get; set; }
    }

    public class UserNameValidation
    {
        public bool IsAvailable { get; set; }
    }

    public class GetUserNameValidationResponse : ServiceResponse
    {
        /// <summary>
        /// The lowercase name still binds a "Validation" field, since Json.NET matches property
        /// names without regard to case when deserializing.
        /// </summary>
        public UserNameValidation validation { get; set; }
    }

    public class CreateAccountResponse : ServiceResponse
    {
        public string UserName { get; set; }
    }

    public class RegistrationStartResponse : ServiceResponse
    {
        public RegistrationStart RegistrationStart { get; set; }
    }

    public class PatientRelationshipsResponse : ServiceResponse
    {
        public List<Relationship> RelationshipTypes { get; set; }
    }

    public class EmailAddressExistsResponse : ServiceResponse
    {
        public bool EmailExists { get; set; }
    }

    public class PatientRegistrationResponse : ServiceResponse
    {
        public NewUserEligibility NewUserEligibility { get; set; }
    }
}
