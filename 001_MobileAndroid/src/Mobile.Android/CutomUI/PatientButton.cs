using System;
using Android.Util;
using Android.Content;
using Android.Widget;
using Android.Runtime;
using Mobile.DOL.Common;

namespace Mobile.Android.CutomUI {

    /// <inheritdoc />
    /// <summary>
    /// A Button with an associated Patient object for tagging
    /// </summary>
    public class PatientButton : Button
    {
        protected PatientButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer){}

        public PatientButton(Context context) : base(context) {}

        public PatientButton(Context context, IAttributeSet attrs) : base(context, attrs) {}

        public PatientButton(Context context, IAttributeSet attrs, int defStyle): base(context, attrs, defStyle) {}

        //No IdButton baggage since we are going to persist the Patient object
        public Patient Patient { get; set; }

        public int Index { get; set; }
    }
}
