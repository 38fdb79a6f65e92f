using Android.Content;
using Android.Util;
using Android.Widget;

namespace Mobile.Android.CutomUI
{
    // A VideoView that tells a listener when playback starts or pauses (the waiting room hides the ad's loading image).
    public class CustomVideoView : VideoView
    {
        public interface IPlayPauseListener
        {
            void OnPlayVideo();
            void OnPauseVideo();
        }

        private IPlayPauseListener _listener;

        public CustomVideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetPlayPauseListener(IPlayPauseListener listener)
        {
            _listener = listener;
        }

        public override void Start()
        {
            base.Start();
            _listener?.OnPlayVideo();
        }

        public override void Pause()
        {
            base.Pause();
            _listener?.OnPauseVideo();
        }
    }
}
