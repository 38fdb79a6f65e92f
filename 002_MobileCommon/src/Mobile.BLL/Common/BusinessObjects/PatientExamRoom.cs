/*
 * Runs the video exam room for one visit on Android. It gives each visit participant a video view,
 * keyed by that participant's video ID, and picks between a one-to-one layout and a multiparty
 * layout with thumbnails. It also passes callbacks from the shared VideoManager.Instance engine on
 * to its own events, mostly on the UI thread. Callers set Visit, call InitializeConstraints and
 * InitializeParticipantVideoViews, then CheckHardwarePermissions, which starts the platform once
 * both mic and camera are allowed. The platform-ready handler then connects the session, and
 * DestroyVideoPlatform removes every engine subscription. Session and media events are also
 * reported to a server log in background tasks.
 */
#region Namespaces

using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Hardware;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using DORVINIX.Mobile.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Timers;
#endregion

namespace Mobile.BLL.Common.BusinessObjects
{
    /// <summary>
    /// One instance holds the view map, the pool of spare views and the current user's video ID for
    /// a single visit. All of its handlers read that shared state, and most change it only inside
    /// RunOnUiThread blocks.
    /// </summary>
    public class PatientExamRoom
    {

        #region Declarations
        //--------------------------------------------------
        //
        //  Declarations
        //
        //--------------------------------------------------  

        #region Private Variables
        private IDictionary<string, DORVINIX.Mobile.Core.BaseVideoView> _participantVideoViews = new Dictionary<string, DORVINIX.Mobile.Core.BaseVideoView>();
        /// <summary>
        /// Pool of views not yet given to a remote participant. InitializeParticipantVideoViews
        /// pushes the provider thumbnail, then the family thumbnail, then the main remote view, so
        /// pops hand them out in reverse order. The first remote participant gets the main remote
        /// view, the second the family thumbnail, and the third the provider thumbnail. Views freed
        /// by participants who leave are pushed back, so the next newcomer reuses them first.
        /// </summary>
        private System.Collections.Generic.Stack<DORVINIX.Mobile.Core.BaseVideoView> _invitedParticipantVideoViews = new Stack<DORVINIX.Mobile.Core.BaseVideoView>(2);

        /// <summary>
        /// The activity that owns the views. It is used for RunOnUiThread, permission checks,
        /// display metrics, localized text and the engine's platform setup.
        /// </summary>
        private global::Android.App.Activity _context;

        /// <summary>
        /// Row that holds the multiparty thumbnails. It is made visible only when the visit has
        /// more than two participants and set to Gone otherwise.
        /// </summary>
        private LinearLayout _thumbnailLayout;

        /// <summary>
        /// The visit whose participants, video provider credentials and participant token drive
        /// every lookup and server call here. Many handlers dereference it without a null check, so
        /// it must be set before the platform starts.
        /// </summary>
        private Visit _visit;
        /// <summary>
        /// The two large views. The remote view is also the fixed target of SwapVideo, and
        /// UpdateViewSize never resizes it.
        /// </summary>
        private BaseVideoView _viewLocalVideo, _viewRemoteVideo;
        /// <summary>
        /// Thumbnail views used in the multiparty layout. The self thumbnail takes the local stream
        /// once there are more than two participants.
        /// </summary>
        private BaseVideoView _thumbnailSelfVideo, _thumbnailFamilyVideo, _thumbnailProviderVideo;

        /// <summary>
        /// This user's role. A user who is not an invited participant is matched to their own visit
        /// participant entry by this role.
        /// </summary>
        private VisitParticipantType _myParticipantType;
        /// <summary>
        /// Encrypted visit ID passed to the invite, update, participant-list and logging service
        /// calls. The start, stop and generic log methods skip their call when it is null.
        /// </summary>
        private string _patientVisitIdEncrypted;

        /// <summary>
        /// Both flags are written only by CheckHardwarePermissions. ToggleVideo needs the camera
        /// flag to start video, and ToggleAudio needs the mic flag to unmute.
        /// </summary>
        private bool _micAllowed = false;
        private bool _cameraAllowed = false;
        /// <summary>
        /// This user's key into the view map. It stays null until InitializeParticipantVideoViews
        /// finds the user among the participants, and then it is used to connect, to bind the local
        /// view and to tell local views apart from remote ones.
        /// </summary>
        private string _currentUserVideoId = null;
        /// <summary>
        /// Set for a 5-second window by HandleIgnoreProviderDisconnect. While it is set, the next
        /// disconnect from a provider is swallowed, and then both the flag and the timer are
        /// cleared.
        /// </summary>
        private bool _ignoreNextDisconnect = false;
        private System.Timers.Timer _ignoreDisconnectTimer = null;

        // Events
        public event EventHandler OnPlatformInitStarting;
        /// <summary>
        /// These events are raised by the handlers below. Most are raised inside RunOnUiThread.
        /// OnPlatformInitialized, OnSessionConnectionFailed, OnSessionReconnecting,
        /// OnSessionReconnected and OnRemoteUserSIPDisconnected are raised on whatever thread
        /// delivered the engine callback.
        /// </summary>
        public event EventHandler OnPlatformInitialized;
        public event EventHandler OnSessionConnected;
        public event EventHandler OnSessionConnectionFailed;
        public event EventHandler<DORVINIX.Mobile.Core.SessionDisconnectedEventArgs> OnSessionDisconnected;
        public event EventHandler OnSessionReconnecting;
        public event EventHandler OnSessionReconnected;
        public event EventHandler<RemoteUserConnectedEventArgs> OnRemoteUserConnected;
        public event EventHandler<RemoteUserConnectedEventArgs> OnRemotePatientConnected;
        public event EventHandler<RemoteUserDisconnectedEventArgs> OnRemoteUserDisconnected;
        public event EventHandler<RemoteUserSIPDisconnectedEventArgs> OnRemoteUserSIPDisconnected;

        public event EventHandler OnLocalAudioStarted;
        public event EventHandler OnLocalVideoStarted;
        public event EventHandler OnLocalAudioStopped;
        public event EventHandler OnLocalVideoStopped;
        /// <summary>
        /// The remote started events fire only when a view changes from not publishing to
        /// publishing, and the stopped events only on the reverse change. Repeated engine callbacks
        /// for the same stream therefore notify subscribers once.
        /// </summary>
        public event RemoteAudioStartedEventHandler OnRemoteAudioStarted;
        public event RemoteVideoStartedEventHandler OnRemoteVideoStarted;
        public event RemoteAudioStoppedEventHandler OnRemoteAudioStopped;
        public event RemoteVideoStoppedEventHandler OnRemoteVideoStopped;
        public event EventHandler<DORVINIX.Mobile.Core.RemoteVideoSizeChangedEventArgs> OnRemoteVideoSizeChanged;
        public event EventHandler OnModeratorMute;
        public event EventHandler OnModeratorUnmute;
        public event EventHandler OnModeratorDrop;
        public event ParticipantUpdateFailedEventHandler OnParticipantUpdateFailed;
        /// <summary>
        /// Raised by ToggleAudio when audio is not being published and microphone access was not
        /// granted, so the UI can ask for permission.
        /// </summary>
        public event EventHandler OnMicrophoneRequired;
        #endregion

        #region Public Variables
        /// <summary>
        /// Must be assigned before InitializeParticipantVideoViews and before any engine callback
        /// arrives, because those paths read _visit.Participants and _visit.VideoProvider directly.
        /// </summary>
        public Visit Visit
        {
            get { return _visit; }
            set { _visit = value; }
        }

        public bool MicAllowed
        {
            get { return _micAllowed; }
        }

        public bool CameraAllowed
        {
            get { return _cameraAllowed; }
        }

        /// <summary>
        /// An invited participant is identified by the InvitedParticipant's own video ID, not by
        /// role. This switches how the current user is found in InitializeParticipantVideoViews and
        /// InitializeVideoParticipant, and which service call UpdateVisitParticipants makes.
        /// </summary>
        public bool IsParticipant => _visit != null && _visit.InvitedParticipant != null;

        /// <summary>
        /// The catch turns any failure, such as a null visit or participant list, into a count of
        /// 0. The layout code treats a count above 2 as multiparty, so a failed count falls back to
        /// the one-to-one layout.
        /// </summary>
        public int VisitParticipantCount
        {
            get
            {
                int count = 0;
                try
                {
                    count = _visit.Participants.Count;
                }
                catch
                {
                }
                return count;
            }
        }

