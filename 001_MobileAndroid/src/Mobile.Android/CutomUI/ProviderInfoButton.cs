using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using AndroidX.Core.Content;
using Mobile.DOL.Common;
using System;

namespace Mobile.Android.CutomUI
{

    /// <summary>
    /// A Button with an associated Provider object for tagging
    /// </summary>
    public class ProviderInfoButton : Button
    {
        //No IdButton baggage since we are going to persist the Provider object
        public Provider ProviderItem { get; set; }
        protected ProviderInfoButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ProviderInfoButton(Context context) : base(context) { }

        public ProviderInfoButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public ProviderInfoButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }
}
