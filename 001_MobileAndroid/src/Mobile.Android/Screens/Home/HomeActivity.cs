/*
 * Drives the signed-in home screen: a navigation drawer, a pager of upcoming scheduled visits with
 * confirm, cancel, reschedule and connect actions, an on-demand visit button, and lists of consult
 * cards filled from CoreSDKManager. OnCreate builds the views and wires handlers. OnResume then
 * picks the entry step (forced patient creation, add-patient prompt, linked visit or pending
 * scheduled visits) and starts a one-minute timer that reloads visits, wait time and consults
 * until OnPause stops it. Launch intents and OnNewIntent carry notification, link and SDK
 * requests, and SDK requests wait in boolean fields until the SDK login callback can act on them.
 * _scheduledVisits and _currentPatientVisitIndex are shared by the pager adapter, the page
 * listener and every visit action, and network results are posted back with RunOnUiThread before
 * views are touched.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Navigation;
using Mobile.Android.CutomUI;
using Mobile.Android.HelperUtilities;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.GoogleCloud;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using DORVINIX.Mobile.Core;
using Color = Android.Graphics.Color;
using Resource = Mobile.Android.Resource;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class HomeActivity : BaseActivity, ViewPager.IOnPageChangeListener
    {
        /// <summary>
        /// Interval in milliseconds for _refreshUpcomingVisitsTimer: 1000 × 60 = 60000, so upcoming
        /// visits, wait time and consults are refreshed about once a minute while the activity is
        /// between OnResume and OnPause.
        /// </summary>
        private const int REFESH_UPCOMING_VISITS_TIMEOUT = 1000 * 60; // 1 min
        private LinearLayout _llVisitButton;
        private Doctor _doctor;

        /// <summary>
        /// Request code for the login screen started when the activity is launched from a
        /// notification; OnActivityResult matches it to either process the stored notification on
        /// Ok or finish the activity on any other result.
        /// </summary>
        readonly int LOGIN_REQUEST_CODE = 1;
        readonly int SETTINGS_REQUEST_CODE = 2;
        /// <summary>
        /// Request code for SelectCurrentEVisitActivity, started when more than one scheduled visit
        /// can be joined; OnActivityResult looks the returned visit id up in ActiveVisits and
        /// connects to it.
        /// </summary>
        readonly int SCHEDULED_VISIT_REQUEST_CODE = 3;

        private const int CHANGE_PASSWORD_OPTION = 0;
        private const int SECURITY_QUESTIONS_OPTION = 1;
        private const int PAYMENT_OPTIONS_OPTION = 2;
        private const int SETTINGS_OPTION = 3;
        private const int LOGOUT_OPTION = 4;

        /// <summary>
        /// Notification payload written by CheckForNotificationExtras. It is kept in fields because
        /// on a cold launch it is only processed after the login activity comes back with Ok.
        /// </summary>
        string _notifVisitIdEncrypted;
        NotificationType _notifType;

        /// <summary>
        /// Visit id from a reschedule link, read in OnNewIntent and passed to
        /// RescheduleUpcomingVisit with forceReschedule set, which skips the yes/no prompt.
        /// </summary>
        string _reschedulePatientVisitIdEncrypted;

        /// <summary>
        /// Pending SDK requests from intent extras. Each stays true until its launcher runs while
        /// core services are available, so OnSDKLoginComplete can still act on it after a later SDK
        /// login.
        /// </summary>
        bool _sdkLaunchMessageCenter;
        bool _sdkConnectConsult;
        bool _sdkRequestConsult;

        LinearLayout _scheduledVisitsContainer;
        LinearLayout _dorvoraHealthServicesContainer;

        LinearLayout _dorvoraGenericCardContainerList;
        /// <summary>
        /// One container per consult state. Each is cleared and refilled by its state method when
        /// OnRefreshCoreConsultsComplete runs, and hidden when the SDK reports zero consults in
        /// that state.
        /// </summary>
        LinearLayout _dorvoraVisitRequestedCardContainerList;
        LinearLayout _dorvoraVisitLockedCardContainerList;
        LinearLayout _dorvoraVisitProposedCardContainerList;
        LinearLayout _dorvoraVisitCanceledCardContainerList;
        LinearLayout _dorvoraVisitUnknownCardContainerList;

        /// <summary>
        /// Visit selection state: the adapter reads _scheduledVisits, OnPageSelected writes
        /// _currentPatientVisitIndex, and the confirm, cancel, reschedule and connect handlers read
        /// both to find the visit on screen.
        /// </summary>
        UpcomingVisitFragmentAdapter _adapterScheduledVisits;
        List<PatientVisit> _scheduledVisits;
        TextView _scheduledVisitActionConfirm;
        TextView _scheduledVisitActionCancel;
        TextView _scheduledVisitActionReschedule;
        TextView _scheduledVisitActionConnect;

        TextView _dorvoraHealthServicesHeader;
        TextView _dorvoraHealthServicesDetails;

        /// <summary>
        /// True until the first OnResume completes; that first pass runs the one-time entry flow
        /// and fetches the wait time, while later resumes only reload visits or join a linked
        /// visit.
        /// </summary>
        bool _firstLoad = true;

        CirclePageIndicator _cpiScheduledVisitsIndicator;

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the handler set in OnCreate starts
        /// background work or posts to RunOnUiThread instead of touching views directly. Started in
        /// OnResume and stopped in OnPause.
        /// </summary>
        System.Timers.Timer _refreshUpcomingVisitsTimer = new System.Timers.Timer(REFESH_UPCOMING_VISITS_TIMEOUT);

        DrawerLayout _drawerLayout;
        NavigationView _drawerNavigationView;
        ActionBarDrawerToggle _drawerToggle;

        static readonly float MENU_WIDTH_DP = 250f;   //change this to set menu width dp

        private int MenuWidthInPixels
        {
            get
            {
                // Converts MENU_WIDTH_DP to pixels with +0.5 before truncation to round: density
                // 2.0 gives 250 × 2.0 + 0.5 = 500.5, cast to 500; density 2.625 gives 656.25 + 0.5
                // = 656.75, cast to 656.
                float density = Resources.DisplayMetrics.Density;
                int width = (int)(MENU_WIDTH_DP * density + 0.5f);
                return width;
            }
        }

        /// <summary>
        /// Holds the too-early alert from JoinScheduledVisitFromLink so OnPause can dismiss it when
        /// the activity leaves the foreground; reset to null after dismissal.
        /// </summary>
        Alert _alertJoinScheduledVisitEarly;
        /// <summary>
        /// Index into _scheduledVisits of the page shown in the pager; null when there are no
        /// visits, which hides every visit action and makes the action handlers do nothing.
        /// </summary>
        int? _currentPatientVisitIndex;

        protected override void OnCreate (Bundle savedInstanceState)
        {
            // Any exception while building the screen is logged and the user is sent to
            // ErrorPageActivity instead of staying on a partly wired screen.
            try {
				base.OnCreate (savedInstanceState);

                // Each flag defaults to false when its extra is absent; true flags are acted on
                // after the SDK login completes, in OnSDKLoginComplete.
                _sdkLaunchMessageCenter = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SDK_MESSAGE_CENTER, false);
                _sdkConnectConsult = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SDK_CONNECT_CONSULT, false);
                _sdkRequestConsult = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SDK_REQUEST_CONSULT, false);

                // In case the user logged out before this activity created, check and clear the scheduled visit to
                // prevent launching after login.
                User.Instance.ScheduledVisitIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);

                SetContentView (Resource.Layout.home);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar> (Resource.Id.home_toolbar);
                SetSupportActionBar (toolbar);

                // Title is built from the first word of the display name; see GetToolbarTitle.
                SupportActionBar.Title = GetToolbarTitle ();
                SupportActionBar.SetDisplayHomeAsUpEnabled (true);
                SupportActionBar.SetHomeButtonEnabled (true);
                _drawerLayout = FindViewById<DrawerLayout> (Resource.Id.home_drawer);
                _drawerLayout.SetDrawerShadow (Resource.Drawable.offline_pin, (int)GravityFlags.Start);

                // The toggle ties the toolbar's home button to the drawer; its indicator is synced
                // in OnPostCreate and again on configuration changes.
                _drawerToggle = new ActionBarDrawerToggle(this, _drawerLayout, toolbar, Resource.String.Open, Resource.String.Close);
                _drawerLayout.AddDrawerListener(_drawerToggle);

                _drawerNavigationView = FindViewById<NavigationView> (Resource.Id.home_navigation);
                _drawerNavigationView.NavigationItemSelected += (object sender, NavigationView.NavigationItemSelectedEventArgs e) =>
                {
                    NavigationDrawerItemSelected(e);
                };

                // The settings entry is hidden at creation and nothing later in this activity
                // makes it visible again.
                var settingsMenuItem = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_settings);
                settingsMenuItem.SetVisible(false);

                // Version line: the localized format is filled with AppInfo.GetAppVersion and
                // centred by a span covering the whole text, from 0 to Length.
                var versionInfo = new global::Android.Text.SpannableString(string.Format(Resources.GetString(Resource.String.select_current_evisit_header_version), AppInfo.GetAppVersion()));
                versionInfo.SetSpan(new global::Android.Text.Style.AlignmentSpanStandard(global::Android.Text.Layout.Alignment.AlignCenter), 0, versionInfo.Length(), 0);
                var versionNavMenu = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_versionInfo);
                versionNavMenu.SetTitle(versionInfo);

                // Users authorized through the IDP do not see the change-password and
                // security-question entries.
                if (User.Instance.UsingIDPAuthorization)
                {
                    var changePasswordMenuItem = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_changePassword);
                    changePasswordMenuItem.SetVisible(false);
                    var securityQuestionsMenuItem = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_securityQuestions);
                    securityQuestionsMenuItem.SetVisible(false);
                }

                var alertTextView = FindViewById<TextView>(Resource.Id.home_dashboard_alert_text);
                alertTextView.Text = GetString(Resource.String.DashboardAlert);

                var alertContainer = FindViewById<LinearLayout>(Resource.Id.home_dashboard_alert_container);
                // Solid red background with alpha 176 out of 255, about 69% opaque, behind the
                // alert text.
                alertContainer.SetBackgroundColor(new Color(255, 0, 0));
                alertContainer.Background.Alpha = 176;

                // The banner shows only when the resource text is non-empty and is not the literal
                // template placeholder, so a build with the placeholder left in keeps it hidden.
                alertContainer.Visibility = !String.IsNullOrEmpty(alertTextView.Text) && alertTextView.Text != "{{DASHBOARD_ALERT_TEXT}}" ? ViewStates.Visible : ViewStates.Gone;

                _scheduledVisitsContainer = FindViewById<LinearLayout> (Resource.Id.HomeUpcomingVisit_cardview);

                _scheduledVisitActionConfirm = FindViewById<TextView>(Resource.Id.HomeUpcomingVisit_confirm);
                _scheduledVisitActionConfirm.Paint.UnderlineText = true;

                _scheduledVisitActionCancel = FindViewById<TextView>(Resource.Id.HomeUpcomingVisit_cancel);
                _scheduledVisitActionCancel.Paint.UnderlineText = true;

                _scheduledVisitActionReschedule = FindViewById<TextView> (Resource.Id.HomeUpcomingVisit_reschedule);
                _scheduledVisitActionReschedule.Paint.UnderlineText = true;

                _scheduledVisitActionConnect = FindViewById<TextView> (Resource.Id.HomeUpcomingVisit_connect);
                _scheduledVisitActionConnect.Paint.UnderlineText = true;

                // The adapter reads this activity's _scheduledVisits, so it must be attached
                // before LoadUpcomingVisits runs below; the activity registers itself for page
                // changes to keep _currentPatientVisitIndex current.
                _adapterScheduledVisits = new UpcomingVisitFragmentAdapter(SupportFragmentManager, this);
                ViewPager pager = FindViewById<ViewPager>(Resource.Id.HomeUpcomingVisitPager);
                pager.Adapter = _adapterScheduledVisits;
                pager.AddOnPageChangeListener(this);

                // Indicator dots follow the pager with snapping; LoadUpcomingVisits hides them
                // when fewer than two visits exist.
                _cpiScheduledVisitsIndicator = FindViewById<CirclePageIndicator>(Resource.Id.HomeUpcomingVisitPagerIndicator);
                _cpiScheduledVisitsIndicator.SetViewPager(pager);
                _cpiScheduledVisitsIndicator.SetSnap(true);

                // Upcoming visits
                var visits = User.Instance.ActiveVisits.FindAll(p => p.IsFutureVisit);
                // First fill uses the cached ActiveVisits filtered to future visits; the server
                // list replaces it later through RetrieveUpcomingVisits.
                LoadUpcomingVisits(visits);

                // Scheduled visit action listeners

                _scheduledVisitActionConfirm.Click +=
                    (sender, e) => RunOnUiThread(async () => await ConfirmUpcomingVisit());

                // Cancel acts on the visit on the current page after a yes/no prompt; see
                // CancelUpcomingVisit.
                _scheduledVisitActionCancel.Click +=
                    (sender, e) => CancelUpcomingVisit();

                _scheduledVisitActionReschedule.Click +=
                    (sender, e) =>
                    {
                        // With no visits the index is null and the tap does nothing; an index
                        // outside the list throws here and is logged instead of crashing the
                        // click.
                        if (_currentPatientVisitIndex.HasValue)
                        {
                            try
                            {
                                var currentVisit = _scheduledVisits[_currentPatientVisitIndex.Value];

                                RescheduleUpcomingVisit(currentVisit.PatientVisitIdEncrypted);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error(ex, "Visit reschedule failure!");
                            }
                        }
                    };

                _scheduledVisitActionConnect.Click +=
                    (sender, e) => RunOnUiThread(async () => await ConnectUpcomingVisit());


                // The doctor card container is hidden at creation.
                var doctorOnCallCard = FindViewById<View> (Resource.Id.home_doctor_card_container);
                doctorOnCallCard.Visibility = ViewStates.Gone;

                // Services card starts hidden; its title and details come from User.Instance.
                _dorvoraHealthServicesContainer = FindViewById<LinearLayout>(Resource.Id.HomeDorvoraHealthServices);
                _dorvoraHealthServicesContainer.Visibility = ViewStates.Gone;

                _dorvoraHealthServicesHeader = FindViewById<TextView>(Resource.Id.HomeDorvoraHealthCard_Title);
                _dorvoraHealthServicesHeader.Text = User.Instance.GetDorvoraHealthTitle();

                _dorvoraHealthServicesDetails = FindViewById<TextView>(Resource.Id.HomeDorvoraHealthCard_Details);
                _dorvoraHealthServicesDetails.Text = User.Instance.GetDorvoraHealthMessage();

                // The request button reuses the services title as its label and calls
                // RequestSdkConsult with fromLink false, which leaves the pending link flag
                // untouched.
                var dorvoraRequestButton = FindViewById<Button>(Resource.Id.HomeDorvoraHealthCard_dorvoraRequestButton);
                dorvoraRequestButton.Text = User.Instance.GetDorvoraHealthTitle();
                dorvoraRequestButton.Click += (object sender, EventArgs e) => {
                    RequestSdkConsult(false);
                };

                // Every consult list starts hidden; the state methods show a list only when the
                // SDK reports at least one consult in that state.
                _dorvoraVisitRequestedCardContainerList = FindViewById<LinearLayout>(Resource.Id.bh_requested_card_list);
                _dorvoraVisitRequestedCardContainerList.Visibility = ViewStates.Gone;

                _dorvoraVisitLockedCardContainerList = FindViewById<LinearLayout>(Resource.Id.bh_locked_card_list);
                _dorvoraVisitLockedCardContainerList.Visibility = ViewStates.Gone;

                _dorvoraVisitProposedCardContainerList = FindViewById<LinearLayout>(Resource.Id.bh_proposed_card_list);
                _dorvoraVisitProposedCardContainerList.Visibility = ViewStates.Gone;

                _dorvoraVisitCanceledCardContainerList = FindViewById<LinearLayout>(Resource.Id.bh_canceled_card_list);
                _dorvoraVisitCanceledCardContainerList.Visibility = ViewStates.Gone;

                _dorvoraVisitUnknownCardContainerList = FindViewById<LinearLayout>(Resource.Id.bh_unknown_card_list);
                _dorvoraVisitUnknownCardContainerList.Visibility = ViewStates.Gone;

                var dependentsCard = FindViewById<Button>(Resource.Id.home_button_dependents);
                dependentsCard.Click += (sender, e) => OnMenuDependentsClicked ();

                var conditionsCard = FindViewById<Button>(Resource.Id.home_button_conditions);
                conditionsCard.Click += (sender, e) => OnMenuButtonConditionsClicked ();

                var recentVisitsCard = FindViewById<Button>(Resource.Id.home_button_recent_visits);
                recentVisitsCard.Click += (sender, e) => OnMenuRecentVisitsClicked ();

                // This container starts hidden; LoadDoctorOnCall makes it visible and fills the
                // doctor name once an on-call doctor is returned, and a tap opens
                // DoctorOnCallActivity.
                var inviteFriendCard = FindViewById<LinearLayout>(Resource.Id.home_side_menu_container);
                inviteFriendCard.Visibility = ViewStates.Gone;
                inviteFriendCard.Click += (sender, e) => { StartActivity(typeof(DoctorOnCallActivity)); };

                _llVisitButton = FindViewById<LinearLayout> (Resource.Id.home_visit_button_container);


                var tvEvisitButtonText = FindViewById<TextView>(Resource.Id.EVisitHoldingText);
                // When login settings supply request text, it replaces the button label in upper
                // case; otherwise the layout text stays.
                if (User.Instance._loginSettings != null && !String.IsNullOrEmpty(User.Instance._loginSettings.RequestAVisitText))
                {
                    tvEvisitButtonText.Text = User.Instance._loginSettings.RequestAVisitText.ToUpper();
                }

                // Checks run in order: future benefits block the request and show the start date,
                // an account with no patients is asked to add one, and only then is an on-demand
                // visit started.
                _llVisitButton.Click += async (sender, e) => {

                    if(User.Instance.HasFutureBenefits)
                    {
                        // Value is read without a check, relying on BenefitsStartDate being set
                        // whenever HasFutureBenefits is true.
                        var benefitsStartDate = User.Instance.BenefitsStartDate.Value;
                        MessageAlert.ShowAlertOk(this, Application.Context.GetString(Resource.String.FutureBenefitsTitle), String.Format(Application.Context.GetString(Resource.String.FutureBenefitsMessage), benefitsStartDate.ToShortDateString()));
                    }
                    else if(User.Instance.Patients.Count == 0)
                    {
                        ShowAddPatientDialog();
                    }
                    else
                    {
                        await OnEvisitClicked ();
                    }
                };

                // Makes sure the next OnResume runs the one-time entry flow.
                _firstLoad = true;


                // Each tick reloads upcoming visits and wait time in the background and posts an
                // SDK refresh to the UI thread, whose callback rebuilds the consult card lists.
                _refreshUpcomingVisitsTimer.Elapsed += (a, b) =>
                {
                    RetrieveUpcomingVisits();

                    GetAverageWaitTime();

                    RunOnUiThread(()=>{
                        CoreSDKManager.Instance.Refresh(this, OnRefreshCoreConsultsComplete);
                    });
                };



                String baseUrl = "localhost";

                // The SDK is initialised with the status bar and background colours before
                // OnResume and the timer call Refresh or LoginWithToken on it.
                CoreSDKManager.Instance.Init(this, baseUrl, Resource.Color.statusbar_active, Resource.Color.core_background, null, null);

                Logger.Instance.Debug("Home activity created with intent: {0}", Intent.ToString());

                // Check if we need to login because this app launched from a notification, we must be logged in before continuing.        
                if (CheckForNotificationExtras (Intent.Extras)) {
                    // A notification launch needs a fresh login first; the stored notification is
                    // processed in OnActivityResult only when login returns Ok, otherwise the
                    // activity finishes.
                    var loginIntent = new Intent (ApplicationContext, typeof (LoginActivity));
                    loginIntent.PutExtra (ApplicationSession.EXTRA_LOGIN_FOR_NOTICATION, true);
                    StartActivityForResult (loginIntent, LOGIN_REQUEST_CODE);
                }
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Failed to load home page.");
				StartActivity (typeof(ErrorPageActivity));
			}
		}

        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);

            // Syncing after state restore makes the drawer indicator match whether the drawer is
            // open.
            _drawerToggle.SyncState();
        }

        public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            // Forwarded so the toggle can update its indicator for the new configuration.
            _drawerToggle.OnConfigurationChanged(newConfig);
        }

		protected override void OnStart ()
		{
			base.OnStart ();
		}

		protected override void OnStop ()
		{
			base.OnStop ();
		}

		public override void OnBackPressed ()
		{
			// Back asks for confirmation: Yes logs the user out, stops every timer registered with
			// ActivityManager and then lets the base class close the screen; No leaves everything
			// as it is.
			Alert alert = new Alert (this, GetString (Resource.String.TitleLeaveApp), GetString (Resource.String.TextLeaveApp));
			alert.SetPositiveButton (GetString(Resource.String.ButtonYes), () => {
				User.Instance.Logout();
				HelperUtilities.ActivityManager.Instance.StopAllTimers(this);
				base.OnBackPressed();
			});
			alert.SetNegativeButton (GetString (Resource.String.ButtonNo), () => {
				// no action;
			});
			alert.Show ();
		}

        protected override void OnActivityResult(int requestCode, Result resultCode, global::Android.Content.Intent data)

        {
			base.OnActivityResult(requestCode, resultCode, data);

			Logger.Instance.Debug ("OnActivityResult: {0} - {1}", requestCode, resultCode);

			// Login started for a notification: Ok processes the notification stored by
			// CheckForNotificationExtras, any other result closes Home.
			if (requestCode == LOGIN_REQUEST_CODE) {
				if (resultCode == Result.Ok) {
					ProcessNotification (_notifType, _notifVisitIdEncrypted);
				} else {
					Finish ();
				}
			} 
            else if (requestCode == SCHEDULED_VISIT_REQUEST_CODE && resultCode == Result.Ok)
            {
                // The selection screen returns the chosen visit id; it is matched against cached
                // ActiveVisits, and an id not found there is ignored.
                PatientVisit pv = User.Instance.ActiveVisits.Find(p => p.PatientVisitIdEncrypted == data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED));
                if (pv != null)
                {
                    // ConnectToScheduledVisit shows dialogs and progress, so it is started on the
                    // UI thread.
                    RunOnUiThread (async () => await ConnectToScheduledVisit (pv));
                }
            }
		}

		/// <summary>
		/// Returns true only when extras exist, the type is not None and the encrypted visit id is
		/// non-empty; both values are stored in fields even when false is returned, and any
		/// exception is logged and yields false.
		/// </summary>
		private bool CheckForNotificationExtras(global::Android.OS.Bundle extras) {
			bool launchFromNotification = false;
			try	{
				if (extras != null) {
					_notifVisitIdEncrypted = extras.GetString (ApplicationSession.EXTRA_NOTIF_ENCRYPTED_VISIT_ID);
					// GetInt returns 0 when the key is missing, and the cast maps that to
					// whichever NotificationType member has the value 0.
					_notifType = (NotificationType)extras.GetInt (ApplicationSession.EXTRA_NOTIF_TYPE);
            
					Logger.Instance.Debug ("Notif visit ID: {0}", _notifVisitIdEncrypted);
					Logger.Instance.Debug ("Notif type: {0}", _notifType);

					if (_notifType != NotificationType.None && !String.IsNullOrEmpty(_notifVisitIdEncrypted) ) {
						launchFromNotification = true;
					}
				}
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Error checking for notification extras.");
			}

			return launchFromNotification;
		}

		#region Side menu methods

		/// <summary>
		/// Each drawer action starts its screen inside try/catch, so a failed launch is only logged
		/// and the caller still closes the drawer.
		/// </summary>
		private void OnMenuChangePasswordClicked() {
			try	{
				Logger.Instance.Info ("Change password clicked");
                StartActivity(typeof(ChangePasswordActivity));
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Opening conditions we treat activity failed.");
			}
		}


        private void OnMenuSecurityQuestionsClicked()
        {
            try {
                Logger.Instance.Info("Security Questions clicked");
                StartActivity(typeof(RegistrationSecurityQuestionsActivity));
            } catch (Exception ex) {
                Logger.Instance.Error(ex, "Opening conditions we treat activity failed.");
            }
        }

        private void OnMenuPaymentOptionsClicked()
        {
            try
            {
                Logger.Instance.Info("Payment options clicked");

                StartActivity(typeof(PaymentOptionsActivity));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Opening payment options activity failed.");
            }
        }

        private void OnAddServiceClicked()
        {
            try
            {
                Logger.Instance.Info("Add service clicked");

                StartActivity(typeof(AddServiceActivity));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Opening add service activity failed.");
            }
        }


        private void OnDeviceIntegrationOptionsClicked()
        {
            try
            {
                Logger.Instance.Info("Device Integration clicked");

                StartActivity(typeof(TytoIntegrationActivity));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Opening device integration activity failed.");
            }
        }

        private void OnMenuButtonConditionsClicked() {
			try	{
				Logger.Instance.Info ("Conditions we treat clicked");
				StartActivity (typeof(ConditionsWeTreatActivity));
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Opening conditions we treat activity failed.");
			}
		}

		private void OnMenuLogoutClicked() {
			try	{
				Logger.Instance.Info ("Logout clicked");

				// Same confirmation as Back, but Yes also opens LoginActivity with ClearTop and
				// SingleTop, which reuses a LoginActivity already in the task and removes the
				// activities above it.
				Alert alert = new Alert (this, GetString (Resource.String.TitleLeaveApp), GetString (Resource.String.TextLeaveApp));
				alert.SetPositiveButton (GetString(Resource.String.ButtonYes), () => {
					User.Instance.Logout();
					HelperUtilities.ActivityManager.Instance.StopAllTimers(this);

					Intent intent = new Intent (this.ApplicationContext, typeof (LoginActivity));
					intent.SetFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
					StartActivity (intent);
				});
				alert.SetNegativeButton (GetString (Resource.String.ButtonNo), () => {
					// no action;
				});
				alert.Show ();
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Logout failed");
			}
		}

		private void OnMenuRecentVisitsClicked() {
			try	{
				Logger.Instance.Info ("Recent visits clicked");
				StartActivity (typeof (VisitsActivity));
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open recent visits failed");
			}
		}

		private void OnMenuDependentsClicked() {
			try	{
				Logger.Instance.Info ("Recent visits clicked");
				StartActivity (typeof (DependentsActivity));
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open dependents failed");
			}
		}

		private void OnMenuMedicalInfoClicked() {
			try	{
				Logger.Instance.Info ("Medical info clicked");
				var medicalInfoIntent = new global::Android.Content.Intent (this, typeof(MedicalInfoActivity));
				// Passes the signed-in user's encrypted patient id so the medical info screen
				// opens for that patient.
				medicalInfoIntent.PutExtra (ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, User.Instance.PatientIdEncrypted);
				StartActivity (medicalInfoIntent);
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open medical info failed");
			}
		}

		private void OnMenuPatientDetailsClicked() {
			try	{
				var patientDetailsIntent = new global::Android.Content.Intent (this, typeof(PatientDetailsActivity));
				// Opens patient details for the account holder, marked as not a dependent.
				patientDetailsIntent.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, false);
				patientDetailsIntent.PutExtra (ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, User.Instance.PatientIdEncrypted);
				StartActivity (patientDetailsIntent);
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open patient details failed");
			}
		}

		private void OnMenuStartEvisitClick(object sender, EventArgs e) {
			try	{
				Logger.Instance.Info ("Start Evisit clicked");
				// Reuses the visit button's click handler, so the future-benefits and no-patient
				// checks apply here as well.
				_llVisitButton.PerformClick ();
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Start evisit failed");
			}
		}

		private void OnMenuButtonSettingsClicked() {
			try	{
				Logger.Instance.Info ("Settings clicked");

				global::Android.Content.Intent settings_intent = new global::Android.Content.Intent (this.ApplicationContext, typeof (SettingsActivity));
				// Settings is started for result with EXTRA_RESTART_REQUIRED; OnActivityResult has
				// no branch for SETTINGS_REQUEST_CODE, so that result only reaches the base class.
				settings_intent.PutExtra (ApplicationSession.EXTRA_RESTART_REQUIRED, true);
				this.StartActivityForResult(settings_intent, SETTINGS_REQUEST_CODE);
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open welcome failed");
			}
		}

		private void OnMenuHelpClicked() {
			// Opens the help web view through UIHelper.
			UIHelper.ShowHelpWebViewActivity(this);
		}

		private void NavigationDrawerItemSelected(NavigationView.NavigationItemSelectedEventArgs e) {
			// Dispatches on the menu item id; ids not listed, such as nav_home, fall to default,
			// and the drawers are closed after every selection.
			switch (e.MenuItem.ItemId) {
				case Resource.Id.nav_changePassword:
					OnMenuChangePasswordClicked();
					break;
                case Resource.Id.nav_securityQuestions:
                    OnMenuSecurityQuestionsClicked();
                    break;
                case Resource.Id.nav_paymentOptions:
                    OnMenuPaymentOptionsClicked();
                    break;
                case Resource.Id.nav_addService:
                    OnAddServiceClicked();
                    break;
                case Resource.Id.nav_integratedDevice:
                    OnDeviceIntegrationOptionsClicked();
                    break;
                case Resource.Id.nav_settings:
					OnMenuButtonSettingsClicked();
					break;
				case Resource.Id.nav_helpClinicalSupport:
					OnMenuHelpClicked();
					break;
				case Resource.Id.nav_logout:
					OnMenuLogoutClicked();
					break;
				default:
					break;
			}

			_drawerLayout.CloseDrawers();
		}

        #endregion Side menu methods

        string GetToolbarTitle() {
			// Starts from the full display name so the title still has a value if splitting fails.
			var displayName = User.Instance.DisplayName;
			try {
				// Keeps the first space-separated word: "First Middle Last" gives "First". A null
				// name throws, is logged as a warning, and null is then formatted into the title.
				displayName = User.Instance.DisplayName.Split (' ') [0];
			} catch (Exception ex) {
				Logger.Instance.Warn ("Unable to retrieve first name for title.");
			}

			return String.Format (GetString (Resource.String.HomeToolbarTitle), displayName);
		}

		/// <summary>
		/// Fills the drawer header from the user's branding settings: message, organization name or
		/// logo when branding is on, all three hidden when it is off.
		/// </summary>
		void SetCoBranding ()
		{
			try {
				var user = User.Instance;

				// Header index 0 is the drawer's header layout that holds the branding views.
				var headerView = _drawerNavigationView.GetHeaderView(0);
				var coBrandingMessage = headerView.FindViewById<TextView>(Resource.Id.nav_coBrandingMessage);
				var orgNameMessage = headerView.FindViewById<TextView>(Resource.Id.nav_orgName);
				var orgLogo = headerView.FindViewById<ImageView>(Resource.Id.nav_OrganizationLogo);

				if (user.DisplayCoBranding) {
                    // The branding message shows only when plan info exists and its message is not
                    // blank.
                    if (User.Instance._planInfo != null && !String.IsNullOrWhiteSpace(User.Instance._planInfo.CoBrandingMessage))
                    {
                        coBrandingMessage.Text = User.Instance._planInfo.CoBrandingMessage;
                        coBrandingMessage.Visibility = ViewStates.Visible;
                    }

					// Without a logo path the organization name is shown; with one, the logo is
					// downloaded and replaces the name.
					if (string.IsNullOrWhiteSpace(user.OrganizationLogoPath)) {
						orgNameMessage.Text = user.OrganizationName;
						orgNameMessage.Visibility = ViewStates.Visible;				
					} else {
						// The bitmap is fetched off the UI thread; only the view updates are
						// posted back, hiding the name text once the logo is visible.
						Task.Factory.StartNew(() => {
							var orgLogoBitmap = ImageUtil.GetImageBitmapFromUrl(user.OrganizationLogoPath);
							RunOnUiThread (() => {
								orgLogo.SetImageBitmap (orgLogoBitmap);
								orgLogo.Visibility = ViewStates.Visible;
								orgNameMessage.Visibility = ViewStates.Gone;

							});
						});
					}
				} else {
					coBrandingMessage.Visibility = ViewStates.Gone;
					orgNameMessage.Visibility = ViewStates.Gone;
					orgLogo.Visibility = ViewStates.Gone;
				}
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Set co-branding failed");
			}
		}
          

        protected override void OnRestart ()
		{
			base.OnRestart ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			try {
                // Runs on every resume: marks Home as checked and re-applies the add-service and
                // device entries, whose visibility depends on the user's current services.
                _drawerNavigationView.SetCheckedItem(Resource.Id.nav_home);

				var addservicemenu = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_addService);
				addservicemenu.SetVisible(User.Instance.PatientAddServiceEnabled);

                var integratedDeviceService = _drawerNavigationView.Menu.FindItem(Resource.Id.nav_integratedDevice);
                integratedDeviceService.SetVisible(User.Instance.HasTytoDeviceService);

                SetCoBranding();

                // First resume only; the branches are exclusive and checked in order, and all are
                // skipped when login settings are missing.
                if (_firstLoad) {

                    if (User.Instance._loginSettings != null)
                    {
                        // force create the first patient if not already done so
                        if (User.Instance._loginSettings.RegistrationRequiresPatientCreation == 1 && User.Instance.Patients.Count == 0)
                        {
                            // Registration requires a patient and none exists: fetch registration
                            // options and force the add-patient flow.
                            RetrievingAddPatientData();
                        }
                        else if (User.Instance.Patients.Count == 0)
                        {
                            // No patients but creation is not required: offer to open
                            // DependentsActivity.
                            ShowAddPatientDialog();
                        }
                        else if (!string.IsNullOrWhiteSpace(User.Instance.ScheduledVisitIdEncrypted))
                        {
                            // A visit id from the launch intent takes priority over offering
                            // pending scheduled visits.
                            JoinScheduledVisitFromLink();
                        }
                        else
                        {
                            // Offers scheduled visits inside the connect window; Yes reconnects,
                            // and the null cancel callback becomes a no-op in the dialog.
                            CheckPendingScheduledVisits(
                                async () => await ReconnectToScheduledVisitsOnly(),
                                null);
                        }
                    }

                    // The wait time is fetched here only on the first resume; afterwards the timer
                    // keeps it current.
                    GetAverageWaitTime();
                } else {
                    // Later resumes: a visit id set by a link while away is joined; otherwise
                    // visits are reloaded.
                    if (!string.IsNullOrWhiteSpace(User.Instance.ScheduledVisitIdEncrypted))
                    {
                        JoinScheduledVisitFromLink();
                    }
                    else
                    {
                        // Shows cached future visits at once, then asks the server for a fresh
                        // list that replaces them on the UI thread.
                        var visits = User.Instance.ActiveVisits.FindAll(p => p.IsFutureVisit);
                        LoadUpcomingVisits(visits);
                        RetrieveUpcomingVisits();
                    }
                }
                // Cleared after either branch so the entry flow runs only once per creation.
                _firstLoad = false;

                if (User.Instance._loginSettings != null) {
                    // The on-demand visit button follows HidePatientOnDemandRequest on every
                    // resume.
                    _llVisitButton.Visibility = User.Instance._loginSettings.HidePatientOnDemandRequest ? ViewStates.Gone : ViewStates.Visible;

                    // The on-call doctor is loaded only when both on-demand requests and the
                    // on-call provider are allowed, and only while _doctor is null, so a doctor
                    // already returned is not fetched again.
                    if (!User.Instance._loginSettings.HidePatientOnDemandRequest && !User.Instance._loginSettings.HideProviderOnCall && _doctor == null) {
                        LoadDoctorOnCall ();
                    }
                }

                // Paired with Stop in OnPause so the refresh only runs while the screen is in the
                // foreground.
                _refreshUpcomingVisitsTimer.Start();

                // With core services present the consults are refreshed directly; otherwise core
                // services are verified and the SDK is logged in first, which refreshes the lists
                // when it succeeds.
                if(User.Instance.HasCoreServices)
                {
                    Logger.Instance.Debug("onResume calling refresh core services");
                    RunOnUiThread(()=>{
                        CoreSDKManager.Instance.Refresh(this, OnRefreshCoreConsultsComplete);
                    });
                }
                else
                {
                    CheckDorvoraCoreServices();
                }

			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Failed at onResume in home activity.");
				StartActivity (typeof(ErrorPageActivity));
			}
		}

        private void ShowAddPatientDialog()
        {
            // Yes opens DependentsActivity to add a patient; No only closes the dialog.
            MessageAlert.ShowAlertYesNo(this, LocalizationExtensions.t(Localize.AlertTitleAddPatient, this), LocalizationExtensions.t(Localize.TextAddPatientPrompt, this), () =>
            {
                StartActivity(typeof(DependentsActivity));
            });
        }


        protected override void OnPause ()
		{
			base.OnPause ();

			// An alert left open would outlive the paused screen, so it is dismissed and the
			// reference cleared.
			if (_alertJoinScheduledVisitEarly != null) {
				_alertJoinScheduledVisitEarly.Dismiss ();
				_alertJoinScheduledVisitEarly = null;
			}

            // Stops further refresh ticks until the next OnResume.
            _refreshUpcomingVisitsTimer.Stop();
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			// Destroying Home logs the user out through both ActivityManager and User.
			HelperUtilities.ActivityManager.Instance.Logout(this);
			User.Instance.Logout();
		}

		protected override void OnNewIntent (global::Android.Content.Intent intent)
		{
			base.OnNewIntent (intent);

			// Called when Home is already running and receives a new intent, so a notification
			// here is processed without a login round trip.
			Logger.Instance.Debug ("Home activity receveived new intent: {0}", intent.ToString());

			// A notification intent is handled on its own; link, reschedule, wizard and SDK extras
			// are only read when no notification is found.
			if (CheckForNotificationExtras (intent.Extras)) {
				ProcessNotification (_notifType, _notifVisitIdEncrypted);
			}
			else
			{
				// Check if we are launching to select a scheduled visit from patient link
				User.Instance.ScheduledVisitIdEncrypted = intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);
				// Setting ScheduledVisitIdEncrypted here also lets JoinScheduledVisitFromLink read
				// it; that method clears it when done.
				if (!string.IsNullOrWhiteSpace(User.Instance.ScheduledVisitIdEncrypted))
				{
					JoinScheduledVisitFromLink();
				}

				// Did we come here from a reschedule link?
				_reschedulePatientVisitIdEncrypted = intent.GetStringExtra(ApplicationSession.EXTRA_RESCHEDULE_PATIENT_VISIT_ID_ENCRYPTED);
				// A reschedule link is sent without the yes/no prompt because forceReschedule is
				// true.
				if (!string.IsNullOrWhiteSpace(_reschedulePatientVisitIdEncrypted)) {
					RescheduleUpcomingVisit(_reschedulePatientVisitIdEncrypted, true);
				}

				// Did we come connect directly to a scheduled visit from the evisit patient wizard selection in app, where we don't have a patient object, and not in return data
				string connectScheduleVisitFromEvisitPatientWizard = intent.GetStringExtra(ApplicationSession.EXTRA_CONNECT_SCHEDULE_VISIT_FROM_EVISIT_PATIENT_WIZARD);
				// The wizard passes only a visit id, so ConnectUpcomingVisit looks the visit up in
				// _scheduledVisits.
				if (!string.IsNullOrWhiteSpace(connectScheduleVisitFromEvisitPatientWizard))
				{	
					RunOnUiThread (async () => await ConnectUpcomingVisit (connectScheduleVisitFromEvisitPatientWizard));
				}

				// Core BH Sdk request
				_sdkLaunchMessageCenter = intent.GetBooleanExtra (ApplicationSession.EXTRA_SDK_MESSAGE_CENTER, false);
				if (_sdkLaunchMessageCenter) {
					LaunchSdkMessageCenterFromLink();
				}

				_sdkConnectConsult = intent.GetBooleanExtra (ApplicationSession.EXTRA_SDK_CONNECT_CONSULT, false);
				if (_sdkConnectConsult) {
					ConnectSdkConsultFromLink();
				}

				_sdkRequestConsult = intent.GetBooleanExtra (ApplicationSession.EXTRA_SDK_REQUEST_CONSULT, false);
				if (_sdkRequestConsult) {
					RequestSdkConsult(true);
				}

				// Consult requests from the visit wizard use fromLink false, so they do not touch
				// _sdkRequestConsult.
				if (intent.GetBooleanExtra(ApplicationSession.EXTRA_LAUNCH_CORE_BH_VISIT_FROM_EVISIT_PATIENT_WIZARD, false))
				{
					Logger.Instance.Debug("HomeActivity::" + "OnNewIntent" + " - " + "Requesting Core BH consult from visit wizard.");	
					RequestSdkConsult(false);
				}
			}
		}

        /// <summary>
        /// Verifies core services only when patient forms are complete and core services are not
        /// yet active; the SDK login follows only if verification succeeds and HasCoreServices has
        /// become true, with OnSDKLoginComplete as the callback.
        /// </summary>
        async void CheckDorvoraCoreServices()
        {
            if (!User.Instance.IsMissingPatientForms && !User.Instance.HasCoreServices)
            {
                VerifyCoreServicesResponse verifyResponse = await PatientDetails.VerifyCoreServices();

                if (verifyResponse.Successful && User.Instance.HasCoreServices)
                {
                    CoreSDKManager.Instance.LoginWithToken(this, verifyResponse.DorvoraCoreServices.EncryptedRSAString, OnSDKLoginComplete);
                }
            }
        }

        void OnSDKLoginComplete(bool completed, int code, string error)
        {
            // On success at most one pending link request runs, in the order message center,
            // connect, request; with none pending the consult lists are refreshed instead.
            if(completed)
            {
                if (_sdkLaunchMessageCenter)
                {
                    LaunchSdkMessageCenterFromLink();
                }
                else if(_sdkConnectConsult)
                {
                    ConnectSdkConsultFromLink();
                }
                else if(_sdkRequestConsult)
                {
                    RequestSdkConsult(true);
                }
                else
                {
                    RunOnUiThread(()=>{
                        CoreSDKManager.Instance.Refresh(this, OnRefreshCoreConsultsComplete);
                    });
                }
            }
            else
            {
                // On failure the error code and message go to the SDK error log, where any
                // exception is ignored, and a communication error alert is shown on the UI thread.
                try
                {
                    Dictionary<string, string> additionalData = new Dictionary<string, string>();
                    additionalData.Add("Method", "OnSDKLoginComplete");
                    additionalData.Add("Error Code", code.ToString());
                    additionalData.Add("Error Message", error);
                    CoreSDKManager.Instance.LogSDKError("Login to core mobile sdk failed", "error", additionalData, null);
                }
                catch (Exception) { }
                
                RunOnUiThread(()=>
                {
                    MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.TitleDorvoraHealthServices, this), LocalizationExtensions.t(Localize.TextBHCommunicationError, this));
                });
            }
        }

        void OnRefreshCoreConsultsComplete()
        {
            // The five list rebuilds add and remove views, so they are posted to the UI thread.
            RunOnUiThread(() =>
            {
                DorvoraVisitRequested();
                DorvoraVisitLocked();
                DorvoraVisitProposed();
                DorvoraVisitCanceled();
                DorvoraVisitUnknown();
            });
        }

        /// <summary>
        /// Opens the SDK message center for a link request, with a progress view that the callback
        /// stops on the UI thread; failures are sent to the SDK error log and the app log.
        /// </summary>
        void LaunchSdkMessageCenterFromLink()
        {
            if(User.Instance.HasCoreServices)
            {
                // The flag is cleared only when core services exist, so without them the request
                // stays pending for OnSDKLoginComplete.
                _sdkLaunchMessageCenter = false;
                var progress = new ProgressView(this, LocalizationExtensions.t(Localize.TextPleaseWait, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));
                CoreSDKManager.Instance.MessageCenter(this, (bool completed, int code, string error) => {
                    RunOnUiThread(()=>{
                        progress.Stop();
                    });
                    if(!completed)
                    {
                        try
                        {
                            Dictionary<string, string> additionalData = new Dictionary<string, string>();
                            additionalData.Add("Method", "LaunchSdkMessageCenterFromLink");
                            additionalData.Add("Error Code", code.ToString());
                            additionalData.Add("Error Message", error);
                            CoreSDKManager.Instance.LogSDKError("Message Center sdk call failed", "error", additionalData, null);
                        }
                        catch (Exception) { }

                        Logger.Instance.Error("Request BH message center failed: {0}:{1}", code, error);
                    }
                });
            }
        }

        /// <summary>
        /// Starts the SDK video consult for a link request; unlike the other launchers no progress
        /// view is shown. Failures go to both logs.
        /// </summary>
        void ConnectSdkConsultFromLink()
        {
            if(User.Instance.HasCoreServices)
            {
                _sdkConnectConsult = false;
                CoreSDKManager.Instance.StartVideoConsult(this, (bool completed, int code, string error) => {
                    if(!completed)
                    {
                        try
                        {
                            Dictionary<string, string> additionalData = new Dictionary<string, string>();
                            additionalData.Add("Method", "ConnectSdkConsultFromLink");
                            additionalData.Add("Error Code", code.ToString());
                            additionalData.Add("Error Message", error);
                            CoreSDKManager.Instance.LogSDKError("Start Video Consult sdk call failed", "error", additionalData, null);
                        }
                        catch (Exception) { }

                        Logger.Instance.Error("Connect BH consult failed: {0}:{1}", code, error);
                    }
                });
            }
        }

        /// <summary>
        /// Requests a new consult through the SDK, with a progress view stopped in the callback.
        /// fromLink true clears the pending link flag; button and wizard calls pass false.
        /// </summary>
        void RequestSdkConsult(bool fromLink)
        {
            if(User.Instance.HasCoreServices)
            {
                if(fromLink)
                {
                    _sdkRequestConsult = false;
                }
                var progress = new ProgressView(this, LocalizationExtensions.t(Localize.TextPleaseWait, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));

                CoreSDKManager.Instance.RequestConsult(this, (bool completed, int code, string error) => {
                    RunOnUiThread(()=>{
                        progress.Stop();
                    });
                    if(!completed)
                    {
                        try
                        {
                            Dictionary<string, string> additionalData = new Dictionary<string, string>();
                            additionalData.Add("Method", "RequestSdkConsult");
                            additionalData.Add("Error Code", code.ToString());
                            additionalData.Add("Error Message", error);
                            CoreSDKManager.Instance.LogSDKError("Request Consult sdk call failed", "error", additionalData, null);
                        }
                        catch (Exception) { }

                        Logger.Instance.Error("Request BH consult failed: {0}:{1}", code, error);
                    }
                });
            }
        }


        void DorvoraVisitRequested()
        {
            // Clearing first keeps repeated refreshes from adding duplicate cards.
            _dorvoraVisitRequestedCardContainerList.RemoveAllViews();

            Logger.Instance.Debug("OnRefreshCoreConsultsComplete : RequestedMessageCount " + CoreSDKManager.Instance.RequestedMessageCount());

            // A count of zero hides the list; otherwise one generic card is built per requested
            // consult.
            if(CoreSDKManager.Instance.RequestedMessageCount() > 0)
            {
                _dorvoraVisitRequestedCardContainerList.Visibility = ViewStates.Visible;
                var inflater = LayoutInflater.From(this);

                // The loop asks the SDK for the count on each pass and reads consults by index
                // from 0 to count - 1.
                for(int i = 0; i < CoreSDKManager.Instance.RequestedMessageCount(); i++)
                {
                    var consult = CoreSDKManager.Instance.GetRequestedConsult(i);
                    var card = SetupDorvoraVisitGenericCard(inflater, consult, LocalizationExtensions.t(Localize.TextMHVisitRequested, this));
                    _dorvoraVisitRequestedCardContainerList.AddView(card);
                }

            }
            else
            {
                _dorvoraVisitRequestedCardContainerList.Visibility = ViewStates.Gone;
            }

        }

        void DorvoraVisitLocked()
        {
            // Locked consults get their own layout with a time, a status and an optional call
            // button; the list is cleared before each rebuild.
            _dorvoraVisitLockedCardContainerList.RemoveAllViews();

            Logger.Instance.Debug("OnRefreshCoreConsultsComplete : LockedMessageCount " + CoreSDKManager.Instance.LockedMessageCount());

            if(CoreSDKManager.Instance.LockedMessageCount() > 0)
            {
                _dorvoraVisitLockedCardContainerList.Visibility = ViewStates.Visible;
                var inflater = LayoutInflater.From(this);

                for(int i = 0; i < CoreSDKManager.Instance.LockedMessageCount(); i++)
                {
                    // Inflated without a parent and added to the list before its views are filled
                    // in.
                    var card = inflater.Inflate(Resource.Layout.home_bh_visit_locked_card, null, false);
                    _dorvoraVisitLockedCardContainerList.AddView(card);
                    var header = card.FindViewById<View>(Resource.Id.home_bh_visit_titleBar);
                    var texts = card.FindViewById<LinearLayout>(Resource.Id.home_bh_visit_text_layout);

                    var consult = CoreSDKManager.Instance.GetLockedConsult(i);

                    var titletv = card.FindViewById<TextView>(Resource.Id.home_bh_visit_title);
                    titletv.Text = LocalizationExtensions.t(Localize.TitleBehavioralHealthVisit, this);

                    var patientnametv = card.FindViewById<TextView>(Resource.Id.nameTextView);
                    patientnametv.Text = User.Instance.DisplayName;

                    var visitcommethodtv = card.FindViewById<TextView>(Resource.Id.visitCommMethodTextView);
                    visitcommethodtv.Text = consult.CommunicationMethod;

                    var timetv = card.FindViewById<TextView>(Resource.Id.timeTextView);
                    // RequestedDate is converted with ToLocalTime and shown with the full date and
                    // short time pattern "f".
                    timetv.Text = consult.RequestedDate.ToLocalTime().ToString("f");

                    var status = card.FindViewById<TextView>(Resource.Id.statusTextView);
                    var button = card.FindViewById<Button>(Resource.Id.takeActionButton);
                    if (consult.IsVideoConsult)
                    {
                        status.Text = string.Format(LocalizationExtensions.t(Localize.TextStatusBHVideoVisitLocked, this), consult.Provider);

                        // lets enable the button 10 minutes before the request date.
                        DateTime enableButtonTime = consult.RequestedDate.Subtract(TimeSpan.FromMinutes(10));
                        // The button state is set when the card is built and only changes on a
                        // later rebuild, which the one-minute refresh triggers.
                        if (DateTime.UtcNow >= enableButtonTime)
                        {
                            // The localized call label is filled with the word "Video".
                            button.Text = string.Format(LocalizationExtensions.t(Localize.ButtonBeginVideoOrAudioCall, this), "Video");
                            button.Alpha = 1.0F;
                            button.Enabled = true;
                            button.Click += (sender, e) =>
                            {
                                var progress = new ProgressView(this, LocalizationExtensions.t(Localize.TextPleaseWait, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));
                                // Starts the video consult for this card's consult id; the
                                // progress view is stopped in the callback and failures go to both
                                // logs.
                                CoreSDKManager.Instance.StartVideoConsult(consult.ConsultId, this, (bool completed, int code, string error) =>
                                {
                                    RunOnUiThread(() =>
                                    {
                                        progress.Stop();
                                    });
                                    if (!completed)
                                    {
                                        try
                                        {
                                            Dictionary<string, string> additionalData = new Dictionary<string, string>();
                                            additionalData.Add("Method", "DorvoraVisitLocked");
                                            additionalData.Add("Error Code", code.ToString());
                                            additionalData.Add("Error Message", error);
                                            CoreSDKManager.Instance.LogSDKError("Start Video Consult sdk call failed", "error", additionalData, null);
                                        }
                                        catch (Exception) { }

                                        Logger.Instance.Error("Start BH consult failed: {0}:{1}", code, error);
                                    }
                                });
                            };
                        }
                        else
                        {
                            // Before the ten-minute mark the button shows the pending label, half
                            // transparent and disabled.
                            button.Text = string.Format(LocalizationExtensions.t(Localize.ButtonPendingVideoOrAudioCall, this), "Video");
                            button.Alpha = 0.5F;
                            button.Enabled = false;
                        }
                        button.Visibility = ViewStates.Visible;             
                    }
                    else
                    {
                        // Phone consults show a phone status with the provider and no call button.
                        status.Text = string.Format(LocalizationExtensions.t(Localize.TextStatusBHPhoneVisitLocked, this), consult.Provider);
                        button.Visibility = ViewStates.Gone;
                    }

                    // Every locked card also gets a message center button with the same progress
                    // and error handling as the other launchers.
                    var messageCenter = card.FindViewById<Button>(Resource.Id.messageCenterButton);
                    messageCenter.Click += (sender, e) => {
                        var progress = new ProgressView(this, LocalizationExtensions.t(Localize.TextPleaseWait, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));
                        CoreSDKManager.Instance.MessageCenter(this, (bool completed, int code, string error) => {
                            RunOnUiThread(()=>{
                                progress.Stop();
                            });
                            if(!completed)
                            {
                                try
                                {
                                    Dictionary<string, string> additionalData = new Dictionary<string, string>();
                                    additionalData.Add("Method", "DorvoraVisitLocked");
                                    additionalData.Add("Error Code", code.ToString());
                                    additionalData.Add("Error Message", error);
                                    CoreSDKManager.Instance.LogSDKError("Message Center sdk call failed", "error", additionalData, null);
                                }
                                catch (Exception) { }

                                Logger.Instance.Error("Request BH message center failed: {0}:{1}", code, error);
                            }
                        });
                    };
                }

            }
            else
            {
                _dorvoraVisitLockedCardContainerList.Visibility = ViewStates.Gone;
            }

        }


        void DorvoraVisitProposed()
        {
            // Proposed consults use the generic card with a status naming the provider; the list
            // is cleared before each rebuild.
            _dorvoraVisitProposedCardContainerList.RemoveAllViews();

            Logger.Instance.Debug("OnRefreshCoreConsultsComplete : ProposedMessageCount " + CoreSDKManager.Instance.ProposedMessageCount());

            if(CoreSDKManager.Instance.ProposedMessageCount() > 0)
            {
                _dorvoraVisitProposedCardContainerList.Visibility = ViewStates.Visible;
                var inflater = LayoutInflater.From(this);

                for(int i = 0; i < CoreSDKManager.Instance.ProposedMessageCount(); i++)
                {
                    var consult = CoreSDKManager.Instance.GetProposedConsult(i);
                    var statusStr = string.Format(LocalizationExtensions.t(Localize.TextMHVisitProposed, this), consult.Provider);
                    var card = SetupDorvoraVisitGenericCard(inflater, consult, statusStr);
                    _dorvoraVisitProposedCardContainerList.AddView(card);
                }

            }
            else
            {
                _dorvoraVisitProposedCardContainerList.Visibility = ViewStates.Gone;
            }

        }

        void DorvoraVisitCanceled()
        {
            // Canceled consults use the generic card with a status naming the provider; the list
            // is cleared before each rebuild.
            _dorvoraVisitCanceledCardContainerList.RemoveAllViews();

            Logger.Instance.Debug("OnRefreshCoreConsultsComplete : CanceledMessageCount " + CoreSDKManager.Instance.CanceledMessageCount());

            if(CoreSDKManager.Instance.CanceledMessageCount() > 0)
            {
                _dorvoraVisitCanceledCardContainerList.Visibility = ViewStates.Visible;
                var inflater = LayoutInflater.From(this);

                for(int i = 0; i < CoreSDKManager.Instance.CanceledMessageCount(); i++)
                {
                    var consult = CoreSDKManager.Instance.GetCanceledConsult(i);
                    var statusStr = string.Format(LocalizationExtensions.t(Localize.TextMHVisitCanceled, this), consult.Provider);
                    var card = SetupDorvoraVisitGenericCard(inflater, consult, statusStr);                   
                    _dorvoraVisitCanceledCardContainerList.AddView(card);
                }

            }
            else
            {
                _dorvoraVisitCanceledCardContainerList.Visibility = ViewStates.Gone;
            }

        }

        void DorvoraVisitUnknown()
        {
            // Consults in any other state use the generic card; the list is cleared before each
            // rebuild.
            _dorvoraVisitUnknownCardContainerList.RemoveAllViews();

            Logger.Instance.Debug("OnRefreshCoreConsultsComplete : UnknownMessageCount " + CoreSDKManager.Instance.UnknownMessageCount());

            if(CoreSDKManager.Instance.UnknownMessageCount() > 0)
            {
                _dorvoraVisitUnknownCardContainerList.Visibility = ViewStates.Visible;
                var inflater = LayoutInflater.From(this);

                for(int i = 0; i < CoreSDKManager.Instance.UnknownMessageCount(); i++)
                {
                    var consult = CoreSDKManager.Instance.GetUnknownConsult(i);
                    var card = SetupDorvoraVisitGenericCard(inflater, consult, Localize.TextMHVisitUnknown);
                    _dorvoraVisitUnknownCardContainerList.AddView(card);
                }

            }
            else
            {
                _dorvoraVisitUnknownCardContainerList.Visibility = ViewStates.Gone;
            }
        }
            
        /// <summary>
        /// Builds one generic consult card: title, patient display name, communication method and
        /// the given status text, plus a message center button.
        /// </summary>
        View SetupDorvoraVisitGenericCard(LayoutInflater inflater, CoreConsult consult, string status)
        {
            // Inflated without a parent; the caller adds the card to its list.
            var card = inflater.Inflate(Resource.Layout.home_bh_visit_generic_card, null, false);

            var titletv = card.FindViewById<TextView>(Resource.Id.home_bh_visit_title);
            titletv.Text = LocalizationExtensions.t (Localize.TitleBehavioralHealthVisit, this);

            var patientnametv = card.FindViewById<TextView>(Resource.Id.nameTextView);
            patientnametv.Text = User.Instance.DisplayName;

            var visitcommethodtv = card.FindViewById<TextView>(Resource.Id.visitCommMethodTextView);
            visitcommethodtv.Text = consult.CommunicationMethod;

            var statusTv = card.FindViewById<TextView>(Resource.Id.statusTextView);
            statusTv.Text = status;

            var button = card.FindViewById<Button>(Resource.Id.messageCenterButton);
            // The message center button shows a progress view until the SDK callback, and sends
            // failures to the SDK error log and the app log.
            button.Click += (sender, e) => {
                var progress = new ProgressView(this, LocalizationExtensions.t(Localize.TextPleaseWait, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));
                CoreSDKManager.Instance.MessageCenter(this, (bool completed, int code, string error) => {
                    RunOnUiThread(()=>{
                        progress.Stop();
                    });
                    if(!completed)
                    {
                        try
                        {
                            Dictionary<string, string> additionalData = new Dictionary<string, string>();
                            additionalData.Add("Method", "DorvoraVisitCanceled");
                            additionalData.Add("Error Code", code.ToString());
                            additionalData.Add("Error Message", error);
                            CoreSDKManager.Instance.LogSDKError("Message Center sdk call failed", "error", additionalData, null);
                        }
                        catch (Exception) { }

                        Logger.Instance.Error("Request BH message center failed: {0}:{1}", code, error);
                    }
                });
            };

            return card;
        }

        void InvokeSetupWizard() {
			try {
				// Opens patient details in setup wizard mode for the account holder.
				global::Android.Content.Intent intent = new global::Android.Content.Intent (this.ApplicationContext, typeof (PatientDetailsActivity));
				intent.PutExtra (ApplicationSession.EXTRA_SETUP_WIZARD, true);
				intent.PutExtra (ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, User.Instance.PatientIdEncrypted);

				StartActivity (intent);
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open patient details failed");
			}
		}

		/// <summary>
		/// Handles a notification for one visit: provider ready starts that visit, discharge or
		/// diagnostic result opens the discharge screen, and other types do nothing.
		/// </summary>
		void ProcessNotification(NotificationType notifType, string visitIdEncrypted) {

			// Without a visit id there is nothing to open, so the notification is logged and
			// dropped.
			if (string.IsNullOrEmpty(visitIdEncrypted)) {
				Logger.Instance.Debug ("Notification missing visit id");
				return;
			}

			if (notifType == NotificationType.DoctoryIsReady) {
				// The title is rebuilt because a login may have just happened.
				SupportActionBar.Title = GetToolbarTitle ();
				RunOnUiThread (async () => {
					PatientVisit visit = null;

					// The visit is searched among the cached active visits; if it is missing only
					// an info log is written.
					if (User.Instance.ActiveVisits != null) {
						visit = User.Instance.ActiveVisitById(visitIdEncrypted);
					}

					if (visit != null) {
						// Marks the visit so the provider-ready prompt is shown when the visit
						// starts.
						visit.ShowProviderReadyPrompt = true;
                        await UIHelper.StartEvisit(this, visit);
					} else {
						Logger.Instance.Info ("Unable to find the requested visit processing doctor ready notification");
					}
				});
			} else if (notifType == NotificationType.ViewDischarge || notifType == NotificationType.DiagnosticResultReady) {
                // The last argument is passed as false to the discharge screen.
                UIHelper.LaunchDischargeActivity(this, visitIdEncrypted, false);
			}
            
		}

		/// <summary>
		/// Opens the visit flow with the visit serialized to JSON only if at least one patient has
		/// no active visit; otherwise shows the already-connected alert.
		/// </summary>
		private void FinishNewVisitRequest(Visit visit) {
			if (visit.PatientsWithoutActiveVisits.Count > 0) {
				var visitActivity = new global::Android.Content.Intent (this, typeof(EVisitActivity));

				visitActivity.PutExtra (ApplicationSession.EXTRA_PATIENT_VISIT, Newtonsoft.Json.JsonConvert.SerializeObject (visit));

				StartActivity (visitActivity);
			} else {
				MessageAlert.ShowAlertOk (this, GetString(Resource.String.TitleAlreadyConnected), GetString(Resource.String.TextAlreadyConnected));
			}
		}

		#region Requesting E-Visit for user
		/// <summary>
		/// Starts an on-demand visit: refreshes active visits and initializes a Visit under a
		/// progress view, then opens EVisitActivity unless requests are restricted; failures show
		/// the server messages.
		/// </summary>
		private async Task OnEvisitClicked () {
			try {
                string pvTitle = Resources.GetString(Resource.String.TextInQueueRequestEVisitTitle);
                string pvdesc = Resources.GetString(Resource.String.TextInQueueRequestEVisitMessage);

                Visit visit = new Visit();
				ServiceResponse resp = null;

				// The using block disposes the progress view after both awaits finish or one
				// throws.
				using (new ProgressView(this, pvTitle, pvdesc)) {
                    // Active visits are refreshed before Initialize runs.
                    await Visit.GetActiveVisits();
                    resp = await visit.Initialize();
				}

				if (resp.Successful) {
				    // A restricted response shows the server's title and message instead of
				    // starting the flow.
				    if (visit.VisitRequestsRestricted)
				    {
				        MessageAlert.ShowAlertOk(this, visit.VisitRequestRestrictionTitle,
				            visit.VisitRequestRestrictionMessage);
				    } else {
				        var visitActivity = new global::Android.Content.Intent (this,
				            typeof (EVisitActivity));

				        // EVisitActivity receives the whole initialized Visit as JSON in an intent
				        // extra.
				        visitActivity.PutExtra (ApplicationSession.EXTRA_PATIENT_VISIT,
				            Newtonsoft.Json.JsonConvert.SerializeObject (visit));

				        StartActivity (visitActivity);
				    }
				} else {
					MessageAlert.ShowAlertOKForErrorCode (this, Resource.String.TitleAlreadyConnected, resp.Messages);
				}

			} catch (Exception ex) {
				Logger.Instance.Error (ex, "Open evisit failed");
			}
		}

        /// <summary>
        /// Joins the visit named by a link: a completed request connects straight away, a visit
        /// inside the connect window goes to the visit request wizard, an earlier one shows the
        /// too-early alert, and an unknown id asks the server why.
        /// </summary>
        void JoinScheduledVisitFromLink()
        {
            PatientVisit sv = User.Instance.ActiveVisitById(User.Instance.ScheduledVisitIdEncrypted);
            if (sv != null)
            {
                if (sv.IsRequestComplete)
                {
                    ConnectToVisit(sv);
                }
                else if (sv.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
                {
                    GetVisitRequest(sv);
                }
                else
                {
                    // Too early to start the WR!
                    try
                    {
                        // Value throws when the visit has no start time; that case is caught and
                        // logged.
                        DateTime dateTimeVal = sv.ScheduledStartDateTime.Value.ToLocalTime();

                        // The alert is stored so OnPause can dismiss it; the message names the
                        // patient, the local date and time, and the connect window in minutes.
                        _alertJoinScheduledVisitEarly = MessageAlert.ShowAlertOk(this,
                            LocalizationExtensions.t(Localize.AlertTitleYouAreEarly, this),
                            String.Format(LocalizationExtensions.t(Localize.TextScheduledVisitTooEarlyFormat, this), sv.PatientFullName,
                                dateTimeVal.ToString("d"), dateTimeVal.ToString("t"),
                                User.Instance.GetScheduledVisitConnectDuration()));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Scheduled visit missing start date time.", e);
                    }
                }
            }
            else
            {
                DisplayScheduledVisitStatus(User.Instance.ScheduledVisitIdEncrypted);
            }

            // Cleared in every case so the same link is not joined again on the next resume.
            User.Instance.ScheduledVisitIdEncrypted = null;
        }

        void DisplayScheduledVisitStatus(string visitIdEncrypted)
        {
            // Asks the server whether the visit can be joined and shows its title and message when
            // a reason is given.
            RunOnUiThread(async () =>
            {
                VerifyScheduledVisitConnectionStatusResponse resp;
                using (new ProgressView(this, LocalizationExtensions.t(Localize.TextLoading, this), LocalizationExtensions.t(Localize.TextPleaseWait, this)))
                {
                    resp = await Visit.VerifyScheduledVisitConnectionStatus(visitIdEncrypted);
                }
                
                // A successful response with a reason other than "valid" shows the server's own
                // text; a failure, a blank reason or "valid" falls back to the expired-visit
                // message.
                if (resp.Successful && !string.IsNullOrWhiteSpace(resp.ReasonCode) 
                    && !resp.ReasonCode.Equals("valid"))
                {
                    Logger.Instance.Info("Can't connect to scheduled visit: reason={0}", resp.ReasonCode);
                    MessageAlert.ShowAlertOk(this, resp.Title, resp.Message);
                }
                else
                {
                    MessageAlert.ShowAlertOk(this, GetString(Resource.String.TitleAlreadyConnected), GetString(Resource.String.TextAlreadyConnectedVisitExpired));
                }
                   
            });
        }

		/// <summary>
		/// Returns true when the user has active visits and a dialog was shown; the result is
		/// returned at once, before the user answers, and callbacks run later from the buttons.
		/// </summary>
		private bool CheckExistingVisits(Action callbackOk, Action callbackCancel)
		{
			bool result = false;
			try	{
                if (User.Instance.ActiveVisits.Count > 0) {
				    // Exactly one active visit uses the single in-progress message; more than one
				    // uses the multiple-visit message with the same buttons.
				    if (User.Instance.ActiveVisits.Count == 1) {
					    result = true;

					    // Warn user they already have a visit in progress and ask if they wish to
					    // clear it and start a new visit.
					    string existingVisitTitle = GetString(Resource.String.AlertTitleInProgressVisit);
					    string existingVisitMessage = GetString(Resource.String.AlertMessageInProgressVisit);

					    Alert alert = new Alert(this, existingVisitTitle, existingVisitMessage);

					    Action actionNoOp = () => 
					    {
						    // No action needed
					    };

					    // A null callback becomes a no-op, so either button can be left without an
					    // action.
					    alert.SetPositiveButton(GetString(Resource.String.ButtonYes), callbackOk ?? actionNoOp);
					    alert.SetNegativeButton(GetString(Resource.String.ButtonNo), callbackCancel ?? actionNoOp);
					    alert.Show();
				    } else if (User.Instance.ActiveVisits.Count > 1) {
					    result = true;

					    // Warn user they already have a visit in progress and ask if they wish to
					    // continue that visit, or clear it and start a new visit.
					    string existingVisitTitle = GetString(Resource.String.AlertTitleInProgressVisit);
					    string existingVisitMessage = GetString(Resource.String.AlertInProgressMultiple);

					    Alert alert = new Alert(this, existingVisitTitle, existingVisitMessage);

					    Action actionNoOp = () => 
					    {
						    // No action needed
					    };

					    alert.SetPositiveButton(GetString(Resource.String.ButtonYes), callbackOk ?? actionNoOp);
					    alert.SetNegativeButton(GetString(Resource.String.ButtonNo), callbackCancel ?? actionNoOp);
					    alert.Show();
				    }
			    }
			} catch (Exception ex) {
				Logger.Instance.Error (ex, "On check existing visits failed");
			}

			return result;
		}

        /// <summary>
        /// Like CheckExistingVisits, but counts only visits that can be joined within the
        /// scheduled-visit connect window, and returns true whenever a dialog was shown.
        /// </summary>
        private bool CheckPendingScheduledVisits(Action callbackOk, Action callbackCancel)
        {
            var result = false;

            // The connect window is read per visit from the user settings; this filter runs
            // outside the try block.
            List<PatientVisit> schedVisits =
                User.Instance.ActiveVisits.FindAll(
                    v => v.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()));

            try
            {
                if (schedVisits.Count == 1)
                {
                    result = true;

                    // Warn user they already have a visit in progress and ask if they wish to
                    // clear it and start a new visit.
                    var existingVisitTitle = GetString(Resource.String.AlertTitleScheduledVisitPending);
                    var existingVisitMessage = GetString(Resource.String.AlertMessageScheduledVisitPending);

                    Alert alert = new Alert(this, existingVisitTitle, existingVisitMessage);

                    Action actionNoOp = () => 
                    {
                        // No action needed
                    };

                    alert.SetPositiveButton(GetString(Resource.String.ButtonYes), callbackOk ?? actionNoOp);
                    alert.SetNegativeButton(GetString(Resource.String.ButtonNo), callbackCancel ?? actionNoOp);
                    alert.Show();
                }
                else if (schedVisits.Count > 1)
                {
                    result = true;

                    // Warn user they already have a visit in progress and ask if they wish to
                    // continue that visit, or clear it and start a new visit.
                    var existingVisitTitle = GetString(Resource.String.AlertTitleScheduledVisitPending);
                    var existingVisitMessage = GetString(Resource.String.AlertMessageScheduledVisitMultiple);

                    Alert alert = new Alert(this, existingVisitTitle, existingVisitMessage);

                    Action actionNoOp = () => 
                    {
                        // No action needed
                    };

                    alert.SetPositiveButton(GetString(Resource.String.ButtonYes), callbackOk ?? actionNoOp);
                    alert.SetNegativeButton(GetString(Resource.String.ButtonNo), callbackCancel ?? actionNoOp);
                    alert.Show();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On check scheduled visits failed");
            }

            return result;
        }

        /// <summary>
        /// Reconnects without a choice when exactly one scheduled visit is joinable; with several,
        /// opens the selection screen limited to scheduled visits, and its result returns through
        /// OnActivityResult.
        /// </summary>
        private async Task ReconnectToScheduledVisitsOnly()
        {
            try
            {
                List<PatientVisit> schedVisits =
                    User.Instance.ActiveVisits.FindAll(
                        v => v.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()));

                if (schedVisits.Count == 1)
                {
                    await ConnectToScheduledVisit(schedVisits[0]);
                }
                else if (schedVisits.Count > 1)
                {
                    global::Android.Content.Intent visitIntent = new global::Android.Content.Intent(this, typeof (SelectCurrentEVisitActivity));
                    visitIntent.PutExtra(ApplicationSession.EXTRA_HOME_SCHEDULED_ONLY, true);

                    StartActivityForResult(visitIntent, SCHEDULED_VISIT_REQUEST_CODE);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Reconnect to visit confirmed failed");
            }
        }

        /// <summary>
        /// Same three-way choice as JoinScheduledVisitFromLink, for a visit the user picked:
        /// completed request connects, joinable visit goes to the request wizard, otherwise a
        /// too-early alert with the window in minutes.
        /// </summary>
        private async Task ConnectToScheduledVisit(PatientVisit pv)
        {
            if (pv.IsRequestComplete)
            {
                ConnectToVisit(pv);
            }
            else if (pv.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
            {
                GetVisitRequest(pv);
            }
            else
            {
                MessageAlert.ShowAlertOk(this, GetString(Resource.String.AlertTitleTooEarly),
                    String.Format(GetString(Resource.String.TextTooEarly),
                        User.Instance.GetScheduledVisitConnectDuration()));
            }
        }

        /// <summary>
        /// Enters the waiting room for a visit whose request is complete and opens the exam room on
        /// success; failures show the server messages.
        /// </summary>
        private async void ConnectToVisit(PatientVisit pv)
        {
            ServiceResponse resp = null;
            string pvTitle = GetString(Resource.String.TextConnectingToVisit);
            string pvdesc = GetString(Resource.String.TextPleaseWait);
            Visit v = Visit.MakeVisit(pv);
            using (new ProgressView(this, pvTitle, pvdesc)) 
            {
                GoogleCloudMessage gcm = new GoogleCloudMessage();
                // Sends the push registration id, the video platform version and the camera and
                // microphone capability for this visit.
                resp = await v.EnterWaitingRoom(pv.PatientVisitIdEncrypted, gcm.GetDeviceRegistrationId(), VideoManager.VideoPlatformVersion, UIHelper.VideoCapable(pv, this), UIHelper.MicCapable(pv, this), true);
            }
            if (resp.Successful) {
                UIHelper.LaunchExamRoomActivity (this, v);
            } else {
                MessageAlert.ShowAlertOKForErrorCode (this, Resource.String.TitleAlreadyConnected, resp.Messages);
            }
        }

		#endregion

		#region Doctor on call and upcoming visit management

		/// <summary>
		/// Hides the wait time text, then fetches the average wait and shows it in minutes only
		/// when the server says it should be displayed.
		/// </summary>
		private void GetAverageWaitTime()
		{
			try
			{
				Task.Factory.StartNew(async () => 
					{
						var tvEstimatedWaitTime = FindViewById<TextView>(Resource.Id.home_estimated_wait_time_text);
						// Hidden first so an old value is not left on screen if the new request
						// fails or says not to display it.
						RunOnUiThread(() => tvEstimatedWaitTime.Visibility = ViewStates.Gone);

						GetAverageWaitTimeResponse resp = await Visit.GetAverageWaitTime();

						if (resp.Successful && resp.AverageWaitTime != null && resp.AverageWaitTime.DisplayWaitTime)
						{
							RunOnUiThread(() => 
							{
								if (tvEstimatedWaitTime != null)
								{
									tvEstimatedWaitTime.Text = string.Format(Application.Context.GetString(Resource.String.EstimatedWaitTimeMinutes), resp.AverageWaitTime.WaitTime.Minutes);
									tvEstimatedWaitTime.Visibility = ViewStates.Visible;
								}
							});
						}
					}
				);
			}
			catch(Exception exc)
			{
				Logger.Instance.Debug("Get Average Wait time", exc);
			}
		}

		/// <summary>
		/// Looks up the on-call doctor on a worker thread; when one with an id is found, the card
		/// is shown with the name and, if a picture URL exists, a circular photo.
		/// </summary>
		private void LoadDoctorOnCall()
		{
            System.Threading.ThreadPool.QueueUserWorkItem(async _ =>
            {
                // Storing the result in _doctor is what lets OnResume skip this lookup on later
                // resumes.
                _doctor = await Visit.GetDoctorOnCall();

                if (_doctor != null && !string.IsNullOrWhiteSpace(_doctor.DoctorIdEncrypted))
                {
                    RunOnUiThread(() =>
                    {
                        var doctorOnCallCard = FindViewById<LinearLayout>(Resource.Id.home_side_menu_container);
                        doctorOnCallCard.Visibility = ViewStates.Visible;
                        var tvName = FindViewById<TextView>(Resource.Id.home_doctor_name);
                        tvName.Text = _doctor.DisplayNameLong;
                    });

                    if (!string.IsNullOrWhiteSpace(_doctor.PictureUrl))
                    {
                        // The picture is downloaded on the worker thread; only the view changes
                        // are posted to the UI thread.
                        global::Android.Graphics.Bitmap doctorImage = ImageUtil.GetImageBitmapFromUrl(_doctor.PictureUrl);

                        RunOnUiThread(() =>
                        {
                            var ivSpinner = FindViewById<ProgressBar>(Resource.Id.home_doctor_picture_spinner);
                            ivSpinner.Visibility = ViewStates.Invisible;

                            var ivDoc = FindViewById<ImageView>(Resource.Id.home_doctor_picture);
                            // The photo is cropped to a circle with a 1-pixel light gray border,
                            // and the spinner is hidden.
                            ivDoc.SetImageBitmap(ImageUtil.GetCircularBitmapWithBorder(doctorImage, 1, Color.LightGray));
                            ivDoc.Visibility = ViewStates.Visible;
                        });
                    }
                }
            });
        }

		/// <summary>
		/// Retrieves the upcoming visits.
		/// </summary>
		private void RetrieveUpcomingVisits()
		{
            // Runs GetVisits on a worker thread so the timer tick and OnResume do not wait on the
            // network.
            System.Threading.ThreadPool.QueueUserWorkItem(async _ =>
            {
                await GetVisits();
            });
		}

        /// <summary>
        /// Fetches all of the user's visits and, on success, shows only future visits; a failed
        /// response keeps the current list, and exceptions are logged.
        /// </summary>
        private async Task GetVisits()
        {
            try
            {
                var visit = new Visit();
                var response = await visit.GetVisits();
                if (response.Successful)
                {
                    RunOnUiThread(() =>
                    {
                        var visits = visit.PatientVisits.FindAll(p => p.IsFutureVisit);
                        LoadUpcomingVisits(visits);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to get recent visits");
            }
        }

        /// <summary>
        /// Replaces the pager's data: an empty or null list clears the index and hides the card,
        /// otherwise the card is shown; then the adapter is notified and the action links are
        /// updated.
        /// </summary>
        private void LoadUpcomingVisits(List<PatientVisit> scheduledVisits)
        {
            _scheduledVisits = scheduledVisits;
            if (_scheduledVisits == null || _scheduledVisits.Count == 0)
            {
                _currentPatientVisitIndex = null;
                _scheduledVisitsContainer.Visibility = ViewStates.Gone;
            }
            else
            {
                // An existing index is kept, so the pager stays on the same position after a
                // refresh; a new list starts at 0.
                if (!_currentPatientVisitIndex.HasValue)
                {
                    _currentPatientVisitIndex = 0;
                }

                _scheduledVisitsContainer.Visibility = ViewStates.Visible;
                // Dots are shown only for two or more visits.
                _cpiScheduledVisitsIndicator.Visibility =
                    _scheduledVisits.Count < 2 ? ViewStates.Gone : ViewStates.Visible;
            }

            if (_adapterScheduledVisits != null)
            {
                try
                {
                    // It has happened that this adapter is null. Can't determine what path would have
                    // caused that and since the adapter is loaded in the layout template as the 
                    // activity is loaded it should not be null. I have created a UI test to create
                    // that scenario, but I was not able to produce the error. So this null check
                    // is added as a precaution.
                    _adapterScheduledVisits.NotifyDataSetChanged();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e, "Exception trying to notify adapter of scheduled visits!");
                }
            }

            // Runs after the index is settled so the action links match the visit on the current
            // page.
            UpdateUpcomingVisitActions();
        }

        /// <summary>
        /// Shows the actions for the current visit by comparing now plus the connect window with
        /// its scheduled start.
        /// </summary>
        private void UpdateUpcomingVisitActions()
        {
            if (!_currentPatientVisitIndex.HasValue)
            {
                _scheduledVisitActionConfirm.Visibility = ViewStates.Gone;
                _scheduledVisitActionCancel.Visibility = ViewStates.Gone;
                _scheduledVisitActionReschedule.Visibility = ViewStates.Gone;
                _scheduledVisitActionConnect.Visibility = ViewStates.Gone;
            }
            else
            {
                try
                {
                    // An index outside the list, or a visit with no start time, throws; that is
                    // caught and only logged as a warning.
                    PatientVisit pv = _scheduledVisits[_currentPatientVisitIndex.Value];

                    // With a 15-minute window and a 10:30 UTC start: at 10:10, 10:25 < 10:30 so
                    // the visit is still future; at 10:20, 10:35 is not, so it counts as joinable.
                    bool visitInFuture = DateTime.UtcNow.AddMinutes(User.Instance.GetScheduledVisitConnectDuration()) < pv.ScheduledStartDateTime.Value;
                    // Future visits show confirm only if unconfirmed, cancel always, and
                    // reschedule only if not created from an external source.
                    _scheduledVisitActionConfirm.Visibility = visitInFuture && !pv.IsConfirmed ? ViewStates.Visible : ViewStates.Gone;
                    _scheduledVisitActionCancel.Visibility = visitInFuture ? ViewStates.Visible : ViewStates.Gone;
                    _scheduledVisitActionReschedule.Visibility = visitInFuture && !pv.CreatedFromExternalSource ? ViewStates.Visible : ViewStates.Gone;
                    // Connect is the opposite case: visible only once the visit is inside the
                    // connect window.
                    _scheduledVisitActionConnect.Visibility = visitInFuture ? ViewStates.Gone : ViewStates.Visible;
                }
                catch (Exception)
                {
                    Logger.Instance.Warn("Failed to access current scheduled visit to update actions");
                }
            }
        }

        /// <summary>
        /// Callback for AndroidX.ViewPager.Widget.ViewPager.IOnPageChangeListener intefrace setter in OnCreate
        /// </summary>
        public void OnPageScrollStateChanged(int state)
        {
            // No action needed for visit change events
        }

        /// <summary>
        /// Callback for AndroidX.ViewPager.Widget.ViewPager.IOnPageChangeListener intefrace setter in OnCreate
        /// </summary>
        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            // No action needed for visit change events
        }

        /// <summary>
        /// Callback for AndroidX.ViewPager.Widget.ViewPager.IOnPageChangeListener intefrace setter in OnCreate
        /// </summary>
        public void OnPageSelected(int position)
        {
            // Tracks the page the user swiped to so the action handlers act on the visit shown.
            _currentPatientVisitIndex = position;

            UpdateUpcomingVisitActions();
        }

        /// <summary>
        /// Cancels the visit on the current page after a yes/no prompt; success shows a message and
        /// reloads visits after OK, failure shows the server messages.
        /// </summary>
        private void CancelUpcomingVisit()
        {
            if (_currentPatientVisitIndex.HasValue)
            {
                try
                {
                    var visit = _scheduledVisits[_currentPatientVisitIndex.Value];

                    var pvTitle = GetString(Resource.String.ScheduledVisitCancelTitle);
                    var pvdesc = GetString(Resource.String.TextPleaseWait);

                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.AlartTitleCancelVisit), GetString(Resource.String.TextCancelVisit), async () =>
                    {
                        ServiceResponse resp;
                        using (new ProgressView(this, pvTitle, pvdesc))
                        {
                            // The second argument is true when the visit has a scheduled start
                            // time.
                            resp = await Visit.CancelVisit(visit.PatientVisitIdEncrypted, visit.ScheduledStartDateTime.HasValue);
                        }

                        if (resp.Successful)
                        {
                            // Visits are reloaded after the success alert is closed, so the
                            // canceled visit leaves the pager.
                            MessageAlert.ShowAlertOk(this, Resource.String.TitleVisitCancelSuccess,
                                Resource.String.TextVisitCancelSuccess,async () =>
                                {
                                    await GetVisits();
                                });
                        }
                        else
                        {
                            MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleFailedToCancel,
                                resp.Messages);
                        }
                    });
                }
                catch (Exception)
                {
                    Logger.Instance.Warn("Visit cancel failure!");
                }
            }
        }

        /// <summary>
        /// Confirms the visit on the current page, sending device and media capability details;
        /// success reloads visits after OK, failure shows the server messages.
        /// </summary>
        private async Task ConfirmUpcomingVisit()
        {
            if (_currentPatientVisitIndex.HasValue)
            {
                try
                {
                    PatientVisit pv = _scheduledVisits[_currentPatientVisitIndex.Value];

                    var pvTitle = GetString(Resource.String.AlartTitleConfirmVisit);
                    var pvdesc = GetString(Resource.String.TextPleaseWait);


                    ServiceResponse resp;
                    using (new ProgressView(this, pvTitle, pvdesc))
                    {
                        UserPreferences preferences = new UserPreferences();
                        // Camera and microphone access are read from VideoManager for this
                        // activity and sent with the confirmation.
                        resp = await Visit.ConfirmVisit(pv.PatientVisitIdEncrypted, new GoogleCloudMessage().GetDeviceRegistrationId(),
                            VideoManager.VideoPlatformVersion, VideoManager.Instance.CheckCameraAccess(this),
                            VideoManager.Instance.CheckMicrophoneAccess(this), true);
                    }

                    if (resp.Successful)
                    {
                        MessageAlert.ShowAlertOk(this, GetString(Resource.String.TitleVisitConfirmSuccess),
                            GetString(Resource.String.TextVisitConfirmSuccess),async () =>
                            {
                                await GetVisits();
                            });
                    }
                    else
                    {
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleConfirmVisitFailure,
                            resp.Messages);
                    }
                }
                catch (Exception)
                {
                    Logger.Instance.Warn("Visit confirm failure!");
                }
            }
        }

        /// <summary>
        /// Asks the server to reschedule a visit. From the pager a yes/no prompt comes first;
        /// forceReschedule true, used for reschedule links, skips the prompt and runs on the UI
        /// thread. Both paths reload visits after success.
        /// </summary>
        private void RescheduleUpcomingVisit(string patientVisitIdEncrypted, bool forceReschedule = false)
        {
            try
            {
                var pvTitle = GetString(Resource.String.TitleScheduledVisitReschedule);
                var pvdesc = GetString(Resource.String.TextPleaseWait);

                if (!forceReschedule)
                {
                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.TitleVisitRescheduleRequest),
                    GetString(Resource.String.TextRescheduleRequest), async () =>
                    {
                        ServiceResponse resp;
                        using (new ProgressView(this, pvTitle, pvdesc))
                        {
                            // forceReschedule is false on this path and is passed through as is.
                            resp = await Visit.RescheduleVisit(patientVisitIdEncrypted, forceReschedule);
                        }

                        if (resp.Successful)
                        {
                            MessageAlert.ShowAlertOk(this, Resource.String.TitleRescheduled,
                                Resource.String.TextVisitRescheduleRequestSuccess, async () =>
                                {
                                    await GetVisits();
                                });
                        }
                        else
                        {
                            MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleConfirmVisitFailure, resp.Messages);
                        }
                    });
                }
                else
                {
                    RunOnUiThread(async () =>
                    {
                        var rpvTitle = LocalizationExtensions.t(Localize.TitleRequestingVisitReschedule, this);
                        var rpvdesc = LocalizationExtensions.t(Localize.TextPleaseWait, this);

                        ServiceResponse resp;
                        using (new ProgressView(this, rpvTitle, rpvdesc))
                        {
                            // forceReschedule is true on this path and is passed through to the
                            // server.
                            resp = await Visit.RescheduleVisit(patientVisitIdEncrypted, forceReschedule);
                        }

                        if (resp.Successful)
                        {
                            MessageAlert.ShowAlertOk(this, Resource.String.TitleRescheduled,
                                Resource.String.TextVisitRescheduleRequestSuccess, 
                                async () => await GetVisits());
                        }
                        else
                        {
                            MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleConfirmVisitFailure, resp.Messages);
                        }
                    });
                }
            }
            catch (Exception)
            {
                Logger.Instance.Warn("Visit reschedule failure!");
            }
        }

        /// <summary>
        /// Connects to a scheduled visit, either the one on the current page or, when an id is
        /// given, the matching visit in _scheduledVisits; nothing happens when no visit index is
        /// set.
        /// </summary>
        private async Task ConnectUpcomingVisit(string connectScheduleVisitFromEvisitPatientWizard = null)
        {
            // This means this is launching to start a visit, so let's do it...but only if it is within the connect time...

            if (_currentPatientVisitIndex.HasValue)
            {
                try
                {
					PatientVisit scheduledVisit = null;

					// An id from the visit wizard is searched linearly in _scheduledVisits; if
					// none matches, scheduledVisit stays null.
					if (connectScheduleVisitFromEvisitPatientWizard != null) 
					{
						foreach (PatientVisit pv in _scheduledVisits)
						{
							if (pv.PatientVisitIdEncrypted == connectScheduleVisitFromEvisitPatientWizard)
							{
								scheduledVisit = pv;
								break;
							}
						}
					} 
					else if (scheduledVisit == null) 
					{
						// Without an id the visit on the current page is used.
						scheduledVisit = _scheduledVisits[_currentPatientVisitIndex.Value];
					}

					// if the visit is null, there was an error
					if (scheduledVisit == null) 
					{
                        // Reached only when the wizard id matched no loaded visit.
                        Alert alert = new Alert(this, "Error", "Unexpected error occurred, unable to connect to visit.");
                        alert.SetPositiveButton("Ok", null);
						alert.Show();
						return;
					}

                    // Outside the connect window nothing connects; inside it a completed request
                    // enters the waiting room, otherwise the visit request wizard is started.
                    if (scheduledVisit.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
                    {
                        if (scheduledVisit.IsRequestComplete)
                        {
                            Visit v = Visit.MakeVisit(scheduledVisit);
                            ServiceResponse resp;

                            string pvTitle = GetString(Resource.String.TextConnectingToVisit);
                            string pvdesc = GetString(Resource.String.TextPleaseWait);
                            using (new ProgressView(this, pvTitle, pvdesc)) 
                            {
                                GoogleCloudMessage gcm = new GoogleCloudMessage();
                                resp = await v.EnterWaitingRoom(scheduledVisit.PatientVisitIdEncrypted, gcm.GetDeviceRegistrationId(), VideoManager.VideoPlatformVersion, UIHelper.VideoCapable(scheduledVisit, this), UIHelper.MicCapable(scheduledVisit, this), true);
                            }

                            if (resp != null)
                            {
                                if (resp.Successful)
                                {
                                    // After entering, visits already in the waiting room open the
                                    // waiting room screen and others the exam room.
                                    if (scheduledVisit.IsInWaitingRoom) {
                                        UIHelper.LaunchWaitingRoomActivity (this, v);
                                    } else {
                                        UIHelper.LaunchExamRoomActivity(this, v);	
                                    }

                                }
                                else
                                {
                                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleAlreadyConnected, resp.Messages);
                                }
                            }
                        }
                        else
                        {
                            // Send a request to determine connect conditions.
                            GetVisitRequest(scheduledVisit);
                        }
                    }
                    else
                    {
                        // The too-early alert is shown only for future visits; other visits
                        // outside the window get no message.
                        if (scheduledVisit.IsFutureVisit)
                        {
                            MessageAlert.ShowAlertOk(this, GetString(Resource.String.AlertTitleTooEarly),String.Format(GetString(Resource.String.TextTooEarly), User.Instance.GetScheduledVisitConnectDuration()));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Fetches the visit request on the UI thread under a progress view and, on success, starts
        /// the scheduled visit wizard with it; a failed response shows nothing.
        /// </summary>
        private void GetVisitRequest (PatientVisit pv)
        {
            RunOnUiThread (async () => {
                UpdateVisitRequestResponse resp;
                string pleaseWait = LocalizationExtensions.t(Localize.TextPleaseWait, this);
                using (new ProgressView (this, pleaseWait)) {
                    resp = await Visit.GetVisitRequest(pv.PatientVisitIdEncrypted);
                }

                if (resp.Successful) {
                    await UIHelper.StartScheduledVisitWizard (this, pv, resp.GetUpdateVisitRequestResponse);
                }
            });
        }

        /// <summary>
        /// Loads registration options on a worker thread behind a progress view, then opens
        /// DependentsActivity forced into adding a patient for the account holder; on error shows
        /// the server messages.
        /// </summary>
        void RetrievingAddPatientData()
        {
            // Created on the calling thread before the worker starts, and stopped on the UI thread
            // when the response arrives.
            var progress = new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleRetrievingRegistrationOptions, this), LocalizationExtensions.t(Localize.TextPleaseWait, this));

            System.Threading.ThreadPool.QueueUserWorkItem(async _ =>
            {
                var response = await PatientRegistration.Instance.GetRegistrationOptions();

                RunOnUiThread(() =>
                {
                    progress.Stop();

                    if (response.Successful)
                    {
                        // Marks the registration as being for the account holder before the
                        // add-patient screen opens.
                        PatientRegistration.Instance._registeringMyself = true;

                        var intent = new global::Android.Content.Intent(this, typeof(DependentsActivity));
                        intent.PutExtra(ApplicationSession.EXTRA_FORCE_ADD_PATIENT, true);
                        StartActivity(intent);

                        // Home finishes only when the user already has a patient record.
                        if (User.Instance.UserPatient != null)
                        {
                            Finish();
                        }
                    }
                    else
                    {
                        // On failure the user must dismiss the error first; Home then finishes
                        // only if a patient record exists.
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.TitleGenericError, response.Messages, () =>
                            {
                                if (User.Instance.UserPatient != null)
                                {
                                    // return to the calling activity, this was the first trip
                                    Finish();
                                }
                            });
                    }
                });

            });

        }


        #endregion Doctor on call and upcoming visit management

        /// <summary>
        /// Supplies one UpcomingVisitFragment per entry in the activity's _scheduledVisits; only
        /// the current page's fragment is resumed.
        /// </summary>
        private class UpcomingVisitFragmentAdapter : FragmentStatePagerAdapter
        {
            private HomeActivity _parent;

            /// <summary>
            /// Keeps the activity so the page count and items always come from its current visit
            /// list.
            /// </summary>
            public UpcomingVisitFragmentAdapter(
                AndroidX.Fragment.App.FragmentManager fm, HomeActivity parent) : base(fm, FragmentStatePagerAdapter.BehaviorResumeOnlyCurrentFragment )
            {
                _parent = parent;
            }

            public override AndroidX.Fragment.App.Fragment GetItem(int position)
            {
                // Builds a new fragment from the visit at this position in the activity's list.
                return new UpcomingVisitFragment(_parent._scheduledVisits[position]);
            }

            public override int Count
            {
                get
                {
                    // A null list counts as zero pages.
                    return _parent._scheduledVisits != null ? _parent._scheduledVisits.Count : 0;
                }
            }

            /// <summary>
            /// Needed to override! Ensures the visit to proper display when it has changed.
            /// </summary>
            /// <returns>Returns -2 to signal that the visit has changed to force a redraw.</returns>
            /// <param name="objectValue">Object value.</param>
            public override int GetItemPosition(Java.Lang.Object objectValue)
            {
                // PositionNone makes the pager drop and rebuild every page on
                // NotifyDataSetChanged, so changed visit data is redrawn.
                return PositionNone;
            }
        }
    }
}