        /// <summary>
        /// These read state from the VideoManager singleton rather than from this instance, so they
        /// report whatever platform state any other exam room left behind.
        /// </summary>
        public bool IsPlatformInitialized => DORVINIX.Mobile.Core.VideoManager.Instance.VideoState != DORVINIX.Mobile.Core.VideoState.Uninitialized;
        public bool IsSessionConnected => DORVINIX.Mobile.Core.VideoManager.Instance.VideoState == DORVINIX.Mobile.Core.VideoState.Connected;
        public bool IsPublisingVideo => DORVINIX.Mobile.Core.VideoManager.Instance.PublishingVideo;

        #endregion

        #endregion

        #region Constructors
        //--------------------------------------------------
        //
        //  Constructors
        //
        //--------------------------------------------------
 
        public PatientExamRoom(Activity context, string patientVisitIdEncrypted, VisitParticipantType myParticipantType)
        {
            // Only stores its arguments. No platform, view or service work happens until the
            // initialization methods are called.
            _patientVisitIdEncrypted = patientVisitIdEncrypted;
            _myParticipantType = myParticipantType;

            _context = context;
        }
        #endregion

        #region Public Methods
        //--------------------------------------------------
        //
        //  Public Methods
        //
        //--------------------------------------------------

        public void CheckHardwarePermissions(Action<bool, bool> onComplete)
        {
            // The permission checks and the platform start run on the UI thread. onComplete
            // receives both flags before the platform starts, so the caller can react to a denial.
            _context.RunOnUiThread(()=>{
                                           _micAllowed = VideoManager.Instance.CheckMicrophoneAccess(_context);
                                           _cameraAllowed = VideoManager.Instance.CheckCameraAccess(_context);

                                           onComplete?.Invoke(_micAllowed, _cameraAllowed);

                                           // The platform starts only when both permissions are
                                           // granted. InitVideoPlatform returns at once unless the
                                           // engine is uninitialized, so a repeated call does not
                                           // subscribe the handlers twice.
                                           if (_micAllowed && _cameraAllowed)
                                               InitVideoPlatform();
                                       });
        }

        /// <summary>
        /// Must be called before any layout runs, because ShowMultipartyThumbnails and
        /// HideMultipartyThumbnails dereference the stored layout without a null check.
        /// </summary>
        public void InitializeConstraints(LinearLayout thumbnailLayout)
        {
            _thumbnailLayout = thumbnailLayout;
        }

        /// <summary>
        /// Rebuilds the whole view assignment from the visit's participant list: it stores the
        /// views, refills the pool, works out this user's video ID, gives every participant a view
        /// and then picks the layout.
        /// </summary>
        public void InitializeParticipantVideoViews(BaseVideoView local,
                                                    BaseVideoView remote,
                                                    BaseVideoView thumbnailLocal,
                                                    BaseVideoView thumbnailFamily,
                                                    BaseVideoView thumbnailProvider)
        {
            _viewLocalVideo = local;
            _viewRemoteVideo = remote;
            
            _thumbnailSelfVideo = thumbnailLocal;
            _thumbnailFamilyVideo = thumbnailFamily;
            _thumbnailProviderVideo = thumbnailProvider;

            // Both collections are cleared first, so a second call starts from a full pool and
            // does not hit duplicate keys in the map.
            _participantVideoViews.Clear();
            _invitedParticipantVideoViews.Clear();

            // Push order matters. Since a stack pops in reverse, the main remote view is handed
            // out first, then the family thumbnail, then the provider thumbnail.
            _invitedParticipantVideoViews.Push(_thumbnailProviderVideo);
            _invitedParticipantVideoViews.Push(_thumbnailFamilyVideo);
            _invitedParticipantVideoViews.Push(_viewRemoteVideo);

            // The local view hides its status label and puts the name on the left, while the
            // remote view puts its name on the right.
            _viewLocalVideo.VideoStatusLabelHidden = true;
            _viewLocalVideo.NameAlignment = ParticipantNameAlignment.Left;
            _viewRemoteVideo.NameAlignment = ParticipantNameAlignment.Right;

            // This is the user's "video ID", which while somewhat confusingly named refers to the user's ID in the context of video exam room architecture (i.e. role)
            _currentUserVideoId = null;
            // An invited participant uses its own video ID. Any other user takes the video ID of
            // the first participant whose type ID matches this user's role, and stays null if
            // there is none.
            if (IsParticipant)
            {
                _currentUserVideoId = _visit.InvitedParticipant.VideoId;
            }
            else
            {
                VisitParticipant vp = _visit.Participants.Find(p => p.VisitParticipantTypeId == (int)_myParticipantType);
                if (vp != null)
                    _currentUserVideoId = vp.VideoId;
            }

            // Each participant gets a view before the layout is chosen, because
            // LayoutMultipartyVideoUI calls UpdateActions on every registered view.
            if (_visit.Participants != null)
            {
                foreach (VisitParticipant p in _visit.Participants)
                {
                    InitializeVideoParticipant(p);
                }

                LayoutMultipartyVideoUI();
            }
        }

        /// <summary>
        /// Gives one participant a view and registers it under that participant's video ID. The
        /// local user gets a fixed view, remote users get the next view from the pool, and remote
        /// thumbnails also get a double-tap that swaps them into the main view.
        /// </summary>
        public void InitializeVideoParticipant(VisitParticipant p)
        {
            Logger.Instance.Info("PatientExamRoom: InitializeVideoParticipant");

            BaseVideoView pv = null;
            // The participant is local if it matches this user's role and the user is not invited,
            // or if the user is invited and the participant's integer video ID matches the invited
            // participant's.
            if ((p.VisitParticipantTypeId == (int)_myParticipantType && !IsParticipant) ||
                (IsParticipant && _visit.InvitedParticipant.IntegerVideoId == p.IntegerVideoId))
            {
                // local
                if (VisitParticipantCount > 2)
                {
                    // With more than two participants, the local stream goes to the self thumbnail
                    // and the display name is replaced by the localized "self" text. Otherwise it
                    // uses the full local view. Either way the video is mirrored.
                    pv = _thumbnailSelfVideo;
                    p.ParticipantName = Localize.TextSelf.t(_context);
                }
                else
                {
                    pv = _viewLocalVideo;
                }

                pv.MirrorVideo = true;
            }
            else if (_invitedParticipantVideoViews.Count > 0)
            {
                // A remote participant takes the next pooled view. Once the pool is empty, later
                // participants get no view and only a warning is logged.
                pv = _invitedParticipantVideoViews.Pop();
            }
            else
                Logger.Instance.Warn("PatientExamRoom: InitializeVideoParticipant - No more invited participants video views available.");

            // A participant is registered only when it has both a view and a non-null video ID.
            // Dictionary.Add throws if the ID is already present, so the existing entry must be
            // removed before a participant is registered again.
            if (pv != null && p.VideoId != null)
            {
                pv.VisitParticipant = p;
                _participantVideoViews.Add(p.VideoId, pv);

                // Only remote thumbnails get the double-tap swap. The main remote view, the full
                // local view and the self thumbnail never act as swap sources.
                if (pv != _viewRemoteVideo && pv != _viewLocalVideo && pv != _thumbnailSelfVideo)
                {
                    // Each thumbnail gets its own gesture detector. Touch events on the view feed
                    // it, and a double tap swaps that view with the main remote view.
                    global::Android.Views.GestureDetector gt = new global::Android.Views.GestureDetector(_context, new GestureListener());

                    gt.DoubleTap += (object sender, global::Android.Views.GestureDetector.DoubleTapEventArgs e) =>
                    {
                        SwapVideo(pv);
                    };

                    pv.Touch += (sender, e) =>
                    {
                        gt.OnTouchEvent(e.Event);
                    };
                }
            }
        }


        /// <summary>
        /// Chooses the layout from the participant count. With more than two participants the
        /// thumbnails are set up and shown, otherwise they are hidden. Every registered view then
        /// receives the count through UpdateActions.
        /// </summary>
        private void LayoutMultipartyVideoUI()
        {
            int pcount = VisitParticipantCount;
            if (pcount > 2)
            {
                ConfigureThumbnailVideoViews(pcount);
                ShowMultipartyThumbnails();
            }
            else
            {
                HideMultipartyThumbnails();
            }

            foreach (BaseVideoView view in _participantVideoViews.Values)
            {
                view.UpdateActions(pcount);
            }
        }

