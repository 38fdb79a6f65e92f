/*
 * Runs the sign-in screen, which accepts username and password, third-party identity provider
 * sign-in, and incoming link actions (password reset, registration invite, participant connect,
 * scheduled visit, SDK deep entries). OnCreate builds the views and stores any link extras through
 * HandleIntent. OnResume then runs the version check once, dispatches the stored action through
 * HandleBranchLinkIfNecessary, and decides whether to show the server-instance picker. Most
 * network calls run on the thread pool and come back through RunOnUiThread. Every sign-in route
 * ends in OnLoginClicked and OnLoginComplete, which either show an error, force a password change,
 * or call NavigateToHome. The many _branchLink fields carry state between these stages and are
 * cleared once used.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Config;
using IO.Fabric.Sdk.Android;
using Mobile.Android.CutomUI;
using Mobile.Android.HelperUtilities;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.GoogleCloud;
using Mobile.DOL.Common;
using Mobile.SAL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common;
using Mobile.Util.Common.Analytics;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Newtonsoft.Json;
using AlertDialog = Android.App.AlertDialog;

namespace Mobile.Android
{
    /// <summary>
    /// Sets the Android component name explicitly, so other components and the manifest refer to
    /// this activity by that fixed name rather than a generated one.
    /// </summary>
    [Activity(Name = "dorvora.LoginActivity")]
    public class LoginActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        /// <summary>
        /// Mirrors the stored "remember user name" preference: LoadSaveUserNameIfPrefered sets it
        /// on start, and its CheckedChange handler writes every change straight back.
        /// </summary>
        private CheckBox _chkRememberUserName;
        /// <summary>
        /// Request codes passed to StartActivityForResult. OnActivityResult compares against them
        /// to tell which child screen returned, so each must stay distinct.
        /// </summary>
        private readonly int CHANGE_PASSWORD_REQUEST_CODE = 100;
        private readonly int SETTINGS_REQUEST_CODE = 200;
        private readonly int SPLASH_SCREEN_SELECT_INSTANCE = 300;
        /// <summary>
        /// Taken from the launching Intent. When true, a successful login hands Result.Ok back to
        /// the caller and finishes, instead of opening the home screen.
        /// </summary>
        private bool _loginForNotification = false;
        /// <summary>
        /// Keeps CheckVersionInfo to one run per activity instance. Each run appends another
        /// divider and set of identity-provider buttons, so this flag also prevents duplicate
        /// buttons.
        /// </summary>
        private bool _checkedVersion = false;
        /// <summary>
        /// Non-null only between HandleIntent, which reads it from the Intent, and the end of
        /// HandleBranchLinkIfNecessary, which clears it so the action runs once per link.
        /// </summary>
        string _branchLinkAction = null;
        /// <summary>
        /// Set by the SDK link handlers before the user has logged in. NavigateToHome passes it on
        /// after a successful login and then clears it.
        /// </summary>
        string _branchLinkFlagName = null;
        /// <summary>
        /// This field and the ones after it hold values from the incoming link. HandleIntent fills
        /// them all whenever an action extra is present, and any extra that is absent becomes null.
        /// </summary>
        string _branchLinkResetPasswordToken = null;
        string _branchLinkResetPasswordEncryptedUserId = null;
        string _branchLinkRegisterInviteToken = null;
        string _branchLinkConnectParticipantToken = null;
        string _branchLinkJoinScheduledVisitIdEncrypted = null;
        string _branchLinkJoinScheduledVisitContactId = null;
        /// <summary>
        /// Also read from SCHEDULED_VISIT_TOKEN in OnCreate and OnNewIntent, not only from link
        /// extras. OnLoginClicked sends it to LogIn, so a pending visit token travels with the next
        /// sign-in.
        /// </summary>
        string _branchLinkJoinScheduledVisitToken = null;
        /// <summary>
        /// True when the link was replayed from the scheduled visit landing page. The
        /// "viewscheduledvisit" case then skips its handler so the same visit is not validated
        /// again.
        /// </summary>
        bool _fromScheduledVisitLandingPage = false;
        string _branchLinkThirdPartySsoEpicLaunchToken = null;
        string _branchLinkThirdPartySsoEpicFhirBaseUrl = null;
        string _branchLinkDirectLoginSsoEpicAuthorizationCode = null;
        /// <summary>
        /// Server instance named by the link. HandleBranchLinkIfNecessary or OnActivityResult
        /// applies it and then sets it to null so it is not applied a second time.
        /// </summary>
        string _branchLinkServerUrl = null;
        /// <summary>
        /// Set by HandleBranchLinkError so that OnResume skips its own server-instance check; the
        /// error alert's dismiss callback runs that check instead. OnResume resets the flag after
        /// reading it.
        /// </summary>
        bool _branchLinkModalError = false;
        /// <summary>
        /// Container to which the server URL button, the divider and each identity-provider button
        /// are appended at run time.
        /// </summary>
        LinearLayout _loginButtonLayout;

        /// <summary>
        /// Sets up views and handlers, then stores link extras. Any exception during setup is
        /// logged and opens ErrorPageActivity; this activity is not finished.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                Logger.Instance.Info("Login activity launched");
                Logger.Instance.Info("Display density: {0}", Resources.DisplayMetrics);

                // Crash reporting is set up before the layout and the rest of the setup run.
                var fabric = new Fabric.Builder(this)
                    .Kits(new Com.Crashlytics.Android.Crashlytics())
                    .Debuggable(true)
                    .Build();
                Fabric.With(fabric);

                SetContentView(Resource.Layout.login);

                ServiceConfiguration.UpdateTestServerUrl(string.Empty);
                // False when the extra is absent, which gives the normal path to the home screen
                // after login.
                _loginForNotification = Intent.GetBooleanExtra(ApplicationSession.EXTRA_LOGIN_FOR_NOTICATION,
                    false);
                _branchLinkJoinScheduledVisitToken = Intent.GetStringExtra(ApplicationSession.SCHEDULED_VISIT_TOKEN);
                _loginButtonLayout = FindViewById<LinearLayout>(Resource.Id.loginButtonLayout);

                var button = FindViewById<Button>(Resource.Id.loginSubmitButton);
                // The handler is async, so the click returns at once while OnLoginClicked awaits
                // the network. The arguments (false, false) select the username/password path
                // rather than bearer-token or SSO login.
                button.Click += async (sender, e) => {
                    UIHelper.HideSoftKeyboard(this);
                    await OnLoginClicked(false, false);
                };

                var resetLoginButton = FindViewById<TextView>(Resource.Id.loginResetLoginButton);
                resetLoginButton.Click += OnResetLoginClicked;
                // OR-ing the flag keeps the view's existing paint flags (for example antialiasing)
                // and only adds underlining.
                resetLoginButton.PaintFlags = resetLoginButton.PaintFlags | PaintFlags.UnderlineText;

                var registerButton = FindViewById<Button>(Resource.Id.buttonCreateAccount);
                registerButton.Click += (sender, e) =>
                {
                    UIHelper.HideSoftKeyboard(this);
                    OnRegisterClicked();
                };

                _chkRememberUserName = FindViewById<CheckBox>(Resource.Id.rememberUsernameCheckBox);
                // The preference is saved on every toggle, not at login. A storage failure is only
                // logged, so the checkbox and the stored value may then disagree.
                _chkRememberUserName.CheckedChange += (sender, e) =>
                {
                    try
                    {
                        new UserPreferences().SetRememberUserName(_chkRememberUserName.Checked);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Remember username failed");
                    }
                };

                FindViewById<ImageView>(Resource.Id.helpImageView).Click += (a,b) =>
                {
                    UIHelper.ShowHelpWebViewActivity(this);
                };

                FindViewById<ImageView>(Resource.Id.settingsImageView).Visibility = ViewStates.Gone; // Settings not available until login

                // With the splash-screen build option the screen gets two extra buttons, one to
                // change the server instance and one to open its info page. Both are inflated with
                // attachToRoot false and then added, so each takes the parent's layout parameters.
                if (ZenraTiaApplication.splashScreenEnabled)
                {
                    LayoutInflater inflater = GetSystemService(Context.LayoutInflaterService) as LayoutInflater;
                    var serverUrlRow = (Button)inflater.Inflate(Resource.Layout.login_serverurl, _loginButtonLayout, false);
                    serverUrlRow.PaintFlags = serverUrlRow.PaintFlags | PaintFlags.UnderlineText;
                    serverUrlRow.Click += (a, b) =>
                    {
                        // Passing true opens the picker even when a server URL is already saved,
                        // so the user can switch instances.
                        HandleServerInstanceSelectionIfNecessary(true);
                    };
                    _loginButtonLayout.AddView(serverUrlRow);

                    var largeLoginLayout = FindViewById<RelativeLayout>(Resource.Id.mainSection2);
                    var moreInfoRow = (Button)inflater.Inflate(Resource.Layout.login_moreinfo, largeLoginLayout, false);
                    moreInfoRow.PaintFlags = moreInfoRow.PaintFlags | PaintFlags.UnderlineText;
                    moreInfoRow.Click += (a, b) =>
                    {
                        LaunchMoreInfo();
                    };
                    largeLoginLayout.AddView(moreInfoRow);
                }

                // The user name is restored before the editor handler is attached. HandleIntent
                // runs last and only stores link values or shows the timeout alert; the stored
                // action is acted on later in OnResume.
                LoadSaveUserNameIfPrefered();
                SetupTextFields();
                HandleIntent();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load login page");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        /// <summary>
        /// Runs each time the screen becomes visible. It deletes generated PDFs and clears the
        /// current participant id, so nothing from a previous participant visit remains at the
        /// login screen.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            FileUtil.DeleteDorvoraPDFs(this);
            ZenraTiaApplication.CurrentParticipantIdEncrypted = null;
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// The PDFs are deleted again when the activity is torn down, covering files created while
        /// it was in the background.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            FileUtil.DeleteDorvoraPDFs(this);
        }

        /// <summary>
        /// Each resume runs the one-time version check, clears any invited-participant server URL,
        /// handles a pending link action, and then may show the server picker.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (!_checkedVersion)
            {
                // only check on resume if splash screen is off or there is a server url selected
                // otherwise delay the check until the server url modal has been handled
                if (!ZenraTiaApplication.splashScreenEnabled ||
                    (ZenraTiaApplication.splashScreenEnabled && !string.IsNullOrEmpty(ServiceConfiguration.GetSplashScreenServerUrl())))
                {
                    _checkedVersion = true;
                    CheckVersionInfo();
                }
            }

            // Cleared before the link is handled. A "connectparticipant" link sets it again inside
            // HandleBranchLinkIfNecessary, so only a link from this resume can leave it set.
            if (ZenraTiaApplication.splashScreenEnabled) ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = null;
            // The lambda is async, so OnResume does not wait for it and StopAllTimers below runs
            // before the link handling finishes. The order inside the lambda still holds: link
            // first, then the picker.
            RunOnUiThread(async () =>
            {
                await HandleBranchLinkIfNecessary();

                // do not need to check server url modal if branch link has an error
                if (_branchLinkModalError)
                {
                    _branchLinkModalError = false;
                    return;
                }

                // With false, the picker opens only when neither a saved server URL nor an
                // invited-participant URL is set.
                HandleServerInstanceSelectionIfNecessary(false);
            });
            // Stops any timers still registered for this activity, so timers started on another
            // screen do not run while the login form is shown.
            HelperUtilities.ActivityManager.Instance.StopAllTimers(this);
        }

        /// <summary>
        /// Shows a progress view, asks on a pool thread whether a newer app version exists, and
        /// then does the rest on the UI thread. That includes starting analytics and showing the
        /// upgrade alert; it also adds identity-provider buttons from User.Instance values read
        /// after the call returns.
        /// </summary>
        private void CheckVersionInfo()
        {
            ProgressView progress = new ProgressView(this, Localize.AlertTitleCheckVersionInfo.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                bool newVersionAvailable = await new UserAccount().IsNewAppVersionAvailable(AppInfo.GetAppVersion());

                RunOnUiThread(() =>
                {
                    progress.Stop();
                    Logger.Instance.Info("newVersionAvailable = " + newVersionAvailable);
                    GoogleAnalyticsManager.Instance.Initialize(User.Instance.GoogleAnalyticsId, ApplicationContext);

                    if (newVersionAvailable)
                    {
                        Version userAppVersion = Version.Parse(AppInfo.GetAppVersion());
                        // Forced only when the installed version is below MinimumSupportedVersion.
                        // Example: installed 3.1.0, minimum 3.2.0 gives CompareTo -1, so the
                        // forced message is used and the alert gets no cancel button.
                        bool forceUpgradeRequired = userAppVersion.CompareTo(User.Instance.MinimumSupportedVersion) == -1;
                        string titleStr = GetString(Resource.String.alert_title_upgradeRequest); // alert window's title
                        string messageStr = forceUpgradeRequired
                // Force upgrade
                            ? String.Format(GetString(Resource.String.alert_message_upgrade_forced), User.Instance.AvailableAppVersion, User.Instance.MinimumSupportedVersion)
                // Not forcing
                            : String.Format(GetString(Resource.String.alert_upgrade_newVersionAvailable), User.Instance.AvailableAppVersion);
                        Alert alert = new Alert(this, titleStr, messageStr);
                        alert.SetPositiveButton(GetString(Resource.String.upgrade), () =>
                        {
                            OnUpgradeAppVersion(forceUpgradeRequired);
                        });
                        // A forced upgrade has only the Upgrade button, whose handler
                        // OnUpgradeAppVersion(true) finishes this activity. The user therefore
                        // cannot reach the login form on an unsupported version.
                        if (!forceUpgradeRequired)
                        {
                            alert.SetNegativeButton(GetString(Resource.String.cancel), null);
                        }
                        alert.Show();
                    }

                    // Nothing is added when the list is null or empty. Otherwise a divider comes
                    // first, then one button per provider in list order.
                    if (User.Instance.IdpList != null && User.Instance.IdpList.Count > 0)
                    {
                        LayoutInflater inflater = GetSystemService(Context.LayoutInflaterService) as LayoutInflater;
                        var divider = inflater.Inflate(Resource.Layout.login_divider, _loginButtonLayout, false);
                        _loginButtonLayout.AddView(divider);

                        foreach (IdentityProvider idp in User.Instance.IdpList)
                        {
                            var idpButton = inflater.Inflate(Resource.Layout.login_idp, _loginButtonLayout, false) as Button;
                            idpButton.Text = idp.ButtonName;

                            // Only providers whose Type is exactly "epic" get a click handler.
                            // Buttons of any other type are still added but do nothing when
                            // tapped.
                            switch (idp.Type)
                            {
                                case "epic":
                                    // C# gives each foreach iteration its own idp variable, so
                                    // each button's lambda starts the sign-in for its own
                                    // provider.
                                    idpButton.Click += (sender, e) => { EpicLogin(idp); };
                                    break;
                            }
                            _loginButtonLayout.AddView(idpButton);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Handles two kinds of result: the forced password change, and the server-instance picker.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            Logger.Instance.Debug("LoginActivity-OnActivityResult: {0} - {1}", requestCode, resultCode);
            // Only Result.Ok after the forced password change leads to the home screen. Any other
            // result leaves the user on the login form.
            if (requestCode == CHANGE_PASSWORD_REQUEST_CODE)
            {
                if (resultCode == Result.Ok)
                {
                    NavigateToHome();
                }
            }
            else if (requestCode == SPLASH_SCREEN_SELECT_INSTANCE)
            {
                // A server URL from a link that arrived while the picker was open is applied only
                // if the picker left no URL saved. The invited-participant case is deliberately
                // left alone.
                if (!string.IsNullOrEmpty(_branchLinkServerUrl))
                {
                    if (_branchLinkAction == "connectparticipant" && string.IsNullOrEmpty(ServiceConfiguration.GetSplashScreenServerUrl()))
                    {
                        // This is for invited participants only.
                    }
                    else if (string.IsNullOrEmpty(ServiceConfiguration.GetSplashScreenServerUrl()))
                    {
                        ServiceConfiguration.UpdateSplashScreenServerUrl(_branchLinkServerUrl);
                        _branchLinkServerUrl = null;
                    }
                }
                // If no URL is saved after the picker, the FirstUser result closes this screen,
                // because the app cannot sign in without a server. If a URL is saved and the
                // picker returned Ok, Recreate rebuilds the activity so OnCreate and OnResume run
                // against the new server.
                if (string.IsNullOrEmpty(ServiceConfiguration.GetSplashScreenServerUrl()))
                {
                    if (resultCode == Result.FirstUser) Finish();
                }
                else if (resultCode == Result.Ok)
                {
                    // user clicked Select button on splash screen
                    _checkedVersion = true;
                    Recreate();
                }
            }
        }

        /// <summary>
        /// Used when an existing instance receives a new launch. Assigning Intent makes
        /// HandleIntent read the new extras rather than the original ones, and Android calls
        /// OnResume afterwards, which acts on them.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            Logger.Instance.Debug("LoginActivity::OnNewIntent");
            base.OnNewIntent(intent);
            Intent = intent;
            _branchLinkJoinScheduledVisitToken = Intent.GetStringExtra(ApplicationSession.SCHEDULED_VISIT_TOKEN);
            HandleIntent();
        }

        /// <summary>
        /// Stores link values from the current Intent, or, when there is no link action, may show
        /// the inactivity logout alert.
        /// </summary>
        private void HandleIntent()
        {
            _branchLinkAction = Intent.GetStringExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION);
            // The extra is removed once read so that a later re-read of the same Intent, for
            // example after Recreate, does not run the action again.
            Intent.RemoveExtra(ApplicationSession.EXTRA_BRANCH_LINK_ACTION);
            // When an action is present, every link field is overwritten from the extras, and the
            // method returns before the timeout alert check.
            if (_branchLinkAction != null)
            {
                _branchLinkResetPasswordToken = Intent.GetStringExtra(ApplicationSession.EXTRA_PASSWORD_RESET_TOKEN);
                _branchLinkResetPasswordEncryptedUserId = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                _branchLinkRegisterInviteToken = Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION_INVITE_TOKEN);
                _branchLinkConnectParticipantToken = Intent.GetStringExtra(ApplicationSession.EXTRA_NOTIF_PARTICIPANT_TOKEN);
                _branchLinkJoinScheduledVisitIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);
                _branchLinkJoinScheduledVisitContactId = Intent.GetStringExtra(ApplicationSession.EXTRA_CONTACT_ID);
                _branchLinkJoinScheduledVisitToken = Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_TOKEN);
                _fromScheduledVisitLandingPage = Intent.GetBooleanExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, false);
                _branchLinkThirdPartySsoEpicLaunchToken = Intent.GetStringExtra(ApplicationSession.EXTRA_EPIC_LAUNCH_TOKEN);
                _branchLinkThirdPartySsoEpicFhirBaseUrl = Intent.GetStringExtra(ApplicationSession.EXTRA_EPIC_FHIR_BASE_URL);
                _branchLinkDirectLoginSsoEpicAuthorizationCode = Intent.GetStringExtra(ApplicationSession.EXTRA_EPIC_AUTHORIZATION_CODE);
                _branchLinkServerUrl = Intent.GetStringExtra(ApplicationSession.EXTRA_BRANCH_LINK_SERVER_URL);
                return;
            }
            if (Intent.GetBooleanExtra(ApplicationSession.EXTRA_INACTIVITY_SHOW_LOGOUT, false))
            {
                // Note that this condition is also set in ApplicationSession.InstantiateActivityFromManager(), but only after login succeeds.
                var alert = new Alert(this, Localize.TitleLogoutDueToTimeout.t(this), Localize.TextLogoutDueToTimeout.t(this));
                alert.SetPositiveButton(GetString(Resource.String.ok), null);
                alert.Show();
            }
        }

        /// <summary>
        /// Applies only with the splash-screen option. With ignorePreviousSelection false, either a
        /// saved URL or an invited-participant URL counts as a selection and suppresses the picker.
        /// </summary>
        private void HandleServerInstanceSelectionIfNecessary(bool ignorePreviousSelection)
        {
            if (ZenraTiaApplication.splashScreenEnabled)
            {
                string serverUrl = ServiceConfiguration.GetSplashScreenServerUrl();
                if (ignorePreviousSelection ||
                    string.IsNullOrEmpty(serverUrl) && string.IsNullOrEmpty(ServiceConfiguration.SplashScreenInvitedParticipantServerUrl))
                {
                    // present modal for selecting server instance
                    StartActivityForResult(new Intent(ApplicationContext, typeof(ServerInstanceSelectActivity)), SPLASH_SCREEN_SELECT_INSTANCE);
                }
                else
                {
                    Logger.Instance.Debug("Splash Screen Server Instance is set to " + (string.IsNullOrEmpty(serverUrl) ? ServiceConfiguration.SplashScreenInvitedParticipantServerUrl : serverUrl));
                }
            }
        }

        /// <summary>
        /// server_urls and server_more_info are parallel arrays. If the current URL equals
        /// server_urls[i], the browser opens server_more_info[i]; for example, a match at index 2
        /// opens entry 2. With no match nothing happens. Any exception, such as an index past the
        /// end of the second array or no browser being available, is logged as a warning.
        /// </summary>
        private void LaunchMoreInfo()
        {
            try
            {
                string[] serverUrls = Resources.GetStringArray(Resource.Array.server_urls);
                string[] serverMoreInfo = Resources.GetStringArray(Resource.Array.server_more_info);
                string currentServerUrl = ServiceConfiguration.GetSplashScreenServerUrl();
                string moreInfoUrl = null;
                for (int i = 0; i < serverUrls.Length; i++)
                {
                    if (serverUrls[i] == currentServerUrl)
                    {
                        moreInfoUrl = serverMoreInfo[i];
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(moreInfoUrl))
                {
                    var browser = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(moreInfoUrl));
                    StartActivity(browser);
                }
            }
            catch
            {
                Logger.Instance.Warn("No more info url found for current splash screen url");
            }
        }

        /// <summary>
        /// Dispatches the action stored by HandleIntent, after first reconciling any server URL
        /// carried by the link. The action is cleared at the end whichever case ran.
        /// </summary>
        private async Task HandleBranchLinkIfNecessary()
        {
            if (_branchLinkAction != null)
            {
                // For "connectparticipant" the URL is only kept for this session and is not saved.
                // For other actions it is saved when no URL exists yet. A different saved URL only
                // raises a mismatch alert, and the action still proceeds against the saved server.
                if (ZenraTiaApplication.splashScreenEnabled && !string.IsNullOrEmpty(_branchLinkServerUrl))
                {
                    if (_branchLinkAction == "connectparticipant")
                    {
                        ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = _branchLinkServerUrl;
                    }
                    else if (string.IsNullOrEmpty(ServiceConfiguration.GetSplashScreenServerUrl()))
                    {
                        ServiceConfiguration.UpdateSplashScreenServerUrl(_branchLinkServerUrl);
                        Logger.Instance.Debug("LoginActivity::HandleBranchLinkIfNecessary - Setting server instance to " + _branchLinkServerUrl);
                    }
                    else if (ServiceConfiguration.GetSplashScreenServerUrl() != _branchLinkServerUrl)
                    {
                        RunOnUiThread(() =>
                        {
                            MessageAlert.ShowAlertOk(this, Localize.AlertTitleBranchLinkMismatch.t(this), Localize.ErrorBranchLinkMismatch.t(this));
                        });
                    }
                    // Cleared here so OnActivityResult does not apply the same URL again later.
                    _branchLinkServerUrl = null;
                }
                // Unrecognised actions and "login" only fall through to the clearing below.
                switch (_branchLinkAction)
                {
                    case "resetpassword":
                        HandleBranchLinkResetPassword();
                        break;
                    case "registerinvite":
                        HandleBranchLinkRegisterInvite();
                        break;
                    case "connectparticipant":
                        // Only this case is awaited, so its HandleBranchLinkError call sets
                        // _branchLinkModalError before OnResume reads it. The other handlers queue
                        // background work and return before their results arrive.
                        await HandleBranchLinkConnectParticipant();
                        break;
                    case "viewscheduledvisit":
                        if (_fromScheduledVisitLandingPage)
                        {
                            // Explicitly ignoring intent extras for viewscheduledvisit, since this was executed from ScheduledVisitLandingPage
                        }
                        else
                        {
                            HandleBranchLinkViewScheduledVisit();
                        }
                        break;
                    case "epicehrlaunch":
                        HandleBranchLinkThirdPartySsoEpic();
                        break;
                    case "epicdirectlaunch":
                        HandleBranchLinkDirectLoginSsoEpic();
                        break;
                    case "sdkmessagecenter":
                        HandleBranchLinkSdkMessageCenter();
                        break;
                    case "sdkconnectconsult":
                        HandleBranchLinkSdkConnectConsult();
                        break;
                    case "sdklogin":
                        HandleBranchLinkSdkRequestConsult();
                        break;
                    case "login":
                        break;
                }
                // Cleared so that the next OnResume does not repeat the action.
                _branchLinkAction = null;
            }
        }

        /// <summary>
        /// Shows errorString when it is given, and otherwise the server's message list. Because
        /// OnResume skips the server picker when _branchLinkModalError is set, the alert's dismiss
        /// callback runs that check instead.
        /// </summary>
        private void HandleBranchLinkError(string title, string errorString, List<ResponseMessage> errorMessages)
        {
            _branchLinkModalError = true;
            if (errorString != null)
            {
                RunOnUiThread(() =>
                {
                    MessageAlert.ShowAlertOk(this, title, errorString, () =>
                    {
                        HandleServerInstanceSelectionIfNecessary(false);
                    });
                });
            }
            else
            {
                RunOnUiThread(() =>
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, title, errorMessages, () =>
                    {
                        HandleServerInstanceSelectionIfNecessary(false);
                    });
                });
            }
        }

        /// <summary>
        /// Asks the server whether the reset token and encrypted user id are valid. On success it
        /// opens ForgotPasswordActivity with the values the server returned; otherwise it shows an
        /// error.
        /// </summary>
        private void HandleBranchLinkResetPassword()
        {
            Logger.Instance.Debug("HandleBranchLinkResetPassword");
            ProgressView progress = new ProgressView(this, Localize.TextPleaseWait.t(this),Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                ResetPasswordInfoResponse response = await UserAccount.ResetPasswordInfo(_branchLinkResetPasswordToken, _branchLinkResetPasswordEncryptedUserId);
                try
                {
                    RunOnUiThread(() =>
                    {
                        progress.Stop();
                    });

                    if (response.Successful)
                    {
                        // Validate returns null when the response is usable. Otherwise it returns
                        // a message built with the support phone number, which is shown as the
                        // error.
                        string validationMessage = response.Validate(User.Instance.GetSupportPhoneNumber());
                        if (validationMessage == null)
                        {
                            Intent forgotPasswordActivity = new Intent(this, typeof(ForgotPasswordActivity));
                            forgotPasswordActivity.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, response.EncryptedUserId);
                            forgotPasswordActivity.PutExtra(ApplicationSession.EXTRA_PASSWORD_RESET_TOKEN, response.PasswordResetToken);
                            // The questions are passed as JSON and only when present, so the next
                            // screen has to treat the extra as optional.
                            if (response.SecurityQuestions != null)
                            {
                                forgotPasswordActivity.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST, JsonConvert.SerializeObject(response.SecurityQuestions));
                            }
                            StartActivity(forgotPasswordActivity);
                        }
                        else
                        {
                            HandleBranchLinkError(GetString(Resource.String.error_title), validationMessage, null);
                        }
                    }
                    else
                    {
                        HandleBranchLinkError(GetString(Resource.String.error_title), null, response.Messages);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Unable to reset password via branch link.");
                    RunOnUiThread(() =>
                    {
                        progress.Stop();
                    });
                }
            });
        }

        /// <summary>
        /// Turns a registration invite token into a Registration object and opens
        /// CreateAccountUserLoginActivity with it, the token, and a false landing-page flag.
        /// </summary>
        private void HandleBranchLinkRegisterInvite()
        {
            ProgressView progress = new ProgressView(this, Localize.TextPleaseWait.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                RegisterNewUserResponse response = await UserAccount.RegisterNewUserInfo(_branchLinkRegisterInviteToken);
                try
                {
                    RunOnUiThread(() =>
                    {
                        progress.Stop();
                    });

                    if (response.Successful)
                    {
                        var regObject = UserAccount.GetRegistration(response);
                        Intent registerActivity = new Intent(this, typeof(CreateAccountUserLoginActivity));
                        registerActivity.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(regObject));
                        registerActivity.PutExtra(ApplicationSession.EXTRA_REGISTRATION_INVITE_TOKEN, _branchLinkRegisterInviteToken);
                        registerActivity.PutExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, false);
                        StartActivity(registerActivity);
                    }
                    else
                    {
                        HandleBranchLinkError(GetString(Resource.String.error_title), null, response.Messages);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Unable to register new user via branch link.");
                    RunOnUiThread(() =>
                    {
                        progress.Stop();
                    });
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread and is awaited by HandleBranchLinkIfNecessary. It validates the
        /// participant token, enters the exam room with this device's push registration id, and
        /// starts the participant visit.
        /// </summary>
        async Task HandleBranchLinkConnectParticipant()
        {
            ProgressView progress = new ProgressView(this, Localize.TextLoadingVisit.t(this), Localize.TextPleaseWait.t(this));

            var participantVisit = new Visit();
            ValidateParticipantTokenResponse response = await participantVisit.ValidateVisitParticipantToken(_branchLinkConnectParticipantToken);
            progress.Stop();

            if (response.Successful)
            {
                GoogleCloudMessage googleCloudMessage = new GoogleCloudMessage();
                var enterExamRoomResp = await participantVisit.ParticipantEnterExamRoom(response.Participant.VisitIdEncrypted, response.Participant.ParticipantIdEncrypted, googleCloudMessage.GetDeviceRegistrationId());
                if (enterExamRoomResp.Successful)
                {
                    participantVisit.PatientVisit = new PatientVisit
                    {
                        PatientVisitIdEncrypted = response.Participant.VisitIdEncrypted
                    };
                    // Read by the visit flow and cleared again in OnStart when the user comes back
                    // to the login screen.
                    ZenraTiaApplication.CurrentParticipantIdEncrypted = response.Participant.ParticipantIdEncrypted;
                    UIHelper.StartParticipantEvisit(participantVisit);
                }
            }
            else
            {
                // Clearing the invited URL after a failed token means the picker check in the
                // error alert's callback no longer treats it as a selection.
                if (ZenraTiaApplication.splashScreenEnabled) ServiceConfiguration.SplashScreenInvitedParticipantServerUrl = null;
                HandleBranchLinkError(GetString(Resource.String.error_title), null, response.Messages);
            }
        }

        /// <summary>
        /// Without a visit token the user is only told to log in. With a token, the server decides
        /// whether the user already has an account or must register from the landing page.
        /// </summary>
        private void HandleBranchLinkViewScheduledVisit()
        {
            if (_branchLinkJoinScheduledVisitToken == null)
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, Localize.TextLoginToConnectToVisit.t(this), ToastLength.Long).Show();
                });
            }
            else
            {
                ProgressView progress = new ProgressView(this, Localize.TextLoadingVisit.t(this), Localize.TextPleaseWait.t(this));
                
                ThreadPool.QueueUserWorkItem(async a =>
                {
                    ValidateScheduledVisitTokenResponse response = 
                        await new Visit().ValidateScheduledVisitToken(_branchLinkJoinScheduledVisitIdEncrypted, _branchLinkJoinScheduledVisitToken);
                    RunOnUiThread(() =>
                    {
                        progress.Stop();
                    });
                    if (response.Successful)
                    {
                        // The visit id and token stay set, so the next login sends the token to
                        // LogIn and NavigateToHome passes the visit id.
                        if (response.UserExists)
                        {
                            Logger.Instance.Debug("User has an account but not logged in, tell them to login.");
                            RunOnUiThread(() =>
                            {
                                Toast.MakeText(this, Localize.TextLoginToConnectToVisit.t(this), ToastLength.Long).Show();
 
                            });
                        }
                        else
                        {
                            Logger.Instance.Debug("User is not registered, go to the login screen and proceed to register.");
                            Intent registerVisitActivity = new Intent(this, typeof(ScheduledVisitLandingActivity));
                            Registration regObject = new Registration
                            {
                                ScheduledVisitId = _branchLinkJoinScheduledVisitIdEncrypted,
                                ScheduledVisitToken = _branchLinkJoinScheduledVisitToken
                            };
                            bool promptForRequestingPersonId = response.HasRequestingPersonId;
                            registerVisitActivity.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(regObject));
                            registerVisitActivity.PutExtra(ApplicationSession.EXTRA_HAS_REQUESTING_PERSON_ID, promptForRequestingPersonId);
                            // Cleared before leaving, so a later login here does not carry this
                            // visit's id or token.
                            _branchLinkJoinScheduledVisitIdEncrypted = null;
                            _branchLinkJoinScheduledVisitToken = null;

                            StartActivity(registerVisitActivity);
                        }
                    }
                    else
                    {
                        HandleBranchLinkError(GetString(Resource.String.error_title), null, response.Messages);
                    }
                });
            }
        }

        /// <summary>
        /// Exchanges the launch token and FHIR base URL from the link for a bearer token. On
        /// success it stores the token and logs in with it, skipping the username and password
        /// fields.
        /// </summary>
        private void HandleBranchLinkThirdPartySsoEpic()
        {
            ProgressView progress = new ProgressView(this, Localize.AlertTitleValidateUserAuthorization.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                BearerTokenResponse bearerTokenResponse = await new UserAccount().EpicThirdPartyLogIn(_branchLinkThirdPartySsoEpicFhirBaseUrl, _branchLinkThirdPartySsoEpicLaunchToken);
                RunOnUiThread(async () =>
                {
                    progress.Stop();
                    if (bearerTokenResponse.Successful)
                    {
                        // OnLoginClicked(true, true) leaves userName and password null and relies
                        // on this token. OnLoginComplete sets it back to null if the login fails.
                        ServiceConfiguration.BearerAuthToken = bearerTokenResponse.AccessToken;
                        await OnLoginClicked(true, true);
                    }
                    else
                    {
                        HandleBranchLinkError(Localize.AlertTitleLoginFailed.t(this), null, bearerTokenResponse.Messages);
                    }
                });
            });
        }

        /// <summary>
        /// Exchanges the authorization code from the link for a bearer token, using the identity
        /// provider from User.Instance that GetIdentityProvider returns for "epic", then logs in
        /// the same way as the launch-token path.
        /// </summary>
        private void HandleBranchLinkDirectLoginSsoEpic()
        {
            IdentityProvider idp = User.Instance.GetIdentityProvider("epic");
            ProgressView progress = new ProgressView(this, Localize.AlertTitleValidateUserAuthorization.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                BearerTokenResponse bearerTokenResponse = await new UserAccount().EpicDirectLogIn(idp, _branchLinkDirectLoginSsoEpicAuthorizationCode);
                RunOnUiThread(async () =>
                {
                    progress.Stop();
                    if (bearerTokenResponse.Successful)
                    {
                        ServiceConfiguration.BearerAuthToken = bearerTokenResponse.AccessToken;
                        await OnLoginClicked(true, true);
                    }
                    else
                    {
                        HandleBranchLinkError(Localize.AlertTitleLoginFailed.t(this), null, bearerTokenResponse.Messages);
                    }
                });
            });
        }        
        
        /// <summary>
        /// This handler and the two after it only record which SDK screen to open and prompt the
        /// user to log in. NavigateToHome consumes _branchLinkFlagName after a successful login.
        /// </summary>
        private void HandleBranchLinkSdkMessageCenter()
        {
            _branchLinkFlagName = ApplicationSession.EXTRA_SDK_MESSAGE_CENTER;
            Toast.MakeText(this, Localize.TextPleaseLoginToViewMsgs.t(this), ToastLength.Long).Show();
        }
        
        
        private void HandleBranchLinkSdkConnectConsult()
        {
            _branchLinkFlagName = ApplicationSession.EXTRA_SDK_CONNECT_CONSULT;
            Toast.MakeText(this, Localize.TextLoginToConnectToVisit.t(this), ToastLength.Long).Show();
        }
        
        private void HandleBranchLinkSdkRequestConsult()
        {
            _branchLinkFlagName = ApplicationSession.EXTRA_SDK_REQUEST_CONSULT;
            Toast.MakeText(this, Localize.TextPleaseLoginToRequestNewVisit.t(this), ToastLength.Long).Show();
        }

        void HandleSettingsClicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Tries the store app's market: scheme first and falls back to the web store page if no
        /// activity handles it. Any other failure is only logged.
        /// </summary>
        private void OnUpgradeAppVersion(bool forceUpgradeRequired)
        {
            Logger.Instance.Info("New app version is available, launching PlayStore");
            string packageName = global::Android.App.Application.Context.PackageName;
            try
            {
                //Try launching native market app
                Intent intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=" + packageName));
                intent.AddFlags(ActivityFlags.NewTask);
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (global::Android.Content.ActivityNotFoundException)
            {
                Intent intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + packageName));
                intent.AddFlags(ActivityFlags.NewTask);
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Unable to launch the playstore for the new version.", ex);
            }
            // On a forced upgrade this screen finishes with Canceled whether or not the store
            // opened, so an outdated app cannot continue to login.
            if (forceUpgradeRequired)
            {
                SetResult(Result.Canceled);
                Finish();
            }
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            SetResult(Result.Canceled);
            Finish();
        }

        void OnRememberUserNameChanged(CheckBoxButton sender, bool ischecked)
        {
            try
            {
                new UserPreferences().SetRememberUserName(_chkRememberUserName.Checked);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Remember username failed");
            }
        }

        /// <summary>
        /// Lets the keyboard's editor action on the password field submit the form, using the same
        /// call as the login button.
        /// </summary>
        private void SetupTextFields()
        {
            try
            {
                FindViewById<EditText>(Resource.Id.loginPasswordText).EditorAction += async (sender, e) =>
                {
                    UIHelper.HideSoftKeyboard(this);
                    await OnLoginClicked(false, false);
                };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Setup text fields failed");
            }
        }

        /// <summary>
        /// All parameters are optional. The create-account button passes none, so it sends only the
        /// landing-page flag, set to false.
        /// </summary>
        private void OnRegisterClicked(RegistrationStart regStart = null, string contactId = null, string visitId = null)
        {
            try
            {
                Intent createAccountActivity = new Intent(ApplicationContext, typeof(RegistrationActivity));
                if (regStart != null)
                {
                    createAccountActivity.PutExtra(ApplicationSession.EXTRA_REGISTRATION_START, JsonConvert.SerializeObject(regStart));
                }
                if (contactId != null)
                {
                    createAccountActivity.PutExtra(ApplicationSession.EXTRA_CONTACT_ID, contactId);
                }
                if (visitId != null)
                {
                    createAccountActivity.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, visitId);
                }
                createAccountActivity.PutExtra(ApplicationSession.EXTRA_FROM_SCHEDULED_VISIT_LANDING_PAGE, false);

                StartActivity(createAccountActivity);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Launching registration failed.");
            }
        }

        private void OnResetLoginClicked(object sender, EventArgs e)
        {
            try
            {
                StartActivity(typeof(ResetPasswordActivity));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open reset password failed");
            }
        }

        /// <summary>
        /// With useBearerToken the &amp;&amp; chain short-circuits, so both fields stay null and no
        /// validation runs. Otherwise the user name is read and validated first, and the password
        /// is read and validated only if the name passes. For example, a rejected name leaves
        /// password null and nothing is sent.
        /// </summary>
        private async Task OnLoginClicked(bool useBearerToken, bool ssoLogin)
        {
            try
            {
                string userName = null;
                string password = null;

                if (useBearerToken || ValidateUserName(userName = FindViewById<EditText>(Resource.Id.loginUserNameText).Text) &&
                    ValidatePassword(password = FindViewById<EditText>(Resource.Id.loginPasswordText).Text))
                {
                    ServiceResponse response;
                    // The progress view is disposed as soon as LogIn returns, before
                    // OnLoginComplete can show an alert or open another screen.
                    using (new ProgressView(this, GetString(Resource.String.progress_authenticating), GetString(Resource.String.loginprogressmessage)))
                    {
                        UserAccount manager = new UserAccount();
                        response = await manager.LogIn(userName, password, AppInfo.GetAppVersion(), ssoLogin, _branchLinkJoinScheduledVisitToken);
                    }
                    // OnLoginComplete is async void and is not awaited, so this method returns
                    // while the follow-up work continues, and exceptions from that work are
                    // handled only by its own catch.
                    OnLoginComplete(response, userName, ssoLogin, useBearerToken);

                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Login failed");
            }
        }

        /// <summary>
        /// Sets the checkbox from the stored preference and fills the user name field only when
        /// remembering is on. Errors are logged and leave the fields empty.
        /// </summary>
        protected void LoadSaveUserNameIfPrefered()
        {
            try
            {
                UserPreferences userPreferences = new UserPreferences();
                bool shouldRememberUserName = userPreferences.GetRememberUserName();
                _chkRememberUserName.Checked = shouldRememberUserName;

                if (shouldRememberUserName)
                {
                    string userName = userPreferences.GetUserName();
                    FindViewById<EditText>(Resource.Id.loginUserNameText).Text = userName;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On save user name if prefered failed");
            }
        }

        /// <summary>
        /// DisplayValidationError's return value decides whether login continues. If validation
        /// throws, the method returns false, so the login is blocked rather than sent.
        /// </summary>
        private bool ValidateUserName(string userName)
        {
            try
            {
                ValidationContainer validationContainer = UserAccount.ValidateUserName(userName);
                return UIHelper.DisplayValidationError(this, validationContainer, Resource.String.validation_login_errortitle);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate username failed");
                return false;
            }
        }

        private bool ValidatePassword(string password)
        {
            try
            {
                ValidationContainer validationContainer = UserAccount.ValidatePassword(password);
                return UIHelper.DisplayValidationError(this, validationContainer, Resource.String.validation_login_errortitle);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate password failed");
                return false;
            }
        }

        /// <summary>
        /// On failure it clears the bearer token and shows either a generic or a server-supplied
        /// message. On success it records the SSO mode, ensures a bearer token exists, sets up the
        /// image loader, and then either forces a password change or goes home.
        /// </summary>
        private async void OnLoginComplete(ServiceResponse response, string userName, bool ssoLogin, bool useBearerToken)
        {
            try
            {
                if ((response is null) || (!response.Successful))
                {
                    Logger.Instance.Warn("LoginActivity::OnLoginComplete - Login Failed");
                    ServiceConfiguration.BearerAuthToken = null;

                    Alert alert = new Alert(this, Resources.GetString(Resource.String.login_errortitle),
                        Resources.GetString(Resource.String.login_invalidlogin));
                    // The generic invalid-login text is replaced only when the server returned at
                    // least one message. Only the first message's code is checked for the special
                    // case.
                    if (response is object && !response.Successful && (response.Messages is object) &&
                        response.Messages.Count > 0)
                    {
                        // The code is lowercased before comparing, so any casing of "ben_future"
                        // matches. A null Code would throw, and the outer catch then logs it and
                        // records the failure as FAILURE_EXCEPTION.
                        if (response.Messages[0].Code.ToLower().Equals("ben_future"))
                        {
                            alert.SetMessage(string.Format(GetString(Resource.String.beneff_not_available),
                                User.Instance.BenefitsStartDate));
                        }
                        else
                        {
                            alert.SetMessage(response.Messages);
                        }
                    }

                    alert.Show();

                    GoogleAnalyticsManager.Instance.Track_App_Event(Util.Common.Analytics.GoogleAnalyticsManager
                        .EventCategories.LOGIN.ToString(), Util.Common.Analytics.GoogleAnalyticsManager
                        .Events.FAILURE.ToString());
                }
                else
                {
                    Logger.Instance.Debug("LoginActivity::OnLoginCompleted - Login Successful!");
                    User.Instance.UsingIDPAuthorization = ssoLogin;
                    GoogleAnalyticsManager.Instance.Track_App_Event(Util.Common.Analytics.GoogleAnalyticsManager
                        .EventCategories.LOGIN.ToString(), Util.Common.Analytics.GoogleAnalyticsManager
                        .Events.SUCCESS.ToString());

                    if (!useBearerToken)
                    {
                        // Password logins fetch a bearer token here. This must happen before the
                        // image service is set up, because GetHttpClient reads
                        // ServiceConfiguration.BearerAuthToken once, when the client is built.
                        await UserAccount.GetBearerTokenRequest();
                    }

                    ImageService.Instance.Initialize(new Configuration() { HttpClient = GetHttpClient() });

                    UserPreferences userPreferences = new UserPreferences();       
                    if (!ssoLogin)
                    {
                        // The name is saved on every password login, even when remembering is off;
                        // LoadSaveUserNameIfPrefered restores it only when the preference is on.
                        userPreferences.SetUserName(userName);
                    }

                    if (!ssoLogin && User.Instance.PasswordChangeRequired)
                    {
                        Logger.Instance.Debug("LoginActivity::OnLoginCompleted - Password Change Required");
                        // The change-password screen is started for a result. OnActivityResult
                        // then calls NavigateToHome only if it returns Result.Ok.
                        MessageAlert.ShowAlertOk(this, Resource.String.login_errortitle, Resource.String.changepassword_required, () =>
                        {
                            Intent changePasswordActivity = new Intent(ApplicationContext, typeof(ChangePasswordActivity));
                            changePasswordActivity.PutExtra(ApplicationSession.EXTRA_PASSWORD_CHANGE_REQUIRED, true);
                            StartActivityForResult(changePasswordActivity, CHANGE_PASSWORD_REQUEST_CODE);
                        });
                    }
                    else
                    {
                        NavigateToHome();

                        // The user name field is cleared only for password logins without
                        // "remember". The password field is always cleared, so returning to this
                        // screen never shows it.
                        if (!ssoLogin && !userPreferences.GetRememberUserName())
                        {
                            FindViewById<EditText>(Resource.Id.loginUserNameText).Text = "";
                        }

                        FindViewById<EditText>(Resource.Id.loginPasswordText).Text = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On login complete failed");
                GoogleAnalyticsManager.Instance.Track_App_Event(Util.Common.Analytics.GoogleAnalyticsManager
                    .EventCategories.LOGIN.ToString(), Util.Common.Analytics.GoogleAnalyticsManager
                    .Events.FAILURE_EXCEPTION.ToString());
            }
        }

        /// <summary>
        /// The Authorization header holds the token value at creation time. A token set later is
        /// not seen by this client.
        /// </summary>
        private System.Net.Http.HttpClient GetHttpClient()
        {
            var client = new System.Net.Http.HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ServiceConfiguration.BearerAuthToken);
            return client;
        }

        /// <summary>
        /// For a notification-triggered login it returns Result.Ok to the caller. Otherwise it
        /// opens the home screen with any pending scheduled visit id and SDK flag, and clears both
        /// so a later navigation does not reuse them.
        /// </summary>
        private void NavigateToHome()
        {
            try
            {
                Logger.Instance.Debug("LoginActivity: NavigateToHome");
                if (_loginForNotification)
                {
                    SetResult(Result.Ok);
                    Finish();
                }
                else
                {
                    UIHelper.NavigateToHome(this, _branchLinkJoinScheduledVisitIdEncrypted, _branchLinkFlagName);
                    _branchLinkJoinScheduledVisitIdEncrypted = null;
                    _branchLinkFlagName = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Navigate to home failed");
            }
        }

        /// <summary>
        /// Looks up the provider's authorization endpoint on a pool thread, asking for JSON. It
        /// then opens the browser at that endpoint with an authorization-code request that carries
        /// the redirect URI, client id and a one-off state value.
        /// </summary>
        private void EpicLogin(IdentityProvider idp)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>{
                {"Accept", "application/json"}
            };

            ProgressView progress = new ProgressView(this, Localize.AlertTitleDirectLoginRequestingAuthorization.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async a =>
            {
                UserAccount userAccountManager = new UserAccount();
                IdpDiscoveryServiceConfigurationResponse response =
                    await userAccountManager.DiscoverServiceConfigurationForEpic(idp.AuthorityUrl, headers);

                RunOnUiThread(() =>
                {
                    progress.Stop();
                    if (response.Successful)
                    {
                        // The state is new for each request and kept until the link back (BranchActivity) returns it.
                        string state = Guid.NewGuid().ToString("N");
                        // The state is written to shared preferences, not to a field, because this
                        // activity may be recreated or replaced before the browser flow returns.
                        PreferenceManager.GetDefaultSharedPreferences(ApplicationContext).Edit().PutString(ApplicationSession.SHARED_PREF_KEY_EPIC_LOGIN_STATE, state).Apply();
                        // Only the redirect URI is URL-encoded. The response_type is fixed to
                        // code, so the sign-in returns an authorization code rather than a token.
                        string url = response.AuthorizeUrl + $"?response_type=code&redirect_uri={WebUtility.UrlEncode(idp.RedirectUri)}&client_id={idp.ClientId}&state={state}";
                        var browser = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url));
                        StartActivity(browser);
                    }
                    else
                    {
                        Logger.Instance.Warn("LoginActivity::EpicLogin - Unable to launch Epic login page.");
                        MessageAlert.ShowAlertOk(this, Localize.AlertTitleLoginFailed.t(this), Localize.AlertLaunchThirdPartyLoginPageFailure.t(this));
                    }
                });
            });
        }
    }
}
