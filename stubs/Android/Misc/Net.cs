// Stand-in for Android's android.net (Uri, ConnectivityManager) and android.net.wifi: state comes from the host's device.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string _text;
        readonly System.Uri _uri;
        Uri(string text) { _text = text ?? ""; System.Uri.TryCreate(_text, UriKind.Absolute, out _uri); }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);
        public static Uri Empty => new Uri("");
        public string Scheme => _uri?.Scheme ?? (_text.Contains(':') ? _text.Substring(0, _text.IndexOf(':')) : null);
        public string Host => _uri != null && !string.IsNullOrEmpty(_uri.Host) ? _uri.Host : null;
        public string Path => _uri != null ? System.Uri.UnescapeDataString(_uri.AbsolutePath) : _text;
        public override string ToString() => _text;
        public override bool Equals(object obj) => obj is Uri u && u._text == _text;
        public override int GetHashCode() => _text.GetHashCode();
    }


    public enum ConnectivityType { Wifi = 1 }

    public class NetworkInfo : Java.Lang.Object
    {
        /// <summary>
        /// This is always Wifi, whatever the host reports.
        /// </summary>
        public ConnectivityType Type => ConnectivityType.Wifi;
        public bool IsConnected => Android.Host.Device.Connected;
        public bool IsAvailable => IsConnected;
        public string SubtypeName => "";
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
        public NetworkInfo ActiveNetworkInfo => Android.Host.Device.Connected ? new NetworkInfo() : null;
    }
}

namespace Android.Net.Wifi
{
    public class ScanResult : Java.Lang.Object
    {
        public string Ssid { get; set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";
        public IList<ScanResult> ScanResults => Android.Host.Device.WifiNetworks.Select(s => new ScanResult { Ssid = s }).ToList();
        public bool StartScan()
        {
            // The results broadcast is sent from inside StartScan, and the results are the host
            // device's list as it stands.
            AndroidHost.Current?.SendBroadcast(Android.App.Application.Context, new Android.Content.Intent(ScanResultsAvailableAction));
            return true;
        }
    }
}