        /// <summary>
        /// Acts only when the thumbnail row is not already visible, so calling the layout again
        /// does not rebind the local stream each time.
        /// </summary>
        private void ShowMultipartyThumbnails()
        {
            if (_thumbnailLayout.Visibility != ViewStates.Visible)
            {
                // The full local view is hidden and the self thumbnail shown, and then the local
                // stream is rebound to whatever view is now registered for the current user.
                _thumbnailLayout.Visibility = ViewStates.Visible;
                _viewLocalVideo.SetVisibility(false);
                _thumbnailSelfVideo.SetVisibility(true);

                // show black view instead of self in the main window
                if (_participantVideoViews.ContainsKey(_currentUserVideoId))
                    VideoManager.Instance.SetLocalVideoView(_currentUserVideoId, _participantVideoViews[_currentUserVideoId]);
            }
        }

        /// <summary>
        /// Hides the thumbnail row. The full local view comes back only when the visit does not use
        /// phone as its communication method.
        /// </summary>
        private void HideMultipartyThumbnails()
        {
            _thumbnailLayout.Visibility = ViewStates.Gone;
            if (!_visit.IsCommunicationMethodPhone)
                _viewLocalVideo.SetVisibility(true);

        }

        /// <summary>
        /// Example with three participants: the local user takes the self thumbnail, the first
        /// remote takes the main remote view and the second takes the family thumbnail, so the
        /// provider thumbnail is unused and hidden. With four or more it is shown.
        /// </summary>
        private void ConfigureThumbnailVideoViews(int participantCount)
        {
            if (participantCount == 3)
            {
                _thumbnailProviderVideo.SetVisibility(false);
            }
            else
            {
                _thumbnailProviderVideo.SetVisibility(true);
            }
        }

        /// <summary>
        /// Creates or updates the invited participant through the visit service. With a null
        /// participant nothing is sent and neither callback runs.
        /// </summary>
        public void ProcessInvitedParticipant(VisitParticipant currentInvitedParticipant,
                                              Action onSuccess,
                                              Action<List<ResponseMessage>> onError)
        {

            if (currentInvitedParticipant != null)
            {
                _context.RunOnUiThread(async () => {
                                           ServiceResponse response = null;
                                           // An empty or blank encrypted participant ID means the
                                           // participant does not exist on the server yet, so an
                                           // invite is sent. Otherwise the existing record is
                                           // updated.
                                           if (string.IsNullOrWhiteSpace(currentInvitedParticipant.ParticipantIdEncrypted))
                                           {
                                               response = await Visit.InviteVisitParticipant(_patientVisitIdEncrypted,
                                                                                             currentInvitedParticipant.ParticipantName,
                                                                                             currentInvitedParticipant.ParticipantEmail,
                                                                                             true);

                                           }
                                           else
                                           {
                                               response = await Visit.UpdateVisitParticipant(_patientVisitIdEncrypted,
                                                                                             currentInvitedParticipant.ParticipantIdEncrypted,
                                                                                             currentInvitedParticipant.ParticipantName,
                                                                                             currentInvitedParticipant.ParticipantEmail,
                                                                                             true,
                                                                                             true);
                                           }
                                           // onSuccess or onError runs after the awaited service
                                           // call. onError receives the response's message list.
                                           if (response.Successful)
                                           {
                                               onSuccess?.Invoke();
                                           }
                                           else
                                           {
                                               onError?.Invoke(response.Messages);
                                           }
                                   });
            }
        }

        /// <summary>
        /// Swaps the given view's participant with the one in the main remote view, re-points both
        /// map entries and tells the engine to rebind both streams.
        /// </summary>
        public void SwapVideo(BaseVideoView sourcePVV)
        {
            Logger.Instance.Info("PatientExamRoom: SwapVideo");

            // The destination is always the main remote view. Swapping the main remote view with
            // itself still runs the full copy and rebind.
            BaseVideoView destPVV = _viewRemoteVideo;

            // Both participants are read before any copying, because the Copy calls replace the
            // views' state.
            if (sourcePVV != null && destPVV != null)
            {
                VisitParticipant remoteParticipant = sourcePVV.VisitParticipant;
                VisitParticipant localParticipant = destPVV.VisitParticipant;

                // save the prev source view
                BaseVideoView prevSourceView = new BaseVideoView(sourcePVV);

                // swap the views
                sourcePVV.Copy(destPVV);
                // The source snapshot is taken with the copy constructor before source.Copy(dest)
                // runs, so this second Copy still reads the source's earlier state.
                destPVV.Copy(prevSourceView);

                // update the participant view collection
                if (remoteParticipant != null && remoteParticipant.VideoId != null)
                    _participantVideoViews[remoteParticipant.VideoId] = destPVV;

                // The source's participant now maps to the main remote view, and the former main
                // participant maps to the source view. A participant with no video ID keeps its
                // map entry unchanged. The engine then receives both IDs with their new views and
                // mirror flags.
                if (localParticipant != null && localParticipant.VideoId != null)
                    _participantVideoViews[localParticipant.VideoId] = sourcePVV;

                // notify the VideoManager
                VideoManager.Instance.SwapVideo(remoteParticipant?.VideoId, sourcePVV, destPVV.MirrorVideo,
                                                localParticipant?.VideoId, destPVV, sourcePVV.MirrorVideo);
            }
        }

        /// <summary>
        /// Connects with the current user's video ID. It runs automatically from
        /// HandleOnPlatformReady once the platform is initialized.
        /// </summary>
        public void ConnectVideoSession()
        {
            Logger.Instance.Info("PatientExamRoom: ConnectVideoSession");
            VideoManager.Instance.Connect(_currentUserVideoId);
        }

        /// <summary>
        /// Only asks the engine to disconnect. The handlers stay subscribed, so the disconnect
        /// callback still resets the views.
        /// </summary>
        public void DisconnectVideoSession()
        {
            Logger.Instance.Info("PatientExamRoom: DisonnectVideoSession");
            VideoManager.Instance.Disconnect();
        }

        /// <summary>
        /// Makes visible the view that will show the local stream, the self thumbnail for
        /// multiparty visits or the full local view otherwise, before asking the engine to publish
        /// video. Each view is null-checked in case the views were never set.
        /// </summary>
        public void StartVideo()
        {
            if (VisitParticipantCount > 2)
            {
                if (_thumbnailSelfVideo != null)
                    _thumbnailSelfVideo.SetVisibility(true);
            }
            else
            {
                if (_viewLocalVideo != null)
                    _viewLocalVideo.SetVisibility(true);
            }

            VideoManager.Instance.StartVideo();
        }

        /// <summary>
        /// The completion handler is passed straight to the engine, and nothing here waits for it.
        /// </summary>
        public void StopVideo(Action completionHandler = null)
        {
            VideoManager.Instance.StopVideo(completionHandler);
        }

        /// <summary>
        /// Stops video if it is being published. Otherwise video starts only when the camera was
        /// allowed, and with no camera access the call does nothing.
        /// </summary>
        public void ToggleVideo()
        {
            if (VideoManager.Instance.PublishingVideo)
            {
                StopVideo(null);
            }
            else if (_cameraAllowed)
            {
                StartVideo();
            }
        }

        /// <summary>
        /// The camera switches only when the current user has a registered, non-null view.
        /// </summary>
        public void ToggleCamera()
        {
            if (_participantVideoViews.ContainsKey(_currentUserVideoId) && _participantVideoViews[_currentUserVideoId] != null)
            {
                VideoManager.Instance.SwitchCamera();
            }
        }

        /// <summary>
        /// Mutes when audio is being published and unmutes when the mic is allowed. With no mic
        /// access it raises OnMicrophoneRequired.
        /// </summary>
        public void ToggleAudio()
        {
            if (VideoManager.Instance.PublishingAudio)
                VideoManager.Instance.MuteAudio();
            else if (_micAllowed)
                UnmuteAudio();
            else
            {
                OnMicrophoneRequired?.Invoke(this, EventArgs.Empty);
            }
        }

        public void UnmuteAudio()
        {
            VideoManager.Instance.UnmuteAudio();
        }

        #endregion

        #region Private Methods
        //--------------------------------------------------
        //
        //  Private Methods
        //
        //--------------------------------------------------

