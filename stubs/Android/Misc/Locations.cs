// Stand-in for Android's android.location: the device's position is a value the host holds (Device.Latitude/Longitude).
using System;
using System.Collections.Generic;
using Android.Host;
using Android.OS;

namespace Android.Locations
{
    public enum Availability { Available = 2 }

    public interface ILocationListener : Android.Runtime.IJavaObject, IDisposable
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public long Time { get; set; }
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps", NetworkProvider = "network";
        readonly List<ILocationListener> _listeners = new List<ILocationListener>();

        /// <summary>
        /// The provider argument is ignored: every provider is on or off with the device's location
        /// setting.
        /// </summary>
        public bool IsProviderEnabled(string provider) => Device.LocationEnabled;
        public Location GetLastKnownLocation(string provider) => Device.LocationEnabled ? Fix(provider) : null;

        static Location Fix(string provider) => new Location(provider) { Latitude = Device.Latitude, Longitude = Device.Longitude };

        public void RequestSingleUpdate(string provider, ILocationListener listener, Looper looper)
        {
            lock (_listeners) _listeners.Add(listener);
            // The looper argument is ignored; the fix arrives on the main loop after 50 ms.
            MainLoop.Instance.Enqueue(() =>
            {
                lock (_listeners) if (!_listeners.Remove(listener)) return;
                if (Device.LocationEnabled) listener.OnLocationChanged(Fix(provider));
            }, 50);
        }

        public void RemoveUpdates(ILocationListener listener) { lock (_listeners) _listeners.Remove(listener); }
    }
}
