/*
 * A text marker that stays out of the layout until IsError is set. A tap raises OnErrorClicked so
 * the screen can explain the error. Its text comes from a string resource.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Mobile.Android.CutomUI
{
    // A validation error marker: shown while IsError is set; tapping it raises OnErrorClicked (the screen explains the error).
    public class ErrorView : TextView
    {
        private bool _isError;

        public event EventHandler OnErrorClicked;

        public bool IsError
        {
            get => _isError;
            set
            {
                _isError = value;
                // Gone, not Invisible, so a field without an error takes no space in the layout.
                Visibility = value ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        protected ErrorView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ErrorView(Context context, IAttributeSet attrs) : base(context, attrs) { Init(context); }

        private void Init(Context context)
        {
            Text = context.GetString(Resource.String.infra_error_details);
            Visibility = ViewStates.Gone;
            // The click is re-raised with this view as sender, so a handler shared by several
            // markers can tell which one was tapped.
            Click += (sender, e) => OnErrorClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
