// Stand-in for the DORVINIX.Mobile.Core video core's VideoManager: one video session whose state moves as the
// app drives it, raising the core's events on the main looper. The host makes remote parties join or leave.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace DORVINIX.Mobile.Core
{
    public class VideoManager
    {
        public const string VideoPlatformVersion = "DORVINIX-Core-Standin-1.0";

        private static readonly VideoManager _instance = new VideoManager();
        public static VideoManager Instance { get { return _instance; } }

        private readonly Dictionary<string, BaseVideoView> _views = new Dictionary<string, BaseVideoView>();
        private readonly Dictionary<string, RemotePartyVideoData> _remoteParties = new Dictionary<string, RemotePartyVideoData>();
        private readonly Handler _mainHandler = new Handler(Looper.MainLooper);
        private string _localUserId;
        private bool _videoBeforePause;

        private VideoManager() { }

        public VideoState VideoState { get; private set; }
        public bool PublishingVideo { get; private set; }
        public bool PublishingAudio { get; private set; }
        public bool SpeakerphoneEnabled { get; private set; }
        public bool UsingFrontCamera { get; private set; } = true;
        public string SessionId { get; private set; }

        public event EventHandler<VideoLoggingInfoEventArgs> OnLoggingEvent;
        public event EventHandler OnPlatformReady;
        public event EventHandler<UserEventArgs> OnSessionConnected;
        public event EventHandler<SessionDisconnectedEventArgs> OnSessionDisconnected;
        public event EventHandler OnSessionReconnecting;
        public event EventHandler OnSessionReconnected;
        public event EventHandler OnSessionConnectionFailed;
        public event EventHandler<RemoteUserConnectedEventArgs> OnRemoteUserConnected;
        public event EventHandler<RemoteUserEventArgs> OnRemoteUserDisconnected;
        public event EventHandler<UserEventArgs> OnRemoteUserSIPDisconnected;
        public event EventHandler OnLocalVideoStarted;
        public event EventHandler OnLocalVideoStopped;
        public event EventHandler OnLocalAudioStarted;
        public event EventHandler OnLocalAudioStopped;
        public event EventHandler<RemoteUserEventArgs> OnRemoteAudioStarted;
        public event EventHandler<RemoteUserEventArgs> OnRemoteAudioStopped;
        public event EventHandler<RemoteUserEventArgs> OnRemoteVideoStarted;
        public event EventHandler<RemoteUserEventArgs> OnRemoteVideoStopped;
        public event EventHandler OnModeratorMute;
        public event EventHandler OnModeratorUnmute;
        public event EventHandler OnModeratorDrop;
        public event EventHandler OnIgnoreProviderDisconnect;
        public event EventHandler<RemoteUserEventArgs> OnVideoSwapComplete;
        public event EventHandler<RemotePartyVideoConnectionEventArgs> OnRemoteVideoEnabled;
        public event EventHandler<RemotePartyVideoConnectionEventArgs> OnRemoteVideoDisabled;
        public event EventHandler<MediaIssueEventArgs> OnMediaIssueNetworkProblem;
        public event EventHandler OnStartedMeasuringStats;
        public event EventHandler OnStoppedMeasuringStats;
        public event EventHandler<RemoteVideoSizeChangedEventArgs> OnRemoteVideoSizeChanged;

        // The device's camera and microphone are there and permitted.
        public bool CheckCameraAccess(Context context) { return context != null; }
        /// <summary>
        /// As with the camera check above, access here means only a non-null context; neither the
        /// device nor any Android permission is looked at.
        /// </summary>
        public bool CheckMicrophoneAccess(Context context) { return context != null; }

        public void SetLocalVideoView(string userId, BaseVideoView view)
        {
            _localUserId = userId;
            if (userId != null) _views[userId] = view;
        }

        public void InitializeRemoteUser(string userId, BaseVideoView view)
        {
            if (userId != null) _views[userId] = view;
        }

        /// <summary>
        /// No server is contacted and apiKey and loggingToken are ignored: the platform becomes
        /// ready one main-looper turn later whenever sessionId and token are non-empty, and
        /// connection fails otherwise.
        /// </summary>
        public void InitPlatform(Activity context, string sessionId, string apiKey, string token, string loggingToken)
        {
            SessionId = sessionId;
            Post(() =>
            {
                if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(token))
                {
                    OnLoggingEvent?.Invoke(this, new VideoLoggingInfoEventArgs("PlatformInitFailed", "Missing session or token", sessionId));
                    OnSessionConnectionFailed?.Invoke(this, EventArgs.Empty);
                    return;
                }
                VideoState = VideoState.Initialized;
                OnPlatformReady?.Invoke(this, EventArgs.Empty);
            });
        }

        // Connecting joins the session; the app starts publishing camera and microphone (StartVideo, UnmuteAudio) once in the exam room.
        public void Connect(string userId)
        {
            if (VideoState != VideoState.Initialized)
            {
                Post(() => OnSessionConnectionFailed?.Invoke(this, EventArgs.Empty));
                return;
            }
            _localUserId = userId ?? _localUserId;
            VideoState = VideoState.Connecting;
            // No network is used: the session counts as connected one main-looper turn later,
            // unless Disconnect or DestroyPlatform changed the state first, and every party the
            // host joined before then is announced.
            Post(() =>
            {
                if (VideoState != VideoState.Connecting) return;
                VideoState = VideoState.Connected;
                OnSessionConnected?.Invoke(this, new UserEventArgs(_localUserId));
                OnStartedMeasuringStats?.Invoke(this, EventArgs.Empty);
                foreach (var party in new List<RemotePartyVideoData>(_remoteParties.Values)) RaiseRemoteJoined(party);
            });
        }

        public void Disconnect()
        {
            if (VideoState != VideoState.Connected && VideoState != VideoState.Connecting && VideoState != VideoState.Paused) return;
            VideoState = VideoState.Initialized;
            PublishingAudio = PublishingVideo = false;
            Post(() =>
            {
                OnStoppedMeasuringStats?.Invoke(this, EventArgs.Empty);
                OnSessionDisconnected?.Invoke(this, new SessionDisconnectedEventArgs(false));
            });
        }

        public void DestroyPlatform(Action completionHandler)
        {
            VideoState = VideoState.Uninitialized;
            PublishingAudio = PublishingVideo = false;
            _views.Clear();
            _remoteParties.Clear();
            _localUserId = null;
            SessionId = null;
            Post(() => completionHandler?.Invoke());
        }

        /// <summary>
        /// No camera is opened; publishing video is only a flag here, and the started event follows
        /// on the main looper only while the session is connected.
        /// </summary>
        public void StartVideo() { Post(() => SetVideo(true)); }

        public void StopVideo(Action completionHandler)
        {
            Post(() =>
            {
                SetVideo(false);
                completionHandler?.Invoke();
            });
        }

        public void MuteAudio() { Post(() => SetAudio(false)); }
        public void UnmuteAudio() { Post(() => SetAudio(true)); }
        /// <summary>
        /// SwitchCamera and EnableSpeakerphone only flip a flag in this stub; no camera or audio
        /// route is touched and no event is raised.
        /// </summary>
        public void SwitchCamera() { UsingFrontCamera = !UsingFrontCamera; }
        public void EnableSpeakerphone() { SpeakerphoneEnabled = true; }

        // Swapping moves each participant's stream to the other's view.
        public void SwapVideo(string firstUserId, BaseVideoView firstView, bool firstMirror, string secondUserId, BaseVideoView secondView, bool secondMirror)
        {
            // Only the id-to-view map and the mirror flags change; no stream moves, as this stub
            // renders none.
            if (firstUserId != null) _views[firstUserId] = firstView;
            if (secondUserId != null) _views[secondUserId] = secondView;
            if (firstView != null) firstView.MirrorVideo = firstMirror;
            if (secondView != null) secondView.MirrorVideo = secondMirror;
            Post(() =>
            {
                foreach (var id in new[] { firstUserId, secondUserId })
                    if (id != null && id != _localUserId) OnVideoSwapComplete?.Invoke(this, new RemoteUserEventArgs(Party(id)));
            });
        }

        public void Pause()
        {
            if (VideoState != VideoState.Connected) return;
            VideoState = VideoState.Paused;
            _videoBeforePause = PublishingVideo;
            Post(() => SetVideo(false));
        }

        public void Resume(bool publishVideo)
        {
            if (VideoState != VideoState.Paused) return;
            VideoState = VideoState.Connected;
            Post(() => SetVideo(publishVideo || _videoBeforePause));
        }

        // Host side: a remote party (provider, family member, SIP caller) joins or leaves the session.
        public void JoinRemoteUser(string userId, bool isSIP = false)
        {
            var party = new RemotePartyVideoData(userId, isSIP);
            bool multiple = _remoteParties.ContainsKey(userId);
            _remoteParties[userId] = party;
            if (VideoState == VideoState.Connected) Post(() => RaiseRemoteJoined(party, multiple));
        }

        public void LeaveRemoteUser(string userId)
        {
            if (!_remoteParties.TryGetValue(userId, out var party)) return;
            _remoteParties.Remove(userId);
            if (VideoState != VideoState.Connected) return;
            Post(() =>
            {
                OnRemoteVideoStopped?.Invoke(this, new RemoteUserEventArgs(party));
                OnRemoteAudioStopped?.Invoke(this, new RemoteUserEventArgs(party));
                if (party.isSIP) OnRemoteUserSIPDisconnected?.Invoke(this, new UserEventArgs(userId));
                OnRemoteUserDisconnected?.Invoke(this, new RemoteUserEventArgs(party));
                OnLoggingEvent?.Invoke(this, new VideoLoggingInfoEventArgs(BaseVideoService.SESSION_STREAM_DESTROYED, "Stream destroyed", userId));
            });
        }

        private void RaiseRemoteJoined(RemotePartyVideoData party, bool multiple = false)
        {
            OnLoggingEvent?.Invoke(this, new VideoLoggingInfoEventArgs(BaseVideoService.SESSION_STREAM_CREATED, "Stream created", party.userId));
            OnRemoteUserConnected?.Invoke(this, new RemoteUserConnectedEventArgs(party, multiple));
            OnRemoteAudioStarted?.Invoke(this, new RemoteUserEventArgs(party));
            if (!party.isSIP)
            {
                OnRemoteVideoEnabled?.Invoke(this, new RemotePartyVideoConnectionEventArgs(party, "publishVideo"));
                OnRemoteVideoStarted?.Invoke(this, new RemoteUserEventArgs(party));
            }
        }

        private RemotePartyVideoData Party(string userId)
        {
            return _remoteParties.TryGetValue(userId, out var p) ? p : new RemotePartyVideoData(userId, false);
        }

        private void SetVideo(bool on)
        {
            if (PublishingVideo == on || (on && VideoState != VideoState.Connected)) return;
            PublishingVideo = on;
            if (on) OnLocalVideoStarted?.Invoke(this, EventArgs.Empty); else OnLocalVideoStopped?.Invoke(this, EventArgs.Empty);
        }

        private void SetAudio(bool on)
        {
            if (PublishingAudio == on || (on && VideoState != VideoState.Connected)) return;
            PublishingAudio = on;
            if (on) OnLocalAudioStarted?.Invoke(this, EventArgs.Empty); else OnLocalAudioStopped?.Invoke(this, EventArgs.Empty);
        }

        private void Post(Action action) { _mainHandler.Post(action); }
    }
}
