/*
 * Button that applies the text_border drawable as its background. Every constructor, including the
 * JNI handle one used when the runtime wraps an existing Java object, sets this background.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using AndroidX.Core.Content;

namespace Mobile.Android.CutomUI {
    /// <inheritdoc />
    /// <summary>
    /// Custom Button view with a bordered background.
    /// </summary>
    public class StepButton : Button
    {
        protected StepButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Setup(); }

        public StepButton(Context context) : base(context) { Setup(); }

        public StepButton(Context context, IAttributeSet attrs) : base(context, attrs) { Setup(); }

        public StepButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Setup(); }

        /// <summary>
        /// Runs after the base constructor, so it replaces any background already applied from a
        /// style or XML attributes.
        /// </summary>
        private void Setup()
        {
            this.Background = ContextCompat.GetDrawable(Context, Resource.Drawable.text_border);
        }
    }
}
