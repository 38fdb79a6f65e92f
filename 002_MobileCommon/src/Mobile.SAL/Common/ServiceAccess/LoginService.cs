/*
 * Client for calls made before or during sign-in, built without credentials: password and SSO
 * log-in, bearer token issue, OpenID Connect and Epic log-ins, app version and server checks,
 * password reset and invited registration. LogIn is the only method here that touches shared
 * state. It reads and may clear the static ServiceConfiguration.BearerAuthToken, so for an SSO
 * log-in that token must be set before LogIn is called. The password reset steps chain together:
 * ResetPasswordInfo returns the ids and questions that Validate checks and that
 * ResetPasswordNewPassword then needs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class LoginService : ServiceBase
    {
        public LoginService() : base("Login") { }

        public Task<UserAccountResponse> LogIn(string userName, string password, string appVersion, bool ssoLogin, string branchLinkJoinScheduledVisitToken)
        {
            // A password sign-in starts a new session: an earlier session's token no longer applies.
            if (!ssoLogin) ServiceConfiguration.BearerAuthToken = null;
            // With ssoLogin true, the stored bearer token is kept and sent as BearerToken. With
            // ssoLogin false it has just been cleared, and BearerToken is sent as null in any
            // case. The scheduled-visit token is passed through as given, null included.
            return Call<UserAccountResponse>("LogIn", new { UserName = userName, Password = password, AppVersion = appVersion, SsoLogin = ssoLogin,
                ScheduledVisitToken = branchLinkJoinScheduledVisitToken, BearerToken = ssoLogin ? ServiceConfiguration.BearerAuthToken : null });
        }

        public Task<BearerTokenResponse> RequestBearerToken(string userName, string password, string mfaCode, string refreshToken)
        {
            // Password, MFA code and refresh token all go in one payload; nothing here checks
            // which combination the caller has filled in.
            return Call<BearerTokenResponse>("RequestBearerToken", new { UserName = userName, Password = password, MfaCode = mfaCode, RefreshToken = refreshToken });
        }

        public Task<BearerTokenResponse> OpenIdConnectLogIn(IdentityProvider idp, string accessToken)
        {
            return Call<BearerTokenResponse>("OpenIdConnectLogIn", new { IdentityProvider = idp, AccessToken = accessToken });
        }

        public Task<BearerTokenResponse> EpicThirdPartyLogIn(string iss, string launchToken)
        {
            return Call<BearerTokenResponse>("EpicThirdPartyLogIn", new { Iss = iss, LaunchToken = launchToken });
        }

        public Task<BearerTokenResponse> EpicDirectLogIn(IdentityProvider identityProvider, string authorizationCode, string platform)
        {
            return Call<BearerTokenResponse>("EpicDirectLogIn", new { IdentityProvider = identityProvider, AuthorizationCode = authorizationCode, Platform = platform });
        }

        /// <summary>
        /// The headers dictionary is passed along as it is, with the authority URL.
        /// </summary>
        public Task<IdpDiscoveryServiceConfigurationResponse> DiscoverServiceConfigurationForEpic(string authorityUrl, Dictionary<string, string> headers)
        {
            return Call<IdpDiscoveryServiceConfigurationResponse>("DiscoverServiceConfigurationForEpic", new { AuthorityUrl = authorityUrl, Headers = headers });
        }

        public Task<ServiceResponse> GetServerURLStatus(string platform)
        {
            return Call<ServiceResponse>("GetServerURLStatus", new { Platform = platform });
        }

        public Task<AppVersionResponse> GetCurrentAppVersion(string platform)
        {
            return Call<AppVersionResponse>("GetCurrentAppVersion", new { Platform = platform });
        }

        public Task<ServiceResponse> ResetPassword(string email)
        {
            return Call<ServiceResponse>("ResetPassword", new { Email = email });
        }

        public Task<ResetPasswordInfoResponse> ResetPasswordInfo(string passwordResetToken, string encryptedUserId)
        {
            // Returns the ids and security questions that the caller should check with Validate
            // before asking for a new password.
            return Call<ResetPasswordInfoResponse>("ResetPasswordInfo", new { PasswordResetToken = passwordResetToken, EncryptedUserId = encryptedUserId });
        }

        public Task<ServiceResponse> ResetPasswordNewPassword(string encryptedUserId, string passwordResetToken, int securityQuestionId, string securityQuestionAnswer, string newPassword)
        {
            // Takes encryptedUserId before passwordResetToken, the reverse of ResetPasswordInfo's
            // order. Both are strings, so swapping them still compiles.
            return Call<ServiceResponse>("ResetPasswordNewPassword", new { EncryptedUserId = encryptedUserId, PasswordResetToken = passwordResetToken,
                SecurityQuestionId = securityQuestionId, SecurityQuestionAnswer = securityQuestionAnswer, NewPassword = newPassword });
        }

        public Task<RegisterNewUserResponse> RegisterNewUserInfo(string inviteToken)
        {
            return Call<RegisterNewUserResponse>("RegisterNewUserInfo", new { InviteToken = inviteToken });
        }
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class LoginInfo
    {
        public string UserName { get; set; }
    }

    public class UserAccountResponse : ServiceResponse
    {
        public LoginInfo Login { get; set; }
        public UserInfo UserInfo { get; set; }
        public PlanInfo PlanInfo { get; set; }
        public List<PatientVisit> ActiveVisists { get; set; }
        public List<Patient> Patients { get; set; }
        public LoginSettings LoginSettings { get; set; }
    }

    public class BearerTokenResponse : ServiceResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Nullable: a response may come without an expiry time.
        /// </summary>
        public DateTime? Expires { get; set; }
    }

    public class IdpDiscoveryServiceConfigurationResponse : ServiceResponse
    {
        public string AuthorizeUrl { get; set; }
    }

    public class AppVersionResponse : ServiceResponse
    {
        public string Version { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public string AppUrl { get; set; }
        public string GoogleAnalyticsId { get; set; }
        public List<IdentityProvider> IdentityProviders { get; set; }
        public string ClientPhoneSupport { get; set; }
        public bool ForceSsoLogin { get; set; }
    }

    public class ResetPasswordInfoResponse : ServiceResponse
    {
        public string EncryptedUserId { get; set; }
        public string PasswordResetToken { get; set; }
        public bool IsTokenExpired { get; set; }
        public bool IsAccountLocked { get; set; }
        public List<SecurityQuestion> SecurityQuestions { get; set; }

        // A reason the reset can't go on, or null when it can.
        public string Validate(string supportPhoneNumber)
        {
            // A support number is added to every message when one is given; null or empty adds
            // nothing.
            string call = string.IsNullOrEmpty(supportPhoneNumber) ? "" : " Please call " + supportPhoneNumber + ".";
            // Checks run in a fixed order and the first match wins, so an account that is both
            // locked and holding an expired link gets only the locked message.
            if (IsAccountLocked) return "Your account is locked." + call;
            if (IsTokenExpired) return "This password reset link has expired." + call;
            // Both values are needed later by ResetPasswordNewPassword, so a missing one marks the
            // link as not valid.
            if (string.IsNullOrEmpty(EncryptedUserId) || string.IsNullOrEmpty(PasswordResetToken)) return "This password reset link is not valid." + call;
            // ResetPasswordNewPassword needs a securityQuestionId, so a null or empty list stops
            // the reset here.
            if (SecurityQuestions == null || SecurityQuestions.Count == 0) return "No security questions are set up for this account." + call;
            return null;
        }
    }

    public class RegisterNewUserResponse : ServiceResponse
    {
        public EligibilityInformation EligibilityInformation { get; set; }
        public string HipaaUrl { get; set; }
        public string TermsAndConditionsUrl { get; set; }
    }
}
