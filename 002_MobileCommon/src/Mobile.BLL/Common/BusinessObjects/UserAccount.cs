/*
 * Wraps the service-layer login, password, billing, visit and event calls for the business layer,
 * building a new service object per call and, for authenticated services, passing the username and
 * password stored on User.Instance. Every async method except GetBearerTokenRequest catches any
 * exception, logs it through Logger.Instance and returns a new response with Successful set to
 * false, so callers check Successful instead of handling exceptions. LogIn and
 * IsNewAppVersionAvailable copy what the server returns onto User.Instance, ChangePassword updates
 * the stored password, and GetBearerTokenRequest saves tokens in ServiceConfiguration, so these
 * shared singletons carry state between calls. The validation helpers return a ValidationContainer
 * that holds one error key when the input is null, empty or whitespace.
 */
using System;
using System.Collections.Generic;
using Mobile.DAL.Common;
using Mobile.DOL.Common;
using Mobile.SAL.Common;
using Mobile.SAL.Common.DataTransferObjects.Request;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.BLL.Common.BusinessObjects
{
    /// <summary>
    /// Holds no instance fields, so instance and static methods alike act only on their arguments
    /// and the shared singletons; a new UserAccount can be created for each call.
    /// </summary>
    public class UserAccount
    {
	    /// <summary>
	    /// Severity strings in the form LogGenericMessage accepts as its severity argument; that
	    /// method forwards the string unchanged to EventService.LogGenericEvent.
	    /// </summary>
	    public const string LOG_GENERIC_EVENT_SEVERITY_TRACE = "trace";
		public const string LOG_GENERIC_EVENT_SEVERITY_WARN = "warn";
		public const string LOG_GENERIC_EVENT_SEVERITY_INFO = "info";
		public const string LOG_GENERIC_EVENT_SEVERITY_ERROR = "error";
		public const string LOG_GENERIC_EVENT_SEVERITY_FATAL = "fatal";
        /// <summary>
        /// Calls LoginService.LogIn and, when the result counts as successful, copies account,
        /// plan, visit and patient data into User.Instance before loading patient settings. Some
        /// failure codes are turned into success here: auth_resetpwd (login proceeds with
        /// temporaryPassword set), ben_expired, and ben_future when a start date can be parsed. Any
        /// exception returns a new UserAccountResponse with Successful false.
        /// </summary>
        public async System.Threading.Tasks.Task<ServiceResponse> LogIn(string userName, string password, string appVersion, bool ssoLogin = false, string branchLinkJoinScheduledVisitToken = null)
        {
            try
            {
                // A null username is passed on as is; only non-null names are trimmed, e.g. " jdoe
                // " becomes "jdoe".
                if (userName != null)
                {
                    userName = userName.Trim();
                }

                UserAccountResponse ur = await new LoginService().LogIn(userName, password, appVersion, ssoLogin, branchLinkJoinScheduledVisitToken);
                bool temporaryPassword = false;

	            // Cleared before the codes are checked so that a start date from an earlier login
	            // does not survive a login that has no ben_future code.
	            User.Instance.BenefitsStartDate = null;

	            // Only the first message's code is examined, and ToLower makes the match
	            // case-insensitive, so AUTH_RESETPWD and auth_resetpwd are handled the same way.
	            if (ur.Successful == false && ur.Messages != null && ur.Messages.Count > 0)
	            {
		            string code = ur.Messages[0].Code;
		            if (code.ToLower().Equals("auth_resetpwd"))
                    {
		                // Marks the login successful so the session is set up below; the flag
		                // reaches UpdateUserAfterLogin as temporaryPassword.
		                ur.Successful = true;
		                temporaryPassword = true;
		            }
		            else if (code.ToLower().Equals("ben_future"))
		            {
			            try
			            {
							// Only a non-null date turns the response into a success; a null
							// result or an exception leaves Successful false, so the login fails
							// with the server's message still on the response.
							User.Instance.BenefitsStartDate = ur.ParseAssociatedValueDateTime();
				            if (User.Instance.BenefitsStartDate != null)
				            {
						        Logger.Instance.Info("Future benefits start date: {0}", User.Instance.BenefitsStartDate);
					            ur.Successful = true;
				            }
				            else
				            {
					            Logger.Instance.Warn("Missing future benefits start date.");
                            }
			            }
			            catch (Exception ex)
			            {
							Logger.Instance.Error(ex, $"Failed processing future benefits code");
			            }
		            }
		            else if (code.ToLower().Equals("ben_expired"))
		            {
			            // Expired benefits still let the user log in; no date or flag is recorded
			            // for this case.
			            ur.Successful = true;
		            }
	            }

                // Successful may come from the server or from one of the overrides above. In both
                // cases Login, UserInfo and PlanInfo are read directly, so if one is null the
                // exception goes to the catch below and a failed response is returned.
                if (ur.Successful)
                {
                    // A missing Copay is sent as 0.0f, and a null HasTytoDeviceService is sent as
                    // false.
                    User.Instance.UpdateUserAfterLogin(ur.Login.UserName, ur.UserInfo.UserFullName,
                        password, ur.UserInfo.UserIdEncrypted, ur.PlanInfo.OrganizationName, ur.PlanInfo.OrganizationLogoPath,
                        ur.PlanInfo.Copay.HasValue ? ur.PlanInfo.Copay.Value : 0.0f, ur.PlanInfo.DisplayCoBranding, ur.UserInfo.PatientIdEncrypted,
                        ur.ActiveVisists, ur.Patients, temporaryPassword, ur.PlanInfo.HasRteClasses, 
                        ur.PlanInfo.HasTytoDeviceService != null && ur.PlanInfo.HasTytoDeviceService.Value,
                        ur.LoginSettings, ur.PlanInfo.InsuranceInformation, ur.UserInfo);
                    // Runs after User.Instance has been updated. If it throws, the catch returns a
                    // failed login even though the user fields were already changed.
                    await PatientDetails.GetPatientSettings();

                    // Keeps the whole plan object on the user as well as the individual plan
                    // fields passed above.
                    User.Instance._planInfo = ur.PlanInfo;
                }
                return ur;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Login failed");
                return new UserAccountResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Exchanges the identity provider's access token for a bearer token through LoginService.
        /// Failures come back as an unsuccessful BearerTokenResponse.
        /// </summary>
        public async System.Threading.Tasks.Task<BearerTokenResponse> OpenIdConnectLogIn(IdentityProvider idp, string accessToken)
        {
            try
            {
                return await new LoginService().OpenIdConnectLogIn(idp, accessToken);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "OpenIdConnectLogIn failed");

                return new BearerTokenResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Forwards iss and launchToken unchanged to LoginService.EpicThirdPartyLogIn; exceptions
        /// become an unsuccessful BearerTokenResponse.
        /// </summary>
        public async System.Threading.Tasks.Task<BearerTokenResponse> EpicThirdPartyLogIn(string iss, string launchToken)
        {
            try
            {
                return await new LoginService().EpicThirdPartyLogIn(iss, launchToken);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "EpicThirdPartyLogin failed");

                return new BearerTokenResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Follows the same pattern as EpicThirdPartyLogIn but also sends GetPlatform's value, so
        /// the server always receives "Android".
        /// </summary>
        public async System.Threading.Tasks.Task<BearerTokenResponse> EpicDirectLogIn(IdentityProvider identityProvider, string authorizationCode)
        {
            try
            {
                return await new LoginService().EpicDirectLogIn(identityProvider, authorizationCode, GetPlatform());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "EpicDirectLogIn failed");

                return new BearerTokenResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Passes the caller's header dictionary through to LoginService without adding or checking
        /// any header.
        /// </summary>
        public async System.Threading.Tasks.Task<IdpDiscoveryServiceConfigurationResponse> DiscoverServiceConfigurationForEpic(string authorityUrl, Dictionary<string, string> headers)
        {
            try
            {
                return await new LoginService().DiscoverServiceConfigurationForEpic(authorityUrl, headers);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "DiscoverServiceConfigurationForEpic failed");

                return new IdpDiscoveryServiceConfigurationResponse
                {
                    Successful = false
                };
            }
        }

	    /// <summary>
	    /// Reduces the server-status call to a bool: true only when the response reports
	    /// Successful. An unsuccessful response gives false, and so does any exception, including
	    /// one from a null response.
	    /// </summary>
	    public async System.Threading.Tasks.Task<bool> GetServerURLStatus()
	    {
		    try
		    {
				ServiceResponse response = await new LoginService().GetServerURLStatus(GetPlatform());
				return response.Successful;
		    }
		    catch (Exception ex)
		    {
			    Logger.Instance.Error(ex, $"Failed to get server url status.");
			    return false;
		    }
	    }

        /// <summary>
        /// Fetches the published version record for this platform and copies its download URL,
        /// analytics id, identity providers, support phone, forced-SSO flag and minimum version
        /// onto User.Instance. Returns true only when appVersion is strictly lower than the
        /// published version. A null record or an empty Version returns false with nothing copied.
        /// A parse failure also returns false, but any settings copied before it stay on
        /// User.Instance.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> IsNewAppVersionAvailable(string appVersion)
        {
            try
            {
                AppVersionResponse playStoreVersion = await new LoginService().GetCurrentAppVersion(GetPlatform());
                bool newVersionAvailable = false;

                if (playStoreVersion != null && !string.IsNullOrEmpty(playStoreVersion.Version))
                {
                    // Both "V" and "v" are removed before parsing, so "v2.3.1" parses as 2.3.1. A
                    // string that Version.Parse rejects throws, and the method returns false.
                    var v = Version.Parse(playStoreVersion.Version.Replace("V", "").Replace("v", ""));
                    Logger.Instance.Info("playstore version: {0}", v);
                    User.Instance.AvailableAppVersion = v;
                    User.Instance.AppDownloadUrl = playStoreVersion.AppUrl;
                    User.Instance.GoogleAnalyticsId = playStoreVersion.GoogleAnalyticsId;
                    User.Instance.IdpList = playStoreVersion.IdentityProviders;
                    User.Instance.ClientPhoneSupport = playStoreVersion.ClientPhoneSupport;
                    User.Instance.ForceSsoLogin = playStoreVersion.ForceSsoLogin;

                    // Minimum supported app version added. If not returned do not force upgrade.
                    if (!string.IsNullOrEmpty(playStoreVersion.MinimumSupportedVersion))
                    {
                        // Parsed the same way as the published version. When the value is missing,
                        // any MinimumSupportedVersion set earlier on User.Instance is left as it
                        // was.
                        var mv = Version.Parse(playStoreVersion.MinimumSupportedVersion.Replace("V", "").Replace("v", ""));
                        Logger.Instance.Info("minimum supported version: {0}", mv);
                        User.Instance.MinimumSupportedVersion = mv;
                    }
                    else
                    {
                        Logger.Instance.Info("IsNewAppVersionAvailable - minimum supported version missing");
                    }
                    
                    // appVersion is parsed without removing letters, so it must already be plain
                    // dotted numbers such as "2.3.0". A null or malformed value throws and the
                    // method returns false.
                    var av = Version.Parse(appVersion);
                    Logger.Instance.Info("app version: {0}", av.ToString());
                    // Version.CompareTo returns -1 only when av is lower, and it compares each
                    // part numerically. For example, 2.3.0 against 2.3.1 gives -1 (true), and 2.9
                    // against 2.10 also gives -1. A missing part counts as lower than zero, so
                    // "2.3" against 2.3.0 gives -1 as well.
                    if (av.CompareTo(v) == -1)
                    {
                        newVersionAvailable = true;
                    }
                }

                return newVersionAvailable;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Get current version failed.");
                return false;
            }
        }

        /// <summary>
        /// Asks LoginService to start a reset for the email address. On an exception it returns an
        /// unsuccessful UserAccountResponse typed as ServiceResponse.
        /// </summary>
        public async System.Threading.Tasks.Task<ServiceResponse> ResetPassword(string email)
        {
            try
            {
                return await new LoginService().ResetPassword(email);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Reset password failed");
                return new UserAccountResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Static and uses no stored credentials: fetches reset details using only the reset token
        /// and the encrypted user id.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResetPasswordInfoResponse> ResetPasswordInfo(string passwordResetToken, string encryptedUserId)
        {
            try
            {
                return await new LoginService().ResetPasswordInfo(passwordResetToken, encryptedUserId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Reset password info failed");
                return new ResetPasswordInfoResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Forwards the security answer, new password and reset token unchanged. Nothing here
        /// validates them; ValidateNewPassword and ValidateConfirmPassword are separate calls.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> ResetPasswordNewPassword(string encryptedUserId, 
            string passwordResetToken, int securityQuestionId, string securityQuestionAnswer, string newPassword)
        {
            try
            {
                return await new LoginService().ResetPasswordNewPassword(encryptedUserId, passwordResetToken, 
                    securityQuestionId, securityQuestionAnswer, newPassword);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Reset password new password failed");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Authenticates with the credentials stored on User.Instance. Only when the server accepts
        /// the change is the stored password replaced with newPassword, so service objects built
        /// afterwards use it. On failure or an exception the stored password stays as it was.
        /// </summary>
        public async System.Threading.Tasks.Task<ServiceResponse> ChangePassword(string oldPassword, string newPassword, string confirmPassword)
        {
            try
            {
                var user = User.Instance;
                var retValue = await new UserAdminService(user.UserName, user.Password).UpdatePassword(oldPassword, newPassword, confirmPassword);

                if (retValue.Successful)
                {
                    user.Password = newPassword;
                }
                return retValue;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Update password failed");
                return new UpdatePasswordResponse
                {
                    Successful = false
                };
            }
        }

        public static async System.Threading.Tasks.Task<RegisterNewUserResponse> RegisterNewUserInfo(string inviteToken)
        {
            try
            {
                return await new LoginService().RegisterNewUserInfo(inviteToken);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Register new user info failed");
                return new RegisterNewUserResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Builds a Registration from the invite response. The eligibility information is taken
        /// from the response, and the HIPAA and terms URLs are trimmed but stay null if the
        /// response had null. The response itself must be non-null.
        /// </summary>
        public static Registration GetRegistration(RegisterNewUserResponse response)
        {
            Registration reg = new Registration();
            reg.UserEligibility = new NewUserEligibility();
            reg.UserEligibility.EligibilityInformation = new EligibilityInformation();
            reg.UserEligibility.EligibilityInformation = response.EligibilityInformation;
            reg.HipaaUrl = response.HipaaUrl?.Trim();
            reg.TermsAndConditionsUrl = response.TermsAndConditionsUrl?.Trim();
            return reg;
        }

        /// <summary>
        /// Makes two calls on one service object: the user's saved questions first, then the full
        /// question list. The result is successful only if both calls succeed. When the second
        /// fails, Successful becomes false but the first call's data is still returned.
        /// </summary>
        public static async System.Threading.Tasks.Task<GetUserSecurityQuestionsResponse> GetUserSecurityQuestions()
        {
            try
            {
                User user = User.Instance;
                UserAdminService svc = new UserAdminService(user.UserName, user.Password);
                GetUserSecurityQuestionsResponse r = await svc.GetUserSecurityQuestions();
                if (r.Successful)
                {
                    PatientSecurityQuestionsResponse sq = await svc.GetSecurityQuestions();
                    r.Successful = sq.Successful;
                    if (sq.Successful)
                    {
                        r.SecurityQuestions = sq.SecurityQuestions;
                    }
                }

                return r;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Get user security questions failed");
                return new GetUserSecurityQuestionsResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Sends the question list as is to PatientDetailService, authenticated with the stored
        /// credentials.
        /// </summary>
        public async System.Threading.Tasks.Task<ServiceResponse> UpdateSecurityQuestions(List<UserSecurityQuestion> questions)
        {
            try
            {
                User user = User.Instance;
                var svc = new PatientDetailService(user.UserName, user.Password);
                return await svc.UpdateSecurityQuestions(questions);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Registration.UpdateSecurityQuestions failed");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }
       
        /// <summary>
        /// Unlike ChangePassword, this leaves User.Instance unchanged after a successful update.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> UpdateEmail(string email)
        {
            try
            {
                User user = User.Instance;
                var svc = new UserAdminService(user.UserName, user.Password);
                ServiceResponse r = await svc.UpdateEmail(email);

                return r;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Update email failed");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Each billing method builds a new BillingService from the stored username and password
        /// and returns the service's GetPaymentOptionsResponse as is.
        /// </summary>
        public static async System.Threading.Tasks.Task<GetPaymentOptionsResponse> GetPaymentOptions()
        {
            try
            {
                BillingService svc = new BillingService(User.Instance.UserName, User.Instance.Password);
                return await svc.GetPaymentOptions();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Get payment options failed");
                return new GetPaymentOptionsResponse
                {
                    Successful = false
                };
            }
        }

        public static async System.Threading.Tasks.Task<GetPaymentOptionsResponse> AddPaymentOption(PaymentOption paymentOption)
        {
            try
            {
                BillingService svc = new BillingService(User.Instance.UserName, User.Instance.Password);
                return await svc.AddPaymentOption(paymentOption);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add payment option failed");
                return new GetPaymentOptionsResponse
                {
                    Successful = false
                };
            }
        }

        public static async System.Threading.Tasks.Task<GetPaymentOptionsResponse> UpdatePaymentOption(PaymentOption paymentOption)
        {
            try
            {
                BillingService svc = new BillingService(User.Instance.UserName, User.Instance.Password);
                return await svc.UpdatePaymentOption(paymentOption);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Update payment option failed");
                return new GetPaymentOptionsResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Reports the video start for the encrypted visit id through PatientVisitService, using
        /// the stored credentials.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> VideoStarted(string visitIdEncrypted)
        {
            try
            {
                User user = User.Instance;
                var svc = new PatientVisitService(user.UserName, user.Password);
                return await svc.VideoStarted(visitIdEncrypted);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to set video started.");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Chooses the route by login state. With no stored username or password, it sends through
        /// UnsecureEventService with participantToken. Otherwise it sends through EventService with
        /// the stored credentials, and participantToken is not sent.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> LogVideoEvents(string participantToken, List<VideoEventMessage> messages)
        {
            try
            {
                User user = User.Instance;
                if (user.UserName == null || user.Password == null)
                {
                    var svc = new UnsecureEventService();
                    return await svc.LogVideoEvents(participantToken, messages);
                }
                else
                {
                    var svc = new EventService(user.UserName, user.Password);
                    return await svc.LogVideoEvents(messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception logging video service event to server.");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Unlike LogVideoEvents, the route here depends on participantToken. Null means the
        /// authenticated EventService with stored credentials; any non-null token means
        /// UnsecureEventService with the token added.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> LogVideoSessionInit(string patientVisitIdEncrypted, string message, string loggingToken, string participantToken)
        {
            try
            {
                User user = User.Instance;
                if (participantToken == null)
                {
                    var svc = new EventService(user.UserName, user.Password);
                    return await svc.LogVideoSessionInit(patientVisitIdEncrypted, message, loggingToken);
                }
                else
                {
                    var svc = new UnsecureEventService();
                    return await svc.LogVideoSessionInit(patientVisitIdEncrypted, message, loggingToken, participantToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception logging video service event to server.");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Uses the same participantToken routing as LogVideoSessionInit and also passes the
        /// session id; the literal 0 is sent in both branches.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> LogVideoSessionStart(string patientVisitIdEncrypted, string sessionId, string message, string loggingToken, string participantToken)
        {
            try
            {
                User user = User.Instance;
                if (participantToken == null)
                {
                    var svc = new EventService(user.UserName, user.Password);
                    return await svc.LogVideoSessionStart(patientVisitIdEncrypted, sessionId, 0, message, loggingToken);
                }
                else
                {
                    var svc = new UnsecureEventService();
                    return await svc.LogVideoSessionStart(patientVisitIdEncrypted, sessionId, 0, message, loggingToken, participantToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception logging video service event to server.");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Mirrors LogVideoSessionStart for the stop event, with the same routing and arguments.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> LogVideoSessionStop(string patientVisitIdEncrypted, string sessionId, string message, string loggingToken, string participantToken)
        {
            try
            {
                User user = User.Instance;
                if (participantToken == null)
                {
                    var svc = new EventService(user.UserName, user.Password);
                    return await svc.LogVideoSessionStop(patientVisitIdEncrypted, sessionId, 0, message, loggingToken);
                }
                else
                {
                    var svc = new UnsecureEventService();
                    return await svc.LogVideoSessionStop(patientVisitIdEncrypted, sessionId, 0, message, loggingToken, participantToken);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception logging video service event to server.");
                return new ServiceResponse
                {
                    Successful = false
                };
            }
        }

        /// <summary>
        /// Sends a trace message through LogVideoSessionTraceMessage, routed on participantToken
        /// like the other session logging methods.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServiceResponse> LogVideoSessionMessage(string patientVisitIdEncrypted, string message, string loggingToken, string participantToken) 
	    {
			try
			{
				User user = User.Instance;
                if (participantToken == null)
                {
                    var svc = new EventService(user.UserName, user.Password);
                    return await svc.LogVideoSessionTraceMessage(patientVisitIdEncrypted, message, loggingToken);
                }
                else
                {
                    var svc = new UnsecureEventService();
                    return await svc.LogVideoSessionTraceMessage(patientVisitIdEncrypted, message, loggingToken, participantToken);
                }
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Exception logging video service event to server.");
				return new ServiceResponse
				{
					Successful = false
				};
			}
	    }
	    
	    /// <summary>
	    /// Unlike the video logging methods, it always uses the authenticated EventService, sending
	    /// the stored username and password whatever their values.
	    /// </summary>
	    public static async System.Threading.Tasks.Task<ServiceResponse> LogGenericMessage(string severity, string message, Dictionary<string, string> content)
	    {
			try
			{
				User user = User.Instance;
				EventService svc = new EventService(user.UserName, user.Password);
			    return await svc.LogGenericEvent(severity, message, content);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Exception logging generic message.");
				return new ServiceResponse
				{
					Successful = false
				};
			}
		}

        /// <summary>
        /// The only instance validator here. A non-blank input returns an empty container; null,
        /// empty or whitespace input adds one error.
        /// </summary>
        public ValidationContainer ValidateUserNameEmail(string userNameEmail)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(userNameEmail))
            {
                vc.Add(ValidationMessageType.Error, "validation_email_username_empty");
            }
            return vc;
        }

        /// <summary>
        /// ValidateUserName and ValidatePassword add the same message key, so a blank username and
        /// a blank password produce identical errors.
        /// </summary>
        public static ValidationContainer ValidateUserName(string userName)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(userName))
            {
                vc.Add(ValidationMessageType.Error, "validation_username_or_password_empty");
            }
            return vc;
        }

        public static ValidationContainer ValidatePassword(string password)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(password))
            {
                vc.Add(ValidationMessageType.Error, "validation_username_or_password_empty");
            }
            return vc;
        }

        public static ValidationContainer ValidateMFACode(string mfaCode)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(mfaCode))
            {
                vc.Add(ValidationMessageType.Error, "validation_verification_code_empty");
            }
            return vc;
        }

        public static ValidationContainer ValidateCurrentPassword(string password)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(password))
            {
                vc.Add(ValidationMessageType.Error, "validation_current_password_empty");
            }
            return vc;
        }

        /// <summary>
        /// The new-password, confirm and strength checks all delegate to Registration, so password
        /// change uses the same rules as registration.
        /// </summary>
        public static ValidationContainer ValidateNewPassword(string password)
        {
            return Registration.ValidatePassword(password);
        }

        public static ValidationContainer ValidateConfirmPassword(string confirmPassword, string password)
        {
            return Registration.ValidateConfirmPassword(confirmPassword, password);
        }

        public static ValidationContainer ValidatePasswordStrength(string text)
        {
            return Registration.ValidatePasswordStrength(text);
        }

        /// <summary>
        /// Fixed platform string sent to the login service by EpicDirectLogIn, GetServerURLStatus
        /// and IsNewAppVersionAvailable.
        /// </summary>
        public static string GetPlatform()
        {
            return "Android";
        }

        /// <summary>
        /// Requests a bearer token with the stored username and password plus an optional MFA code,
        /// and on success stores the access token, expiry and refresh token in
        /// ServiceConfiguration. It has no try/catch, so exceptions reach the caller. On failure
        /// the tokens stored earlier are left unchanged.
        /// </summary>
        public static async System.Threading.Tasks.Task<BearerTokenResponse> GetBearerTokenRequest(string mfaCode = null)
        {
            var response = await new LoginService().RequestBearerToken(User.Instance.UserName, User.Instance.Password, mfaCode, null);
            if (response.Successful)
            {
                ServiceConfiguration.BearerAuthToken = response.AccessToken;
                ServiceConfiguration.BearerAuthTokenExpiration = response.Expires;
                ServiceConfiguration.RefreshToken = response.RefreshToken;
            }

            return response;
        }

    }
}
