// Stand-in for Android's android.webkit.WebView: keeps the loaded address.
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    public class WebView : ViewGroup
    {
        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public string Url { get; private set; }
        public WebSettings Settings { get; } = new WebSettings();
        /// <summary>
        /// Only the address is kept and no page is fetched, unlike Android's WebView.
        /// </summary>
        public void LoadUrl(string url) => Url = url;
        internal override string DumpState() => Url != null ? "url=" + Url : null;
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
    }
}
