/*
 * Receives deep links from the Branch SDK and turns each one into a navigation step. A link
 * becomes an intent to LoginActivity that carries the link's action, its tokens and the server
 * URL, or, for a signed-in user, a trip to the home screen or a logout-required alert. OnResume
 * starts the SDK once per activity instance, using the key from the manifest metadata and this
 * activity as the callback. InitSessionComplete then reads the last referring parameters, drops a
 * click it has already seen, records the server URL and dispatches on "~feature". _alert is shared
 * state: handlers set it when they show a dialog, and while it is non-null the activity is not
 * finished at the end of InitSessionComplete.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using AndroidX.RecyclerView.Widget;
using Android.Preferences;
using Android.Views;
using BranchXamarinSDK;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Debug = System.Diagnostics.Debug;
using Android.OS;
using Android.Widget;
using Mobile.Android.UIUtilities;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.Android
{
    /// <summary>
    /// Not exported, so other apps cannot start it directly. It exists to host the Branch session
    /// callbacks and has no layout of its own.
    /// </summary>
    [Activity(Name = "dorvora.BranchActivity", Exported = false)]
    public class BranchActivity : Activity, IBranchSessionInterface
    {
        /// <summary>
        /// Preference key that holds the "+click_timestamp" of the last handled link in the default
        /// shared preferences. A later session carrying the same timestamp is treated as a repeat.
        /// </summary>
        private const string SHARED_PREF_KEY_LAST_BRANCH_TIME_STAMP = "SHARED_PREF_KEY_LAST_BRANCH_TIME_STAMP";

        /// <summary>
        /// Makes Branch initialization happen on the first OnResume only. Later resumes, such as
        /// returning from another activity, skip it.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Dialog left open by a handler. While it is non-null the activity stays alive. OnResume
        /// shows it again and OnPause dismisses it.
        /// </summary>
        private Alert _alert;
        /// <summary>
        /// Scheme and host of the link's "$desktop_url" plus a trailing slash, or null when that
        /// value is absent or has no host. Every login intent forwards it.
        /// </summary>
        private string _serverUrl;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Shows again the dialog that OnPause dismissed, so an alert pending when the app went
            // to the background comes back.
            if (_alert != null)
            {
                _alert.Show();
            }

            if (!_initialized)
            {
                _initialized = true;

                // Reads the Branch key from the manifest's application metadata. With no metadata
                // or a blank key the SDK is never started, and none of the session callbacks below
                // fire.
                var ai = PackageManager.GetApplicationInfo(PackageName, global::Android.Content.PM.PackageInfoFlags.MetaData);

                if (ai != null && ai.MetaData != null)
                {
                    var branchKey = ai.MetaData.GetString("io.branch.sdk.BranchKey");

                    if (!string.IsNullOrWhiteSpace(branchKey))
                    {
                        // The app's current activity is passed both as the context and as the
                        // callback receiver.
                        BranchAndroid.Init(GetActivity(), branchKey, (BranchActivity)GetActivity());
                    }
                }
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (_alert != null)
            {
                _alert.Dismiss();
            }

            // The alert is dismissed first, then the Branch user session is reset, on every pause.
            Branch.GetInstance().ResetUserSession();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Drops any remaining dialog so it is not left attached to a destroyed activity.
            DestroyAlertDialog();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Stores the new intent on the current activity, which need not be this instance, so
            // later reads of Intent see the newest link instead of the one that first started it.
            if (GetActivity() != null)
            {
                GetActivity().Intent = intent;
            }
        }

        /// <summary>
        /// The data argument is not used; the parameters come from GetLastReferringParams. The
        /// method runs in three steps: skip a repeated click, dispatch on "~feature", and then
        /// finish unless a dialog is waiting. A case that lacks its required keys does nothing, and
        /// the activity simply finishes.
        /// </summary>
        public void InitSessionComplete(Dictionary<string, object> data)
        {
            Logger.Instance.Debug("BranchActivity::IBranchSessionInterface::InitSessionInterface...");

            var referringParams = Branch.GetInstance().GetLastReferringParams();
            var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context.ApplicationContext);
            object val;

            // Example: if the stored timestamp is T and this link also carries T, the activity
            // finishes and nothing else runs. A different value is saved for next time. A link
            // without "+click_timestamp" is never treated as a repeat.
            if (referringParams.TryGetValue("+click_timestamp", out val))
            {
                if (val.ToString() == sharedPreferences.GetString(SHARED_PREF_KEY_LAST_BRANCH_TIME_STAMP, null))
                {
                    Finish();
                    return;
                }
                var editor = sharedPreferences.Edit();
                editor.PutString(SHARED_PREF_KEY_LAST_BRANCH_TIME_STAMP, val.ToString());
                // Apply updates the in-memory preferences at once and writes to disk in the
                // background, so a second session that arrives right away already sees this value.
                editor.Apply();
            }

            if (referringParams.TryGetValue("~feature", out val))
            {
                // Clears any earlier dialog so that the final _alert check reflects only this
                // link. The server URL is resolved before the switch because every handler
                // forwards it.
                DestroyAlertDialog();
                RetrieveServerUrl(referringParams);

                // The match is exact and case-sensitive on the value's string form. An unknown
                // feature is only logged, and the activity then finishes.
                switch (val.ToString())
                {
                    case "login":
                        HandleLogin();
                        break;
                    case "epicehrlaunch":
                        // Both "launch" and "iss" must be present. If either is missing, nothing
                        // is logged and the activity finishes.
                        if (referringParams.TryGetValue("launch", out val))
                        {
                            var launchToken = val.ToString();

                            if (referringParams.TryGetValue("iss", out val))
                            {
                                var fhirBaseUrl = val.ToString();
                                HandleThirdPartyLaunchSsoEpic(launchToken, fhirBaseUrl);
                            }
                        }
                        break;
                    case "epicdirectlaunch":
                        // Only the answer to this app's own login request (LoginActivity.EpicLogin) is taken, once.
                        object state;
                        // The "state" value must equal the one stored under
                        // SHARED_PREF_KEY_EPIC_LOGIN_STATE. That key is removed before the code is
                        // handled, so a second delivery of the same link compares against null and
                        // is skipped.
                        if (referringParams.TryGetValue("code", out val) && referringParams.TryGetValue("state", out state)
                            && state.ToString() == sharedPreferences.GetString(ApplicationSession.SHARED_PREF_KEY_EPIC_LOGIN_STATE, null))
                        {
                            sharedPreferences.Edit().Remove(ApplicationSession.SHARED_PREF_KEY_EPIC_LOGIN_STATE).Apply();
                            var authorizationCode = val.ToString();
                            HandleDirectLoginSsoEpic(authorizationCode);
                        }
                        break;
                    case "connectparticipant":
                        Logger.Instance.Debug("Branch Link - Connect Participant");
                        // A link without "participantToken" is ignored without any error log.
                        if (referringParams.TryGetValue("participantToken", out val))
                        {
                            var participantToken = val.ToString();
                            HandleVideoParticipant(participantToken);
                        }
                        break;
                    case "viewscheduledvisit":
                        Logger.Instance.Debug("Branch Link - View Scheduled Visit");
                        // A missing "contactId" is ignored silently. Only a missing "visitId" is
                        // logged. "visitToken" is optional and stays null when absent.
                        if (referringParams.TryGetValue("contactId", out val))
                        {
                            var contactId = val.ToString();

                            object visitIdObj;
                            if (referringParams.TryGetValue("visitId", out visitIdObj))
                            {
                                var visitId = visitIdObj.ToString();

                                object visitTokenObj;
                                string visitToken = null;
                                if (referringParams.TryGetValue("visitToken", out visitTokenObj))
                                {
                                    visitToken = visitTokenObj.ToString();
                                }

                                // HandleJoinVisitLink returns false only when a signed-in user's
                                // link carries a visit token, so validation runs in the
                                // background. Returning here skips the final Finish.
                                if (!HandleJoinVisitLink(contactId, visitId, visitToken))
                                {
                                    // Wait until after the join visit link check the video visit token has been processed before trying to run the smart check in process process.
                                    return;
                                }
                            }
                            else
                            {
                                Logger.Instance.Error("Ignoring scheduled visit/quick register link because it is missing data.");
                            }
                        }
                        break;
                    case "resetpassword":
                        Logger.Instance.Debug("Branch Link - Reset Password");

                        // A missing "passwordResetToken" is ignored silently. A missing
                        // "encryptedUserId" is logged as an error.
                        if (referringParams.TryGetValue("passwordResetToken", out val))
                        {
                            var resetPasswordToken = val.ToString();

                            if (referringParams.TryGetValue("encryptedUserId", out val))
                            {
                                var encryptedUserId = val.ToString();
                                HandleResetPasswordLink(resetPasswordToken, encryptedUserId);
                            }
                            else
                            {
                                Logger.Instance.Error("Ignoring reset password link because it is missing data.");
                            }
                        }
                        break;
                    case "registerinvite":
                        Logger.Instance.Debug("Branch Link - Register Invite");

                        // The invite token is the only required key for this feature.
                        if (referringParams.TryGetValue("inviteToken", out val))
                        {
                            var inviteToken = val.ToString();
                            HandleRegisterNewUserLink(inviteToken);
                        }
                        else
                        {
                            Logger.Instance.Error("Ignoring register invite link because it is missing data.");
                        }
                        break;
                    case "sdkmessagecenter":
                        Logger.Instance.Debug("Branch Link - SDK Message Center");
                        // This and the next two SDK features do not need any extra link
                        // parameters.
                        HandleSdkMessageCenterLink();
                        break;
                    case "sdkconnectconsult":
                        Logger.Instance.Debug("Branch Link - SDK Connect Consult");
                        HandleSdkConnectConsultLink();
                        break;
                    // The feature name "sdklogin" goes to the request-consult handler, which
                    // forwards the same "sdklogin" action to LoginActivity.
                    case "sdklogin":
                        Logger.Instance.Debug("Branch Link - SDK Request Consult");
                        HandleSdkRequestConsultLink();
                        break;
                    default:
                        Logger.Instance.Warn("Ignoring link because feature(" + val + ") is not supported.");
                        break;
                }
            }
            else
            {
                // It's possible that we have a user who hasn't proceeded through branch dead-end flow and is simply trying to exit
                // the app.  In this case, there will be a BranchActivity in the stack which results in a poor user flow for the user
                // when they capture a sustemic hardware back click/tap.

                // So we need to handle that case.  We will check the logged-in status (not logged-in)  and whether this BranchActivity
                // is the current activity.  Then we will navigate back to the login screen such that back behaves as expected.

                if (!User.Instance.IsLoggedIn && ZenraTiaApplication.GetCurrentActivityString() == "BranchActivity")
                {
                    Intent returnTologinActivity = new Intent(GetActivity(), typeof(LoginActivity));
                    // ClearTop with SingleTop reuses a LoginActivity already in the task and
                    // removes the activities above it, so pressing back from the login screen does
                    // not return here. Every login intent below uses the same flags for the same
                    // reason.
                    returnTologinActivity.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(returnTologinActivity);
                    GetActivity().Finish();
                }
            }

            // If no handler left a dialog open, the activity closes itself. When a dialog is
            // showing, its OK callback closes the current activity instead. The repeat-click and
            // pending-visit paths returned earlier and never reach this line.
            if (_alert == null)
            {
                Finish();
            }
        }

        /// <summary>
        /// Any session error closes the current activity, and no link is handled.
        /// </summary>
        public void SessionRequestError(BranchError error)
        {
            Logger.Instance.Debug("IBranchSessionInterface::SessionRequestError...");

            GetActivity().Finish();
        }

        /// <summary>
        /// Closing the session also closes the current activity.
        /// </summary>
        public void CloseSessionComplete()
        {
            Logger.Instance.Debug("IBranchSessionInterface::CloseSessionComplete...");

            GetActivity().Finish();
        }

        /// <summary>
        /// Called before each link is handled and on destroy. Setting the field to null matters
        /// because _alert == null is what allows InitSessionComplete to finish.
        /// </summary>
        private void DestroyAlertDialog()
        {
            if (_alert != null)
            {
                _alert.Dismiss();
                _alert = null;
            }
        }

        private void RetrieveServerUrl(Dictionary<string, object> sessionParams)
        {
            try
            {
                if (sessionParams.TryGetValue("$desktop_url", out object desktopUrl))
                {
                    Uri url = new Uri(desktopUrl.ToString());

                    // Ensure we got a valid host for the URL
                    if (!String.IsNullOrEmpty(url.Host))
                    {
                        // The port, path and query are dropped; only the scheme and host are kept.
                        _serverUrl = url.Scheme + "://" + url.Host + "/";
                        Logger.Instance.Debug("IBranchSessionInterface::RetrieveServerUrl - ServerUrl is " + _serverUrl);
                        return;
                    }
                }
                // Failed to parse desktop_url.  Set serverUrl to null
                Logger.Instance.Debug("IBranchSessionInterface::RetrieveServerUrl - ServerUrl not found or invalid");
                _serverUrl = null;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("IBranchSessionInterface::RetrieveServerUrl - Exception = " + e);
            }
        }

        /// <summary>
        /// Returns whatever activity the application class reports as current. Intents, alerts and
        /// Finish calls throughout are built on it rather than on this instance.
        /// </summary>
        private Activity GetActivity()
        {
            return ZenraTiaApplication.GetCurrentActivity();
        }

        /// <summary>
        /// Every link handler follows this shape. A signed-in user gets a logout-required alert
        /// whose OK button closes the current activity. A signed-out user is sent to LoginActivity
        /// with the link's action name and the server URL.
        /// </summary>
        private void HandleLogin()
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "login");
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// For a signed-out user, forwards the launch token and the "iss" value as the FHIR base
        /// URL.
        /// </summary>
        private void HandleThirdPartyLaunchSsoEpic(string launchToken, string fhirBaseUrl)
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "epicehrlaunch");
                loginIntent.PutExtra(ApplicationSession.EXTRA_EPIC_LAUNCH_TOKEN, launchToken);
                loginIntent.PutExtra(ApplicationSession.EXTRA_EPIC_FHIR_BASE_URL, fhirBaseUrl);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// For a signed-out user, forwards the authorization code that already passed the state
        /// check in InitSessionComplete.
        /// </summary>
        private void HandleDirectLoginSsoEpic(string authorizationCode)
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "epicdirectlaunch");
                loginIntent.PutExtra(ApplicationSession.EXTRA_EPIC_AUTHORIZATION_CODE, authorizationCode);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// For a signed-out user, forwards the participant token from the link.
        /// </summary>
        private void HandleVideoParticipant(string participantToken)
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "connectparticipant");
                loginIntent.PutExtra(ApplicationSession.EXTRA_NOTIF_PARTICIPANT_TOKEN, participantToken);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// Returns true when the link is fully handled by the time it returns, and false when
        /// background validation will finish it later. A signed-out user goes to LoginActivity with
        /// the contact ID, the visit ID and the visit token, which may be null.
        /// </summary>
        private bool HandleJoinVisitLink(string contactId, string visitId, string visitToken)
        {
            if (User.Instance.IsLoggedIn)
            {
                if (visitToken != null)
                {
                    ProgressView progress = null;

                    // The progress view is created on the UI thread. The worker awaits the token
                    // check, then returns to the UI thread to stop the progress view and pick the
                    // destination.
                    RunOnUiThread(() =>
                    {
                        progress = new ProgressView(GetActivity(), Localize.TextLoadingVisit.t(this), Localize.TextPleaseWait.t(this));
                    });

                    ThreadPool.QueueUserWorkItem(async o =>
                    {
                        var response = await new global::Mobile.BLL.Common.BusinessObjects.Visit().ValidateScheduledVisitToken(visitId, visitToken);
                        RunOnUiThread(() =>
                        {
                            progress.Stop();
                            // Goes home only when the call succeeded and the user exists.
                            // Otherwise the logout-required alert is shown, and its OK button
                            // closes the current activity.
                            ScheduledVisitFinish(visitId, response.Successful && response.UserExists);
                        });
                    });

                    return false;
                }
                else
                {
                    // With no token, a signed-in user goes straight to home with the visit ID, and
                    // the caller then finishes normally.
                    ScheduledVisitFinish(visitId, true);
                    return true;
                }
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "viewscheduledvisit");
                loginIntent.PutExtra(ApplicationSession.EXTRA_CONTACT_ID, contactId);
                loginIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, visitId);
                loginIntent.PutExtra(ApplicationSession.EXTRA_VISIT_TOKEN, visitToken);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);

                return true;
            }
        }

        /// <summary>
        /// When goToHome is false, the user sees the same logout-required title and text that the
        /// other handlers use.
        /// </summary>
        private void ScheduledVisitFinish(string visitId, bool goToHome)
        {
            if (goToHome)
            {
                UIHelper.NavigateToHome(GetActivity(), visitId);
            }
            else
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
        }

        /// <summary>
        /// For a signed-out user, forwards the reset token and the encrypted user ID.
        /// </summary>
        private void HandleResetPasswordLink(string resetPasswordToken, string encryptedUserId)
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "resetpassword");
                loginIntent.PutExtra(ApplicationSession.EXTRA_PASSWORD_RESET_TOKEN, resetPasswordToken);
                loginIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, encryptedUserId);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// For a signed-out user, forwards the invite token.
        /// </summary>
        private void HandleRegisterNewUserLink(string inviteToken)
        {
            if (User.Instance.IsLoggedIn)
            {
                _alert = MessageAlert.ShowAlertOk(GetActivity(),
                    Localize.PlaceHolderBranchLinkLogoutRequiredTitle.t(GetActivity()),
                    Localize.PlaceHolderBranchLinkLogoutRequiredText.t(GetActivity()), () =>
                    {
                        GetActivity().Finish();
                    });
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "registerinvite");
                loginIntent.PutExtra(ApplicationSession.EXTRA_REGISTRATION_INVITE_TOKEN, inviteToken);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// Unlike the other handlers, a signed-in user is not shown an alert. The user goes home
        /// with a marker extra that names the SDK screen to open.
        /// </summary>
        private void HandleSdkMessageCenterLink()
        {
            if (User.Instance.IsLoggedIn)
            {
                UIHelper.NavigateToHome(GetActivity(), null, ApplicationSession.EXTRA_SDK_MESSAGE_CENTER);
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "sdkmessagecenter");
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// Same shape as the message-center handler, with its own marker extra and action name.
        /// </summary>
        private void HandleSdkConnectConsultLink()
        {
            if (User.Instance.IsLoggedIn)
            {
                UIHelper.NavigateToHome(GetActivity(), null, ApplicationSession.EXTRA_SDK_CONNECT_CONSULT);
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "sdkconnectconsult");
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }

        /// <summary>
        /// Same shape again. The action forwarded on login is "sdklogin", matching the link's
        /// feature name.
        /// </summary>
        private void HandleSdkRequestConsultLink()
        {
            if (User.Instance.IsLoggedIn)
            {
                UIHelper.NavigateToHome(GetActivity(), null, ApplicationSession.EXTRA_SDK_REQUEST_CONSULT);
            }
            else
            {
                Intent loginIntent = new Intent(GetActivity(), typeof(LoginActivity));
                loginIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION, "sdklogin");
                loginIntent.PutExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL, _serverUrl);
                StartActivity(loginIntent);
            }
        }
    }
}
