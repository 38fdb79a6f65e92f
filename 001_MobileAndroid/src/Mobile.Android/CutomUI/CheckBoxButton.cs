/*
 * Button that acts as a checkbox. Each click toggles IsChecked, which swaps the background between
 * filled and empty check images and raises Checked with the new state. A TextView label can also
 * be attached so that tapping it toggles the box too.
 */
using System;
using AndroidX.Core.Content;
using Mobile.Android.Adapters.AdapterObjects;
using Mobile.Util.Common.Logging;
using Logger = Mobile.Util.Common.Logging.Logger;

namespace Mobile.Android.CutomUI
{
    public class CheckBoxButton : global::Android.Widget.Button
    {
        bool _isChecked;
        global::Android.Widget.TextView _label;

        public event CheckBoxButtonEvent Checked;

        protected CheckBoxButton(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Setup();
        }

        public CheckBoxButton(global::Android.Content.Context context) : base(context)
        {
            Setup();
        }

        public CheckBoxButton(global::Android.Content.Context context, global::Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
            Setup();
        }

        public CheckBoxButton(global::Android.Content.Context context, global::Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Setup();
        }

        /// <summary>
        /// A null label is ignored. The handler is removed before it is added, so calling this
        /// again with the same label does not make one tap toggle twice.
        /// </summary>
        public void AddLabel(global::Android.Widget.TextView label)
        {
            if (label != null)
            {
                _label = label;
                _label.Clickable = true;

                _label.Click -= OnLabelClick;
                _label.Click += OnLabelClick;
            }
        }

        void OnLabelClick(object sender, EventArgs e)
        {
            OnItemClicked();
        }

        /// <summary>
        /// Every constructor runs this. Setting IsChecked to false here gives the unchecked image
        /// before any click.
        /// </summary>
        void Setup()
        {
            this.IsChecked = false;
            this.Click += OnCheckBoxClicked;
        }

        void OnCheckBoxClicked(object sender, EventArgs e)
        {
            OnItemClicked();
        }

        void OnItemClicked()
        {
            this.IsChecked = !this.IsChecked;
        }

        /// <summary>
        /// ButtonId and ButtonName are only stored here, for the caller to read back.
        /// </summary>
        public long ButtonId { get; set; }
        public string ButtonName { get; set; }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            // The setter redraws the background and raises Checked on every assignment, even when
            // the value does not change. That includes the false set during construction, before
            // anyone can have subscribed.
            set
            {
                _isChecked = value;

                // JellyBean and later use the Background property. Older versions use
                // SetBackgroundDrawable with the same drawable choice.
                if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.JellyBean)
                {
                    this.Background = ContextCompat.GetDrawable(this.Context, _isChecked ? Mobile.Android.Resource.Mipmap.check_03_filled_cyan : Mobile.Android.Resource.Mipmap.check_03_cyan);
                }
                else
                {
                    this.SetBackgroundDrawable(ContextCompat.GetDrawable(this.Context, _isChecked ? Mobile.Android.Resource.Mipmap.check_03_filled_cyan : Mobile.Android.Resource.Mipmap.check_03_cyan));
                }

                if (Checked != null)
                {
                    Checked(this, _isChecked);
                }
            }
        }
    }
}
