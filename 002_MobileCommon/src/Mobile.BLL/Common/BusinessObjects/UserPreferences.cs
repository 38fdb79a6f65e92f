/*
 * Stores per-device user settings in two places. The remember-username flag and the username go to
 * Android's default SharedPreferences, written with Apply. The Face ID, fingerprint, welcome-page
 * and diagnosis-list values go through SystemConfiguration as strings. Booleans there are written
 * with bool.ToString and read back as true only when the text equals "True"; missing or blank
 * values read as false.
 */
using Android.App;
using Android.Content;
using Android.Preferences;
using Mobile.DAL.Common;

namespace Mobile.BLL.Common.BusinessObjects
{
    public class UserPreferences
    {
        private const string SHARED_PREF_KEY_REMEMBER_USERNAME = "SHARED_PREF_KEY_REMEMBER_USERNAME";
        private const string SHARED_PREF_KEY_USERNAME = "SHARED_PREF_KEY_USERNAME";
        private const string DoNotShowWelcomeAgainKey = "DoNotShowWelcomeAgain";
        private const string DiagListVersionKey = "DiagnosisListVersion";
        private const string FingerPrintAuthenticationKey = "FingerPrintAuthenticationKey";
        private const string FingerPrintAuthenticationPromptKey = "FingerPrintAuthenticationPromptKey";
        private const string DeviceSupportsFaceIDKey = "DeviceSupportsFaceIDKey";

		public bool IsFaceIDSupported()
		{
			return GetBoolValue(DeviceSupportsFaceIDKey);
		}

		public void SetFaceIDSupported(bool supported)
		{
			SetBoolValue(DeviceSupportsFaceIDKey, supported);
		}

		public bool IsFingerPrintAuthenticationEnabled()
        {
            return GetBoolValue(FingerPrintAuthenticationKey);
        }

        public void SetFingerPrintAuthentication(bool enabled)
        {
            SetBoolValue(FingerPrintAuthenticationKey, enabled);
            
        }

        public bool DidPromptForFingerPrintAuthentication()
        {
            return GetBoolValue(FingerPrintAuthenticationPromptKey);
        }

        public void SetPromptForFingerPrintAuthentication(bool enabled)
        {
            SetBoolValue(FingerPrintAuthenticationPromptKey, enabled);
        }

        public void SetDoNotShowWelcomePageAgain(bool doNotShowAgain)
        {
            SetBoolValue(DoNotShowWelcomeAgainKey, doNotShowAgain);
        }

        public bool GetDoNotShowWelcomePageAgain()
        {
            return GetBoolValue(DoNotShowWelcomeAgainKey);
        }

        /// <summary>
        /// Apply updates the in-memory preferences at once and writes to disk in the background, so
        /// a following GetRememberUserName already sees the new value.
        /// </summary>
        public void SetRememberUserName(bool save)
        {
            ISharedPreferencesEditor prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).Edit();
			prefs.PutBoolean(SHARED_PREF_KEY_REMEMBER_USERNAME, save);
			prefs.Apply();
        }

        public bool GetRememberUserName()
        {
            return PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).GetBoolean(SHARED_PREF_KEY_REMEMBER_USERNAME, false);
        }

	    /// <summary>
	    /// Returns null when no username has been saved.
	    /// </summary>
	    public string GetUserName()
        {
            return PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).GetString(SHARED_PREF_KEY_USERNAME, null);
        }

        public void SetUserName(string userName)
        {
            ISharedPreferencesEditor prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).Edit();
			prefs.PutString(SHARED_PREF_KEY_USERNAME, userName);
			prefs.Apply();
        }

        public string GetDiagnosisListVersion()
        {
            return new SystemConfiguration().Get(DiagListVersionKey);
        }

        public void SetDiagnosisListVersion(string version)
        {
            new SystemConfiguration().Set(DiagListVersionKey, version);
        }

        private void SetBoolValue(string key, bool value)
        {
            new SystemConfiguration().Set(key, value.ToString());
        }

        /// <summary>
        /// Public, unlike SetBoolValue, so callers can read any key, but only a stored "True"
        /// counts as true.
        /// </summary>
        public bool GetBoolValue(string key)
        {
            string saved = new SystemConfiguration().Get(key);
            return ParseBoolResponse(saved);
        }

        private bool ParseBoolResponse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The comparison is case-sensitive against "True", the text bool.ToString produces, so
            // a stored "true" or "1" reads as false.
            return value == true.ToString();
        }
    }
}
