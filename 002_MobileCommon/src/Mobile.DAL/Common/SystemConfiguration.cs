/*
 * Stores string settings under keys in a private Android shared-preferences file, reopened by name
 * on each access; Get returns null for an absent key.
 */
using Android.Content;

namespace Mobile.DAL.Common
{
    // Persistent app settings (key -> text), kept in the app's private preferences.
    public class SystemConfiguration
    {
        public const string PREFERENCES_NAME = "system_configuration";

        static ISharedPreferences Preferences
        {
            get { return global::Android.App.Application.Context.GetSharedPreferences(PREFERENCES_NAME, FileCreationMode.Private); }
        }

        public string Get(string key)
        {
            return Preferences.GetString(key, null);
        }

        public void Set(string key, string value)
        {
            ISharedPreferencesEditor editor = Preferences.Edit();
            // A null value removes the key, so a later Get returns null; Apply updates memory at
            // once and writes to disk in the background.
            if (value == null) editor.Remove(key); else editor.PutString(key, value);
            editor.Apply();
        }
    }
}