        private void InitVideoPlatform()
        {
            // Runs only while the engine is uninitialized. It subscribes every handler, binds the
            // local view, then starts the platform with the visit's session credentials.
            Logger.Instance.Info("PatientExamRoom: InitVideoPlatform - VideoState = " + VideoManager.Instance.VideoState.ToString());
            if (VideoManager.Instance.VideoState == DORVINIX.Mobile.Core.VideoState.Uninitialized)
            {
                // Every handler subscribed here is removed one for one in DestroyVideoPlatform. A
                // handler added here without its removal there stays attached to the singleton
                // after this room is gone.
                VideoManager.Instance.OnLoggingEvent += HandleOnLoggingEvent;
                VideoManager.Instance.OnPlatformReady += HandleOnPlatformReady;
                VideoManager.Instance.OnSessionConnected += HandleOnSessionConnected;
                VideoManager.Instance.OnSessionDisconnected += HandleOnSessionDisconnected;
                VideoManager.Instance.OnSessionReconnecting += HandleOnSessionReconnecting;
                VideoManager.Instance.OnSessionReconnected += HandleOnSessionReconnected;
                VideoManager.Instance.OnSessionConnectionFailed += HandleOnSessionConnectionFailed;
                VideoManager.Instance.OnRemoteUserConnected += HandleOnRemoteUserConnected;
                VideoManager.Instance.OnRemoteUserDisconnected += HandleOnRemoteUserDisconnected;
                VideoManager.Instance.OnRemoteUserSIPDisconnected += HandleOnRemoteUserSIPDisconnected;
                VideoManager.Instance.OnLocalVideoStarted += HandleOnLocalVideoStarted;
                VideoManager.Instance.OnLocalVideoStopped += HandleOnLocalVideoStopped;
                VideoManager.Instance.OnLocalAudioStarted += HandleOnLocalAudioStarted;
                VideoManager.Instance.OnLocalAudioStopped += HandleOnLocalAudioStopped;
                VideoManager.Instance.OnRemoteAudioStarted += HandleOnRemoteAudioStarted;
                VideoManager.Instance.OnRemoteAudioStopped += HandleOnRemoteAudioStopped;
                VideoManager.Instance.OnRemoteVideoStarted += HandleOnRemoteVideoStarted;
                VideoManager.Instance.OnRemoteVideoStopped += HandleOnRemoteVideoStopped;
                VideoManager.Instance.OnModeratorMute += HandleOnModeratorMute;
                VideoManager.Instance.OnModeratorUnmute += HandleOnModeratorUnmute;
                VideoManager.Instance.OnModeratorDrop += HandleOnModeratorDrop;
                VideoManager.Instance.OnIgnoreProviderDisconnect += HandleIgnoreProviderDisconnect;
                VideoManager.Instance.OnVideoSwapComplete += HandleOnVideoSwapComplete;
                VideoManager.Instance.OnRemoteVideoEnabled += HandleOnRemoteVideoEnabled;
                VideoManager.Instance.OnRemoteVideoDisabled += HandleOnRemoteVideoDisabled;
                VideoManager.Instance.OnMediaIssueNetworkProblem += HandleOnMediaIssueNetworkProblem;
                VideoManager.Instance.OnStartedMeasuringStats += HandleOnStartedMeasuringStats;
                VideoManager.Instance.OnStoppedMeasuringStats += HandleOnStoppedMeasuringStats;
                VideoManager.Instance.OnRemoteVideoSizeChanged += HandleRemoteVideoSizeChanged;

                // order matters here - the local video view must be set BEFORE init platform
                if (_participantVideoViews.ContainsKey(_currentUserVideoId))
                {
                    // The local view is bound only when the current user already has a registered
                    // view, which requires InitializeParticipantVideoViews to have run first.
                    if (VisitParticipantCount > 2)
                        VideoManager.Instance.SetLocalVideoView(_currentUserVideoId, _participantVideoViews[_currentUserVideoId]);
                    else
                        VideoManager.Instance.SetLocalVideoView(_currentUserVideoId, _participantVideoViews[_currentUserVideoId]);
                }

                // On a simulator the handlers are subscribed and the view bound, but
                // OnPlatformInitStarting is not raised and InitPlatform is not called, so the
                // ready-then-connect path does not start from here.
                if (Device.IsSimulator)
                    return;

                if(OnPlatformInitStarting != null)
                {
                    OnPlatformInitStarting(this, EventArgs.Empty);
                }

                // The session ID, API key, token and conference logging token all come from the
                // visit's VideoProvider.
                VideoManager.Instance.InitPlatform(_context,
                                                   _visit.VideoProvider.SessionId,
                                                   _visit.VideoProvider.ApiKey,
                                                   _visit.VideoProvider.Token,
                                                   _visit.VideoProvider.ConferenceLoggingToken);
            }
        }

        /// <summary>
        /// Undoes InitVideoPlatform: it removes every handler, then disconnects and destroys the
        /// platform, passing the completion handler on.
        /// </summary>
        public void DestroyVideoPlatform(Action completionHandler = null)
        {
            Logger.Instance.Info("PatientExamRoom: DestroyVideoPlatform");

            // The handlers are removed before Disconnect, so the disconnect and stop callbacks
            // that follow no longer reach this instance or its events.
            VideoManager.Instance.OnLoggingEvent -= HandleOnLoggingEvent;
            VideoManager.Instance.OnPlatformReady -= HandleOnPlatformReady;
            VideoManager.Instance.OnSessionConnected -= HandleOnSessionConnected;
            VideoManager.Instance.OnSessionDisconnected -= HandleOnSessionDisconnected;
            VideoManager.Instance.OnSessionReconnecting -= HandleOnSessionReconnecting;
            VideoManager.Instance.OnSessionReconnected -= HandleOnSessionReconnected;
            VideoManager.Instance.OnSessionConnectionFailed -= HandleOnSessionConnectionFailed;
            VideoManager.Instance.OnRemoteUserConnected -= HandleOnRemoteUserConnected;
            VideoManager.Instance.OnRemoteUserDisconnected -= HandleOnRemoteUserDisconnected;
            VideoManager.Instance.OnRemoteUserSIPDisconnected -= HandleOnRemoteUserSIPDisconnected;
            VideoManager.Instance.OnLocalVideoStarted -= HandleOnLocalVideoStarted;
            VideoManager.Instance.OnLocalVideoStopped -= HandleOnLocalVideoStopped;
            VideoManager.Instance.OnLocalAudioStarted -= HandleOnLocalAudioStarted;
            VideoManager.Instance.OnLocalAudioStopped -= HandleOnLocalAudioStopped;
            VideoManager.Instance.OnRemoteAudioStarted -= HandleOnRemoteAudioStarted;
            VideoManager.Instance.OnRemoteAudioStopped -= HandleOnRemoteAudioStopped;
            VideoManager.Instance.OnRemoteVideoStarted -= HandleOnRemoteVideoStarted;
            VideoManager.Instance.OnRemoteVideoStopped -= HandleOnRemoteVideoStopped;
            VideoManager.Instance.OnModeratorMute -= HandleOnModeratorMute;
            VideoManager.Instance.OnModeratorUnmute -= HandleOnModeratorUnmute;
            VideoManager.Instance.OnModeratorDrop -= HandleOnModeratorDrop;
            VideoManager.Instance.OnIgnoreProviderDisconnect -= HandleIgnoreProviderDisconnect;
            VideoManager.Instance.OnVideoSwapComplete -= HandleOnVideoSwapComplete;
            VideoManager.Instance.OnRemoteVideoEnabled -= HandleOnRemoteVideoEnabled;
            VideoManager.Instance.OnRemoteVideoDisabled -= HandleOnRemoteVideoDisabled;
            VideoManager.Instance.OnMediaIssueNetworkProblem -= HandleOnMediaIssueNetworkProblem;
            VideoManager.Instance.OnStartedMeasuringStats -= HandleOnStartedMeasuringStats;
            VideoManager.Instance.OnStoppedMeasuringStats -= HandleOnStoppedMeasuringStats;
            VideoManager.Instance.OnRemoteVideoSizeChanged -= HandleRemoteVideoSizeChanged;

            // On a simulator the platform was never initialized, so the completion handler runs at
            // once and no engine teardown is attempted.
            if (Device.IsSimulator)
            {
                completionHandler?.Invoke();
                return;
            }

            VideoManager.Instance.Disconnect();
            VideoManager.Instance.DestroyPlatform(completionHandler);
        }

        /// <summary>
        /// Each logging method starts a background task with Task.Factory.StartNew and does not
        /// wait for it, so the server call never blocks the caller or the UI thread.
        /// </summary>
        private void LogInitVideoEvent(string msg)
        {
            if (_patientVisitIdEncrypted != null || _visit != null)
            {
                Task.Factory.StartNew(() => UserAccount.LogVideoSessionInit(_patientVisitIdEncrypted, msg, GetConferenceLoggingToken(), _visit.ParticipantToken));
            }
        }

        /// <summary>
        /// Needs both the encrypted visit ID and the visit. The session ID is read from the visit's
        /// VideoProvider when the task runs.
        /// </summary>
        private void LogStartVideoEvent(string msg)
        {
            if (_patientVisitIdEncrypted != null && _visit != null)
            {
                Task.Factory.StartNew(() => UserAccount.LogVideoSessionStart(_patientVisitIdEncrypted, _visit.VideoProvider.SessionId, msg, GetConferenceLoggingToken(), _visit.ParticipantToken));
            }
        }

