using Android.Content;
using Mobile.Util.Common.Logging;

namespace Mobile.Util.Common.Analytics
{
    // App event tracking: once a tracking id is set, each event is sent to the app's log.
    public class GoogleAnalyticsManager
    {
        public enum EventCategories { LOGIN, REGISTRATION, VISIT, PAYMENT }

        public enum Events { SUCCESS, FAILURE, FAILURE_EXCEPTION, CANCELLED }

        static readonly GoogleAnalyticsManager _instance = new GoogleAnalyticsManager();

        public static GoogleAnalyticsManager Instance { get { return _instance; } }

        public string TrackingId { get; private set; }

        public bool IsInitialized { get { return !string.IsNullOrWhiteSpace(TrackingId); } }

        public void Initialize(string trackingId, Context context)
        {
            TrackingId = trackingId;
            Logger.Instance.Debug("GoogleAnalyticsManager initialized ({0})", string.IsNullOrWhiteSpace(trackingId) ? "no tracking id" : trackingId);
        }

        public void Track_App_Event(string category, string action, string label = null)
        {
            if (!IsInitialized)
            {
                return;
            }
            string entry = category + "/" + action + (label == null ? string.Empty : "/" + label);
            Logger.Instance.Debug("Analytics event {0}", entry);
        }
    }
}
