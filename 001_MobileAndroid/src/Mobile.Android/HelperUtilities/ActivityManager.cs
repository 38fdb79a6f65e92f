/*
 * Signs the user out after 15 minutes without interaction, using one delayed callback on the main
 * looper. Screens call ResetInactivityTimer, which cancels the pending callback and posts a new
 * one, so only the latest reset counts. Nothing is posted while IsInExamRoom is set. The callback
 * checks the flag again, along with the sign-in state. When it fires, it signs out and opens
 * LoginActivity with an extra that asks it to show the inactivity message.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;

namespace Mobile.Android.HelperUtilities
{
    // Signs the user out after a period without interaction (not while in the exam room).
    public class ActivityManager
    {
        /// <summary>
        /// 15 × 60 × 1000 = 900000 ms. The log line divides by 60000 to report 15 minutes.
        /// </summary>
        public const int InactivityTimeoutMillis = 15 * 60 * 1000;

        private static readonly Lazy<ActivityManager> _instance = new Lazy<ActivityManager>(() => new ActivityManager());
        public static ActivityManager Instance => _instance.Value;

        private Handler _handler;
        private Action _inactivityCallback;
        private Context _context;

        public bool IsInExamRoom { get; set; }

        private ActivityManager() { }

        public void ResetInactivityTimer(Activity activity)
        {
            // Cancelling first means repeated resets never leave more than one pending sign-out.
            StopAllTimers(activity);
            if (IsInExamRoom)
            {
                return;
            }
            // The application context is kept, not the activity, because the callback may fire
            // after that activity is gone.
            _context = activity.ApplicationContext;
            _handler = _handler ?? new Handler(Looper.MainLooper);
            _inactivityCallback = OnInactivityTimeout;
            _handler.PostDelayed(_inactivityCallback, InactivityTimeoutMillis);
        }

        public void StopAllTimers(Activity activity)
        {
            if (_handler != null && _inactivityCallback != null)
            {
                _handler.RemoveCallbacks(_inactivityCallback);
            }
            _inactivityCallback = null;
        }

        public void Logout(Activity activity)
        {
            StopAllTimers(activity);
            IsInExamRoom = false;
        }

        private void OnInactivityTimeout()
        {
            _inactivityCallback = null;
            // Being in the exam room, an already signed-out user or a missing context all cancel
            // the sign-out.
            if (IsInExamRoom || !User.Instance.IsLoggedIn || _context == null)
            {
                return;
            }
            Logger.Instance.Info("Signing out after {0} minutes without interaction", InactivityTimeoutMillis / 60000);
            User.Instance.Logout();
            IsInExamRoom = false;

            var intent = new Intent(_context, typeof(LoginActivity));
            // NewTask is needed because an application context starts the activity. ClearTop and
            // SingleTop bring an existing login screen to the front and drop the screens above it.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop | ActivityFlags.NewTask);
            intent.PutExtra(ApplicationSession.EXTRA_INACTIVITY_SHOW_LOGOUT, true);
            _context.StartActivity(intent);
        }
    }
}
