/*
 * Lists the pharmacies already found for the patient and saves the one the user taps. OnCreate
 * rebuilds the PatientPharmacy from the launching intent and wraps each search result in an
 * unchecked adapter item. OnPharmacySelected marks the item and asks the PatientPharmacy to link
 * it to the patient under a progress dialog. On success it returns the whole PatientPharmacy as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.Adapters.AdapterObjects;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Pharmacy search results: picking one saves it for the patient and returns EXTRA_PATIENT_PHARMACY.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PharmacySearchResultsActivity : BaseActivity
    {
        /// <summary>
        /// The object passed in by the caller supplies the results, the state restriction and the
        /// save call, and it is sent back whole on success.
        /// </summary>
        private PatientPharmacy _patientPharmacy;
        private string _patientIdEncrypted;
        private List<PharmacyAdapterItem> _items;
        private PharmacyListAdapter _adapter;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // A missing or unreadable extra fails here or at SearchResults below, before the
                // list is built, and lands in the catch that opens the error page.
                _patientPharmacy = JsonConvert.DeserializeObject<PatientPharmacy>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_PHARMACY));
                _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);

                SetContentViewWithToolbar(Resource.Layout.activity_pharmacy_search_results, Resource.Id.psrToolbar, Resource.String.pharmacy_search_results_title);

                _items = _patientPharmacy.SearchResults.Select(p => new PharmacyAdapterItem { Pharmacy = p, Checked = false }).ToList();
                _adapter = new PharmacyListAdapter(this, _items, _patientPharmacy.RestrictToState);
                ListView list = FindViewById<ListView>(Resource.Id.lvPharmacyResults);
                list.Adapter = _adapter;
                // e.Position indexes _items directly, so this relies on the adapter showing rows
                // in the order of the list it was given.
                list.ItemClick += async (sender, e) => await OnPharmacySelected(_items[e.Position]);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load pharmacy search results page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private async Task OnPharmacySelected(PharmacyAdapterItem item)
        {
            try
            {
                // The tapped row is marked before the save starts; nothing here clears the mark if
                // the save fails.
                _adapter.SetSelectedItem(item);
                ServiceResponse response;
                using (new ProgressView(this, GetString(Resource.String.pharmacy_search_results_saving), item.Pharmacy.Name))
                {
                    response = await _patientPharmacy.AssociatePatientToPharmacy(_patientIdEncrypted, item.Pharmacy);
                }

                if (response.Successful)
                {
                    Intent data = new Intent();
                    // The object is serialized after the save call, so any change the call made to
                    // it reaches the caller.
                    data.PutExtra(ApplicationSession.EXTRA_PATIENT_PHARMACY, JsonConvert.SerializeObject(_patientPharmacy));
                    SetResult(Result.Ok, data);
                    Finish();
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.InformationLookupFailure_Pharmacy, response.Messages);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the page stays open, so another pharmacy can be
                // tapped.
                Logger.Instance.Error(ex, "Pharmacy selection failed");
            }
        }
    }
}
