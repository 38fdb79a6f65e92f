/*
 * Lets the user search medications by text and pick one. The pick is handed to a details screen,
 * and that screen's result is passed back to this activity's own caller. A search runs only on
 * Enter with at least MINIMUM_SEARCH_CHARS characters. It calls
 * PatientDetails.GetFilteredMedications and replaces _filteredMedicationList, which SetList shows
 * either as a list or as an empty-state message. The flag read in OnCreate decides whether a pick
 * goes to AllergyDetailsActivity or MedicationDetailsActivity. OnActivityResult tells the two
 * apart by request code, and on an OK result it sets this activity's result and finishes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Button = Android.Widget.Button;
using EditText = Android.Widget.EditText;
using ListView = Android.Widget.ListView;
using TextView = Android.Widget.TextView;

namespace Mobile.Android
{
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SelectMedicationActivity : BaseActivity
    {
        /// <summary>
        /// Request codes that let OnActivityResult tell a returning medication-details screen from
        /// a returning allergy-details screen.
        /// </summary>
        private const int REQUEST_CODE_SELECTED_MEDICATION = 1;
        private const int REQUEST_CODE_SELECTED_MEDICATION_ALLERGY = 2;
        /// <summary>
        /// Shortest search text accepted; shorter input shows an alert and clears the results
        /// instead of calling the service.
        /// </summary>
        private const int MINIMUM_SEARCH_CHARS = 3;
        private PatientDetails _patientDetails;
        /// <summary>
        /// Current results, shown by SetList and indexed by list position in OnListItemClick; each
        /// successful search replaces the whole list.
        /// </summary>
        private List<Medication> _filteredMedicationList;
        private EditText _txtSearch;
        private EditTextUtil _txtSearchUtil;
        private Medication _medication;
        /// <summary>
        /// Read from the launching intent; when true, a picked medication becomes a new allergy
        /// entry rather than a medication entry.
        /// </summary>
        public bool _isMedicationAllergy;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentView(Resource.Layout.SelectMedication);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);

                SupportActionBar.SetTitle(Resource.String.TitleSelectMedication);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // Patient details are only held here so they can be forwarded to
                // MedicationDetailsActivity when a medication is picked.
                _patientDetails = JsonConvert.DeserializeObject<PatientDetails>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_DETAILS));

                _isMedicationAllergy = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_MEDICATION_ALLERGY, false);

                _txtSearch = FindViewById<EditText>(Resource.Id.textViewSearch);
                _txtSearch.KeyPress += (sender, e) =>
                {
                    // Only the key-down half of Enter is consumed and starts a search; every other
                    // key, including Enter's key-up, stays unhandled so the EditText processes it
                    // normally.
                    e.Handled = false;

                    if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter)
                    {
                        e.Handled = true;
                        OnSearchTextSubmit();
                    }
                };

                TextView watermark = FindViewById<TextView>(Resource.Id.watermarkSearch);

                _txtSearchUtil = new EditTextUtil(_txtSearch);
                _txtSearchUtil.CreateWatermark(watermark);

                Button btnClear = FindViewById<Button>(Resource.Id.buttonClear);
                btnClear.Click += OnClearClicked;

                _filteredMedicationList = new List<Medication>();
                // The list starts empty and no search has run, so false shows the search prompt
                // rather than a not-found message.
                SetList(false);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to load select medication page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnRestart()
        {
            base.OnRestart();
        }

        protected override void OnActivityResult(int requestCode, [global::Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            switch (requestCode)
            {
                case REQUEST_CODE_SELECTED_MEDICATION:
                    if (resultCode == Result.Ok)
                    {
                        // A blank extra yields an empty Medication rather than null, so the result
                        // always carries a serialized object.
                        var medString = data.GetStringExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS);

                        if (!string.IsNullOrWhiteSpace(medString))
                        {
                            _medication = JsonConvert.DeserializeObject<Medication>(medString);
                        }
                        else
                        {
                            _medication = new Medication();
                        }

                        var intent = new Intent();
                        intent.PutExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS, JsonConvert.SerializeObject(_medication));
                        // The edit flag from the details screen is copied through unchanged and
                        // defaults to false when absent.
                        intent.PutExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, data.GetBooleanExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, false));
                        SetResult(Result.Ok, intent);
                        // Finishing delivers this result to whichever activity started this picker
                        // for a result.
                        Finish();
                    }
                    break;
                case REQUEST_CODE_SELECTED_MEDICATION_ALLERGY:
                    if (resultCode == Result.Ok)
                    {
                        // The allergy screen's result intent is passed up as it is, without
                        // re-serializing.
                        SetResult(Result.Ok, data);
                        Finish();
                    }
                    break;
            }

        }

        /// <summary>
        /// Clears the text in the filter
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event args</param>
        private void OnClearClicked(object sender, EventArgs e)
        {
            try
            {
                _txtSearch.Text = string.Empty;
                _filteredMedicationList.Clear();
                SetList(false);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Click clear failed");
            }
        }

        private void OnSearchTextSubmit()
        {
            // The length check runs on the lowercased text. For example, "Asp" has 3 characters
            // and is searched, while "As" shows the alert.
            string search = _txtSearch.Text.ToLower();

            if (search != null && search.Length >= MINIMUM_SEARCH_CHARS)
            {
                // The async lambda runs as an Action, so this method returns without waiting; the
                // results are applied when the awaited search completes.
                RunOnUiThread(async () => await SearchMedications(search));
            }
            else
            {
                // The message template gets MINIMUM_SEARCH_CHARS as its placeholder value, e.g. 3.
                Mobile.Android.UIUtilities.MessageAlert.ShowAlertOk(this, Resources.GetString(Resource.String.AlertTitleUnable), string.Format(Localize.TextMedicationSearchMinimumCharacters.t(this), MINIMUM_SEARCH_CHARS));
                _filteredMedicationList.Clear();
                SetList(false);
            }
        }

        private async System.Threading.Tasks.Task SearchMedications(string search)
        {
            try
            {
                SAL.Common.DataTransferObjects.Response.LookupMedicationResponse medicationsResponse = null;
                medicationsResponse = await PatientDetails.GetFilteredMedications(search);
                if (!medicationsResponse.Successful)
                {
                    // On an unsuccessful response only an alert is shown; the previous results
                    // stay on screen.
                    UIUtilities.MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.ErrorMedicationsUnavailable, medicationsResponse.Messages);
                    return;
                }

                _filteredMedicationList = medicationsResponse.Medications;
                // True means a search has run, so an empty result shows "no medications found"
                // instead of the search prompt.
                SetList(true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Medication search failed");
                // On an exception the results are cleared and the search prompt is shown again.
                _filteredMedicationList.Clear();
                SetList(false);
            }
        }

        /// <summary>
        /// Sets the list of medications
        /// </summary>
        private void SetList(bool emptySearch)
        {
            try
            {
                // If the list is null, neither view is changed.
                if (_filteredMedicationList != null)
                {
                    ListView lvwResults = FindViewById<ListView>(Resource.Id.listViewMedications);
                    TextView emptyView = FindViewById<TextView>(Resource.Id.viewEmpty);

                    if (_filteredMedicationList.Count > 0)
                    {
                        lvwResults.Visibility = ViewStates.Visible;
                        emptyView.Visibility = ViewStates.Gone;

                        // A new adapter is built on every call, over the current list object.
                        lvwResults.Adapter = new Adapters.MedicationAdapter(this, _filteredMedicationList);

                        // Detaching before attaching leaves exactly one ItemClick subscription
                        // however often SetList runs.
                        lvwResults.ItemClick -= OnListItemClick;
                        lvwResults.ItemClick += OnListItemClick;
                    }
                    else
                    {
                        // emptySearch is true after a search has run, and picks which empty-state
                        // text to show.
                        if (emptySearch)
                            emptyView.SetText(Resource.String.TextNoMedicationsFound);
                        else
                            emptyView.SetText(Resource.String.TextSearchForMedications);

                        lvwResults.Visibility = ViewStates.Gone;
                        emptyView.Visibility = ViewStates.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Set list failed");
            }
        }

        private void OnListItemClick(object sender, global::Android.Widget.AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // e.Position indexes the same list the adapter was built from in SetList.
                Medication currentSelectedMedication = _filteredMedicationList[e.Position];
                Logger.Instance.Info("Medication Selected");

                if (_isMedicationAllergy)
                {
                    var intent = new Intent(this, typeof(AllergyDetailsActivity));
                    // Only the description and medication id are carried into the new Allergy; its
                    // other members keep their defaults.
                    var allergyObject = new DOL.Common.Allergy()
                    {
                        Description = currentSelectedMedication.Description,
                        MedicationId = currentSelectedMedication.MedicationId,
                    };

                    intent.PutExtra(ApplicationSession.EXTRA_ALLERGY_DETAILS, JsonConvert.SerializeObject(allergyObject));
                    // false marks this as a new entry rather than an edit, and the same is passed
                    // in the medication branch.
                    intent.PutExtra(ApplicationSession.EXTRA_EDIT_ALLERGY, false);
                    intent.PutExtra(ApplicationSession.EXTRA_IS_MEDICATION_ALLERGY, _isMedicationAllergy);
                    StartActivityForResult(intent, REQUEST_CODE_SELECTED_MEDICATION_ALLERGY);
                }
                else
                {
                    var intent = new Intent(this, typeof(MedicationDetailsActivity));
                    intent.PutExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS, JsonConvert.SerializeObject(currentSelectedMedication));
                    intent.PutExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, false);
                    intent.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(_patientDetails));
                    StartActivityForResult(intent, REQUEST_CODE_SELECTED_MEDICATION);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On list item click failed");
            }
        }
    }
}
