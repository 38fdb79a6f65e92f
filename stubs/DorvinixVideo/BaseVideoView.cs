// Stand-in for the DORVINIX.Mobile.Core video core's BaseVideoView: the view that shows one participant's video.
using Android.Content;
using Android.Util;
using Android.Views;

namespace DORVINIX.Mobile.Core
{
    /// <summary>
    /// This stub draws no video and gets no stream; it only keeps the participant, publishing,
    /// connection and network fields that the manager and the app set.
    /// </summary>
    public class BaseVideoView : View
    {
        protected bool _videoStatusLabelHidden;
        protected VideoNetworkErrorType _videoNetworkErrorStatus = VideoNetworkErrorType.Good;
        private dynamic _visitParticipant;
        private bool _publishingAudio, _publishingVideo;

        public BaseVideoView(Context context) : base(context) { }
        public BaseVideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public BaseVideoView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        // A detached copy of another view's state (used while swapping two views).
        public BaseVideoView(BaseVideoView other) : base(other.Context)
        {
            CopyState(other);
        }

        public bool VideoStatusLabelHidden
        {
            get { return _videoStatusLabelHidden; }
            set { _videoStatusLabelHidden = value; UpdateAudioVideoStatus(); }
        }

        public ParticipantNameAlignment NameAlignment { get; set; }
        public bool MirrorVideo { get; set; }
        public string ParticipantName { get; private set; }
        public ParticipantConnectionStatus VideoConnectionStatus { get; private set; }
        public bool SIPAudioConnected { get; set; }

        // The app's visit participant shown here (the core reads its VideoId and ParticipantName).
        public dynamic VisitParticipant
        {
            get { return _visitParticipant; }
            set
            {
                _visitParticipant = value;
                ParticipantName = value == null ? null : (string)value.ParticipantName;
                SetName(ParticipantName);
                UpdateAudioVideoStatus();
            }
        }

        public string UserId => _visitParticipant == null ? null : (string)_visitParticipant.VideoId;

        public bool IsPublishingAudio
        {
            get { return _publishingAudio; }
            set { _publishingAudio = value; UpdateAudioVideoStatus(); }
        }

        public bool IsPublishingVideo
        {
            get { return _publishingVideo; }
            set { _publishingVideo = value; UpdateAudioVideoStatus(); }
        }

        public void SetConnectionStatus(ParticipantConnectionStatus status)
        {
            VideoConnectionStatus = status;
            UpdateAudioVideoStatus();
        }

        public virtual void SetVisibility(bool visible)
        {
            Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        public void UpdateActions(int participantCount) { }

        // Status picture: invited until connected, paused while connected without video, none while video runs.
        public void UpdateAudioVideoStatus()
        {
            if (VideoConnectionStatus == ParticipantConnectionStatus.Connected && _publishingVideo)
                HideStatusImage();
            else
                ShowStatusImage(VideoConnectionStatus == ParticipantConnectionStatus.Connected ? ParticipantStatus.Paused : ParticipantStatus.Invited);
        }

        public virtual void SetNetworkStatus(VideoNetworkErrorType type)
        {
            _videoNetworkErrorStatus = type;
        }

        public virtual void UpdateViewSize(int width, int height)
        {
            var lp = LayoutParameters;
            if (lp != null)
            {
                lp.Width = width;
                lp.Height = height;
            }
        }

        public void Copy(BaseVideoView other)
        {
            CopyState(other);
            SetNetworkStatus(other._videoNetworkErrorStatus);
            SetName(ParticipantName);
            UpdateAudioVideoStatus();
        }

        private void CopyState(BaseVideoView other)
        {
            _visitParticipant = other._visitParticipant;
            ParticipantName = other.ParticipantName;
            MirrorVideo = other.MirrorVideo;
            VideoConnectionStatus = other.VideoConnectionStatus;
            _publishingAudio = other._publishingAudio;
            _publishingVideo = other._publishingVideo;
            SIPAudioConnected = other.SIPAudioConnected;
            _videoNetworkErrorStatus = other._videoNetworkErrorStatus;
        }

        protected virtual void HideStatusImage() { }

        protected virtual void ShowStatusImage(ParticipantStatus status) { }

        protected virtual void SetName(string name) { }

        // For the host's screen picture: whose video this is and what it shows.
        internal override string DumpState()
        {
            if (_visitParticipant == null) return null;
            return "video=[" + (ParticipantName ?? UserId) + (VideoConnectionStatus == ParticipantConnectionStatus.Connected ? " connected" : " not connected")
                + (_publishingVideo ? " video" : "") + (_publishingAudio ? " audio" : "")
                + (_videoNetworkErrorStatus != VideoNetworkErrorType.Good ? " network=" + _videoNetworkErrorStatus : "") + "]";
        }
    }
}
