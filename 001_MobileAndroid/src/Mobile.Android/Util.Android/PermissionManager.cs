/*
 * Checks and requests the runtime permissions for video visits, photos and documents, and pharmacy
 * location. Check methods return an enum describing what is granted or missing. Request methods
 * ask only for the permissions not yet granted and pass a request code. The answer arrives later
 * through the activity's permission-result callback with that code. Storage is treated as one unit
 * made of read and write permissions. Location counts as granted when either the fine or the
 * coarse permission is held.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;

namespace Mobile.Util.Android.Cloned
{
    // Runtime permissions the visit needs: camera, microphone, storage (photos, PDFs) and location (pharmacy search).
    public static class PermissionManager
    {
        public const string CAMERA = "android.permission.CAMERA";
        public const string RECORD_AUDIO = "android.permission.RECORD_AUDIO";
        public const string READ_EXTERNAL_STORAGE = "android.permission.READ_EXTERNAL_STORAGE";
        public const string WRITE_EXTERNAL_STORAGE = "android.permission.WRITE_EXTERNAL_STORAGE";
        public const string ACCESS_FINE_LOCATION = "android.permission.ACCESS_FINE_LOCATION";
        public const string ACCESS_COARSE_LOCATION = "android.permission.ACCESS_COARSE_LOCATION";

        /// <summary>
        /// Each request gets its own code, so the permission-result callback can tell which request
        /// is being answered.
        /// </summary>
        public const int REQUEST_VIDEO_PERMISSIONS = 1001;
        public const int REQUEST_CAMERA_PERMISSIONS = 1002;
        public const int REQUEST_STORAGE_PERMISSIONS = 1003;
        public const int REQUEST_CAMERA_AND_STORAGE_PERMISSIONS = 1004;
        public const int REQUEST_LOCATION_PERMISSIONS = 1005;

        // What is missing for a video visit. The exam room and the visit wizard name the same values differently.
        public enum CheckPermissions
        {
            /// <summary>
            /// The values are bit flags that can be combined with |. Each name and its alias share
            /// a value, so GRANTED and AllPermissions are both 0 and either can be compared
            /// against.
            /// </summary>
            GRANTED = 0,
            AllPermissions = GRANTED,
            NO_CAMERA = 1,
            NoCameraPermissions = NO_CAMERA,
            NO_RECORD_AUDIO = 2,
            NoMicPermissions = NO_RECORD_AUDIO,
            NO_WRITE_EXTERNAL = 4,
            NoStoragePermissions = NO_WRITE_EXTERNAL,
            /// <summary>
            /// Each combined member is the OR of single flags. NO_RECORD_AUDIO_NO_CAMERA is 1 | 2 =
            /// 3, and the full set is 1 | 2 | 4 = 7.
            /// </summary>
            NO_RECORD_AUDIO_NO_CAMERA = NO_CAMERA | NO_RECORD_AUDIO,
            MicAndCameraPermissions = NO_RECORD_AUDIO_NO_CAMERA,
            NO_CAMERA_NO_WRITE_EXTERNAL = NO_CAMERA | NO_WRITE_EXTERNAL,
            MicAndStoragePermissions = NO_CAMERA_NO_WRITE_EXTERNAL,
            NO_RECORD_AUDIO_NO_READ_EXTERNAL_NO_WRITE_EXTERNAL = NO_RECORD_AUDIO | NO_WRITE_EXTERNAL,
            CameraAndStoragePermissions = NO_RECORD_AUDIO_NO_READ_EXTERNAL_NO_WRITE_EXTERNAL,
            NO_CAMERA_READ_EXTERNAL_NO_WRITE_EXTERNAL_NO_RECORD_AUDIO = NO_CAMERA | NO_RECORD_AUDIO | NO_WRITE_EXTERNAL,
            NoPermissions = NO_CAMERA_READ_EXTERNAL_NO_WRITE_EXTERNAL_NO_RECORD_AUDIO
        }

        public enum CheckCameraPermissions { CAMERA_PERMISSION_GRANTED, CAMERA_PERMISSION_NOT_GRANTED }

        public enum CheckStoragePermissions { FullAccess, ReadOnlyAccess, NoneAccess }

        public enum CheckLocationPermissions { Granted, Denied }

        /// <summary>
        /// Checks one permission through AndroidX ContextCompat, which also works on Android
        /// versions before runtime permissions.
        /// </summary>
        private static bool Granted(Context context, string permission)
        {
            return ContextCompat.CheckSelfPermission(context, permission) == Permission.Granted;
        }

        /// <summary>
        /// Collects the permissions not yet granted and shows one system request for just those.
        /// </summary>
        private static bool RequestMissing(Activity activity, int requestCode, params string[] permissions)
        {
            var missing = new List<string>();
            foreach (var permission in permissions)
            {
                if (!Granted(activity, permission))
                {
                    missing.Add(permission);
                }
            }
            if (missing.Count > 0)
            {
                // Only missing permissions are requested. When everything is granted, no dialog
                // appears and no result callback follows.
                ActivityCompat.RequestPermissions(activity, missing.ToArray(), requestCode);
            }
            // True means nothing was missing. False means a request is now pending and the outcome
            // must be awaited in the result callback.
            return missing.Count == 0;
        }

        public static CheckPermissions CheckPermissionAccess(Context context)
        {
            // Starts from GRANTED (0) and sets one bit per missing permission. Missing the
            // microphone and read storage gives 2 | 4 = 6, the member named
            // NO_RECORD_AUDIO_NO_READ_EXTERNAL_NO_WRITE_EXTERNAL.
            var result = CheckPermissions.GRANTED;
            if (!Granted(context, CAMERA)) result |= CheckPermissions.NO_CAMERA;
            if (!Granted(context, RECORD_AUDIO)) result |= CheckPermissions.NO_RECORD_AUDIO;
            // Missing either the read or the write permission sets the same storage bit. The enum
            // has no separate read flag.
            if (!Granted(context, WRITE_EXTERNAL_STORAGE) || !Granted(context, READ_EXTERNAL_STORAGE)) result |= CheckPermissions.NO_WRITE_EXTERNAL;
            return result;
        }

        // True when everything a video visit needs is already granted; otherwise asks for what is missing.
        public static bool RequestNecessaryPermissions(Activity activity)
        {
            // Asks for all four video-visit permissions under one code. Any already granted are
            // left out of the dialog.
            return RequestMissing(activity, REQUEST_VIDEO_PERMISSIONS, CAMERA, RECORD_AUDIO, READ_EXTERNAL_STORAGE, WRITE_EXTERNAL_STORAGE);
        }

        public static CheckCameraPermissions CheckCameraPermissionsAccess(Context context)
        {
            return Granted(context, CAMERA) ? CheckCameraPermissions.CAMERA_PERMISSION_GRANTED : CheckCameraPermissions.CAMERA_PERMISSION_NOT_GRANTED;
        }

        public static void RequestCameraPersmissions(Activity activity)
        {
            RequestMissing(activity, REQUEST_CAMERA_PERMISSIONS, CAMERA);
        }

        public static void RequestCameraAndStoragePermissions(Activity activity)
        {
            RequestMissing(activity, REQUEST_CAMERA_AND_STORAGE_PERMISSIONS, CAMERA, READ_EXTERNAL_STORAGE, WRITE_EXTERNAL_STORAGE);
        }

        public static CheckStoragePermissions CheckStoragePermissionsAccess(Context context)
        {
            bool read = Granted(context, READ_EXTERNAL_STORAGE);
            bool write = Granted(context, WRITE_EXTERNAL_STORAGE);
            // Write without read still gives NoneAccess, because read is checked first.
            return read && write ? CheckStoragePermissions.FullAccess : read ? CheckStoragePermissions.ReadOnlyAccess : CheckStoragePermissions.NoneAccess;
        }

        public static void RequestExternalStorage(Activity activity)
        {
            RequestMissing(activity, REQUEST_STORAGE_PERMISSIONS, READ_EXTERNAL_STORAGE, WRITE_EXTERNAL_STORAGE);
        }

        public static CheckLocationPermissions CheckLocationPermissionsAccess(Context context)
        {
            // Either precision is enough to search for a pharmacy.
            return Granted(context, ACCESS_FINE_LOCATION) || Granted(context, ACCESS_COARSE_LOCATION)
                ? CheckLocationPermissions.Granted : CheckLocationPermissions.Denied;
        }

        public static void RequestLocationPermissions(Activity activity)
        {
            // Asks for fine and coarse location together. Any already granted are left out of the
            // dialog.
            RequestMissing(activity, REQUEST_LOCATION_PERMISSIONS, ACCESS_FINE_LOCATION, ACCESS_COARSE_LOCATION);
        }
    }
}
