/*
 * Tracks which activity is in the foreground and whether it is resumed, so other code can ask for
 * the current activity and whether the exam room is showing. The application registers itself for
 * activity lifecycle callbacks in OnCreate. The created and resumed callbacks record the activity.
 * A pause or destroy affects only the activity being tracked, so callbacks for an older activity
 * leave the newer one's state alone. The public static flags are shared app-wide.
 * RemoteNotificationIsPreparing is set elsewhere and cleared here as soon as any activity other
 * than the exam room resumes.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // The application: app-wide flags and the activity in the foreground (kept through the activity lifecycle callbacks).
    [Application]
    public class ZenraTiaApplication : global::Android.App.Application, global::Android.App.Application.IActivityLifecycleCallbacks
    {
        // On in builds that let the user pick the server instance at start (ServerInstanceSelectActivity).
        public static bool splashScreenEnabled = false;
        public static string CurrentParticipantIdEncrypted;
        public static int _ongoingVisitNotificationId;
        // Set while a notification dialog activity is being launched, so the exam room doesn't treat its pause as leaving.
        public static bool RemoteNotificationIsPreparing;

        private static Activity _currentActivity;
        private static bool _currentActivityResumed;

        /// <summary>
        /// True only while the tracked activity is an ExamRoomActivity and has not been paused
        /// since it resumed.
        /// </summary>
        public static bool IsExamRoomActive => _currentActivityResumed && _currentActivity is ExamRoomActivity;

        public ZenraTiaApplication() { }

        /// <summary>
        /// The runtime calls this constructor when it wraps an existing Java instance of the
        /// application.
        /// </summary>
        protected ZenraTiaApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override void OnCreate()
        {
            base.OnCreate();
            // Registration comes first, so lifecycle callbacks for the launch activity reach the
            // tracking fields below.
            RegisterActivityLifecycleCallbacks(this);
            // The server URL is loaded with the splash-screen flag as it stands when the
            // application starts.
            Mobile.SAL.Common.ServiceConfiguration.LoadSplashScreenServerUrl(splashScreenEnabled);
            Logger.Instance.Info("Application started");
        }

        public static Activity GetCurrentActivity()
        {
            return _currentActivity;
        }

        public static string GetCurrentActivityString()
        {
            // Returns null when no activity is tracked, for example after the tracked one was
            // destroyed.
            return _currentActivity?.GetType().Name;
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            _currentActivity = activity;
        }

        public void OnActivityStarted(Activity activity) { }

        public void OnActivityResumed(Activity activity)
        {
            _currentActivity = activity;
            _currentActivityResumed = true;
            if (!(activity is ExamRoomActivity))
            {
                // Once a screen other than the exam room is in front, a notification launch has
                // finished, so the flag no longer needs to protect the exam room's pause.
                RemoteNotificationIsPreparing = false;
            }
        }

        public void OnActivityPaused(Activity activity)
        {
            // Android can pause an activity after another has already been recorded. In that case
            // the other activity's resumed state must stay as it is.
            if (activity == _currentActivity)
            {
                _currentActivityResumed = false;
            }
        }

        public void OnActivityStopped(Activity activity) { }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

        public void OnActivityDestroyed(Activity activity)
        {
            // An activity being destroyed forgets the current activity only if it is the one being
            // tracked. The static field then holds no reference to a dead activity.
            if (activity == _currentActivity)
            {
                _currentActivity = null;
                _currentActivityResumed = false;
            }
        }
    }
}