        private void LogStopVideoEvent(string msg)
        {
            if (_patientVisitIdEncrypted != null && _visit != null)
            {
                Task.Factory.StartNew(() => UserAccount.LogVideoSessionStop(_patientVisitIdEncrypted, _visit.VideoProvider.SessionId, msg, GetConferenceLoggingToken(), _visit.ParticipantToken));
            }
        }

        public void LogGenericVideoEvent(string msg)
        {
            if (_patientVisitIdEncrypted != null && _visit != null)
            {
                Task.Factory.StartNew(() => UserAccount.LogVideoSessionMessage(_patientVisitIdEncrypted, msg, GetConferenceLoggingToken(), _visit.ParticipantToken));
            }
        }

        /// <summary>
        /// Returns null when there is no visit or no video provider, so the logging calls can
        /// always pass a token argument.
        /// </summary>
        private string GetConferenceLoggingToken()
        {
            if (_visit == null || _visit.VideoProvider == null)
                return null;

            return _visit.VideoProvider.ConferenceLoggingToken;
        }

        /// <summary>
        /// Only stream-created and stream-destroyed messages are forwarded to the server log, and
        /// all other engine logging messages are ignored.
        /// </summary>
        private void HandleOnLoggingEvent(object sender, VideoLoggingInfoEventArgs e)
        {
            if (e.MessageType == BaseVideoService.SESSION_STREAM_CREATED || e.MessageType == BaseVideoService.SESSION_STREAM_DESTROYED)
            {
                LogGenericVideoEvent($"Remote Stream Received - Message[{e.Message}] MessageData [{e.MessageData}");
            }
        }

        /// <summary>
        /// Links platform setup to session connection: it logs readiness, raises
        /// OnPlatformInitialized, then connects.
        /// </summary>
        private void HandleOnPlatformReady(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnPlatformReady - Video platform ready:");
            LogInitVideoEvent($"Participant {_currentUserVideoId} - video platform ready:");

            if (OnPlatformInitialized != null)
            {
                OnPlatformInitialized(this, EventArgs.Empty);
            }

            ConnectVideoSession();
        }

        /// <summary>
        /// The connected user's view, looked up by e.UserId, is marked connected on the UI thread,
        /// and then OnSessionConnected is raised. The server log call runs straight away on the
        /// callback's thread, without waiting for the UI work.
        /// </summary>
        private void HandleOnSessionConnected(object sender, UserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnSessionConnected - Local user connected to session");
            _context.RunOnUiThread(() =>
                                   {
                                       if (_participantVideoViews.ContainsKey(e.UserId))
                                       {
                                           BaseVideoView view = _participantVideoViews[e.UserId];
                                           view?.SetConnectionStatus(ParticipantConnectionStatus.Connected);
                                       }

                                       if (OnSessionConnected != null)
                                       {
                                           OnSessionConnected(this, EventArgs.Empty);
                                       }
                                   });

            LogStartVideoEvent($"Participant {e.UserId} connected to session {_visit.VideoProvider.SessionId}");
        }

        /// <summary>
        /// Passes the engine's event args through unchanged, on the callback's thread.
        /// </summary>
        private void HandleOnSessionConnectionFailed(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnSessionConnectionFailed.");

            if (OnSessionConnectionFailed != null)
            {
                OnSessionConnectionFailed(this, e);
            }
        }

        private void HandleOnSessionReconnecting(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnSessionReconnecting.");

            if (OnSessionReconnecting != null)
            {
                OnSessionReconnecting(this, e);
            }

            LogGenericVideoEvent($"Participant {_currentUserVideoId} is RECONNECTING to session");
        }

        private void HandleOnSessionReconnected(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnSessionReconnected.");

            if (OnSessionReconnected != null)
            {
                OnSessionReconnected(this, e);
            }

            LogGenericVideoEvent($"Participant {_currentUserVideoId} has RECONNECTED to session");
        }

