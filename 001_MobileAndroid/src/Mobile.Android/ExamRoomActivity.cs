/*
 * Runs a patient's visit screen, which has two modes in one layout: a waiting room with ads, queue
 * position, provider and participant panels, and an exam room with video tiles and call controls.
 * OnCreate reads the visit from the launching intent, builds a PatientExamRoom and picks the
 * starting mode. Once permissions are granted, InitializeVideo hooks the exam room's session
 * events to the handlers here. Remote media arriving while the waiting room shows switches to the
 * exam room. OnPause saves the video state, then pauses or disconnects and posts an ongoing
 * notification; OnResume restores it and resumes or reconnects, and a network receiver reconnects
 * after drops in the foreground.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using static Android.Net.Uri;

using AndroidX.Core.App;

using FFImageLoading;
using FFImageLoading.Views;

using Mobile.Android.CutomUI;
using Mobile.Android.HelperUtilities;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Android.Cloned;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;

using Newtonsoft.Json;

using Xamarin.Media;

namespace Mobile.Android {

	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
	public class ExamRoomActivity : AndroidX.AppCompat.App.AppCompatActivity, MediaPlayer.IOnErrorListener, MediaPlayer.IOnPreparedListener, CustomVideoView.IPlayPauseListener {
		/// <summary>
		/// Live video state. The session event handlers update it, OnPause copies it into
		/// _savedVideoState, and OnResume restores it from there.
		/// </summary>
		private DORVINIX.Mobile.Core.VideoActivityState _currentVideoState = new DORVINIX.Mobile.Core.VideoActivityState();

		/// <summary>
		/// Request codes passed to StartActivityForResult and matched again in OnActivityResult;
		/// the two values must stay distinct.
		/// </summary>
		private const int SELECT_PHOTO_FROM_GALLERY = 1;
		private const int TAKE_PHOTO_WITH_CAMERA = 2;

		/// <summary>
		/// Deserialized in OnCreate from the launching intent; almost every other member reads it.
		/// </summary>
		private Visit _visit;
		/// <summary>
		/// Set once in OnCreate: true only when the visit is in the waiting room and the user is
		/// not an invited participant. Later switches to the exam room do not change it; it only
		/// decides whether OnResume prompts about push notifications.
		/// </summary>
		private bool _isWaitingRoom;
		/// <summary>
		/// Copied from the advertisement response and read in OnPrepared to decide between playing
		/// the ad and showing its loading image.
		/// </summary>
		private bool _autoPlayAdVideo;
		private RelativeLayout _waitingRoomLayout = null;
		private LinearLayout _examRoomLayout = null;
		private Button _btnUploadPhoto = null;
		/// <summary>
		/// Increases on every photo-source choice and numbers the camera files;
		/// ConfigureWaitingRoomUI resets it to zero.
		/// </summary>
		private int _imageCount;
		private ProgressView _uploadPhotoProgressView;
		private ToggleButtonImages _btnVideo = null;
		private ToggleButtonImages _btnAudio = null;
		private Button _btnCamera = null;
		private Button _btnPhone = null;
		private ParticipantVideoView _localVideo;
		private ParticipantVideoView _remoteVideo;
		private ParticipantVideoView _thumbnailSelfVideo;
		private ParticipantVideoView _thumbnailFamilyVideo;
		private ParticipantVideoView _thumbnailProviderVideo;
		private TextView _lblStatus;
		private ImageView _imgSignal;
		private TextView _txtPatientsWaiting = null;
		private PatientExamRoom _patientExamRoom;
		/// <summary>
		/// Snapshot taken in OnPause. OnResume copies it back into _currentVideoState and clears
		/// it, so it is non-null only between a pause and the next resume.
		/// </summary>
		private DORVINIX.Mobile.Core.VideoActivityState _savedVideoState;
		private RelativeLayout _fragmentContainer;
		/// <summary>
		/// The pending end-call confirmation. While it is non-null, EndCallRequested and
		/// DoctorDisconnected return early. CleanClosedAlerts clears it once it stops showing, and
		/// a remote user connecting dismisses it.
		/// </summary>
		private Alert _closeAlert;
		/// <summary>
		/// Every alert passed to RegisterAlert, so CloseAllAlerts can dismiss them together;
		/// entries no longer showing are pruned on each register or remove.
		/// </summary>
		private List<Alert> _openedAlerts;
		private CustomVideoView _advertisementVideoView;
		private LinearLayout _llVideoViewContainer;
		private MediaController _mediaController;
		private ImageViewAsync _advertisementLoadingImage;
		private LinearLayout _advertisementContainer;
		private ImageButton _btnFragmentAction;
		private ImageButton _closeFragmentButton;
		/// <summary>
		/// Fragment now shown in the waiting room's fragment container. The close button reads it
		/// to go back from participant details to the list instead of closing the panel.
		/// </summary>
		private AndroidX.Fragment.App.Fragment _currentFragemnt;
		private ParticipantsFragment _fragmentParticipants;
		private ParticipantDetailsFragment _fragmentParticipantDetails;
		private ProviderBioFragment _fragmentProviderBio;
		private Java.IO.File _currentPhotoFile;
		/// <summary>
		/// True once the permission flow has completed, either at once in OnCreate or through
		/// OnRequestPermissionsResult. OnResume initializes video or shows denial alerts only after
		/// that, so nothing happens while the system permission dialog is up.
		/// </summary>
		private bool _permissionRequestFinished;
		/// <summary>
		/// Non-null only while the connectivity receiver is registered; the start and stop methods
		/// use the null check to stay idempotent.
		/// </summary>
		private NetworkStatusBroadcastReceiver _networkBroadcastReceiver;
		/// <summary>
		/// Keeps the first OnResume, which follows OnCreate, from also reconnecting the session.
		/// </summary>
		private bool _firstTimeInitialization = true;
		/// <summary>
		/// Set when a moderator drops the user; it suppresses starting the network monitor, so no
		/// reconnect is tried while the drop message shows.
		/// </summary>
		private bool _droppedByModerator;
		/// <summary>
		/// Set when OnPause itself disconnects the session, so the resulting disconnect event does
		/// not start the network monitor; OnResume clears it.
		/// </summary>
		private bool _disconnectedSessionInBackground = false;
		/// <summary>
		/// Makes the push-notification check run at most once per activity instance.
		/// </summary>
		private bool _promptedForPushNotifications;
		/// <summary>
		/// Last known camera capability, seeded from the visit. UpdateVisitResourceFlagsIfNecessary
		/// compares fresh checks against it and _micCapable to decide whether to tell the server.
		/// </summary>
		private bool _videoCapable;
		private bool _micCapable;
		private bool _videoConferenceStarted;
		/// <summary>
		/// Set while the user is confirming or carrying out an exit; when true, OnPause skips the
		/// ongoing-visit notification.
		/// </summary>
		private bool _leavingVisit;
		/// <summary>
		/// Set when a non-provider's media starts before the provider's, so the provider-ready
		/// prompt still shows when the provider later joins the running exam room.
		/// </summary>
		private bool _invitedParticipantConnectedBeforeProvider;

		/// <summary>
		/// Compares the encrypted visit id with the given one. Returns false when no visit or
		/// patient visit is loaded, so a null argument matches only a loaded visit whose id is also
		/// null.
		/// </summary>
		public bool IsForVisit(string patienVisitIdEncrypted) {
			bool result = false;
			if (_visit != null && _visit.PatientVisit != null) {
				result = _visit.PatientVisit.PatientVisitIdEncrypted == patienVisitIdEncrypted;
			}
			return result;
		}

		/// <summary>
		/// Builds the screen in a fixed order. The visit and exam room come first because the
		/// layout choice needs IsParticipant, and the buttons come before video because the local
		/// media handlers toggle them. Any exception sends the user back to login.
		/// </summary>
		protected override void OnCreate(Bundle savedInstanceState) {
			try {
				base.OnCreate(savedInstanceState);

				// Static event subscription; OnDestroy removes it so the static event does not
				// keep a destroyed activity alive.
				AppDialogActivity.OnDismissDialogsRequested += CloseAllAlerts;
				_openedAlerts = new List<Alert>();
				// Marks the app as being in the exam room and stops the shared timers; OnDestroy
				// clears the flag.
				HelperUtilities.ActivityManager.Instance.IsInExamRoom = true;
				HelperUtilities.ActivityManager.Instance.StopAllTimers(this);

				Intent visitData = Intent;
				// A missing or malformed extra throws here or on the next line, which lands in the
				// catch that returns to login.
				_visit = JsonConvert.DeserializeObject<Visit>(visitData.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT));
				_patientExamRoom = new PatientExamRoom(this, _visit.PatientVisit.PatientVisitIdEncrypted, VisitParticipantType.Patient);
				_patientExamRoom.Visit = _visit;
				if (_visit!= null) {
					_videoCapable = _visit.VideoCapable;
					_micCapable = _visit.MicCapable;
				}

				SetContentView(Resource.Layout.video_ui);
				_waitingRoomLayout = FindViewById<RelativeLayout>(Resource.Id.waiting_room_layout);
				_examRoomLayout = FindViewById<LinearLayout>(Resource.Id.exam_room_layout);

				// For example, a visit in the waiting room opened by the patient shows the waiting
				// room; the same visit opened by an invited participant goes straight to the exam
				// room.
				_isWaitingRoom = (_visit.PatientVisit.IsInWaitingRoom && !_patientExamRoom.IsParticipant);
				if (_isWaitingRoom) {
					_examRoomLayout.Visibility = ViewStates.Gone;
					ConfigureWaitingRoomUI();
				} else {
					_waitingRoomLayout.Visibility = ViewStates.Gone;
					// Only the exam room keeps the screen awake from the start; the waiting room
					// does so when it switches in ProcessRemoteMediaStartedEvent.
					KeepScreenOn();
				}

				_lblStatus = FindViewById<TextView>(Resource.Id.lblStatus);
				_lblStatus.Text = LocalizationExtensions.t(Localize.TextVideoStatusInitializing, this);
				_imgSignal = FindViewById<ImageView>(Resource.Id.imgSignal);
				// Shows the fair-quality signal icon as the initial indicator.
				SetSignalStrengthBackground(AndroidX.Core.Content.ContextCompat.GetDrawable(this, Resource.Drawable.qualityfair));

				_localVideo = FindViewById<ParticipantVideoView>(Resource.Id.local_video);
				_remoteVideo = FindViewById<ParticipantVideoView>(Resource.Id.remote_video);
				// Attaches connection, name and role overlays to each video view; among these
				// calls, only the self thumbnail passes true as the last argument.
				_remoteVideo.ConfigureOverlays(
					FindViewById<ImageView>(Resource.Id.remote_video_connection),
					FindViewById<TextView>(Resource.Id.remote_video_name_text),
					FindViewById<TextView>(Resource.Id.remote_video_role_text),
					false);

				_thumbnailSelfVideo = FindViewById<ParticipantVideoView>(Resource.Id.thumbnail_video_self);
				// The self thumbnail starts hidden; the exam room receives all five video views in
				// SetupVideoSession.
				_thumbnailSelfVideo.Visibility = ViewStates.Gone;
				_thumbnailSelfVideo.ConfigureOverlays(
					FindViewById<ImageView>(Resource.Id.thumbnail_video_self_connection),
					FindViewById<TextView>(Resource.Id.thumbnail_video_self_name_text),
					FindViewById<TextView>(Resource.Id.thumbnail_video_self_role_text),
					true);
				 _thumbnailFamilyVideo = FindViewById<ParticipantVideoView>(Resource.Id.thumbnail_video_family);
				 _thumbnailFamilyVideo.ConfigureOverlays(
					 FindViewById<ImageView>(Resource.Id.thumbnail_video_family_connection),
					 FindViewById<TextView>(Resource.Id.thumbnail_video_family_name_text),
					 FindViewById<TextView>(Resource.Id.thumbnail_video_family_role_text),
					 false);
 				_thumbnailProviderVideo = FindViewById<ParticipantVideoView>(Resource.Id.thumbnail_video_provider);
				_thumbnailProviderVideo.ConfigureOverlays(
					FindViewById<ImageView>(Resource.Id.thumbnail_video_provider_connection),
					FindViewById<TextView>(Resource.Id.thumbnail_video_provider_name_text),
					FindViewById<TextView>(Resource.Id.thumbnail_video_provider_role_text),
					false);

				// Must run before InitializeVideo: the local audio and video handlers toggle
				// _btnAudio and _btnVideo, which are assigned here.
				SetupExamButtons();

				// Phone visits for the patient skip video setup entirely; invited participants
				// always get it.
				if (_visit.IsVideoVisit || _patientExamRoom.IsParticipant) {
					// When this returns true, video starts now. Otherwise
					// OnRequestPermissionsResult finishes the flow and starts video if everything
					// was granted.
					if (PermissionManager.RequestNecessaryPermissions(this)) {
						_permissionRequestFinished = true;
						InitializeVideo();
					}
				}
			} catch (Exception ex) {
				// Any failure while building the screen logs the error, shows a toast and returns
				// to login with ClearTop and SingleTop, finishing this activity.
				Logger.Instance.Error(ex, "Failed to load exam room");
				Toast.MakeText(this, Resource.String.AlertMessageInvalidState, ToastLength.Long).Show();
				Intent intent = new Intent(this, typeof(LoginActivity));
				const ActivityFlags flags =
					ActivityFlags.ClearTop | ActivityFlags.SingleTop;
				intent.SetFlags(flags);
				StartActivity(intent);
				Finish();
			}
		}

		#region Helpers (Local and Shared)

		/// <summary>
		/// Adds an alert to the tracked list without duplicates and can also make it the close
		/// alert. A null alert is ignored, but closed alerts are pruned either way.
		/// </summary>
		private void RegisterAlert(Alert alert, bool setCloseAlert = false) {
			if (alert != null) {
				if (setCloseAlert) {
					_closeAlert = alert;
				}
				if (_openedAlerts != null && !_openedAlerts.Contains(alert)) {
					_openedAlerts.Add(alert);
				}
			}
			CleanClosedAlerts();
		}

		/// <summary>
		/// Dismisses the alert only if it is still showing, then prunes the tracked list.
		/// </summary>
		private void RemoveAlert(Alert alert) {
			if (alert != null && alert.IsShowing) {
				alert.Dismiss();
			}
			CleanClosedAlerts();
		}

		/// <summary>
		/// Runs when the static dismiss-dialogs event fires. It dismisses every tracked alert and,
		/// separately, the close alert, since that field can be set without going through the list.
		/// </summary>
		private void CloseAllAlerts() {
			if (_openedAlerts != null) {
				foreach (Alert alert in _openedAlerts) {
					alert.Dismiss();
				}
				if (_closeAlert != null && _closeAlert.IsShowing) {
					_closeAlert.Dismiss();
				}
			}
			CleanClosedAlerts();
		}

		/// <summary>
		/// Keeps the list limited to alerts still showing. Clearing _closeAlert once it closes is
		/// what lets EndCallRequested and DoctorDisconnected prompt again.
		/// </summary>
		private void CleanClosedAlerts() {
			if (_openedAlerts != null) {
				_openedAlerts.RemoveAll(i => {return !i.IsShowing;});
			}
			if (_closeAlert != null && !_closeAlert.IsShowing) {
				_closeAlert = null;
			}
		}

		/// <summary>
		/// If any participant is an external provider, the external message is used; otherwise the
		/// internal one. Both fall back to the localized doctor-is-ready text when the visit has no
		/// custom message, so the empty check only skips a configured empty message.
		/// </summary>
		private void DisplayExternalOrInternalProviderPrompt() {
			var prompt = "";

			if(_visit.Participants.Find(x => x.IsExternalProvider) != null){
				prompt = ExternalProviderPromptMsg();
			}
			else {
				prompt = InternalProviderPromptMsg();
			}

			if(!string.IsNullOrEmpty(prompt)) {
				RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleProviderReady, this), prompt), false);
			}
		}

		#endregion

		#region Lifecycle

		/// <summary>
		/// Runs on every return to the foreground. It clears the ongoing notification, may prompt
		/// about push notifications, restores the saved video state, then initializes, resumes or
		/// reconnects video, or explains which permissions are missing.
		/// </summary>
		protected override void OnResume() {
			base.OnResume();
			try {
				// Logged in its own try, so a failure here, such as a null visit, does not stop
				// the rest of the resume.
				_patientExamRoom.LogGenericVideoEvent("ExamRoomActivity::OnResume - Entering Foreground, Video Call = " + _visit.IsVideoVisit.ToString());
			} catch(Exception ex) {
				Logger.Instance.Error(ex, "ExamRoomActivity::OnResume, Visit null");
			}

			// Remove onging call notification.
			var nmService = GetSystemService(Context.NotificationService) as NotificationManager;
			// Cancels the notification OnPause posted and resets the shared id to zero, which
			// marks that none is outstanding.
			if (nmService != null && ZenraTiaApplication._ongoingVisitNotificationId != 0) {
				nmService.Cancel(ZenraTiaApplication._ongoingVisitNotificationId);
				ZenraTiaApplication._ongoingVisitNotificationId = 0;
				nmService.Cancel(10000);
			}

			// FOR PHONE VISITS CHECK PUSH NOTIFICATIONS DISABLED!
			PermissionManager.CheckPermissions permissions = PermissionManager.CheckPermissionAccess(this);
			if (_isWaitingRoom) {
				//If this is a phone visit or all permissions are granted, check for push notifications.
				if (_visit.PatientVisit.IsPhoneVisit || permissions == PermissionManager.CheckPermissions.GRANTED) {
					if (!_promptedForPushNotifications) {
						_promptedForPushNotifications = true;
						UIHelper.CheckPushNotificationsEnabled(
								this,
								_visit.PatientVisit.IsPhoneVisit
										? LocalizationExtensions.t(Localize.AlertMessageNotificationsDisabledPhoneVisit, this)
										: LocalizationExtensions.t(Localize.AlertMessageNotificationsDisabledVideoVisit, this));
					}
				}
			}
			if (_visit.IsVideoVisit || _patientExamRoom.IsParticipant) {
				if (permissions == PermissionManager.CheckPermissions.GRANTED) {
					Logger.Instance.Info("ExamRoomActivity: OnResume - Permissions Granted.");

					try {
						// Back in the foreground, so later disconnects should start the network
						// monitor again.
						_disconnectedSessionInBackground = false;
						if (_savedVideoState != null) {
							// Restores the pause snapshot. If OnPause disconnected, the snapshot
							// has IsConnected false, which steers the next step toward
							// reconnecting instead of resuming.
							_currentVideoState = new DORVINIX.Mobile.Core.VideoActivityState(_savedVideoState);
							_savedVideoState = null;
						}

						// Three cases. Not initialized and permissions done: initialize.
						// Initialized, connected and the video manager paused: resume,
						// re-publishing video only if it was published. Otherwise, on any later
						// resume with a network: reconnect, for example after OnPause disconnected
						// in the waiting room.
						if (!_currentVideoState.IsInitialized && _permissionRequestFinished) {	// Don't initialize now unless we are waiting for permissions to become available again
							InitializeVideo();
						} else if (_currentVideoState.IsInitialized && _currentVideoState.IsConnected && DORVINIX.Mobile.Core.VideoManager.Instance.VideoState == DORVINIX.Mobile.Core.VideoState.Paused) {
							DORVINIX.Mobile.Core.VideoManager.Instance.Resume(_currentVideoState.IsVideoPublished);
						} else if (!_firstTimeInitialization && NetworkConnectionManager.GetNetworkConnected(this)) {
							Logger.Instance.Info("OnResume ({0}) - Connecting Session...", _waitingRoomLayout.Visibility != ViewStates.Visible ? "Exam Room" : "Waiting Room");
							_lblStatus.Text = LocalizationExtensions.t(Localize.ExamRoomVideoStatusConnectingText, this);
							_patientExamRoom.ConnectVideoSession();
						}
					} catch (Exception ex) {
						Logger.Instance.Error(ex, "OnResume failed");
					}

					// From here on, OnResume may take the reconnect branch.
					_firstTimeInitialization = false;

					// With no network while the video manager still reports Connected, the monitor
					// waits for connectivity and then reconnects.
					if (!_droppedByModerator && !NetworkConnectionManager.GetNetworkConnected(this) && DORVINIX.Mobile.Core.VideoManager.Instance.VideoState == DORVINIX.Mobile.Core.VideoState.Connected) {
						Logger.Instance.Info("ExamRoomActivity:OnResume - StartNetworkStatusMonitor");
						StartNetworkStatusMonitor();
					}
				} else if (_permissionRequestFinished) {
					switch (permissions) {
					case PermissionManager.CheckPermissions.NO_CAMERA_READ_EXTERNAL_NO_WRITE_EXTERNAL_NO_RECORD_AUDIO:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleCameraMicStorageAccessDenied, this),
								LocalizationExtensions.t(Localize.TextCameraMicStorageVideoRequired, this));
						break;

					case PermissionManager.CheckPermissions.NO_RECORD_AUDIO_NO_CAMERA:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleMicAndCameraAccessDenied, this),
								LocalizationExtensions.t(Localize.TextMicAndCameraVideoRequired, this));
						break;

					case PermissionManager.CheckPermissions.NO_CAMERA_NO_WRITE_EXTERNAL:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleCameraAndStorageAccessDenied, this),
								LocalizationExtensions.t(Localize.TextCameraAndStorageVideoRequired, this));
						break;
					case PermissionManager.CheckPermissions.NO_RECORD_AUDIO_NO_READ_EXTERNAL_NO_WRITE_EXTERNAL:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleMicAndStorageAccessDenied, this),
								LocalizationExtensions.t(Localize.TextMicAndStorageVideoRequired, this));
						break;
					case PermissionManager.CheckPermissions.NO_CAMERA:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleCameraAccessDenied, this),
								LocalizationExtensions.t(Localize.TextCameraVideoRequired, this));
						break;
					case PermissionManager.CheckPermissions.NO_RECORD_AUDIO:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleMicrophoneRequired, this),
								LocalizationExtensions.t(Localize.TextMicrophoneVideoRequired, this));
						break;
					case PermissionManager.CheckPermissions.NO_WRITE_EXTERNAL:
						AlertMessagesForPermissions(this, LocalizationExtensions.t(Localize.AlertTitleStorageAccessDenied, this),
								LocalizationExtensions.t(Localize.TextStorageVideoRequired, this));
						break;
					}
				}
			}

			// Check if device has video and mic capabilities.
			UpdateVisitResourceFlagsIfNecessary();
		}

		/// <summary>
		/// Saves the video state, pauses a connected session and decides whether to drop it. In the
		/// exam room the session stays up only while remote parties are connected; in the waiting
		/// room it is always disconnected. An ongoing notification is then posted unless the user
		/// is leaving.
		/// </summary>
		protected override void OnPause() {
			base.OnPause();

			try {
				_patientExamRoom.LogGenericVideoEvent("ExamRoomActivity::OnPause - Entering Background, Video Call = " + _visit.IsVideoVisit.ToString() + GetVideoStateString(_currentVideoState));
			} catch(Exception ex) {
				Logger.Instance.Error(ex, "ExamRoomActivity::OnPause, Visit null");
			}

			try {
				// Snapshot is taken before any change below, so OnResume sees the state as it was
				// while in the foreground.
				_savedVideoState = new DORVINIX.Mobile.Core.VideoActivityState(_currentVideoState);
				if (_currentVideoState.IsInitialized && _currentVideoState.IsConnected) {
					DORVINIX.Mobile.Core.VideoManager.Instance.Pause();
				}

				bool bDoPhoneNotification = false;
				string notificationTitle;
				string notificationText;

				if (_waitingRoomLayout.Visibility != ViewStates.Visible) {
					if (_patientExamRoom != null) {
						// For example, with the provider still connected, the count is nonzero and
						// the session stays paused rather than disconnected, with the notification
						// reporting an ongoing call.
						bDoPhoneNotification = _patientExamRoom.RemotePartiesConnected() == 0;
					}
					notificationTitle = GetString(Resource.String.AlertMessageVideoCallOngoing);
					notificationText = GetOngoingCallProviderText();
				} else {
					bDoPhoneNotification = true;
					notificationTitle = GetString(Resource.String.TextVisitUnderway);
					notificationText = GetWaitingForProviderText();
				}

				if (bDoPhoneNotification) {
					// The monitor is stopped and the background flag set before disconnecting, so
					// the disconnect event does not start a reconnect while in the background.
					StopNetworkStatusMonitor();
					_disconnectedSessionInBackground = true;

					if (_patientExamRoom != null) {
						Logger.Instance.Info("OnPause ({0}) - Disconnecting Session...", _waitingRoomLayout.Visibility != ViewStates.Visible ? "Exam Room" : "Waiting Room");
						_patientExamRoom.DisconnectVideoSession();
					}
					// Marking the snapshot disconnected makes OnResume reconnect instead of trying
					// to resume a session that no longer exists.
					_savedVideoState.IsConnected = false;
				}

				// No notification while leaving the visit, or while the application reports a
				// remote notification being prepared.
				if (!_leavingVisit && !ZenraTiaApplication.RemoteNotificationIsPreparing) {
					ShowConnectedAudioSessionNotification(notificationTitle, notificationText);
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "OnPause failed");
			}
		}

		/// <summary>
		/// Marks the permission flow finished whatever the request code or results were, then
		/// starts video only if every permission is now granted.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string [] permissions, Permission [] grantResults) {
			_permissionRequestFinished = true;
			if (PermissionManager.CheckPermissionAccess(this) == PermissionManager.CheckPermissions.GRANTED) {
				InitializeVideo();
			}

			// Check if device has video and mic capabilities.
			UpdateVisitResourceFlagsIfNecessary();
		}

		#endregion

		#region Exam Room

		/// <summary>
		/// Wires the session, then processes any invited participant carried by the visit. Success
		/// clears it so a later re-initialization does not process it again; failure shows an error
		/// alert.
		/// </summary>
		private void InitializeVideo() {

			Logger.Instance.Info("ExamRoomActivity: Initializing Video");

			SetupVideoSession();

			if (_patientExamRoom != null) {
				_patientExamRoom.ProcessInvitedParticipant(_visit.CurrentInvitedParticipant, () => {
					_visit.CurrentInvitedParticipant = null;
				},
				msgs => {
					RegisterAlert(MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.ErrorTitleProcessingInvitedParticipant, msgs));
				});
			}
		}

		/// <summary>
		/// Wires the waiting room's action tiles and the fragment panel, then loads the provider
		/// text, queue position and ads.
		/// </summary>
		private void ConfigureWaitingRoomUI() {
			FindViewById<ImageButton>(Resource.Id.upload_photos_image).SetColorFilter(this, Resource.Color.icon_filter);
			FindViewById<LinearLayout>(Resource.Id.upload_photos_layout).Click += OnUploadPhotoClicked;

			FindViewById<ImageButton>(Resource.Id.exit_visit_image).SetColorFilter(this, Resource.Color.icon_filter);
			FindViewById<LinearLayout>(Resource.Id.exit_visit_layout).Click += OnExitClicked;

			ImageButton imgDoctorBio = FindViewById<ImageButton>(Resource.Id.doctor_bio_image);
			imgDoctorBio.SetColorFilter(this, Resource.Color.icon_filter);
			TextView lblDoctorBio = FindViewById<TextView>(Resource.Id.doctor_bio_text);
			FindViewById<LinearLayout>(Resource.Id.doctor_bio_layout).Click += OnDoctorBioClicked;
			// Unscheduled on-demand visits that can still be cancelled turn the provider tile into
			// a cancel button; OnDoctorBioClicked uses the same test to choose its behavior.
			if (_visit.PatientVisit != null && !_visit.PatientVisit.ScheduledStartDateTime.HasValue && _visit.PatientVisit.IsCancellableOnDemandVisit()) {
				imgDoctorBio.SetImageDrawable(GetDrawable(Resource.Drawable.exam_room_cancel));
				lblDoctorBio.Text = LocalizationExtensions.t(Localize.ButtonCancelVisit, this);
			}
			else {
				imgDoctorBio.SetImageDrawable(GetDrawable(Resource.Drawable.exam_room_provider));
				lblDoctorBio.Text = LocalizationExtensions.t(Localize.TitleProvider, this);
			}

			FindViewById<ImageButton>(Resource.Id.participants_image).SetColorFilter(this, Resource.Color.icon_filter);
			LinearLayout llParticipants = FindViewById<LinearLayout>(Resource.Id.participants_layout);
			llParticipants.Click += OnParticipantsClicked;
			// Participants can only be managed on video visits, so the tile is hidden otherwise.
			llParticipants.Visibility = _visit.IsVideoVisit ? ViewStates.Visible : ViewStates.Gone;

			FindViewById<ImageButton>(Resource.Id.call_back_image).SetColorFilter(this, Resource.Color.icon_filter);
			FindViewById<LinearLayout>(Resource.Id.call_back_layout).Click += OnCallbackNumberClicked;

			_txtPatientsWaiting = FindViewById<TextView>(Resource.Id.txtPatientsWaiting);
			_txtPatientsWaiting.Visibility = ViewStates.Gone;

			FindViewById<TextView>(Resource.Id.waiting_room_free_service).Text = string.Format(LocalizationExtensions.t(Localize.TextThanksForUsingFormat, this), LocalizationExtensions.t(Localize.TitleCompanyName, this));

			_advertisementContainer = FindViewById<LinearLayout>(Resource.Id.advertisement_container);
			_fragmentContainer = FindViewById<RelativeLayout>(Resource.Id.fragment_container);
			_closeFragmentButton = FindViewById<ImageButton>(Resource.Id.waiting_room_close_fragment_button);
			_closeFragmentButton.SetColorFilter(this, Resource.Color.green);
			// From participant details the button goes back to the list. From any other fragment
			// it closes the panel and shows the ads again.
			_closeFragmentButton.Click += (sender,e) => {
				if(_currentFragemnt == _fragmentParticipantDetails) {
					ShowFragmentContent(_fragmentParticipants, "Participants");
				} else {
					RemoveCurrentFragment();
					_fragmentContainer.Visibility = ViewStates.Gone;
					_btnFragmentAction.Visibility = ViewStates.Gone;
					_advertisementContainer.Visibility = ViewStates.Visible;
				}
			};
			_btnFragmentAction = FindViewById<ImageButton>(Resource.Id.waiting_room_fragment_action_button);
			_btnFragmentAction.SetColorFilter(this, Resource.Color.green);
			_btnFragmentAction.Visibility = ViewStates.Gone;
			_btnFragmentAction.Click += (sender, e) => {
				ShowParticipantDetails();
			};

			SetDoctor();

			// Queue position only means something for on-demand visits; scheduled visits keep the
			// counter hidden.
			if (!_visit.IsScheduledVisit) {
				GetPositionInQueue();
			} else {
				_txtPatientsWaiting.Visibility = ViewStates.Gone;
			}

			GetWaitingRoomAdvertisements();
			_imageCount = 0; // Reset our counter so our images start over at zero when a new wait room is started.
		}

		/// <summary>
		/// Fetches the waiting room ads and sets up the ad video and ad image. Because the async
		/// lambda starts on the UI thread, the code after the await also runs there and can touch
		/// views directly. A failed response leaves the ad views as they were.
		/// </summary>
		private void GetWaitingRoomAdvertisements() {
			RunOnUiThread(async () =>
			{
				GetAdvertisementsResponse resp = await _visit.GetWaitingRoomAdvertisements(_visit.PatientVisit.PatientVisitIdEncrypted);

				if (resp.Successful) {
					_llVideoViewContainer = FindViewById<LinearLayout>(Resource.Id.llVideoViewContainer);
					_advertisementVideoView = FindViewById<CustomVideoView>(Resource.Id.advertisement_video_view);
					_advertisementLoadingImage = FindViewById<ImageViewAsync>(Resource.Id.advertisement_loading_image);
					var viewAdImage = FindViewById<ImageViewAsync>(Resource.Id.ad_image);

					// No ad video, or a blank URL, hides the whole video container.
					if (_visit.AdVideo == null || String.IsNullOrWhiteSpace(_visit.AdVideo.Mp4Url)) {
						_llVideoViewContainer.Visibility = ViewStates.Gone;
					} else {
						try {
							if (!String.IsNullOrWhiteSpace(_visit.AdVideo.LoadingImageUrl)) {
								// Loads the still shown before playback with caching disabled;
								// once it loads, tapping it shows the media controls for five
								// seconds.
								ImageService.Instance.LoadUrl(_visit.AdVideo.LoadingImageUrl)
								.Success(
									// Logic after the image is set...
									(info, result) => {
										RunOnUiThread(()=>{
											// Show the media controls when the loading image is clicked.
											_advertisementLoadingImage.Click += (a, b) => {
												_mediaController.Show(5000);
											};
										});
									})
								.WithCache(FFImageLoading.Cache.CacheType.None)
								.Into(_advertisementLoadingImage);
							}

							Logger.Instance.Info("GetWaitingRoomAdvertisements - Ad MP4 URL = " + _visit.AdVideo.Mp4Url);

							// The error and prepared listeners are set before the URI, so
							// OnPrepared and OnError on this activity receive the player
							// callbacks; OnPrepared decides whether to auto-play.
							_autoPlayAdVideo = resp.ShouldVideoAutoPlay;
							global::Android.Net.Uri adVideoUri = global::Android.Net.Uri.Parse(_visit.AdVideo.Mp4Url);
							_advertisementVideoView.SetOnErrorListener(this);
							_advertisementVideoView.SetOnPreparedListener(this);
							_mediaController = new MediaController(this);
							_advertisementVideoView.SetMediaController(_mediaController);
							_advertisementVideoView.SetVideoURI(adVideoUri);
							_advertisementVideoView.SetPlayPauseListener(this);
						} catch (Exception ex) {
							// On failure the container becomes Invisible, which keeps its layout
							// space, rather than Gone.
							_llVideoViewContainer.Visibility = ViewStates.Invisible;
							Logger.Instance.Error("Error parsing waiting room video URL", ex);
						}
					}

					//IF we have a waiting room image, load it; if it also has a media URL, set the image to be
					//clickable and attach a handler.
					if (_visit.AdImage != null && !String.IsNullOrWhiteSpace(_visit.AdImage.ImageUrl)) {
						// The ad image is shown only after it loads. If it also has a media URL, a
						// tap asks for confirmation before leaving the app, and the link opens
						// only when some app can handle the view intent.
						Logger.Instance.Info("GetWaitingRoomAdvertisements - Ad image, URL = " + _visit.AdImage.ImageUrl);

						//Load image.
						ImageService.Instance.LoadUrl(_visit.AdImage.ImageUrl)
						.Success(
							// Logic after the image is set...
							(info, result) => {
								this.RunOnUiThread(() => {
									viewAdImage.Visibility = ViewStates.Visible;

									// Enable navigation to Ad's media URL.
									if (!String.IsNullOrWhiteSpace(_visit.AdImage.MediaUrl)) {
										viewAdImage.Clickable = true;
										viewAdImage.Click += (sender, e) => {
											RegisterAlert(MessageAlert.ShowAlertYesNo(this,
											                                          String.Format(LocalizationExtensions.t(Localize.AlertTitleLeaveAppFormat, this), LocalizationExtensions.t(Localize.TitleCompanyName, this)),
											                                          LocalizationExtensions.t(Localize.TextLeaveAppWarning, this),
											                                          () => {
												var uri = Parse(_visit.AdImage.MediaUrl);
												var intent = new Intent(Intent.ActionView, uri);

												// Open the webpage if there is an intent handler.
												if (intent.ResolveActivity(PackageManager) != null) {
													StartActivity(intent);
												}
												_closeAlert = null;
											},
											() => {
												_closeAlert = null;
											}));
										};
									}
								});
							})
						.WithCache(FFImageLoading.Cache.CacheType.None)
						.Into(viewAdImage);
					} else {
						//If not image or no media URL hide the image view.
						viewAdImage.Visibility = ViewStates.Gone;
					}
				}
			});
		}

		/// <summary>
		/// API 16 and later set the Background property; older versions fall back to the deprecated
		/// setter, with its obsolete warning (618) suppressed.
		/// </summary>
		private void SetSignalStrengthBackground(global::Android.Graphics.Drawables.Drawable bg) {
			if ((int)global::Android.OS.Build.VERSION.SdkInt >= 16) {
				_imgSignal.Background = bg;
			} else {
#pragma warning disable 618
				_imgSignal.SetBackgroundDrawable(bg);
#pragma warning restore 618
			}
		}

		private void SetDoctor() {
			TextView lblDoctorText = FindViewById<TextView>(Resource.Id.txtDoctor);
			lblDoctorText.Text = GetWaitingForProviderText();
		}

		/// <summary>
		/// With an assigned doctor, meaning a non-blank encrypted id, the doctor's trimmed display
		/// name goes into the format. Otherwise the localized first-available-provider text plus a
		/// period is used.
		/// </summary>
		private string GetWaitingForProviderText() {
			if (_visit != null && _visit.Doctor != null && !String.IsNullOrWhiteSpace(_visit.Doctor.DoctorIdEncrypted)) {
				return String.Format(LocalizationExtensions.t(Localize.TextWaitingForDoctormFormat, this), _visit.Doctor.DisplayName.Trim());
			} else {
				return String.Format(LocalizationExtensions.t(Localize.TextWaitingForDoctormFormat, this), LocalizationExtensions.t(Localize.TextFirstAvailableProvider, this) + ".");
			}
		}

		/// <summary>
		/// Same choice as GetWaitingForProviderText, but with the ongoing-call format used in the
		/// pause notification.
		/// </summary>
		private string GetOngoingCallProviderText() {
			if (_visit != null && _visit.Doctor != null && !String.IsNullOrWhiteSpace(_visit.Doctor.DoctorIdEncrypted)) {
				return String.Format(GetString(Resource.String.TextCallOngoingProviderFormat), _visit.Doctor.DisplayName.Trim());
			} else {
				return String.Format(GetString(Resource.String.TextCallOngoingProviderFormat), LocalizationExtensions.t(Localize.TextFirstAvailableProvider, this) + ".");
			}
		}

		/// <summary>
		/// Shows how many visits are ahead: 0 gives the next-patient text, 1 the one-patient text,
		/// and for example 3 fills 3 into the count format. It is hidden when the server says not
		/// to display it, and unchanged when the request fails.
		/// </summary>
		private void GetPositionInQueue() {
			if (_visit != null) {
				RunOnUiThread(async () => {
					GetAverageWaitTimeResponse resp = await Visit.GetAverageWaitTime(_visit.PatientVisit.PatientVisitIdEncrypted);
					if (resp.Successful) {
						if ( resp.AverageWaitTime != null && resp.AverageWaitTime.DisplayVisitsInQueueBeforeCurrentVisit ) {
							if (resp.AverageWaitTime.VisitsInQueueBeforeCurrentVisit == 0) {
								_txtPatientsWaiting.Text = LocalizationExtensions.t(Localize.TextNextPatient, this);
							}
							else if (resp.AverageWaitTime.VisitsInQueueBeforeCurrentVisit == 1) {
								_txtPatientsWaiting.Text = LocalizationExtensions.t(Localize.TextOnePatientInFront, this);
							}
							else {
								_txtPatientsWaiting.Text = String.Format(LocalizationExtensions.t(Localize.TextXPatientsInFrontFormat, this), resp.AverageWaitTime.VisitsInQueueBeforeCurrentVisit);
							}
							_txtPatientsWaiting.Visibility = ViewStates.Visible;
						} else {
							_txtPatientsWaiting.Visibility = ViewStates.Gone;
						}
					}
				});
			}
		}

		/// <summary>
		/// Opens a phone-number dialog prefilled with the visit's number. OK stays disabled until
		/// the text validates, is checked again when tapped, and updates the number under a
		/// progress view; failures show the returned messages.
		/// </summary>
		private void OnCallbackNumberClicked(object sender, EventArgs args) {
			try {
				AlertDialog.Builder alert = new AlertDialog.Builder(new ContextThemeWrapper(this, Resource.Style.ZenraTiaAlertDialogStyle));
				alert.SetTitle(LocalizationExtensions.t(Localize.TitleChangeVisitPhoneNumber, this));
				EditText input = new EditText(this) {
					InputType = global::Android.Text.InputTypes.ClassPhone
				};
				input.AddTextChangedListener(new PhoneNumberTextWatcher());

				if (_visit.PatientVisit != null) {
					input.Text = CommonFieldValidator.ParsePhoneNumber(_visit.PatientVisit.VisitPhoneNumber);
				}

				alert.SetView(input);

				InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);

				alert.SetPositiveButton(LocalizationExtensions.t(Localize.ButtonOk, this), async (sndr, e) => {
					imm.HideSoftInputFromWindow(input.WindowToken, HideSoftInputFlags.None);

					try {
						if (!Visit.ValidatePhoneNumber(input.Text, false).HasErrors()) {
							ServiceResponse resp;
							using (new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleUpdatingPhoneNumber, this), LocalizationExtensions.t(Localize.TextPleaseWait, this))) {
								resp = await _visit.UpdatePhoneNumber(_visit.PatientVisit.PatientVisitIdEncrypted, input.Text);
							}

							if (!resp.Successful) {
								RegisterAlert(MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.ErrorTitleProcessingInvitedParticipant, resp.Messages));
							}
						}
					} catch (Exception ex) {
						Logger.Instance.Error(ex, "On callback number changed failed");
					}
				});
				alert.SetNegativeButton(LocalizationExtensions.t(Localize.ButtonCancel, this), (sndr, e) => {
					imm.HideSoftInputFromWindow(input.WindowToken, HideSoftInputFlags.None);
				});
				AlertDialog dlg = alert.Create();
				dlg.Show();

				// Runs after Show because the dialog's buttons exist only once it is shown. The
				// text watcher then enables OK only for non-empty, valid numbers.
				dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
				input.TextChanged += (sndr, e) => {
					if (input.Text.Length > 0) {
						Util.Common.Validation.ValidationContainer valid = Visit.ValidatePhoneNumber(input.Text, false);
						dlg.GetButton((int)DialogButtonType.Positive).Enabled = !valid.HasErrors();
					} else {
						dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
					}
				};

				// Forces the soft keyboard open for the input; both buttons hide it again.
				imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Add other item failed");
			}
		}

		/// <summary>
		/// Creates the participants fragment once and wires its events once; later taps reuse it.
		/// The action button appears only while the fragment reports that participants can be
		/// invited.
		/// </summary>
		private void OnParticipantsClicked(object sender, EventArgs e) {
			try {
				if (_visit.Participants != null) {
					if (_fragmentParticipants == null) {
						_fragmentParticipants = new ParticipantsFragment();
						_fragmentParticipants.OnParticipantsChanged += (sndr, args) => {
							if (_fragmentParticipants.CanInviteParticipant) {
								_btnFragmentAction.Visibility = ViewStates.Visible;
							} else {
								_btnFragmentAction.Visibility = ViewStates.Gone;
							}
						};
						_fragmentParticipants.OnParticipantClicked += (snder, args) => {
							ShowParticipantDetails(args.Participant);
						};
						_fragmentParticipants.VisitIdEncrypted = _visit.PatientVisit.PatientVisitIdEncrypted;
					}

					ShowFragmentContent(_fragmentParticipants, "Participants");
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "On doctor bio click failed");
			}
		}

		/// <summary>
		/// For unscheduled cancellable on-demand visits, this asks for confirmation and cancels the
		/// visit, finishing the activity after the success alert. Otherwise it shows the provider
		/// bio.
		/// </summary>
		private void OnDoctorBioClicked(object sender, EventArgs e) {
			if ( _visit.PatientVisit != null) {
				if (!_visit.PatientVisit.ScheduledStartDateTime.HasValue && _visit.PatientVisit.IsCancellableOnDemandVisit()) {
					// Ask for confirmation before attempting to cancel the visit.
					_leavingVisit = true;
					RegisterAlert(MessageAlert.ShowAlertYesNo(this,
					GetString(Resource.String.AlertMessageConfirmed),
					GetString(Resource.String.AlertMessageWaitingRoomCancel),
					async () => {
						ServiceResponse resp;
						using (new ProgressView(this, GetString(Resource.String.AlertMessageCancelVisit),
							GetString(Resource.String.TextPleaseWait))) {
							resp = await Visit.CancelVisit(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.IsScheduledVisit);
						}
						if (resp.Successful) {
							Logger.Instance.Info("Visit canceled from waiting room.");
							RegisterAlert(MessageAlert.ShowAlertOk(this, Resource.String.TextVisitCanceled, Resource.String.AlertMessageUnscheduleSuccess,
									() => { Finish(); }));
						} else {
							RegisterAlert(MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.AlertMessageCancelVisitError, resp.Messages));
							_leavingVisit = false;
						}
					},
					null));
					return;
				}
			}


			try {
				// With no assigned doctor there is no bio to show, so a generic first-available
				// explanation appears instead.
				if(_visit.Doctor == null || string.IsNullOrWhiteSpace(_visit.Doctor.DoctorIdEncrypted)) {
					Alert alert = new Alert(this, LocalizationExtensions.t(Localize.TitleProviderBio, this), LocalizationExtensions.t(Localize.TextFirstAvailableBio, this));
					alert.SetPositiveButton(LocalizationExtensions.t(Localize.ButtonOk, this), null);
					alert.Show();

					RegisterAlert(alert);
				} else {
					if(_fragmentProviderBio == null) {
						// Created once with the doctor known at that moment and reused on later
						// taps.
						_fragmentProviderBio = new ProviderBioFragment(_visit.Doctor);
					}

					ShowFragmentContent(_fragmentProviderBio, "Provider Bio");
					_btnFragmentAction.Visibility = ViewStates.Gone;
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "On doctor bio click failed");
			}
		}

		/// <summary>
		/// A null participant, as from the action button, opens the details fragment for a new
		/// invite. The fragment is created once and then retargeted with SetParticipant; after an
		/// invite the view returns to a reloaded participant list.
		/// </summary>
		private void ShowParticipantDetails(VisitParticipant participant = null) {
			if (_fragmentParticipantDetails == null) {
				_fragmentParticipantDetails = new ParticipantDetailsFragment(_visit.PatientVisit.PatientVisitIdEncrypted, participant, true);
				_fragmentParticipantDetails.OnParticipantInvited += (sndr, args) => {
					ShowFragmentContent(_fragmentParticipants, "Participants");
					if (_fragmentParticipants != null) {
						_fragmentParticipants.ReloadParticipants();
					}
				};
			} else {
				_fragmentParticipantDetails.SetParticipant(participant);
			}

			_btnFragmentAction.Visibility = ViewStates.Gone;
			ShowFragmentContent(_fragmentParticipantDetails, "Participant Details");
		}

		/// <summary>
		/// Removes the shown fragment and forgets it; the close button calls this before hiding the
		/// panel.
		/// </summary>
		private void RemoveCurrentFragment() {
			if (_currentFragemnt != null) {
				AndroidX.Fragment.App.FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
				transaction.Remove(_currentFragemnt);
				transaction.Commit();
				_currentFragemnt = null;
			}
		}

		/// <summary>
		/// Pauses any ad, swaps the ads for the fragment panel and sets the title. Participant
		/// details get a back arrow, everything else a close icon. ExecutePendingTransactions
		/// applies the replace immediately instead of on a later pass.
		/// </summary>
		private void ShowFragmentContent(AndroidX.Fragment.App.Fragment fragment, string fragmentTitleText) {
			if (_advertisementVideoView != null) {
				_advertisementVideoView.Pause();
			}

			_fragmentContainer.Visibility = ViewStates.Visible;
			_advertisementContainer.Visibility = ViewStates.Gone;

			FindViewById<TextView>(Resource.Id.waiting_room_fragment_title).Text = fragmentTitleText;

			_currentFragemnt = fragment;
			if(fragment == _fragmentParticipantDetails) {
				_closeFragmentButton.SetImageResource(Resource.Drawable.ic_arrow_back);
			} else {
				_closeFragmentButton.SetImageResource(Resource.Drawable.ic_close);
			}
			AndroidX.Fragment.App.FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
			transaction.Replace(Resource.Id.fragment_container, fragment);
			transaction.Commit();
			SupportFragmentManager.ExecutePendingTransactions();
		}

		private void OnExitClicked(object sender, EventArgs e) {
			OnExitWaitingRoomRequested();
		}

		/// <summary>
		/// Sets _leavingVisit before asking, so a pause while the prompt shows posts no
		/// notification; choosing to stay clears it again.
		/// </summary>
		private void OnExitWaitingRoomRequested() {
			try {
				_leavingVisit = true;
				var title = GetString(Resource.String.AlertTitleLeaveWaitingRoom);
				var msg = GetString(Resource.String.TextLeaveWaitingRoomWarning);
				var yesButton = GetString(Resource.String.AlertButtonYesLeaveWaitingRoom);
				var noButton = GetString(Resource.String.AlertButtonNoStay);

				Alert alert = new Alert(this, title, msg);
				alert.SetPositiveButton(yesButton, async () => {await OnExitWaitingRoomConfirmed();});
				alert.SetNegativeButton(noButton, () => {
					_leavingVisit = false;
				});
				alert.Show();

				RegisterAlert(alert);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "On exit request failed");
			}
		}

		/// <summary>
		/// Refreshes the active visits under a progress view, then opens HomeActivity with ClearTop
		/// and SingleTop. If HomeActivity is already below this activity in the task, ClearTop also
		/// closes this one.
		/// </summary>
		private async Task OnExitWaitingRoomConfirmed() {
			Logger.Instance.Info("ExamRoomActivity::OnExitWaitingRoomConfirmed");
			try {
				using (new ProgressView(this, GetString(Resource.String.AlertTitleLeavingVisit), GetString(Resource.String.TextPleaseWait))) {
					await Visit.GetActiveVisits();
				}

				Intent intent = new Intent(this, typeof(HomeActivity));
				var flags =
					ActivityFlags.ClearTop |
					ActivityFlags.SingleTop;
				intent.SetFlags(flags);
				StartActivity(intent);
			} catch(Exception ex) {
				Logger.Instance.Error(ex, "On exit confirmed failed");
			}
		}

		protected override void OnRestart() {
			base.OnRestart();
		}

		protected override void OnStop() {
			base.OnStop();
		}

		protected override void OnStart() {
			base.OnStart();
		}

		/// <summary>
		/// Explains missing permissions; the positive button opens the app settings and Cancel just
		/// closes the alert.
		/// </summary>
		public void AlertMessagesForPermissions(Activity activity,string title, string messageVideoRequired) {
			Alert alert = new Alert(activity, title, messageVideoRequired);
			alert.SetPositiveButton(GetString(Resource.String.ButtonGoToPermissions), UIHelper.GoToSettings);
			alert.SetNegativeButton(GetString(Resource.String.ButtonCancel), null);
			alert.Show();

			RegisterAlert(alert);
		}

		#endregion

		#region Exam Room

		/// <summary>
		/// Posts the ongoing-visit notification shown while in the background; tapping it reopens
		/// this activity.
		/// </summary>
		private void ShowConnectedAudioSessionNotification(string notificationTitle, string notificationText) {
			Logger.Instance.Info("ExamRoomActivity - Showing Connection Audio Session Notification, notifText = " + notificationText);

			Intent intent = new Intent(this, typeof(ExamRoomActivity));
			// ClearTop with SingleTop brings back the running instance instead of stacking a new
			// one.
			var flags = ActivityFlags.ClearTop | ActivityFlags.SingleTop;
			intent.SetFlags(flags);

			PendingIntent chIntent = null;
			// API 31 and later require an explicit mutability flag on a PendingIntent; older
			// versions use UpdateCurrent.
			if ((int)Build.VERSION.SdkInt >= 31) {
				chIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.Mutable);
			}
			else {
				chIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);
			}

			NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this);
			notificationBuilder.SetOngoing(true);
			notificationBuilder.SetAutoCancel(true);
			notificationBuilder.SetContentIntent(chIntent);
			notificationBuilder.SetContentTitle(notificationTitle);
			notificationBuilder.SetSmallIcon(Resource.Drawable.notification_telrotixsmall);
			notificationBuilder.SetContentText(notificationText);
			notificationBuilder.SetLights(Color.Green.ToArgb(), 500, 3000);
			// Android 8 (API 26) and later need a channel id for the notification to be shown.
			if ((int)Build.VERSION.SdkInt >= 26) {
				notificationBuilder.SetChannelId(GetString(Resource.String.notification_channel_id));
			}

			var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
			if (notificationManager != null) {
				// The id comes from the current time in milliseconds cast to int and is stored in
				// a shared static, so OnResume and OnDestroy can cancel this exact notification.
				ZenraTiaApplication._ongoingVisitNotificationId = (int)new Java.Util.Date().Time;
				notificationManager.Notify(ZenraTiaApplication._ongoingVisitNotificationId, notificationBuilder.Build());
			}
		}

		/// <summary>
		/// Hands the layout's bottom bar and the five video views to the exam room and subscribes
		/// every session event to a handler here. It then checks hardware permissions, whose
		/// callback marks the video state initialized.
		/// </summary>
		private void SetupVideoSession() {
			try {
				_patientExamRoom.InitializeConstraints(FindViewById<LinearLayout>(Resource.Id.exam_room_bottom_bar));
				_patientExamRoom.InitializeParticipantVideoViews(_localVideo, _remoteVideo, _thumbnailSelfVideo, _thumbnailFamilyVideo, _thumbnailProviderVideo);
				_patientExamRoom.OnSessionConnected += HandleOnSessionConnected;
				_patientExamRoom.OnSessionConnectionFailed += HandleOnConnectionFailed;
				_patientExamRoom.OnSessionDisconnected += HandleOnSessionDisconnected;
				_patientExamRoom.OnSessionReconnecting += HandleOnSessionReconnecting;
				_patientExamRoom.OnSessionReconnected += HandleOnSessionReconnected;
				_patientExamRoom.OnLocalAudioStarted += HandleOnLocalAudioStarted;
				_patientExamRoom.OnLocalVideoStarted += HandleOnLocalVideoStarted;
				_patientExamRoom.OnLocalAudioStopped += HandleOnLocalAudioStopped;
				_patientExamRoom.OnLocalVideoStopped += HandleOnLocalVideoStopped;
				_patientExamRoom.OnRemoteUserConnected += HandleOnRemoteUserConnected;
				_patientExamRoom.OnRemoteUserDisconnected += HandleOnRemoteUserDisconnected;
				_patientExamRoom.OnRemoteAudioStarted += HandleOnRemoteAudioStarted;
				_patientExamRoom.OnRemoteVideoStarted += HandleOnRemoteVideoStarted;
				_patientExamRoom.OnModeratorMute += HandleOnModeratorMute;
				_patientExamRoom.OnModeratorUnmute += HandleOnModeratorUnmute;
				_patientExamRoom.OnModeratorDrop += HandleOnModeratorDrop;
				_patientExamRoom.OnParticipantUpdateFailed += HandleOnParticipantUpdateFailed;
				_patientExamRoom.OnMicrophoneRequired += HandleOnMicrophoneRequired;

				_patientExamRoom.CheckHardwarePermissions((bool micAllowed, bool cameraAllowed) => {
					_currentVideoState.IsInitialized = true;
					// A snapshot exists only between OnPause and OnResume. Refreshing it here
					// keeps OnResume from restoring a stale state that is not initialized and
					// initializing video a second time.
					if (_savedVideoState != null) {
						_savedVideoState = new DORVINIX.Mobile.Core.VideoActivityState(_currentVideoState);
					}
				});
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Setup video session failed");
			}
		}

		private void KeepScreenOn() {
			Window.AddFlags(WindowManagerFlags.KeepScreenOn);
		}

		/// <summary>
		/// Null when no visit or video provider is loaded; it is passed through to the session log.
		/// </summary>
		private string GetConferenceLoggingToken() {
			if (_visit == null || _visit.VideoProvider == null) {
				return null;
			}

			return _visit.VideoProvider.ConferenceLoggingToken;
		}

		/// <summary>
		/// On connect, this stops the network monitor, marks the state connected and logs the
		/// session on a background task. It then publishes camera and mic only if the exam room is
		/// showing and the exam room allows them.
		/// </summary>
		private void HandleOnSessionConnected(Object sender, EventArgs e) {
			StopNetworkStatusMonitor();
			_currentVideoState.IsConnected = true;
			_lblStatus.Text = LocalizationExtensions.t(Localize.TextVideoStatusConnected, this);
			if (_visit != null && _visit.PatientVisit != null) {
				Task.Factory.StartNew(() => UserAccount.LogVideoSessionMessage(_visit.PatientVisit.PatientVisitIdEncrypted, string.Format("Session Connected, Participant {0} - " + NetworkConnectionManager.GetNetworkConnectionType(this), _visit.PatientVisit.PatientVisitIdEncrypted), GetConferenceLoggingToken(), _visit.ParticipantToken));
			}

			if (_examRoomLayout.Visibility == ViewStates.Visible) {
				// Only publish audio and video if in exam room layout. Check ensures we don't publish audio and video when we're in the waiting room
				// In certain circumstances, such as returning to an active ongoing visit from the notification centre. In that case, we need to ensure
				// that audio or video is not published while catching up on the presence of participants.

				if (_patientExamRoom.CameraAllowed) {
					_patientExamRoom.StartVideo();
				}

				if (_patientExamRoom.MicAllowed) {
					_patientExamRoom.UnmuteAudio();
				}
			}
		}

		private void HandleOnConnectionFailed(Object sender, EventArgs e) {
			_currentVideoState.IsConnected = false;
			_lblStatus.Text = LocalizationExtensions.t(Localize.TextVideoStatusConnectionFailed, this);
		}

		/// <summary>
		/// Marks the state disconnected and shows a reconnecting or disconnected status depending
		/// on WillReconnect. The monitor is started only for foreground losses that were not a
		/// moderator drop.
		/// </summary>
		private void HandleOnSessionDisconnected(object sender, DORVINIX.Mobile.Core.SessionDisconnectedEventArgs e) {
			_currentVideoState.IsConnected = false;
			_lblStatus.Text = e.WillReconnect
								? LocalizationExtensions.t(Localize.TextVideoStatusReconnecting, this)
								: LocalizationExtensions.t(Localize.TextVideoStatusDisconnected, this);
			if (!_disconnectedSessionInBackground && !_droppedByModerator) {
				// When this event happens while in the foreground, this mean the network got lost. In this case,
				// we will start the network monitor (if necessary) to monitor network connectivity. When we detect
				// connectivity, we will then reconnect to the session.
				Logger.Instance.Info("ExamRoomActivity:HandleOnSessionDisconnected - StartNetworkStatusMonitor");
				StartNetworkStatusMonitor();
			}
		}

		private void HandleOnSessionReconnecting(object sender, EventArgs e) {
			_lblStatus.Text = LocalizationExtensions.t(Localize.TextVideoStatusReconnecting, this);
		}

		private void HandleOnSessionReconnected(object sender, EventArgs e) {
			_lblStatus.Text = LocalizationExtensions.t(Localize.TextVideoStatusConnected, this);
		}

		// Participant connected to ExamRoom
		private void HandleOnRemoteUserConnected(object sender, EventArgs e) {
			if (_closeAlert != null) {		// If provider is ready prompt open; this the invited participant provider connects before current participant
				_closeAlert.Dismiss();
				_closeAlert = null;
			}

			// Clear the status text.
			_lblStatus.Text = string.Empty;
		}

		// Participant disconnected to ExamRoom
		private void HandleOnRemoteUserDisconnected(Object sender, RemoteUserDisconnectedEventArgs args) {
			// Only the doctor leaving triggers the leave-call prompt; other participants leaving
			// change nothing here.
			if (args.DoctorDisconnected) {
				DoctorDisconnected();
			}
		}

		/// <summary>
		/// The four local media handlers keep the published flags in _currentVideoState and the
		/// toggle buttons in step with what is actually published; OnResume uses the video flag
		/// when resuming.
		/// </summary>
		private void HandleOnLocalAudioStarted(object sender, EventArgs e) {
			_currentVideoState.IsAudioPublished = true;
			_btnAudio.ToggleOn();
		}

		private void HandleOnLocalVideoStarted(object sender, EventArgs e) {
			_currentVideoState.IsVideoPublished = true;
			_btnVideo.ToggleOn();
		}

		private void HandleOnLocalAudioStopped(object sender, EventArgs e) {
			_currentVideoState.IsAudioPublished = false;
			_btnAudio.ToggleOff();
		}

		private void HandleOnLocalVideoStopped(object sender, EventArgs e) {
			_currentVideoState.IsVideoPublished = false;
			_btnVideo.ToggleOff();
		}

		// Shared functionality when provider or invited participant started audio or video
		private void ProcessRemoteMediaStartedEvent(bool providerMediaStarted, string participantName) {
			if (_waitingRoomLayout.Visibility == ViewStates.Visible) {			// Switch UI from waiting room to exam room
				Logger.Instance.Info("ExamRoomActivity::ProcessRemoteMediaStartedEvent for [{0}].  Showing exam room!", participantName);
				_waitingRoomLayout.Visibility = ViewStates.Gone;
				_examRoomLayout.Visibility = ViewStates.Visible;
				KeepScreenOn();							// Prevent device from falling asleep during session.

				// If ads are playing, stop playback.
				if (_advertisementVideoView != null) {
					_advertisementVideoView.Pause();
					_advertisementVideoView.Visibility = ViewStates.Gone;
				}

				string msg = String.Format(LocalizationExtensions.t(Localize.TextParticipantJoinedFormat, this), participantName);

				if (providerMediaStarted) {
					if (_visit.Participants.Find(x => x.IsExternalProvider) != null) {
						msg = ExternalProviderPromptMsg();
					}
					else {
						msg = InternalProviderPromptMsg();
					}
				}
				else {		// Participant is not the provider
					// For example, a family member's video arrives first, so this is set; when the
					// provider's media starts later, the else branch below shows the provider
					// prompt once and clears the flag.
					_invitedParticipantConnectedBeforeProvider = true;
				}

				RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleStartVideoCall, this), msg, () => {
					if (_patientExamRoom.CameraAllowed) {
						_patientExamRoom.StartVideo();
					}
					if (_patientExamRoom.MicAllowed) {
						_patientExamRoom.UnmuteAudio();
					}
				}));
			} else {
				if (providerMediaStarted) {								// New ExternalProvider or InternalProvider joined the video call
					if(_invitedParticipantConnectedBeforeProvider || _visit.PatientVisit.ShowProviderReadyPrompt) {
						// Display appropriate prompt when provider joins
						DisplayExternalOrInternalProviderPrompt();
						_invitedParticipantConnectedBeforeProvider = false;
						// Both flags are cleared, so the provider's audio and video events, which
						// both land here, produce a single prompt.
						_visit.PatientVisit.ShowProviderReadyPrompt = false;
					}
				}
			}
		}

		/// <summary>
		/// Uses the visit's custom external-provider message when it is non-null, otherwise the
		/// default doctor-is-ready text; an empty custom message is returned as is.
		/// </summary>
		private string ExternalProviderPromptMsg() {
			if (_visit.PatientExamDorvoraProviderOnDemandVisitMessage != null) {
				return _visit.PatientExamDorvoraProviderOnDemandVisitMessage;
			}

			return LocalizationExtensions.t(Localize.TextDoctorIsReady, this);
		}

		/// <summary>
		/// Same rule as ExternalProviderPromptMsg, using the internal-provider message.
		/// </summary>
		private string InternalProviderPromptMsg() {
			if (_visit.PatientExamClientProviderOnDemandVisitMessage != null) {
				return _visit.PatientExamClientProviderOnDemandVisitMessage;
			}

			return LocalizationExtensions.t(Localize.TextDoctorIsReady, this);
		}

		private void HandleOnRemoteAudioStarted(object sender, RemoteAudioStartedEventArgs args) {
			ProcessRemoteMediaStartedEvent(args.DoctorAudioStarted, args.ParticipantName);
		}

		private void HandleOnRemoteVideoStarted(object sender, RemoteVideoStartedEventArgs args) {
			ProcessRemoteMediaStartedEvent(args.DoctorVideoStarted, args.ParticipantName);
		}

		/// <summary>
		/// Mirrors a moderator mute or unmute on the audio toggle and tells the user.
		/// </summary>
		private void HandleOnModeratorMute(object sender, EventArgs e) {
			_btnAudio.ToggleOff();
			RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleAudioMuted, this), LocalizationExtensions.t(Localize.TextModeratorMute, this)));
		}

		private void HandleOnModeratorUnmute(object sender, EventArgs e) {
			_btnAudio.ToggleOn();
			RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleAudioUnmuted, this), LocalizationExtensions.t(Localize.TextModeratorUnmute, this)));
		}

		private void HandleOnModeratorDrop(object sender, EventArgs e) {
			Logger.Instance.Info("ExamRoomActivity::HandleOnModeratorDrop");
			// Both flags stay set, since the only way forward is OnConfirmEndEvisit after the drop
			// alert.
			_droppedByModerator = true;		// Set flag so exam room doesn't try to reconnect while the drop message is displayed.
			_leavingVisit = true;			// Set flag so exam room doesn't show connect to audio session notification (when leaving the app).
			// Participants and patients see different drop texts, but both leave through
			// OnConfirmEndEvisit.
			if (_patientExamRoom.IsParticipant) {
				RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleVisitEnded, this), LocalizationExtensions.t(Localize.TextModeratorDrop, this), async () => {await OnConfirmEndEvisit();}));
			} else {
				RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleVisitEnded, this), LocalizationExtensions.t(Localize.TextModeratorDropPatient, this), async () => {await OnConfirmEndEvisit();}));
			}
		}

		private void HandleOnParticipantUpdateFailed(object sender, ParticipantUpdateFailedEventArgs args) {
			RegisterAlert(MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.ErrorTitleProcessingInvitedParticipant, args.Messages));
		}

		private void HandleOnMicrophoneRequired(object sender, EventArgs e) {
			RegisterAlert(MessageAlert.ShowAlertOk(this, LocalizationExtensions.t(Localize.AlertTitleMicrophoneRequired, this), LocalizationExtensions.t(Localize.TextMicrophoneRequired, this)));
		}

		/// <summary>
		/// Shows the issue message in the status label while the issue is active and clears the
		/// label when it ends.
		/// </summary>
		private void HandleMediaIssue(object sender, MediaIssueEventArgs args) {
			if (args.Started) {
				_lblStatus.Text = args.Message;
			} else {
				_lblStatus.Text = String.Empty;
			}
		}

		/// <summary>
		/// Clears the exam-room flag, unregisters the network receiver, resets and tears down
		/// video, cancels any ongoing notification and drops the static event subscription before
		/// the base call.
		/// </summary>
		protected override void OnDestroy() {
			Logger.Instance.Info("ExamRoomActivity::OnDestroy");
			HelperUtilities.ActivityManager.Instance.IsInExamRoom = false;
			StopNetworkStatusMonitor();		// Unregister network connectivity listener.

			try {
				_currentVideoState.Reset();
				TeardownVideo();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Teardown video failed");
			}

			// Remove onging call notification.
			var nmService = GetSystemService(Context.NotificationService) as NotificationManager;
			if (nmService != null && ZenraTiaApplication._ongoingVisitNotificationId != 0) {
				nmService.Cancel(ZenraTiaApplication._ongoingVisitNotificationId);
				ZenraTiaApplication._ongoingVisitNotificationId = 0;
			}
			AppDialogActivity.OnDismissDialogsRequested -= CloseAllAlerts;

			base.OnDestroy();
		}

		/// <summary>
		/// Back in the waiting room asks whether to leave it; in the exam room it asks whether to
		/// end the call.
		/// </summary>
		public override void OnBackPressed() {
			try {
				if (_waitingRoomLayout.Visibility == ViewStates.Visible) {
					OnExitWaitingRoomRequested();
				} else {
					EndCallRequested();
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Back press failed");
			}
		}

		/// <summary>
		/// Destroys the video platform through the exam room; failures are logged, not thrown.
		/// </summary>
		private void TeardownVideo() {
			Logger.Instance.Info("Tearing down video session");

			try {
				if (_patientExamRoom != null) {
					_patientExamRoom.DestroyVideoPlatform();
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Teardown video failed.");
			}
		}

		/// <summary>
		/// Wires the exam room controls. Photo upload is enabled and wired only for the patient,
		/// never for invited participants.
		/// </summary>
		private void SetupExamButtons() {
			try {
				_btnVideo = FindViewById<ToggleButtonImages>(Resource.Id.videoButton);
				_btnVideo.SetToggleImages(Resource.Drawable.videoall_disable, Resource.Drawable.videoall);
				_btnVideo.Toggled += OnVideoClicked;

				_btnAudio = FindViewById<ToggleButtonImages>(Resource.Id.audioButton);
				_btnAudio.SetToggleImages(Resource.Drawable.audio_disable, Resource.Drawable.audio);
				_btnAudio.Toggled += OnAudioClicked;

				_btnCamera = FindViewById<Button>(Resource.Id.btnCamera);
				_btnCamera.Click += OnCameraClicked;

				_btnPhone = FindViewById<Button>(Resource.Id.btnPhone);
				_btnPhone.Click += OnPhoneClicked;

				_btnUploadPhoto = FindViewById<Button>(Resource.Id.btnUploadPhoto);

				if (_patientExamRoom != null && !_patientExamRoom.IsParticipant ) {
					_btnUploadPhoto.Click += OnUploadPhotoClicked;
					_btnUploadPhoto.Enabled = true;
				} else {
					_btnUploadPhoto.Enabled = false;
				}

			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Setup video buttons failed");
			}
		}

		private void OnPhoneClicked(object sender, EventArgs e) {
			try {
				EndCallRequested();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Phone click failed");
			}
		}

		/// <summary>
		/// Asks for confirmation before ending the call. An existing close alert makes this return,
		/// so repeated taps do not stack prompts. The alert is registered as the close alert, and
		/// cancelling removes it and clears _leavingVisit.
		/// </summary>
		private void EndCallRequested() {
			try {
				if (_closeAlert != null) {
					return;
				}

				_leavingVisit = true;

				string title = GetString(Resource.String.TitleEndDorvoraCall);
				string msg = GetString(Resource.String.AlertMessageEndVideoCallConfirm);
				string positiveButton = GetString(Resource.String.TextEndVisit);
				string negativeButton = GetString(Resource.String.AlertButtonCancel);
				Alert alert = new Alert(this, title, msg);

				alert.SetPositiveButton(positiveButton, async () => {
					await OnConfirmEndEvisit();
				});
				alert.SetNegativeButton(negativeButton, () => {
					RemoveAlert(alert);
					_leavingVisit = false;
				});
				alert.Show();

				RegisterAlert(alert, true);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "End call failed");
			}

		}

		/// <summary>
		/// Offers to end the visit after the doctor leaves, skipped while an end-call prompt is
		/// open. It is registered as an ordinary alert, so it does not itself block a later
		/// end-call prompt.
		/// </summary>
		private void DoctorDisconnected() {
			try {
				if (_closeAlert != null) {
					return;
				}

				_leavingVisit = true;
				string title = GetString(Resource.String.AlertDoctorLeftCallTitle);
				string msg = GetString(Resource.String.AlertDoctorLeftCallMessage);
				string positiveButton = GetString(Resource.String.TextEndVisit);
				string negativeButton = GetString(Resource.String.AlertButtonCancel);
				Alert alert = new Alert(this, title, msg);

				alert.SetPositiveButton(positiveButton, async () => {
					await OnConfirmEndEvisit();
				});
				alert.SetNegativeButton(negativeButton, () => {
					RemoveAlert(alert);
					_leavingVisit = false;
				});
				alert.Show();

				RegisterAlert(alert);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Doctor disconnect failed");
			}
		}

		private void OnCameraClicked(object sender, EventArgs e) {
			try {
				_patientExamRoom.ToggleCamera();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Camera click failed");
			}
		}

		/// <summary>
		/// Participants go to the completion screen with their participant token. Patients refresh
		/// their active visits and return home. Either way the activity finishes unless an
		/// exception is thrown first.
		/// </summary>
		private async Task OnConfirmEndEvisit() {
			try {
				if (_patientExamRoom.IsParticipant) {
					StartActivity(new Intent(this.ApplicationContext, typeof(ExamCompleteActivity)).PutExtra(ApplicationSession.EXTRA_NOTIF_PARTICIPANT_TOKEN, _visit.ParticipantToken));
				} else {
					string title = GetString(Resource.String.TextLeavingVisit);
					string msg = GetString(Resource.String.TextPleaseWait);
					using (new ProgressView(this, title, msg)) {
						await Visit.GetActiveVisits();
					}
					Intent intent = new Intent(this, typeof(HomeActivity));
					var flags =
						ActivityFlags.ClearTop |
						ActivityFlags.SingleTop;
					intent.SetFlags(flags);
					StartActivity(intent);
				}

				Finish();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Confirm end visit failed");
			}
		}

		private void OnAudioClicked(ToggleButtonImages sender) {
			try {
				_patientExamRoom.ToggleAudio();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Audio click failed");
			}
		}

		private void OnVideoClicked(ToggleButtonImages sender) {
			try {
				_patientExamRoom.ToggleVideo();
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Video click failed");
			}
		}

		/// <summary>
		/// Offers gallery at index 0 and camera at index 1, which OnImageUploadTypeSelected matches
		/// by position; the positive button only cancels.
		/// </summary>
		private void OnUploadPhotoClicked(object sender, EventArgs e) {
			try {
				string[] items = new string[] { Resources.GetString(Resource.String.TextSelectPhotoFromGallery), Resources.GetString(Resource.String.TextTakePhotoWithCamera) };

				Alert alert = new Alert(this, Resources.GetString(Resource.String.TitleChoosePhotoSource));
				alert.SetPositiveButton(Resources.GetString(Resource.String.TextCancel), null);
				alert.SetItems(items, new EventHandler<DialogClickEventArgs>(OnImageUploadTypeSelected));
				alert.Show();

				RegisterAlert(alert);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "On upload photo failed");
			}
		}

		/// <summary>
		/// Increases the counter on every choice, so camera files get distinct names: the second
		/// choice writes EvisitPhoto_2.jpg. Without camera permission it only requests it and
		/// returns, so the user has to choose again afterwards.
		/// </summary>
		void OnImageUploadTypeSelected(object sender, DialogClickEventArgs e) {
			try {
				_imageCount++;
				MediaPicker mediaPicker = new MediaPicker(this);

				if (e.Which == 0) {
					Intent intent = mediaPicker.GetPickPhotoUI();
					StartActivityForResult(intent, SELECT_PHOTO_FROM_GALLERY);
				} else {
					if (!mediaPicker.IsCameraAvailable) {
						Logger.Instance.Warn("No camera available");
					} else {
						var permissions = PermissionManager.CheckCameraPermissionsAccess(this);
						if (permissions == PermissionManager.CheckCameraPermissions.CAMERA_PERMISSION_NOT_GRANTED) {
							PermissionManager.RequestCameraPersmissions(this);
						} else
						{
							_currentPhotoFile = new Java.IO.File(FileUtil.GetDorvoraDocumentsDir(this), $"EvisitPhoto_{_imageCount}.jpg");
							Intent mediaIntent = FileUtil.CreateImageCaptureIntent(this, _currentPhotoFile);
							StartActivityForResult(mediaIntent, TAKE_PHOTO_WITH_CAMERA);
						}
					}
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Image upload type selected failed");
			}
		}

		void OnImageUploadTypeCanceled(object sender, DialogClickEventArgs e) {
		}

		/// <summary>
		/// Turns a successful gallery pick or camera capture into a size-bounded bitmap and uploads
		/// it on a background task. The progress view is created here and disposed by UploadPhoto.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) {
			try {
				base.OnActivityResult(requestCode, resultCode, data);
				if (resultCode == Result.Ok) {
					Bitmap bitmap = null;
					switch (requestCode) {
						case SELECT_PHOTO_FROM_GALLERY:
							Task<MediaFile> result = data.GetMediaFileExtraAsync(this);
							// Blocks until the picked media file is resolved, so its path can be
							// decoded immediately.
							result.Wait();
							bitmap = LoadBitmapFromFile(result.Result.Path);
							break;
						case TAKE_PHOTO_WITH_CAMERA:
							if (_currentPhotoFile != null) {
								bitmap = LoadBitmapFromFile(_currentPhotoFile.Path);
							}
							break;

						default:
							Logger.Instance.Warn("ExamRoomActivity::OnActivityResult - Unhandled requestCode = " + requestCode.ToString());
							break;
					}
					if (bitmap != null) {
						_uploadPhotoProgressView = new ProgressView(this, GetString(Resource.String.AlertTitleUploadingPhoto),
							GetString(Resource.String.TextUploadingPhotoPleaseWait));
						Task.Factory.StartNew(() => UploadPhoto(bitmap));
					}
				}
				// Runs for every camera result, successful or not, and toggles the exam room's
				// camera twice in a row.
				if (requestCode == TAKE_PHOTO_WITH_CAMERA) {
					Logger.Instance.Info("ExamRoomActivity::OnActivityResult - Toggle Camera Hack!");
					_patientExamRoom.ToggleCamera();
					_patientExamRoom.ToggleCamera();
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Upload photo failed");
			}
		}

		/// <summary>
		/// Decodes within the visit's maximum upload width and height; any failure is logged and
		/// returns null, which skips the upload.
		/// </summary>
		private Bitmap LoadBitmapFromFile(string path) {
			try {
				int maxWidth = (int)Visit.MAX_PHOTO_UPLOAD_WIDTH;
				int maxHeight = (int)Visit.MAX_PHOTO_UPLOAD_HEIGHT;

				return ImageLoader.DecodeFromFile(path, maxWidth, maxHeight);
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Load bitmap from file failed");
				return null;
			}
		}

		/// <summary>
		/// Compresses the bitmap and uploads it for the current visit, then closes the progress
		/// view and reports the outcome on the UI thread. A null response shows a generic upload
		/// error; otherwise success or the returned messages are shown.
		/// </summary>
		private async Task UploadPhoto(Bitmap bitmap) {
			try {
				byte[] pngAry = ImageLoader.CompressToByteAry(bitmap);

				if (_visit != null && _visit.PatientVisit != null) {
					PatientVisitImageListResponse uploadImageResponse = await _visit.UploadPatientVisitImage(_visit.PatientVisit.PatientVisitIdEncrypted, pngAry);
					RunOnUiThread(() => {
						if (_uploadPhotoProgressView != null) {
							_uploadPhotoProgressView.Dispose();
							_uploadPhotoProgressView = null;
						}

						if (uploadImageResponse == null) {
							RegisterAlert(MessageAlert.ShowAlertOk(this, "", Resources.GetString(Resource.String.AlertMessageUploadError)));
						}
						else {
							if (uploadImageResponse.Successful) {
								var title = GetString(Resource.String.AlertTitleUploadSuccessful);
								var msg = GetString(Resource.String.AlertMessageUploadPhotoSuccess);
								var alert = new Alert(this, title, msg);
								alert.Show();

								RegisterAlert(alert);
							} else {
								RegisterAlert(MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.AlertTitleNotUploaded, uploadImageResponse.Messages));
							}
						}
					});
				}
				else {
					if (_uploadPhotoProgressView != null) {
						_uploadPhotoProgressView.Dispose();
						_uploadPhotoProgressView = null;
					}
				}
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "Error while attempting to upload image");
				RunOnUiThread(() => {
					if (_uploadPhotoProgressView != null) {
						_uploadPhotoProgressView.Dispose();
						_uploadPhotoProgressView = null;
					}
				});
			}
		}

		/// <summary>
		/// Returning true tells the media player the error is handled, so the video view shows no
		/// error dialog of its own.
		/// </summary>
		public bool OnError(MediaPlayer mp, MediaError what, int extra) {
			Logger.Instance.Error("Media player error: {0}", what.ToString());
			return true;
		}

		//Configure media controls to auto hide after 3 seconds.
		//Cannot be sure when controls are shown - this allows us to control behavior.
		public void OnPrepared(MediaPlayer mp) {
			// Acts only while the exam room is hidden, so an ad finishing preparation after the
			// switch is not shown. It auto-plays only when the ad response allowed it and the
			// application reports the exam room active; otherwise it shows any loading image and
			// rewinds to the start.
			if (_llVideoViewContainer != null && _examRoomLayout.Visibility != ViewStates.Visible) {
				FindViewById<TextView>(Resource.Id.waiting_room_free_service).Visibility = ViewStates.Gone;

				_llVideoViewContainer.Visibility = ViewStates.Visible;
				if (_mediaController != null) {
					_mediaController.Show(3000);
				}
				try {
					if (_autoPlayAdVideo && ZenraTiaApplication.IsExamRoomActive) {
						Logger.Instance.Info("Starting advertisement video!");
						mp.Start();
					} else {
						//If there is a loading image, prepare for it to be shown.
						if (_visit.AdVideo != null && !String.IsNullOrWhiteSpace(_visit.AdVideo.LoadingImageUrl)) {
							_advertisementLoadingImage.Visibility = ViewStates.Visible;
						}

						mp.SeekTo(0);
					}
				} catch (Exception ex) {
					Logger.Instance.Error(ex, "OnPrepared - Unable to start/seek media player for ad video!");
				}
			}
		}

		/// <summary>
		/// Hides the loading image as soon as playback starts.
		/// </summary>
		public void OnPlayVideo() {
			_advertisementLoadingImage.Visibility = ViewStates.Gone;
		}

		public void OnPauseVideo() { }

		/// <summary>
		/// Builds a log suffix from the video state flags; phone communication, or a null state,
		/// gives an empty string.
		/// </summary>
		private string GetVideoStateString(DORVINIX.Mobile.Core.VideoActivityState _videoState) {
			string strReturn = "";

			if (!_visit.IsCommunicationMethodPhone && _videoState != null) {
				strReturn = string.Format(" [Current Video State [IsInitialized[{0}], IsConnected[{1}], IsVideoPublished[{2}], IsAudioPublished[{3}], ScopeId[{4}]]", _videoState.IsInitialized, _videoState.IsConnected, _videoState.IsVideoPublished, _videoState.IsAudioPublished, _videoState.ScopeId);
			}
			return strReturn;
		}

		// Register network listener after session disconnection, when we are in foreground.
		// Once the network comes back, we can try connecting to the session again.
		private void StartNetworkStatusMonitor() {
			// Registers on the application context rather than this activity; the null check means
			// repeated starts register only once.
			if (_networkBroadcastReceiver == null) {
				Logger.Instance.Info("ExamRoomActivity::StartNetworkStatusMonitor Register for network connectivity.");
				_networkBroadcastReceiver = new NetworkStatusBroadcastReceiver();
				_networkBroadcastReceiver.ConnectionStatusChanged += this.OnNetworkStatusChanged;
				var networkChangedFilter = new IntentFilter(ConnectivityManager.ConnectivityAction);
				global::Android.App.Application.Context.RegisterReceiver(_networkBroadcastReceiver, networkChangedFilter);
			}
		}

		/// <summary>
		/// Unregisters and detaches the handler, then clears the field so a later start registers
		/// again.
		/// </summary>
		private void StopNetworkStatusMonitor() {
			if (_networkBroadcastReceiver != null) {
				Logger.Instance.Info("ExamRoomActivity::StopNetworkStatusMonitor Unregister for network connectivity.");
				global::Android.App.Application.Context.UnregisterReceiver(_networkBroadcastReceiver);
				_networkBroadcastReceiver.ConnectionStatusChanged -= this.OnNetworkStatusChanged;
				_networkBroadcastReceiver = null;
			}
		}

		/// <summary>
		/// Reconnects only when the network is back, the application reports the exam room active
		/// and the video manager still reports Connected; otherwise it only logs.
		/// </summary>
		private void OnNetworkStatusChanged(object sender, EventArgs e) {
			if (NetworkConnectionManager.GetNetworkConnected(this)) {
				Logger.Instance.Info("ExamRoomActivity::OnNetworkStatusChanged Connected!");
				if (_patientExamRoom != null && ZenraTiaApplication.IsExamRoomActive) {
					Logger.Instance.Info("ExamRoomActivity::OnNetworkStatusChanged - In the foreground");
					if (DORVINIX.Mobile.Core.VideoManager.Instance.VideoState == DORVINIX.Mobile.Core.VideoState.Connected) {
						// In the foreground and we have a session already, connect to the video session again.
						Logger.Instance.Info("ExamRoomActivity::OnNetworkStatusChanged - In the foreground, connecting to session!");
						_patientExamRoom.LogGenericVideoEvent("ExamRoomActivity::OnNetworkStatusChanged - In the foreground, connecting to session!");
						_patientExamRoom.ConnectVideoSession();
					}
				} else {
					Logger.Instance.Info("ExamRoomActivity::OnNetworkStatusChanged - In the background, not going to connect to session!");
				}
			} else {
				Logger.Instance.Info("ExamRoomActivity::OnNetworkStatusChanged Disconnected!");
			}
		}

		/// <summary>
		/// Checks camera and mic access and, when either differs from the last known value, reports
		/// the new capabilities to the server on the thread pool, but only for the patient. The new
		/// values are stored either way, so each change is reported once.
		/// </summary>
		private void UpdateVisitResourceFlagsIfNecessary() {
			bool micCapable;
			bool videoCapable;

			try {
				// This method checks video capabilities at a high level, make sure at least 1 camera is available.
				videoCapable = DORVINIX.Mobile.Core.VideoManager.Instance.CheckCameraAccess(this);
				// This method checks if mic capabilities are available.
				micCapable = DORVINIX.Mobile.Core.VideoManager.Instance.CheckMicrophoneAccess(this);

				Logger.Instance.Debug("ExamRoomActivity:UpdateVisitResourceFlagsIfNecessary - videoCapable = " + videoCapable.ToString() +
					"  micCapable = " + micCapable.ToString() + "  visit videoCapable = " + _visit.VideoCapable.ToString() +
					"  visit micCapable = " + _visit.MicCapable.ToString());

				// For example, revoking the camera in settings makes videoCapable false while
				// _videoCapable is still true, which triggers one update on the next resume.
				if (_videoCapable != videoCapable || _micCapable != micCapable) {
					if (!_patientExamRoom.IsParticipant) {
						System.Threading.ThreadPool.QueueUserWorkItem(async x => {
							var resp = await Visit.UpdateHardwareCapabilities(_visit.PatientVisit.PatientVisitIdEncrypted, DORVINIX.Mobile.Core.VideoManager.VideoPlatformVersion, micCapable, true, videoCapable);
							if (!resp.Successful) {
								Logger.Instance.Warn("ExamRoomActivity:UpdateVisitResourceFlagsIfNecessary - Failed to upate resource flags on the server.");
							} else {
								Logger.Instance.Warn("ExamRoomActivity:UpdateVisitResourceFlagsIfNecessary - Resource flags updated successfully.");
							}
						});
					}
				}
				_videoCapable = videoCapable;
				_micCapable = micCapable;
			} catch (Exception ex) {
				Logger.Instance.Error(ex, "ExamRoomActivity:UpdateVisitResourceFlagsIfNecessary - Failed to upate resource flags on the server.");
			}
		}

		/// <summary>
		/// Not exported and registered only in code. Every connectivity broadcast raises
		/// ConnectionStatusChanged without checking what changed; the activity checks the actual
		/// network state itself.
		/// </summary>
		[global::Android.Content.BroadcastReceiver(Exported = false)]
		public class NetworkStatusBroadcastReceiver : BroadcastReceiver {
			public event EventHandler ConnectionStatusChanged;

			public override void OnReceive(Context context, Intent intent) {
				// Process the network status change.
				if (ConnectionStatusChanged != null) {
					ConnectionStatusChanged(this, EventArgs.Empty);
				}
			}
		}

		#endregion
	}
}
