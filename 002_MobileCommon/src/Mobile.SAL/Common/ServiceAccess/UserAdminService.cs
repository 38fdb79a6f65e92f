/*
 * Gives typed access to the account operations of the "UserAdmin" service, using the credentials
 * handed to the constructor. Each method names one operation, passes its arguments as an anonymous
 * object where it has any, and returns the Call task for the matching response class. The response
 * classes below carry what those operations return.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class UserAdminService : ServiceBase
    {
        public UserAdminService(string userName, string password) : base("UserAdmin", userName, password) { }

        public Task<UpdatePasswordResponse> UpdatePassword(string oldPassword, string newPassword, string confirmPassword)
            => Call<UpdatePasswordResponse>("UpdatePassword", new { OldPassword = oldPassword, NewPassword = newPassword, ConfirmPassword = confirmPassword });

        public Task<GetUserSecurityQuestionsResponse> GetUserSecurityQuestions() => Call<GetUserSecurityQuestionsResponse>("GetUserSecurityQuestions");

        public Task<PatientSecurityQuestionsResponse> GetSecurityQuestions() => Call<PatientSecurityQuestionsResponse>("GetSecurityQuestions");

        public Task<ServiceResponse> UpdateEmail(string email) => Call<ServiceResponse>("UpdateEmail", new { Email = email });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class UpdatePasswordResponse : ServiceResponse
    {
    }

    public class PatientSecurityQuestionsResponse : ServiceResponse
    {
        public List<SecurityQuestion> SecurityQuestions { get; set; }
    }

    /// <summary>
    /// This extends the plain questions answer, so one response holds both the full question list
    /// and the questions the user picked.
    /// </summary>
    public class GetUserSecurityQuestionsResponse : PatientSecurityQuestionsResponse
    {
        public List<UserSecurityQuestion> UserSecurityQuestions { get; set; }
    }
}