        /// <summary>
        /// A session disconnect clears the publishing, SIP audio and connection flags on every
        /// registered view, local and remote, and then raises OnSessionDisconnected on the UI
        /// thread with the original args, including WillReconnect.
        /// </summary>
        private void HandleOnSessionDisconnected(object sender, SessionDisconnectedEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnSessionDisconnected - Local user disconnected from session, will reconnect = {0}", e.WillReconnect);

            _context.RunOnUiThread(() =>
                                   {
                                       foreach (KeyValuePair<string, BaseVideoView> view in _participantVideoViews)
                                       {
                                           view.Value.IsPublishingAudio = false;
                                           view.Value.IsPublishingVideo = false;
                                           view.Value.SIPAudioConnected = false;
                                           view.Value.SetConnectionStatus(ParticipantConnectionStatus.NotConnected);
                                       }

                                       if (OnSessionDisconnected != null)
                                       {
                                           OnSessionDisconnected(this, e);
                                       }
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} disconnected from session {_visit.VideoProvider.SessionId}, will reconnect = {e.WillReconnect}");
        }

        /// <summary>
        /// Returns true whenever the user ID has a map entry, even if its view is null. False means
        /// an unknown user and makes HandleOnRemoteUserConnected refresh the participant list.
        /// </summary>
        private bool ConnectResourcesForUser(RemotePartyVideoData remotePartyVideoData)
        {
            bool success = false;

            if (_participantVideoViews.ContainsKey(remotePartyVideoData.userId))
            {
                BaseVideoView pvv = _participantVideoViews[remotePartyVideoData.userId];
                if (pvv != null)
                {
                    // The connection status is set on the calling thread, while binding the remote
                    // stream to the view is posted to the UI thread.
                    pvv.SetConnectionStatus(ParticipantConnectionStatus.Connected);

                    _context.RunOnUiThread(() =>
                    {
                        VideoManager.Instance.InitializeRemoteUser(remotePartyVideoData.userId, pvv);
                    });
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Updates the current user's view with their own publishing state. If the current user has
        /// no registered view, nothing changes.
        /// </summary>
        private void UpdateLocalUserAudioStatus(bool isPublishing)
        {
            if (_participantVideoViews.ContainsKey(_currentUserVideoId))
            {
                BaseVideoView pvv = _participantVideoViews[_currentUserVideoId];
                if (pvv != null)
                {
                    pvv.IsPublishingAudio = isPublishing;
                }
            }
        }

        private void UpdateLocalUserVideoStatus(bool isPublishing)
        {
            if (_participantVideoViews.ContainsKey(_currentUserVideoId))
            {
                BaseVideoView pvv = _participantVideoViews[_currentUserVideoId];
                if (pvv != null)
                {
                    pvv.IsPublishingVideo = isPublishing;

                    // Each time local video starts publishing, the visit is also reported to the
                    // server as video started, once per start event.
                    if (isPublishing)
                    {
                        _context.RunOnUiThread(async () =>
                        {
                            await UserAccount.VideoStarted(this._patientVisitIdEncrypted);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the current user's view for the new frame size without animation.
        /// </summary>
        public void UpdateLocalThumbnailViewOrientation(int newWidth, int newHeight)
        {
            Logger.Instance.Info("PatientExamRoom: UpdateLocalThumbnailViewOrientation Width[{0}] Height[{1}]", newWidth, newHeight);
            UpdateViewSize(_currentUserVideoId, newWidth, newHeight, false);
        }

        /// <summary>
        /// Sizes a thumbnail to a fixed 84 by 112 dp box, turned sideways when the frame is wider
        /// than tall, and returns the view found for the user, or null.
        /// </summary>
        private BaseVideoView UpdateViewSize(string userId, int newWidth, int newHeight, bool animate)
        {
            Logger.Instance.Info("PatientExamRoom: UpdateViewSize UserId[{0}] Width[{1}] Height[{2}]", userId, newWidth, newHeight);
            BaseVideoView pvv = null;

            if (userId != null && _participantVideoViews.ContainsKey(userId))
            {
                pvv = _participantVideoViews[userId];

                int width = 84;
                int height = 112;

                // The dp sizes are converted to pixels with the display density. For example, at
                // density 2.0 the box becomes 168 by 224 px.
                height = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, height, _context.Resources.DisplayMetrics);
                width = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, width, _context.Resources.DisplayMetrics);

                // The main remote view is never resized here but is still returned, so
                // HandleRemoteVideoSizeChanged can tell it was the target.
                if (pvv != _viewRemoteVideo)
                {
                    _context.RunOnUiThread(() =>
                    {
                        ViewGroup.LayoutParams lp = pvv.LayoutParameters;
                        // Example: a 640 by 480 frame is landscape, so at density 2.0 the view
                        // becomes 224 px wide and 168 px high. A 480 by 640 frame gives 168 by
                        // 224.
                        if (newWidth > newHeight)
                        {
                            lp.Width = height;
                            lp.Height = width;
                        }
                        else
                        {
                            lp.Width = width;
                            lp.Height = height;
                        }
                        pvv.LayoutParameters = lp;
                        pvv.UpdateViewSize(lp.Width, lp.Height);
                    });
                }
            }
            return pvv;
        }

        /// <summary>
        /// Handles a remote user joining. It announces the user, binds the stream, and if the user
        /// is unknown, refreshes the participant list and reconciles views, layout and the
        /// provider's position.
        /// </summary>
        private void HandleOnRemoteUserConnected(object sender, DORVINIX.Mobile.Core.RemoteUserConnectedEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteUserConnected - Participant User[{0}], isSIP[{1}] connected to session{2}", e.RemotePartyVideoData.userId, e.RemotePartyVideoData.isSIP, e.MultipleConnections ? " (multiple doctor connections)" : string.Empty);

            _context.RunOnUiThread(async () =>
            {
                // make sure we have visit participant info for the remote user
                VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);

                // A patient raises OnRemotePatientConnected, and everyone else, including unknown
                // users, raises OnRemoteUserConnected. The name falls back to "Participant" when
                // no participant matches.
                if (vp != null && vp.IsPatient)
                {
                    if (OnRemotePatientConnected != null)
                    {
                        OnRemotePatientConnected(this, new RemoteUserConnectedEventArgs(vp == null ? "Participant" : vp.ParticipantName));
                    }
                }
                else
                {
                    if (OnRemoteUserConnected != null)
                    {
                        OnRemoteUserConnected(this, new RemoteUserConnectedEventArgs(vp == null ? "Participant" : vp.ParticipantName));
                    }
                }

                // An unknown video ID means the local participant list is out of date, so it is
                // fetched again before the view map is reconciled.
                if (!ConnectResourcesForUser(e.RemotePartyVideoData))
                {
                    Logger.Instance.Info("PatientExamRoom: HandleOnRemoteUserConnected - Received connection from unknown remote user, id = {0}", e.RemotePartyVideoData.userId);

                    // The view count is captured before reconciling, so the code can later tell
                    // whether the room crossed from one-to-one into multiparty.
                    int pcount = _participantVideoViews.Count;
                    if (await UpdateVisitParticipants())
                    {
                        // remove participants who are no longer in the call, and release the video views
                        var removedParticipants = _participantVideoViews.Keys.Where(p => _visit.Participants.All(p2 => p2.VideoId != p)).ToList();
                        // Views of participants missing from the refreshed list are taken out of
                        // the map and pushed back onto the pool, so the new participants below can
                        // reuse them.
                        Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteUserConnected - Found {0} removed participants.", removedParticipants == null ? 0 : removedParticipants.Count());

                        if (removedParticipants != null)
                        {
                            foreach (string participantId in removedParticipants)
                            {
                                if (_participantVideoViews.ContainsKey(participantId))
                                {
                                    BaseVideoView view = _participantVideoViews[participantId];

                                    _participantVideoViews.Remove(participantId);
                                    _invitedParticipantVideoViews.Push(view);

                                    Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteUserConnected - Removed participant {0} from call.", participantId);
                                }
                            }
                        }

                        // setup views for new participants
                        var newParticipants = _visit.Participants.Where(p => _participantVideoViews.Keys.All(p2 => p2 != p.VideoId));
                        Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteUserConnected - Found {0} new participants.", newParticipants == null ? 0 : newParticipants.Count());

                        if (newParticipants != null)
                        {
                            // Each new participant is given a view from the pool, in the order of
                            // the visit's participant list.
                            foreach (VisitParticipant np in newParticipants)
                            {
                                InitializeVideoParticipant(np);
                            }

                            // Binding is retried now that the refreshed list may include the user.
                            // If the user is still unknown, only a warning is logged.
                            if (ConnectResourcesForUser(e.RemotePartyVideoData))
                            {
                                // Example: the map held 2 views (the local user and a provider)
                                // and a family member joins, making 3. The local entry is removed
                                // and set up again, and now that the participant count is above
                                // two it is placed on the self thumbnail.
                                if (pcount < 3 && _participantVideoViews.Count > pcount)
                                {
                                    // local view transition from full to thumb requires releasing and re-attaching
                                    if (_participantVideoViews.ContainsKey(_currentUserVideoId))
                                    {
                                        _participantVideoViews.Remove(_currentUserVideoId);

                                        VisitParticipant vp2 = _visit.Participants.Find(p => p.VideoId == _currentUserVideoId);
                                        InitializeVideoParticipant(vp2);
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.Warn("PatientExamRoom: HandleOnRemoteUserConnected - User {0} still unknown after refreshing participant list.", e.RemotePartyVideoData.userId);
                            }
                        }

                        // make sure we update the remote provider's view if it's swapped because the provider spoke first
                        VisitParticipant vp1 = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                        // If the provider ended up in a thumbnail, it is swapped back into the
                        // main remote view.
                        if (vp1 != null && vp1.VisitParticipantTypeId == (int)VisitParticipantType.VideoProvider && _participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                        {
                            var view = _participantVideoViews[e.RemotePartyVideoData.userId];
                            if (view != _viewRemoteVideo)
                            {
                                SwapVideo(view);
                            }
                        }

                        // The layout is recomputed after reconciling, which shows the thumbnails
                        // once the count passes two.
                        LayoutMultipartyVideoUI();
                    }
                }

                // The speakerphone is switched on for every remote connection, whether the user
                // was known or not.
                VideoManager.Instance.EnableSpeakerphone();
            });

            // Written on the callback's thread right away, whether or not the UI work has run.
            LogStartVideoEvent($"Participant {_currentUserVideoId} RECEIVED Connection from Remote Participant {e.RemotePartyVideoData.userId}{(e.MultipleConnections ? " (multiple connections)" : string.Empty)} on session {_visit.VideoProvider.SessionId}");
        }

        /// <summary>
        /// Handles a remote user leaving. Within the ignore window one provider disconnect is
        /// swallowed; otherwise the view is marked disconnected and subscribers are told.
        /// </summary>
        private void HandleOnRemoteUserDisconnected(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteUserDisconnected - Participant User[{0}], isSIP[{1}] disconnected from session", e.RemotePartyVideoData.userId, e.RemotePartyVideoData.isSIP);

            _context.RunOnUiThread(() =>
                                   {
                                       bool fromProvider = false;

                                       VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                                       if (vp != null)
                                           fromProvider = vp.VisitParticipantTypeId == (int)VisitParticipantType.VideoProvider;

                                       // Only a provider's disconnect can be ignored. Clearing the
                                       // flag and timer here means a single disconnect is
                                       // swallowed per window, with no view change and no event.
                                       // The server log entry is still written.
                                       if (_ignoreNextDisconnect && fromProvider)
                                       {
                                           Logger.Instance.Info("PatientExamRoom: HandleOnRemoteUserDisconnected - Ignoring provider disconnect.");
                                           _ignoreNextDisconnect = false;
                                           _ignoreDisconnectTimer.Stop();
                                           _ignoreDisconnectTimer = null;
                                           return;
                                       }

                                       if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                       {
                                           BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                           if (view != null)
                                           {
                                               view.SetConnectionStatus(ParticipantConnectionStatus.NotConnected);
                                               // The network status is reset to Good, so a warning
                                               // from before the disconnect does not stay on the
                                               // view.
                                               view.SetNetworkStatus(VideoNetworkErrorType.Good);
                                           }
                                       }

                                       if (OnRemoteUserDisconnected != null)
                                       {
                                           OnRemoteUserDisconnected(this, new RemoteUserDisconnectedEventArgs(fromProvider, vp == null ? "Participant" : vp.ParticipantName));
                                       }
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} LOST Connection to Remote Participant {e.RemotePartyVideoData.userId} on session {_visit.VideoProvider.SessionId}");
        }

        /// <summary>
        /// OnRemoteUserSIPDisconnected is raised only when the user is a known participant, and it
        /// passes that participant's type ID and name.
        /// </summary>
        private void HandleOnRemoteUserSIPDisconnected(object sender, UserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteUserSIPDisconnected - Participant User[{0}], SIP disconnected from session", e.UserId);

            if (OnRemoteUserSIPDisconnected != null)
            {
                VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.UserId);
                if (vp != null)
                {
                    OnRemoteUserSIPDisconnected(this, new RemoteUserSIPDisconnectedEventArgs(vp.VisitParticipantTypeId, vp.ParticipantName));
                }
            }

            LogStopVideoEvent($"Participant {_currentUserVideoId} LOST Connection to Remote SIP Participant {e.UserId} on session {_visit.VideoProvider.SessionId}");
        }

        /// <summary>
        /// Local video start raises OnLocalVideoStarted, marks the user's own view as publishing,
        /// reports video start to the server and enables the speakerphone, all on the UI thread.
        /// </summary>
        private void HandleOnLocalVideoStarted(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnLocalVideoStarted - Local video started");
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnLocalVideoStarted != null)
                                       {
                                           OnLocalVideoStarted(this, EventArgs.Empty);
                                       }

                                       UpdateLocalUserVideoStatus(true);
                                       VideoManager.Instance.EnableSpeakerphone();
                                   });

            LogStartVideoEvent($"Participant {_currentUserVideoId} started sending video");
        }

        /// <summary>
        /// The stop path mirrors the start path but does not change the speakerphone.
        /// </summary>
        private void HandleOnLocalVideoStopped(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnLocalVideoStopped - Local video stopped");
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnLocalVideoStopped != null)
                                       {
                                           OnLocalVideoStopped(this, EventArgs.Empty);
                                       }

                                       UpdateLocalUserVideoStatus(false);
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} stopped sending video");
        }

        /// <summary>
        /// Local audio start and stop raise their events and set the user's own view's audio flag
        /// on the UI thread.
        /// </summary>
        private void HandleOnLocalAudioStarted(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnLocalAudioStarted - Local audio started");
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnLocalAudioStarted != null)
                                       {
                                           OnLocalAudioStarted(this, EventArgs.Empty);
                                       }

                                       UpdateLocalUserAudioStatus(true);
                                   });

            LogStartVideoEvent($"Participant {_currentUserVideoId} started sending audio");
        }

        private void HandleOnLocalAudioStopped(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnLocalAudioStopped - Local audio stopped");
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnLocalAudioStopped != null)
                                       {
                                           OnLocalAudioStopped(this, EventArgs.Empty);
                                       }

                                       UpdateLocalUserAudioStatus(false);
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} stopped sending audio");
        }

