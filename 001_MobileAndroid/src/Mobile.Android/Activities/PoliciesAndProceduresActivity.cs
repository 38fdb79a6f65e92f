/*
 * Shows a document through an embedded online viewer by rewriting each URL into a viewer link.
 */
using System;
using Android.App;
using Android.Content.PM;

namespace Mobile.Android
{
    // Policies, procedures and terms documents, shown through the Google Docs viewer.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PoliciesAndProceduresActivity : WebViewActivity
    {
        protected override int DefaultTitle => Resource.String.p_and_p;

        protected override string PageUrl(string url)
        {
            // The target is escaped so its own query characters stay inside the url parameter; for
            // example, a?b=1 becomes a%3Fb%3D1.
            return "https://docs.google.com/gview?embedded=true&url=" + Uri.EscapeDataString(url);
        }
    }
}
