/*
 * Gets one position fix from the platform location service and reports it through
 * OnLocationUpdate. StartGetCurrentLocation picks GPS if it is enabled, otherwise network. It asks
 * for a single update and starts a 30-second timeout on the main looper. The first of three
 * outcomes sets the coordinates and reports: the fix arriving, the timeout, or a failed request. A
 * failed request falls back to the last known position. The _waiting flag makes anything later do
 * nothing. Subscribers are always told, including when there is no provider or no position, and
 * then read CurrentLatitude and CurrentLongitude, which stay null in that case.
 */
using System;
using System.Globalization;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Mobile.Util.Common.Logging;
using AndroidLocationManager = Android.Locations.LocationManager;

namespace Mobile.Util.Android
{
    // Gets one position fix from the device (GPS or network) and reports it through OnLocationUpdate.
    public class LocationManager : Java.Lang.Object, ILocationListener
    {
        /// <summary>
        /// 30000 ms, that is 30 seconds, before giving up on a live fix.
        /// </summary>
        public const long LocationTimeoutMillis = 30000;

        private readonly Context _context;
        /// <summary>
        /// A main-looper handler, so the timeout runs on the UI thread like the location callback.
        /// </summary>
        private readonly Handler _handler = new Handler(Looper.MainLooper);
        private AndroidLocationManager _platform;
        private bool _waiting;

        public event EventHandler OnLocationUpdate;

        public string CurrentLatitude { get; private set; }
        public string CurrentLongitude { get; private set; }

        public LocationManager()
        {
            _context = global::Android.App.Application.Context;
        }

        /// <summary>
        /// The system service is looked up once, on first use. It stays null if the context does
        /// not return a location manager.
        /// </summary>
        private AndroidLocationManager Platform =>
            _platform ?? (_platform = _context.GetSystemService(Context.LocationService) as AndroidLocationManager);

        public bool LocationServicesEnabled()
        {
            var platform = Platform;
            // Either provider is enough. A null service counts as disabled.
            return platform != null && (platform.IsProviderEnabled(AndroidLocationManager.GpsProvider) || platform.IsProviderEnabled(AndroidLocationManager.NetworkProvider));
        }

        public void StartGetCurrentLocation()
        {
            // Clears the previous result, so a report without a position is not read as the old
            // one.
            CurrentLatitude = null;
            CurrentLongitude = null;
            var platform = Platform;
            string provider = platform == null ? null
                : platform.IsProviderEnabled(AndroidLocationManager.GpsProvider) ? AndroidLocationManager.GpsProvider
                : platform.IsProviderEnabled(AndroidLocationManager.NetworkProvider) ? AndroidLocationManager.NetworkProvider : null;
            if (provider == null)
            {
                Logger.Instance.Warn("LocationManager: no location provider enabled");
                // With no provider, subscribers are told at once and read null coordinates.
                Report();
                return;
            }
            try
            {
                _waiting = true;
                // Looper.MainLooper delivers OnLocationChanged on the main thread, so _waiting is
                // only touched from that thread.
                platform.RequestSingleUpdate(provider, this, Looper.MainLooper);
                _handler.PostDelayed(OnTimeout, LocationTimeoutMillis);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "LocationManager: location request failed");
                // A failed request falls back to the provider's last known position, which may be
                // null.
                Use(platform.GetLastKnownLocation(provider));
            }
        }

        private void OnTimeout()
        {
            // A fix or an earlier fallback has already reported, so a late timeout does nothing.
            if (!_waiting)
            {
                return;
            }
            Logger.Instance.Warn("LocationManager: no position within the time limit");
            // The single-update request is cancelled, so a fix arriving later is not delivered.
            Platform?.RemoveUpdates(this);
            // The fallback after a timeout is the network provider's last known position, even
            // when GPS was requested.
            Use(Platform?.GetLastKnownLocation(AndroidLocationManager.NetworkProvider));
        }

        private void Use(Location location)
        {
            _waiting = false;
            // The pending timeout is cancelled once a result is used.
            _handler.RemoveCallbacks(OnTimeout);
            if (location != null)
            {
                // Invariant culture always writes the decimal point as '.', whatever the device
                // locale, for example "40.7128".
                CurrentLatitude = location.Latitude.ToString(CultureInfo.InvariantCulture);
                CurrentLongitude = location.Longitude.ToString(CultureInfo.InvariantCulture);
            }
            Report();
        }

        private void Report()
        {
            OnLocationUpdate?.Invoke(this, EventArgs.Empty);
        }

        public void OnLocationChanged(Location location)
        {
            // Ignores fixes that arrive after a timeout or an earlier result.
            if (_waiting)
            {
                Use(location);
            }
        }

        public void OnProviderDisabled(string provider) { }

        public void OnProviderEnabled(string provider) { }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) { }
    }
}