        /// <summary>
        /// Remote audio start updates only known participants that have a view. For unknown
        /// participants only a debug line is written.
        /// </summary>
        private void HandleOnRemoteAudioStarted(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteAudioStarted - Remote audio started for user id = {0}", e.RemotePartyVideoData.userId);

            _context.RunOnUiThread(() =>
                                   {
                                       bool fromProvider = false;
                                       string participantName = null;
                                       VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                                       if (vp != null)
                                       {
                                           fromProvider = vp.VisitParticipantTypeId == (int)VisitParticipantType.VideoProvider;
                                           participantName = vp.ParticipantName;

                                           VideoManager.Instance.EnableSpeakerphone();

                                           if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                           {
                                               BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                               if (view != null)
                                               {
                                                   // The event is raised before the flag is set, so it
                                                   // fires only on the change from not publishing. A
                                                   // second start for the same stream is silent.
                                                   if (OnRemoteAudioStarted != null && !view.IsPublishingAudio)
                                                   {
                                                       OnRemoteAudioStarted(this, new RemoteAudioStartedEventArgs(fromProvider, e.RemotePartyVideoData.isSIP, participantName));
                                                   }

                                                   view.IsPublishingAudio = true;
                                                   // For a SIP caller the view's SIP audio flag is also
                                                   // set, and the matching stop clears it.
                                                   if (e.RemotePartyVideoData.isSIP)
                                                   {
                                                       view.SIPAudioConnected = true;
                                                   }
                                               }
                                           }
                                       }
                                       else
                                       {
                                           Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteAudioStarted - Participant not found.");
                                       }
                                   });

            LogStartVideoEvent($"Participant {_currentUserVideoId} started receiving audio from Remote Participant {e.RemotePartyVideoData.userId}");
        }

