/*
 * Keeps process-wide static settings that the service layer reads on every request: the server
 * address and the session's tokens. ServerUrl is worked out anew on each read from the first
 * non-empty source and always ends in a slash, so callers append paths such as api/... directly.
 * The splash-screen address is written both to memory and to Android's default shared preferences.
 * It is read back from there only when LoadSplashScreenServerUrl gets true.
 */
using System;

namespace Mobile.SAL.Common
{
    // Where the services live and the session's bearer token.
    public static class ServiceConfiguration
    {
        public const string DEFAULT_SERVER_URL = "http://127.0.0.1:5080/";

        static string _testServerUrl;
        static string _splashScreenServerUrl;

        public static string BearerAuthToken { get; set; }
        public static DateTime? BearerAuthTokenExpiration { get; set; }
        public static string RefreshToken { get; set; }
        public static string SplashScreenInvitedParticipantServerUrl { get; set; }

        // Test override first, then the server picked on the splash screen (or an invite's), then MOBILE_SERVER_URL.
        public static string ServerUrl
        {
            get
            {
                string url = _testServerUrl;
                // The invited-participant address is checked before the stored splash-screen
                // choice, so while it is set it takes precedence.
                if (string.IsNullOrEmpty(url)) url = SplashScreenInvitedParticipantServerUrl;
                if (string.IsNullOrEmpty(url)) url = _splashScreenServerUrl;
                if (string.IsNullOrEmpty(url)) url = Environment.GetEnvironmentVariable("MOBILE_SERVER_URL");
                if (string.IsNullOrEmpty(url)) url = DEFAULT_SERVER_URL;
                // An address without a trailing slash gets one; with one it is returned as is.
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public static void UpdateTestServerUrl(string url)
        {
            _testServerUrl = url;
        }

        public static string GetSplashScreenServerUrl()
        {
            return _splashScreenServerUrl;
        }

        public static void UpdateSplashScreenServerUrl(string url)
        {
            _splashScreenServerUrl = url;
            SplashScreenPreferences.Edit().PutString(SPLASH_SCREEN_SERVER_URL_KEY, url).Apply();
        }

        // The splash-screen choice is kept in the app's preferences; read at the app's start when the picker is on.
        const string SPLASH_SCREEN_SERVER_URL_KEY = "SHARED_PREF_KEY_SPLASH_SCREEN_SERVER_URL";
        static Android.Content.ISharedPreferences SplashScreenPreferences => Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

        public static void LoadSplashScreenServerUrl(bool splashScreenEnabled)
        {
            // Passing false clears only the in-memory value; the stored preference stays for a
            // later call with true.
            _splashScreenServerUrl = splashScreenEnabled ? SplashScreenPreferences.GetString(SPLASH_SCREEN_SERVER_URL_KEY, null) : null;
        }

        public static string GetBaseEnvironmentUrl()
        {
            return ServerUrl.TrimEnd('/');
        }

        public static string GetChartPdf(string patientVisitIdEncrypted)
        {
            // A null id becomes an empty visitId; other ids are percent-escaped so characters such
            // as + or / survive in the query.
            return ServerUrl + "api/PatientVisit/ChartPdf?visitId=" + Uri.EscapeDataString(patientVisitIdEncrypted ?? "");
        }
    }
}
