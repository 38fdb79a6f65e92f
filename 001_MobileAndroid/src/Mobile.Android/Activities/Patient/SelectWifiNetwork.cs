/*
 * Scans for nearby Wi-Fi networks and returns the SSID the user picks as an extra with Result.Ok.
 * GetNetworks, called from OnCreate, shows a progress view, creates the SSID list and the
 * WifiManager, and registers a receiver for scan results. OnResume then asks WifiManager for a
 * scan. When results arrive, the nested receiver refills the static list with distinct non-empty
 * SSIDs and raises WiFiNetworksChanged. That handler closes the progress view, then either binds
 * the list or shows a no-networks alert.
 */
using Android.App;
using Android.Content;
using Android.Net.Wifi;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Localization;
using System;
using System.Collections.Generic;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", Exported = false, ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class SelectWifiNetworkActivity : BaseActivity
    {
        /// <summary>
        /// Static so the nested WifiReceiver can reach the list and the manager without a reference
        /// to the activity.
        /// </summary>
        private static List<string> _ssids;

        private static WifiManager wifiManager;
        private WifiReceiver wifiReceiver;

        private ListView listView;

        /// <summary>
        /// Null once the progress view has been disposed, by its callback or by SetNetworkList. The
        /// null check stops it being disposed twice.
        /// </summary>
        private ProgressView pv;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // we want to launch in portrait and only be in portrait
                SetContentView(Resource.Layout.activity_picker);

                // Get the toolbar using the support action bar
                Toolbar tbToolbar = FindViewById<Toolbar>(Resource.Id.tbToolbar);
                SetSupportActionBar(tbToolbar);

                // Always set the title
                SupportActionBar.SetTitle(Resource.String.wifi_network_select_network_title);

                // Always show the button in support tool bar 
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                listView = FindViewById<ListView>(Resource.Id.lvItems);

                GetNetworks();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select wifi network page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Each resume requests a fresh scan. The receiver was registered in OnCreate, before
            // the first resume, so the first results are caught.
            StartScan();
        }

        protected override void GoBackRequested()
        {
            try
            {
                // Unsubscribing before finishing stops a late scan broadcast from rebuilding the
                // list of a closing screen.
                wifiReceiver.WiFiNetworksChanged -= OnWifiNetworksChanged;
                wifiReceiver = null;

                SetResult(Result.Canceled);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Cancel click failed");
            }
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                var data = new Intent();
                // The position indexes _ssids, which is the same list the adapter displays.
                data.PutExtra(ApplicationSession.EXTRA_SELECTED_WIFI_SSID, _ssids[e.Position]);
                SetResult(Result.Ok, data);

                wifiReceiver.WiFiNetworksChanged -= OnWifiNetworksChanged;
                wifiReceiver = null;

                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "List item click failed");
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_filter_register, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.miCancel:
                    GoBackRequested();
                    return true;
                default:
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }


        //--------------------------
        //Methods
        //--------------------------

        private void GetNetworks()
        {
            string title = Resources.GetString(Resource.String.progress_please_wait);
            string message = Resources.GetString(Resource.String.wifi_network_progress_refreshing);

            // The callback disposes the view and clears pv, keeping it consistent with the null
            // check in SetNetworkList.
            pv = new ProgressView(this, title, message, () =>
            {
                pv.Dispose();
                pv = null;
            });

            // The list is created before the receiver is registered, because OnReceive clears and
            // fills it.
            _ssids = new List<string>();
            wifiManager = (WifiManager)GetSystemService(Context.WifiService);
            wifiReceiver = new WifiReceiver();

            RegisterReceiver(wifiReceiver, new IntentFilter(WifiManager.ScanResultsAvailableAction));
            wifiReceiver.WiFiNetworksChanged += OnWifiNetworksChanged;
        }

        private void StartScan()
        {
            wifiManager.StartScan();
        }

        private class WifiReceiver : BroadcastReceiver
        {
            public override void OnReceive(Context context, Intent intent)
            {
                // The list is rebuilt from scratch on each broadcast, dropping duplicates and
                // empty SSIDs. For example, scan SSIDs "A", "A", "", "B" become ["A", "B"].
                _ssids.Clear();

                foreach (ScanResult scanResult in wifiManager.ScanResults)
                {
                    if (!_ssids.Contains(scanResult.Ssid) && !string.IsNullOrEmpty(scanResult.Ssid))
                    {
                        _ssids.Add(scanResult.Ssid);
                    }
                }

                WiFiNetworksChanged?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler WiFiNetworksChanged;
        }

        private void OnWifiNetworksChanged(object sender, EventArgs e)
        {
            SetNetworkList();
        }

        private void SetNetworkList()
        {
            try
            {
                // Dispose of the progress view if still exists
                if (pv != null)
                {
                    // The first set of results ends the waiting state. Later broadcasts find pv
                    // already null.
                    pv.Dispose();
                    pv = null;
                }

                // With no SSIDs, an alert is shown and the list view is left as it was.
                if (_ssids.Count > 0)
                {
                    listView.Adapter = new StringListAdapter(this, _ssids);
                    listView.ItemClick += OnListItemClick;
                }
                else
                {
                    MessageAlert.ShowAlertOk(this, Resource.String.wifi_network_no_networks_title, Resource.String.wifi_network_no_networks);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Set list failed");
            }
        }
    }
}
