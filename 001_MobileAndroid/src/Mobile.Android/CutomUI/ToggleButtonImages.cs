using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Mobile.Android.CutomUI
{
    // An image button with an "on" and an "off" image (mute, camera). A tap flips it and raises Toggled;
    // ToggleOn/ToggleOff set the state from outside (the media actually started or stopped) without raising.
    public class ToggleButtonImages : ImageButton
    {
        private int _offImageId;
        private int _onImageId;

        public bool IsOn { get; private set; } = true;

        public event ToggleButtonImagesEvent Toggled;

        protected ToggleButtonImages(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ToggleButtonImages(Context context, IAttributeSet attrs) : base(context, attrs) { Init(); }

        private void Init()
        {
            Click += OnClick;
        }

        public void SetToggleImages(int offImageId, int onImageId)
        {
            _offImageId = offImageId;
            _onImageId = onImageId;
            ShowState();
        }

        public void ToggleOn()
        {
            IsOn = true;
            ShowState();
        }

        public void ToggleOff()
        {
            IsOn = false;
            ShowState();
        }

        private void ShowState()
        {
            int image = IsOn ? _onImageId : _offImageId;
            if (image != 0)
            {
                SetImageResource(image);
            }
            Selected = IsOn;
            ContentDescription = IsOn ? "on" : "off";
        }

        private void OnClick(object sender, EventArgs e)
        {
            IsOn = !IsOn;
            ShowState();
            Toggled?.Invoke(this);
        }
    }
}
