/*
 * Lists server URLs from a string-array resource and stores the tapped one as the splash-screen
 * server. Tapping returns Ok; backing out, or failing to build the page, returns FirstUser
 * instead, so the caller can tell that no choice was made.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.SAL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // Splash-screen server choice: Ok when a server is chosen, FirstUser when the user leaves without one.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ServerInstanceSelectActivity : BaseActivity
    {
        private string[] _serverUrls;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // The array is the source of both the rows and the saved value, so a row position
                // maps straight to its URL.
                _serverUrls = Resources.GetStringArray(Resource.Array.server_urls);
                SelectStateActivity.ShowPickList(this, Resource.String.server_instance_select_title, _serverUrls, OnListItemClick);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load server instance select page.");
                // Unlike the other pages, this one does not open the error page; it closes at once
                // with the no-choice result.
                GoBackRequested();
            }
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The URL is saved before the result is set, so it is already in place when the caller
            // resumes.
            ServiceConfiguration.UpdateSplashScreenServerUrl(_serverUrls[e.Position]);
            Logger.Instance.Info("Splash screen server instance selected: " + _serverUrls[e.Position]);
            SetResult(Result.Ok);
            Finish();
        }

        protected override void GoBackRequested()
        {
            SetResult(Result.FirstUser);
            Finish();
        }
    }
}
