// Stand-in for Android's android.widget.VideoView and MediaController: a video "plays" without pictures; prepared and error callbacks come as on Android.
using System;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class VideoView : View
    {
        MediaPlayer.IOnPreparedListener _prepared;
        MediaPlayer.IOnErrorListener _error;
        MediaPlayer _player;
        public VideoView(Context context) : base(context) { }
        public VideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public Android.Net.Uri VideoUri { get; private set; }
        public MediaController MediaController { get; private set; }
        public bool IsPlaying => _player?.IsPlaying ?? false;
        public void SetOnPreparedListener(MediaPlayer.IOnPreparedListener l) => _prepared = l;
        public void SetOnErrorListener(MediaPlayer.IOnErrorListener l) => _error = l;
        public void SetMediaController(MediaController controller) => MediaController = controller;
        // A video with an address is prepared after the current work; one without reports an error.
        public void SetVideoURI(Android.Net.Uri uri)
        {
            // Any non-empty address counts as prepared here without the media being opened,
            // whereas Android reports an error for a video it can't play.
            VideoUri = uri;
            _player = new MediaPlayer();
            var p = _player;
            Post(() =>
            {
                if (p != _player) return;
                if (uri == null || string.IsNullOrEmpty(uri.ToString())) _error?.OnError(p, MediaError.Unknown, 0);
                else _prepared?.OnPrepared(p);
            });
        }
        public virtual void Start() => _player?.Start();
        public virtual void Pause() => _player?.Pause();
        public void SeekTo(int msec) => _player?.SeekTo(msec);
        public void Resume() => _player?.Start();
        internal override string DumpState() => VideoUri == null ? null : (IsPlaying ? "playing " : "") + VideoUri;
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context) { }
        public MediaController(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool IsShowing { get; private set; }
        public void Show() => IsShowing = true;
        public void Show(int timeout) => IsShowing = true;
        public void Hide() => IsShowing = false;
    }
}
