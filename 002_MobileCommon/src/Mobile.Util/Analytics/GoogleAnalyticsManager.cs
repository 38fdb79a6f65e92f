/*
 * Keeps one shared instance that records app events, which this code only writes to the debug log.
 * Track_App_Event is ignored until Initialize stores a tracking id that is not blank, and a later
 * Initialize with a blank id stops tracking again.
 */
using Android.Content;
using Mobile.Util.Common.Logging;

namespace Mobile.Util.Common.Analytics
{
    // App event tracking: once a tracking id is set, each event is sent to the app's log.
    public class GoogleAnalyticsManager
    {
        public enum EventCategories { LOGIN, REGISTRATION }

        public enum Events { SUCCESS, FAILURE, FAILURE_EXCEPTION }

        static readonly GoogleAnalyticsManager _instance = new GoogleAnalyticsManager();

        public static GoogleAnalyticsManager Instance { get { return _instance; } }

        public string TrackingId { get; private set; }

        /// <summary>
        /// A whitespace-only id counts as not initialized.
        /// </summary>
        public bool IsInitialized { get { return !string.IsNullOrWhiteSpace(TrackingId); } }

        public void Initialize(string trackingId, Context context)
        {
            TrackingId = trackingId;
            Logger.Instance.Debug("GoogleAnalyticsManager initialized ({0})", string.IsNullOrWhiteSpace(trackingId) ? "no tracking id" : trackingId);
        }

        public void Track_App_Event(string category, string action)
        {
            if (!IsInitialized)
            {
                return;
            }
            Logger.Instance.Debug("Analytics event {0}/{1}", category, action);
        }
    }
}
