/*
 * Shows a pharmacy passed as JSON in the intent (name, address, phone and tracking records) and
 * opens its location in a map app on request. The tracking records go through
 * DischargePrescriptionsActivity.JsonRows, so each record becomes a block of "Name: value" lines
 * separated from the next by a blank line. _pharmacy is set in OnCreate and read again by
 * OnMapClicked.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Android.CutomUI;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // The pharmacy a discharged visit's prescriptions went to: address, phone, map, tracking records.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class DischargePharmacyActivity : BaseActivity
    {
        private GeoLocatedPharmacy _pharmacy;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // Deserialized before the layout is set; a missing or malformed extra throws, and
                // the catch opens the error page.
                _pharmacy = JsonConvert.DeserializeObject<GeoLocatedPharmacy>(Intent.GetStringExtra(ApplicationSession.EXTRA_GEOLOCATED_PHARMACY));

                SetContentViewWithToolbar(Resource.Layout.activity_discharge_pharmacy, Resource.Id.dpToolbar, Resource.String.discharge_pharmacy_title);

                FindViewById<TextView>(Resource.Id.txtDischargePharmacyName).Text = _pharmacy.Pharmacy.Name;
                // Address line one goes on the first line and city/state/zip on the next.
                FindViewById<TextView>(Resource.Id.txtDischargePharmacyAddress).Text = _pharmacy.Pharmacy.Address1 + "\n" + _pharmacy.Pharmacy.CityStateZipFormatted;
                FindViewById<TextView>(Resource.Id.txtDischargePharmacyPhone).Text = _pharmacy.Pharmacy.Phone;
                // Records are joined by a blank line; an empty or missing extra gives an empty
                // string.
                FindViewById<TextView>(Resource.Id.txtDischargePharmacyTracking).Text =
                    string.Join("\n\n", DischargePrescriptionsActivity.JsonRows(Intent.GetStringExtra(ApplicationSession.EXTRA_PHARMACY_TRACKING_RECORDS)));
                FindViewById<Button>(Resource.Id.btnDischargePharmacyMap).Click += OnMapClicked;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load discharge pharmacy page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void OnMapClicked(object sender, EventArgs e)
        {
            try
            {
                var geo = _pharmacy.GeoLocation;
                // Invariant culture keeps a dot as the decimal separator on every device locale;
                // for example, 40.5 and -73.9 give geo:40.5,-73.9?q=40.5,-73.9(Name). The name is
                // escaped, and a null name becomes an empty label.
                string uri = string.Format(System.Globalization.CultureInfo.InvariantCulture, "geo:{0},{1}?q={0},{1}({2})", geo.Latitude, geo.Longitude, Uri.EscapeDataString(_pharmacy.Pharmacy.Name ?? ""));
                // An ActionView intent on a geo: URI lets the system choose a map app; if no app
                // handles it, StartActivity throws and the catch logs the error.
                StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri)));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open pharmacy map failed");
            }
        }
    }
}