        /// <summary>
        /// Mirror of the start handler: the stopped event fires only when the view was publishing
        /// audio, and the flags are then cleared.
        /// </summary>
        private void HandleOnRemoteAudioStopped(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteAudioStopped - Remote audio stopped for user id = {0}", e.RemotePartyVideoData.userId);

            _context.RunOnUiThread(() =>
                                   {
                                       VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                                       if (vp != null)
                                       {
                                           if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                           {
                                               BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                               if (view != null)
                                               {
                                                   if (OnRemoteAudioStopped != null && view.IsPublishingAudio)
                                                   {
                                                       OnRemoteAudioStopped(this, new RemoteAudioStoppedEventArgs(vp == null ? "Participant" : vp.ParticipantName));
                                                   }

                                                   view.IsPublishingAudio = false;
                                                   if (e.RemotePartyVideoData.isSIP)
                                                   {
                                                       view.SIPAudioConnected = false;
                                                   }
                                               }
                                           }
                                       }
                                       else
                                       {
                                           Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteAudioStopped - Participant not found.");
                                       }
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} stopped receiving audio from Remote Participant {e.RemotePartyVideoData.userId}");
        }

        /// <summary>
        /// Remote video start follows the audio pattern: known participants only, the event only on
        /// the change to publishing, and the speakerphone enabled.
        /// </summary>
        private void HandleOnRemoteVideoStarted(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteVideoStarted - Remote video started for user id = {0}", e.RemotePartyVideoData.userId);

            _context.RunOnUiThread(() =>
                                   {
                                       bool fromProvider = false;
                                       string participantName = null;
                                       VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                                       if (vp != null)
                                       {
                                           fromProvider = vp.VisitParticipantTypeId == (int)VisitParticipantType.VideoProvider;
                                           participantName = vp.ParticipantName;

                                           VideoManager.Instance.EnableSpeakerphone();

                                           if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                           {
                                               BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                               if (view != null)
                                               {
                                                   if (OnRemoteVideoStarted != null && !view.IsPublishingVideo)
                                                   {
                                                       OnRemoteVideoStarted(this, new RemoteVideoStartedEventArgs(fromProvider, participantName));
                                                   }

                                                   view.IsPublishingVideo = true;
                                               }
                                           }
                                       }
                                       else
                                       {
                                           Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteVideoStarted - Participant not found.");
                                       }
                                   });

            LogStartVideoEvent($"Participant {_currentUserVideoId} started receiving video from Remote Participant {e.RemotePartyVideoData.userId}");
        }

        /// <summary>
        /// The stopped event fires only when the view was publishing video, and the flag is then
        /// cleared.
        /// </summary>
        private void HandleOnRemoteVideoStopped(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteVideoStopped - Remote video stopped for user id = {0}", e.RemotePartyVideoData.userId);

            _context.RunOnUiThread(() =>
                                   {
                                       VisitParticipant vp = _visit.Participants.Find(p => p.VideoId == e.RemotePartyVideoData.userId);
                                       if (vp != null)
                                       {
                                           if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                           {
                                               BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                               if (view != null)
                                               {
                                                   if (OnRemoteVideoStopped != null && view.IsPublishingVideo)
                                                   {
                                                       OnRemoteVideoStopped(this, new RemoteVideoStoppedEventArgs(vp == null ? "Participant" : vp.ParticipantName));
                                                   }

                                                   view.IsPublishingVideo = false;
                                               }
                                           }
                                       }
                                       else
                                       {
                                           Logger.Instance.Debug("PatientExamRoom: HandleOnRemoteVideoStopped - Participant not found.");
                                       }
                                   });

            LogStopVideoEvent($"Participant {_currentUserVideoId} stopped receiving video from Remote Participant {e.RemotePartyVideoData.userId}");
        }

        /// <summary>
        /// The moderator mute, unmute and drop handlers only re-raise their events on the UI
        /// thread, with no state change here.
        /// </summary>
        private void HandleOnModeratorMute(object sender, EventArgs e)
        {
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnModeratorMute != null)
                                       {
                                           OnModeratorMute(this, EventArgs.Empty);
                                       }
                                   });
        }

        private void HandleOnModeratorUnmute(object sender, EventArgs e)
        {
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnModeratorUnmute != null)
                                       {
                                           OnModeratorUnmute(this, EventArgs.Empty);
                                       }
                                   });
        }

        private void HandleOnModeratorDrop(object sender, EventArgs e)
        {
            _context.RunOnUiThread(() =>
                                   {
                                       if (OnModeratorDrop != null)
                                       {
                                           OnModeratorDrop(this, EventArgs.Empty);
                                       }
                                   });
        }

        /// <summary>
        /// Opens or restarts a 5-second window in which the next provider disconnect is ignored.
        /// </summary>
        private void HandleIgnoreProviderDisconnect(object sender, System.EventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleIgnoreProviderDisconnect - Received IgnoreProviderDisconnect");

            // Any running timer is stopped and dropped first, so the window always counts from the
            // latest signal and an older timer cannot clear the flag early.
            if (_ignoreDisconnectTimer != null)
            {
                _ignoreDisconnectTimer.Stop();
                _ignoreDisconnectTimer = null;
            }

            _ignoreDisconnectTimer = new System.Timers.Timer(5000);
            // When the timer elapses with no provider disconnect, the flag is cleared and the
            // timer stopped and released, so later disconnects are handled normally.
            _ignoreDisconnectTimer.Elapsed += (s, args) =>
            {
                Logger.Instance.Info("PatientExamRoom: HandleIgnoreProviderDisconnect - Ignore disconnect timer elapsed.");
                _ignoreNextDisconnect = false;
                _ignoreDisconnectTimer.Stop();
                _ignoreDisconnectTimer = null;
            };

            _ignoreNextDisconnect = true;
            _ignoreDisconnectTimer.Start();
        }

        /// <summary>
        /// After the engine finishes a swap, the audio and video indicators of the view now mapped
        /// to that user are refreshed on the UI thread.
        /// </summary>
        private void HandleOnVideoSwapComplete(object sender, RemoteUserEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnVideoSwapComplete - Video swap complete for user id = {0}", e.RemotePartyVideoData.userId);

            _context.RunOnUiThread(() =>
                                   {
                                       if (_participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
                                       {
                                           BaseVideoView view = _participantVideoViews[e.RemotePartyVideoData.userId];
                                           if (view != null)
                                           {
                                               view.UpdateAudioVideoStatus();
                                           }
                                       }
                                   });
        }

        /// <summary>
        /// Remote video enabled and disabled are only logged to the server. The view changes come
        /// from the remote video started and stopped handlers.
        /// </summary>
        private void HandleOnRemoteVideoEnabled(object sender, RemotePartyVideoConnectionEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteVideoEnabled - Remote video enabled for remote user id = {0} with reason {1}", e.RemotePartyVideoData.userId, e.Reason);

            LogGenericVideoEvent($"Participant {_currentUserVideoId} received Video ENABLED from Remote Participant {e.RemotePartyVideoData.userId} for Reason [{e.Reason}]");
            // No UI work right now - handled by RemoteVideoStarted
        }

        private void HandleOnRemoteVideoDisabled(object sender, RemotePartyVideoConnectionEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleOnRemoteVideoDisabled - Remote video disabled for remote user id = {0} with reason {1}", e.RemotePartyVideoData.userId, e.Reason);

            LogGenericVideoEvent($"Participant {_currentUserVideoId} received Video DISABLED from Remote Participant {e.RemotePartyVideoData.userId} for Reason [{e.Reason}]");
            // No UI work right now - handled by RemoteVideoStopped
        }

        /// <summary>
        /// Network problems are handed to HandleMediaIssue together with the localized network
        /// status text and a fixed event type.
        /// </summary>
        private void HandleOnMediaIssueNetworkProblem(object sender, DORVINIX.Mobile.Core.MediaIssueEventArgs e)
        {
            HandleMediaIssue(e, Localize.TextVideoStatusNetwork.t(_context), "Network Problem");
        }

        /// <summary>
        /// The stats handlers do nothing, but they are subscribed and removed along with the rest.
        /// </summary>
        private void HandleOnStartedMeasuringStats(object sender, EventArgs e)
        {
            // No UI work right now - just network logging.
        }

        private void HandleOnStoppedMeasuringStats(object sender, EventArgs e)
        {
            // No UI work right now - just network logging.
        }

        /// <summary>
        /// Resizes the view for the new frame size. OnRemoteVideoSizeChanged is raised only when
        /// the view is the main remote view, which UpdateViewSize leaves unchanged, so that view's
        /// sizing is left to subscribers.
        /// </summary>
        private void HandleRemoteVideoSizeChanged(object sender, RemoteVideoSizeChangedEventArgs e)
        {
            Logger.Instance.Info("PatientExamRoom: HandleRemoteVideoSizeChanged - UserId[{0}] Width[{1}] Height[{2}]", e.RemotePartyVideoData.userId, e.Width, e.Height);
            BaseVideoView view = UpdateViewSize(e.RemotePartyVideoData.userId, e.Width, e.Height, true);
            _context.RunOnUiThread(() =>
                                   {
                                       if (view == _viewRemoteVideo)
                                       {
                                           if (OnRemoteVideoSizeChanged != null)
                                           {
                                               OnRemoteVideoSizeChanged(this, e);
                                           }
                                       }
                                   });
        }
        #endregion

        #region Event Delegates
        //--------------------------------------------------
        //
        //  Event Delegates
        //
        //--------------------------------------------------
        private void HandleMediaIssue(DORVINIX.Mobile.Core.MediaIssueEventArgs e, string localMessage, string eventType)
        {
            // The view is looked up on the callback's thread. A null or unknown user ID leaves it
            // null, so no indicator changes but the server log line is still written.
            BaseVideoView pvv = null;
            if (e.RemotePartyVideoData.userId != null && _participantVideoViews.ContainsKey(e.RemotePartyVideoData.userId))
            {
                pvv = _participantVideoViews[e.RemotePartyVideoData.userId];
            }

            _context.RunOnUiThread(() =>
                                   {
                                       if (pvv != null)
                                       {
                                           // An issue that started shows Warning for network
                                           // quality and Error for any other media type. An issue
                                           // that cleared shows Good.
                                           if (e.IssueStarted)
                                           {
                                               if (e.MediaType == MediaIssueType.NetworkQuality)
                                               {
                                                   pvv.SetNetworkStatus(VideoNetworkErrorType.Warning);
                                               }
                                               else
                                               {
                                                   pvv.SetNetworkStatus(VideoNetworkErrorType.Error);
                                               }
                                           }
                                           else
                                           {
                                               pvv.SetNetworkStatus(VideoNetworkErrorType.Good);
                                           }
                                       }
                                   });

            // The log label is "Video Quality Warning" for network quality and "Video Disabled
            // [QUALITY]" for a disabled network. Any other type leaves it empty.
            string eventMediaType = "";
            switch (e.MediaType)
            {
                case MediaIssueType.NetworkQuality:
                    eventMediaType = "Video Quality Warning";
                    break;

                case MediaIssueType.NetworkDisabled:
                    eventMediaType = "Video Disabled [QUALITY]";
                    break;
            }

            LogGenericVideoEvent($"Participant {_currentUserVideoId} received ({eventMediaType} issue - {(e.IssueStarted ? "started" : "cleared")}) from Remote Participant {e.RemotePartyVideoData.userId} : {eventType}");
        }

        /// <summary>
        /// Fetches the visit's participants again before HandleOnRemoteUserConnected reads
        /// _visit.Participants as the refreshed list. An invited participant validates its
        /// participant token, and other users request the list by visit ID.
        /// </summary>
        private async Task<bool> UpdateVisitParticipants()
        {
            // refresh the visit participants, so we get our local view updated to reflect all
            // participants in the visit
            ServiceResponse response = null;
            if (this.IsParticipant)
            {
                response = await _visit.ValidateVisitParticipantToken(_visit.ParticipantToken);
            }
            else
            {
                response = await _visit.GetVisitParticipants(_patientVisitIdEncrypted);
            }

            // On failure, OnParticipantUpdateFailed is raised on the UI thread with the response
            // messages, and false is returned so the caller skips reconciling.
            if (!response.Successful)
            {
                _context.RunOnUiThread(() =>
                                       {
                                           if (OnParticipantUpdateFailed != null)
                                           {
                                               OnParticipantUpdateFailed(this, new ParticipantUpdateFailedEventArgs(response.Messages));
                                           }
                                       });
            }
            return response.Successful;
        }
        #endregion

        /// <summary>
        /// Counts registered views other than the current user's whose status is Connected.
        /// Example: the local user, a connected provider and a not-yet-connected family member give
        /// 1.
        /// </summary>
        public int RemotePartiesConnected()
        {
            int participantsConnected = 0;
            foreach (var view in _participantVideoViews.Values)
            {
                if (view.UserId != _currentUserVideoId &&
                    view.VideoConnectionStatus == ParticipantConnectionStatus.Connected)
                {
                    participantsConnected += 1;
                }
            }

            return participantsConnected;
        }

        public BaseVideoView GetParticipantVideoView(string videoId)
        {
            // The dictionary indexer throws KeyNotFoundException for a video ID with no registered
            // view, so callers should pass only IDs that are known.
            return _participantVideoViews[videoId];
        }

    }
}
