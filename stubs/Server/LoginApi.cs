// Stand-in for the backend's sign-in services (Login, UserAdmin).
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
    public partial class Api
    {
        static readonly string[] PatientPrivate = { "Contact", "HasPrimaryCarePhysician", "Insurances", "PharmacyIds", "Medications", "Allergies",
            "MedicalConditions", "SocialHistory", "DemographicAnswers", "ProfilePicture", "Services", "LastProfileUpdate", "UserName" };

        static string FullName(JsonNode p) => (Json.S(p, "FirstName") + " " + Json.S(p, "LastName")).Trim();

        JsonArray PatientsOf(JsonObject user) => Json.Array(UserPatients(user).Select(p => Json.Copy(p, PatientPrivate)).Select(c =>
        {   // insurance capture is on for a patient when a service line of the plan takes retail insurance
            c["RetailInsuranceCaptureEnabled"] ??= _store.Arr("ServiceLines").OfType<JsonObject>().Any(l => Json.B(l, "RetailInsuranceCaptureEnabled"));
            return c;
        }));

        System.Collections.Generic.IEnumerable<JsonObject> UserPatients(JsonObject user) =>
            (user["PatientIds"] as JsonArray ?? new JsonArray()).Select(id => _store.Find("Patients", "PatientIdEncrypted", (string)id)).Where(p => p != null);

        // A patient the signed-in user may act for.
        JsonObject PatientOf(Req r, string patientIdEncrypted)
        {
            var p = UserPatients(r.User).FirstOrDefault(x => Json.S(x, "PatientIdEncrypted") == patientIdEncrypted);
            return p ?? throw new ApiError("patient_notfound", "That patient is not on this account.", 404);
        }

        JsonObject IssueToken(JsonObject user)
        {
            var token = _store.Add("Tokens", new JsonObject
            {
                ["AccessToken"] = _store.NewToken(), ["RefreshToken"] = _store.NewToken(),
                ["Expires"] = DateTime.UtcNow.AddHours(1).ToString("o"), ["UserName"] = Json.S(user, "UserName")
            });
            return Json.Copy(token, "UserName");
        }

        JsonObject SsoUser(string kind, string key)
        {
            var link = _store.Arr("SsoLinks").OfType<JsonObject>().FirstOrDefault(l => Json.S(l, "Kind") == kind && Json.S(l, "Key") == key);
            if (link == null) throw new ApiError("auth_sso_failed", "This sign-in link is not valid.", 401);
            return _store.Find("Users", "UserName", Json.S(link, "UserName"));
        }

        JsonObject KnownPlatform(Req r)
        {
            return _store.Obj("AppVersions")[r.S("Platform") ?? ""] as JsonObject ?? throw new ApiError("platform_unsupported", "This platform is not supported.");
        }

        void AddLogin()
        {
            On("Login/GetCurrentAppVersion", false, r => Json.Copy(KnownPlatform(r)));
            On("Login/GetServerURLStatus", false, r => { KnownPlatform(r); return null; });

            On("Login/LogIn", false, r =>
            {
                JsonObject user;
                if (r.B("SsoLogin"))
                {
                    var token = _store.Find("Tokens", "AccessToken", r.S("BearerToken")) ?? throw new ApiError("auth_invalid", "Your sign-in has expired. Please sign in again.", 401);
                    user = _store.Find("Users", "UserName", Json.S(token, "UserName"));
                }
                else
                {
                    string name = r.S("UserName");
                    user = _store.Find("Users", "UserName", name) ?? _store.Find("Users", "Email", name);
                    if (user == null || Json.S(user, "Password") != r.S("Password"))
                        throw new ApiError("auth_invalid", "The user name or password you entered is incorrect.", 401);
                }
                if (Json.B(user, "Locked")) throw new ApiError("auth_locked", "This account is locked. Please call support.", 403);
                var result = new JsonObject
                {
                    ["Login"] = new JsonObject { ["UserName"] = Json.S(user, "UserName") },
                    ["UserInfo"] = new JsonObject
                    {
                        ["UserIdEncrypted"] = Json.S(user, "UserIdEncrypted"), ["PatientIdEncrypted"] = Json.S(user, "PatientIdEncrypted"),
                        ["UserName"] = Json.S(user, "UserName"), ["FirstName"] = Json.S(user, "UserFirstName"), ["LastName"] = Json.S(user, "UserLastName"),
                        ["Email"] = Json.S(user, "Email")
                    },
                    ["PlanInfo"] = _store.Obj("Plan").DeepClone(),
                    ["Patients"] = PatientsOf(user),
                    ["ActiveVisists"] = Json.Array(VisitsOf(user).Where(IsActiveVisit).Select(VisitView)),
                    ["LoginSettings"] = user["LoginSettings"]?.DeepClone()
                };
                if (Json.B(user, "TemporaryPassword"))
                {
                    var fail = Fail("auth_resetpwd", "Your password is temporary. Please choose a new one.");
                    foreach (var kv in result.ToList()) { result.Remove(kv.Key); fail[kv.Key] = kv.Value; }
                    return fail;
                }
                return result;
            });

            On("Login/RequestBearerToken", false, r =>
            {
                var user = _store.Find("Users", "UserName", r.S("UserName"));
                if (user == null || Json.S(user, "Password") != r.S("Password")) throw new ApiError("auth_invalid", "The user name or password you entered is incorrect.", 401);
                return IssueToken(user);
            });
            On("Login/EpicThirdPartyLogIn", false, r =>
            {
                // The launch comes from an Epic server this organization knows (the link's iss).
                var idps = (_store.Obj("AppVersions")["Android"]?["IdentityProviders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
                if (!idps.Any(i => Json.S(i, "Type") == "epic" && Json.S(i, "AuthorityUrl")?.TrimEnd('/') == r.S("Iss")?.TrimEnd('/'))) throw new ApiError("idp_unknown", "Unknown identity provider.");
                return IssueToken(SsoUser("epic-launch", r.S("LaunchToken")));
            });
            On("Login/EpicDirectLogIn", false, r => IssueToken(SsoUser("epic-code", r.S("AuthorizationCode"))));
            On("Login/OpenIdConnectLogIn", false, r => IssueToken(SsoUser("oidc", r.S("AccessToken"))));
            On("Login/DiscoverServiceConfigurationForEpic", false, r =>
            {
                string authority = r.S("AuthorityUrl")?.TrimEnd('/');
                var idps = (_store.Obj("AppVersions")["Android"]?["IdentityProviders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
                if (string.IsNullOrEmpty(authority) || !idps.Any(i => Json.S(i, "AuthorityUrl")?.TrimEnd('/') == authority))
                    throw new ApiError("idp_unknown", "Unknown identity provider.");
                return new JsonObject { ["AuthorizeUrl"] = authority + "/oauth2/authorize", ["TokenUrl"] = authority + "/oauth2/token" };
            });

            On("Login/ResetPassword", false, r =>
            {
                string email = r.S("Email");
                var user = _store.Find("Users", "Email", email) ?? _store.Find("Users", "UserName", email)
                    ?? throw new ApiError("auth_unknownemail", "No account uses that e-mail address or user name.", 404);
                var reset = _store.Add("PasswordResets", new JsonObject { ["Token"] = _store.NewToken(), ["UserIdEncrypted"] = Json.S(user, "UserIdEncrypted") });
                _store.Add("Outbox", new JsonObject { ["To"] = Json.S(user, "Email"), ["Subject"] = "Reset your password", ["Token"] = Json.S(reset, "Token") });
                Console.WriteLine("[mail to " + Json.S(user, "Email") + "] Reset your password: ~feature=resetpassword passwordResetToken=" + Json.S(reset, "Token") + " encryptedUserId=" + Json.S(user, "UserIdEncrypted"));
                return null;
            });

            On("Login/ResetPasswordInfo", false, r =>
            {
                var (user, _) = Reset(r);
                return new JsonObject
                {
                    ["EncryptedUserId"] = Json.S(user, "UserIdEncrypted"), ["PasswordResetToken"] = r.S("PasswordResetToken"),
                    ["IsAccountLocked"] = Json.B(user, "Locked"), ["SecurityQuestions"] = UserQuestionTexts(user)
                };
            });

            On("Login/ResetPasswordNewPassword", false, r =>
            {
                var (user, reset) = Reset(r);
                var answer = (user["SecurityQuestions"] as JsonArray).OfType<JsonObject>().FirstOrDefault(q => Json.L(q, "QuestionId") == r.L("SecurityQuestionId"));
                if (answer == null || !string.Equals(Json.S(answer, "QuestionAnswer")?.Trim(), r.S("SecurityQuestionAnswer")?.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new ApiError("auth_wronganswer", "The answer to the security question is not correct.");
                SetPassword(user, r.S("NewPassword"));
                _store.Remove("PasswordResets", reset);
                return null;
            });

            On("Login/RegisterNewUserInfo", false, r =>
            {
                var invite = r.Need("Invites", "Token", r.S("InviteToken"), "Invitation");
                return new JsonObject
                {
                    ["EligibilityInformation"] = invite["EligibilityInformation"]?.DeepClone(),
                    ["HipaaUrl"] = Json.S(_store.State, "HipaaUrl"), ["TermsAndConditionsUrl"] = Json.S(_store.State, "TermsAndConditionsUrl")
                };
            });

            On("UserAdmin/UpdatePassword", true, r =>
            {
                if (Json.S(r.User, "Password") != r.S("OldPassword")) throw new ApiError("auth_wrongpassword", "The current password is not correct.");
                if (r.S("NewPassword") != r.S("ConfirmPassword")) throw new ApiError("auth_passwordmismatch", "The new passwords do not match.");
                SetPassword(r.User, r.S("NewPassword"));
                return null;
            });
            On("UserAdmin/GetSecurityQuestions", true, r => new JsonObject { ["SecurityQuestions"] = _store.Arr("SecurityQuestions").DeepClone() });
            On("UserAdmin/GetUserSecurityQuestions", true, r => new JsonObject { ["UserSecurityQuestions"] = r.User["SecurityQuestions"]?.DeepClone() ?? new JsonArray() });
            On("UserAdmin/UpdateEmail", true, r =>
            {
                string email = r.S("Email");
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                var other = _store.Find("Users", "Email", email);
                if (other != null && other != r.User) throw new ApiError("registration_emailexists", "That e-mail address is already in use.");
                r.User["Email"] = email;
                return null;
            });
            On("PatientDetail/UpdateSecurityQuestions", true, r =>
            {
                var questions = new JsonArray();
                foreach (var q in r.A("Questions").OfType<JsonObject>())
                {
                    if (_store.Find("SecurityQuestions", "QuestionId", Json.S(q, "QuestionId")) == null) throw new ApiError("validation_securityquestion", "Unknown security question.");
                    if (string.IsNullOrWhiteSpace(Json.S(q, "QuestionAnswer"))) throw new ApiError("validation_security_answer_empty", "Please answer every security question.");
                    var copy = Json.Copy(q);
                    if (Json.L(copy, "UserSecurityQuestionId") == null || Json.L(copy, "UserSecurityQuestionId") == 0) copy["UserSecurityQuestionId"] = _store.NextId();
                    questions.Add(copy);
                }
                if (questions.Count < 2) throw new ApiError("validation_securityquestions_count", "Please choose at least two security questions.");
                r.User["SecurityQuestions"] = questions;
                return null;
            });
        }

        (JsonObject user, JsonObject reset) Reset(Req r)
        {
            var reset = _store.Find("PasswordResets", "Token", r.S("PasswordResetToken"));
            if (reset == null || Json.S(reset, "UserIdEncrypted") != r.S("EncryptedUserId"))
                throw new ApiError("auth_resetexpired", "This password reset link is not valid or has expired.");
            return (_store.Find("Users", "UserIdEncrypted", r.S("EncryptedUserId")), reset);
        }

        JsonArray UserQuestionTexts(JsonObject user) => Json.Array((user["SecurityQuestions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(q => _store.Find("SecurityQuestions", "QuestionId", Json.S(q, "QuestionId"))).Where(q => q != null));

        static void SetPassword(JsonObject user, string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8 || !password.Any(char.IsDigit) || !password.Any(char.IsLetter))
                throw new ApiError("validation_password_strength", "The password must be at least 8 characters with letters and numbers.");
            user["Password"] = password;
            user["TemporaryPassword"] = false;
        }
    }
}
