/*
 * Opens a page in an in-app web view. OnCreate sets up the toolbar and takes the title from the
 * intent extra, or from DefaultTitle when there is none. It then loads the URL extra after passing
 * it through PageUrl. Subclasses override DefaultTitle and PageUrl to reuse the screen for other
 * pages. Any exception during setup is logged, and the error page is started instead.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Webkit;
using Mobile.Util.Common.Logging;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    // Shows a web page (help, survey, terms) in the app, titled from EXTRA_WEBVIEW_TITLE.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class WebViewActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentView(Resource.Layout.activity_web_view);
                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.wvToolbar));
                string title = Intent.GetStringExtra(ApplicationSession.EXTRA_WEBVIEW_TITLE);
                // An empty title extra counts as missing, so the DefaultTitle resource is shown.
                SupportActionBar.Title = string.IsNullOrEmpty(title) ? GetString(DefaultTitle) : title;
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                WebView webView = FindViewById<WebView>(Resource.Id.wvContent);
                webView.Settings.JavaScriptEnabled = true;
                string url = Intent.GetStringExtra(ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL);
                // With no URL extra the web view stays blank, but the screen still opens with its
                // title.
                if (!string.IsNullOrEmpty(url))
                {
                    webView.LoadUrl(PageUrl(url));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load web view page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected virtual int DefaultTitle => Resource.String.WebURLHelp;

        /// <summary>
        /// Hook for subclasses to rewrite the URL before it is loaded; here it is passed through
        /// unchanged.
        /// </summary>
        protected virtual string PageUrl(string url)
        {
            return url;
        }
    }
}
