/*
 * Stores and reads the push registration id in the app's default shared preferences. A device
 * counts as registered when a non-blank id is saved under the preference key.
 */
using Android.App;
using Android.Preferences;

namespace Mobile.BLL.Common.GoogleCloud {
	public class GoogleCloudMessage {
		private const string SHARED_PREF_KEY_FIREBASE_DEVICE_REGISTRATION_ID = "SHARED_PREF_KEY_FIREBASE_DEVICE_REGISTRATION_ID";
		private const string DeviceRegistrationIdKey = "GCM_Registration_Id";

		// INSTANCE METHODS -----------------------------------------------------------------------

		public bool IsDeviceRegistered() {

			// we have a registration id saved
			if (string.IsNullOrWhiteSpace(GetDeviceRegistrationId())) {
				return false;
			}

			return true;
		}

		public string GetDeviceRegistrationId() {
			// Returns null when nothing has been saved yet.
			return PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).GetString(SHARED_PREF_KEY_FIREBASE_DEVICE_REGISTRATION_ID, null);
            
		}

		public void SetDeviceRegistration(string registrationId) {
			var editor = PreferenceManager.GetDefaultSharedPreferences(Application.Context.ApplicationContext).Edit();
			editor.PutString(SHARED_PREF_KEY_FIREBASE_DEVICE_REGISTRATION_ID, registrationId);
			// Apply updates the in-memory preferences at once and writes to disk in the
			// background, so a following read sees the new id.
			editor.Apply();
		}
	}
}
