/*
 * Lets the user look up pharmacies by postal code, by city and state, or by the device's current
 * location, and hands a non-empty result set to PharmacySearchResultsActivity. OnCreate reads the
 * patient and visit-state extras, decides the location permission flag and wires the
 * LocationManager event before it builds the fields and spinners, because the search-type list
 * depends on both. The search button runs PrepareForSearch, which either validates the fields and
 * calls SearchPharmacies directly or, for a location search, starts a location request whose
 * update event later drives OnUseLocationUpdated. Both paths end in OnSearchComplete, which
 * filters the results and then opens the results screen or shows an alert. A successful result
 * from that screen is passed straight back to this activity's caller.
 */
namespace Mobile.Android
{
    using global::Android.App;
    using global::Android.Content;
    using global::Android.Content.PM;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using AndroidX.Fragment.App;
    using AndroidX.RecyclerView.Widget;
    using BLL.Common.BusinessObjects;
    using DAL.Common;
    using DOL.Common;
    using FFImageLoading;
    using Mobile.Android.Adapters;
    using Mobile.Android.UIUtilities;
    using Mobile.Util.Android;
    using Mobile.Util.Common.Hardware;
    using Mobile.Util.Common.Localization;
    using Mobile.Util.Common.Logging;
    using Mobile.Util.Common.Validation;
    using Newtonsoft.Json;
    using static SAL.Common.ServiceAccess.PharmacyService;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Locked to portrait and not exported, so it is only started from inside the app, with the
    /// patient and visit-state extras that OnCreate reads.
    /// </summary>
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PharmacySearchActivity : BaseActivity
    {
        #region Private members
        /// <summary>
        /// Request code used when the results screen is started; OnActivityResult acts only on
        /// results that carry this same code.
        /// </summary>
        private readonly int REQUEST_CODE_SEARCH_RESULTS = 1;

        // The current search selection.
        private PharmacySearchSelection _currentSearchSelection = new PharmacySearchSelection(PHARMACY_SEARCH_SELECTION.None, "");

        // The patient's ID (HIPAA encrypted)
        private string _patientIdEncrypted = null;
        /// <summary>
        /// Two-letter visit state from the intent extra, or null when none was passed. When set, it
        /// shows the state rule warning, is passed to every search call and restricts the results
        /// to that state.
        /// </summary>
        private string _visitStateAbbreviation = null;

        /// <summary>
        /// Helpers that pair each input control with its label or error TextView so the validation
        /// results can be shown beside the field.
        /// </summary>
        private EditTextUtil _cityUtil = null;
        private EditTextUtil _postalCodeUtil = null;
        private SpinnerUtil _spnStateUtil = null;
        private SpinnerUtil _spnRadiusUtil = null;
        private SpinnerUtil _spnPharmacyFilterByUtil = null;
        private SpinnerUtil _spnTypeOfSearchUtil = null;

        /// <summary>
        /// Input controls found in SetupTextFields; the validation methods and PrepareForSearch
        /// read their current text or selected item.
        /// </summary>
        private EditText _txtCity = null;
        private EditText _txtZip = null;
        private Spinner _spnState = null;
        private Spinner _spnRadius = null;
        private Spinner _spnPharmacyFilterBy = null;
        private Spinner _spnTypeOfSearch = null;

        /// <summary>
        /// Adapters whose indexers map a spinner position back to the selection object at that
        /// position.
        /// </summary>
        private PharmacySearchTypeAdapter searchTypeAdapter = null;
        private PharmacyFilterByAdapter searchPharmacyFilterByAdapter = null;

        private TextView _txtStateError = null;
        /// <summary>
        /// Containers for the zip and the city/state inputs; ShowSection makes at most one of them
        /// visible for the chosen search type.
        /// </summary>
        private RelativeLayout _rlZip = null;
        private RelativeLayout _rlCityState = null;
        private LinearLayout _llStateRuleWarning = null;

        // Location Manager
        private LocationManager _locationManager = null;
        /// <summary>
        /// Progress dialog shared between PrepareForSearch, which opens it when a location request
        /// starts, and OnUseLocationUpdated, which updates and closes it. It is null whenever no
        /// location search is in progress.
        /// </summary>
        private ProgressView _locationProgressView = null;
        /// <summary>
        /// Set from the pharmacy object when a search fails; GoBackRequested then returns
        /// Result.FirstUser to the caller instead of the default back behaviour.
        /// </summary>
        private bool _hasNewCropError = false;

        /// <summary>
        /// True unless the permission check reports Denied; together with enabled location services
        /// it decides whether the Location search type is offered.
        /// </summary>
        private bool _locationPermissionGranted = false;

        /// <summary>
        /// Controls whether the Filter By spinner is shown and used. When false, results are always
        /// filtered to retail pharmacies.
        /// </summary>
        private bool _supportFilterType = false;
        #endregion

        #region Protected methods
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                // Any exception in the setup below is logged and opens ErrorPageActivity; this
                // activity is not finished in that case.
                base.OnCreate(bundle);

                // Set our view from the layout resource
                SetContentView(Resource.Layout.PharmacySearchScreen);

                // Set up the action bar
                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetTitle(Resource.String.PatientPharmacySearchCaption);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // Get the intent elements.
                _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                // The visit state is optional; a missing extra leaves the field null, which hides
                // the warning and turns off state restriction.
                _visitStateAbbreviation =  Intent.GetStringExtra(ApplicationSession.EXTRA_PHARMACY_VISIT_STATE);

                // Only an explicit Denied answer counts as no permission; every other result of
                // the check is treated as granted.
                if (Mobile.Util.Android.Cloned.PermissionManager.CheckLocationPermissionsAccess(this) == Mobile.Util.Android.Cloned.PermissionManager.CheckLocationPermissions.Denied) {
                    _locationPermissionGranted = false;
                } else {
                    _locationPermissionGranted = true;
                }
                // Setup LocationManager
                _locationManager = new LocationManager();
                // The location update can arrive off the UI thread, so the handler moves the work
                // to the UI thread before it touches views and the progress dialog.
                _locationManager.OnLocationUpdate += (sender, e) =>
                {
                    RunOnUiThread(async () =>
                    {
                        await OnUseLocationUpdated();
                    });
                };
                // Set up field validation controls
                SetupTextFields();

                // The state rule warning.
                _llStateRuleWarning = FindViewById<LinearLayout>(Resource.Id.llStateRuleWarning);
                _llStateRuleWarning.Visibility = string.IsNullOrEmpty(_visitStateAbbreviation) ? ViewStates.Gone : ViewStates.Visible;

                var btn = FindViewById<Button>(Resource.Id.btnSearch);
                // The async lambda returns void, so exceptions that escape PrepareForSearch are
                // not observed here; the search and validation methods catch and log their own.
                btn.Click += async (sender, e) => 
                {
                    await PrepareForSearch();
                };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load pharmacy search activity failed");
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
        public override void OnBackPressed()
        {
            // Hardware back uses the same path as the toolbar's up button, so both honour the
            // error result below.
            GoBackRequested();
        }

        protected override void GoBackRequested()
        {
            // After a failed search that flagged this error, the caller gets Result.FirstUser, so
            // it can tell this exit apart from a plain cancel.
            if (_hasNewCropError)
            {
                this.SetResult(Result.FirstUser);
                this.Finish();
                return;
            }

            base.GoBackRequested();
        }

        /// <summary>
        /// Called when an activity you launched exits, giving you the requestCode you
        /// started it with, the resultCode it returned, and any additional data from it.
        /// The resultCode will be RESULT_CANCELED if the activity explicitly returned that,
        /// didn't return any result, or crashed during its operation.
        /// </summary>
        /// <param name="requestCode"> The integer request code originally supplied to startActivityForResult(), allowing you to identify who this result came from.</param>
        /// <param name="resultCode"> The integer result code returned by the child activity through its setResult().</param>
        /// <param name="data"> An Intent, which can return result data to the caller (various data can be attached to Intent "extras").</param>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // For now, all we care about is when the call returns from the pharmacy details screen successfully, and we
            // can pass on the back in our calling activity.
            if (requestCode == REQUEST_CODE_SEARCH_RESULTS && resultCode == Result.Ok)
            {
                this.SetResult(Result.Ok, data);
                this.Finish();
            }
        }
        #endregion

        #region Private methods
        #region Event Handlers
        /// <summary>
        /// Runs after the location manager reports an update. It reuses the open progress dialog
        /// with search text, searches with the coordinates and closes the dialog before showing the
        /// outcome.
        /// </summary>
        private async Task OnUseLocationUpdated()
        {
            try
            {
                // A search goes ahead if either coordinate is present; only when both are empty
                // does the user get the GPS signal alert instead.
                if (!string.IsNullOrEmpty(_locationManager.CurrentLatitude) || !string.IsNullOrEmpty(_locationManager.CurrentLongitude))
                {
                    if (_locationProgressView != null)
                    {
                        _locationProgressView.Title = Resources.GetString(Resource.String.GetPharmaciesBeginTitle);
                        _locationProgressView.Message = Resources.GetString(Resource.String.GetLocationPharmaciesMessage);
                    }
                    var pharmacy = CreatePatientPharmacy();
                    // Coordinates are passed in a fixed order, latitude first and longitude
                    // second, in the same list parameter that carries the zip or state and city
                    // for the other search types.
                    var list = new List<string>();
                    list.Add(_locationManager.CurrentLatitude);
                    list.Add(_locationManager.CurrentLongitude);
                    // The Retail filter type and the radius spinner's current text are passed
                    // exactly as in SearchPharmacies, so location searches use the same radius the
                    // user picked.
                    ServiceResponse response = await pharmacy.Search(_currentSearchSelection, PHARMACY_FILTER_BY_TYPE.Retail, this._spnRadius.SelectedItem.ToString(), list, this._visitStateAbbreviation);
                    CloseLocationProgressView();
                    OnSearchComplete(response, pharmacy);
                }
                else {
                    CloseLocationProgressView();
                    MessageAlert.ShowAlertOk(this, Resource.String.GPSSignalMessage, Resource.String.TimeoutProgressViewTitle);
                }
            }
            catch (Exception ex)
            {
                // The dialog is closed on failure as well, so a thrown search does not leave the
                // progress view on screen; the error is only logged, with no alert.
                CloseLocationProgressView();
                Logger.Instance.Error(ex, "On search click failed");
            }
        }

        /// <summary>
        /// Disposing the dialog and nulling the field lets later calls run safely whether or not a
        /// dialog is open.
        /// </summary>
        private void CloseLocationProgressView()
        {
            if (_locationProgressView != null)
            {
                _locationProgressView.Dispose();
                _locationProgressView = null;
            }
        }

        private async Task PrepareForSearch()
        {
            // Errors from an earlier attempt are cleared first, so only the messages from this
            // validation pass remain visible.
            HideErrors();

            // Only attempt to search when we have a valid selection.
            if (_currentSearchSelection._type != PHARMACY_SEARCH_SELECTION.None)
            {
                List<string> searchParams = new List<string>();

                switch (_currentSearchSelection._type)
                {
                    case PHARMACY_SEARCH_SELECTION.ZipCode:
                        // Checks run with && and stop at the first failure, so only the first
                        // invalid field shows its error. Only the zip text goes into the
                        // parameters.
                        if (ValidatePostalCode() && ValidateRadius())
                        {
                            searchParams.Add(_txtZip.Text);
                            await SearchPharmacies(_currentSearchSelection, this._spnRadius.SelectedItem.ToString(), searchParams);
                        }
                        break;
                    case PHARMACY_SEARCH_SELECTION.CityState:
                        // The parameter order is state, then city. If the city is invalid, the
                        // state and radius are not checked at all.
                        if (ValidateCity() && ValidateState() && ValidateRadius())
                        {
                            searchParams.Add(this._spnState.SelectedItem.ToString());
                            searchParams.Add(this._txtCity.Text);
                            await SearchPharmacies(_currentSearchSelection, this._spnRadius.SelectedItem.ToString(), searchParams);
                        }
                        break;
                    case PHARMACY_SEARCH_SELECTION.Location:
                        //get location then go search
                        _locationProgressView = new ProgressView(this, Resources.GetString(Resource.String.GetLocationBeginTitle), Resources.GetString(Resource.String.GetLocationBeginMessage));
                        _locationManager.StartGetCurrentLocation();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                MessageAlert.ShowAlertOk(this, GetString(Resource.String.PharmacySearchSelectAlertTitle), Localize.TextSearchPharmacySearchByError.t(this));
                return;
            }
        }

        /// <summary>
        /// Runs the service search under a progress dialog. The using block closes the dialog
        /// before OnSearchComplete, so its alerts or the next screen are not covered by it.
        /// </summary>
        private async Task SearchPharmacies(PharmacySearchSelection searchSelection, string radius, List<string> searchParams)
        {
            try
            {
                var progTitle = Resources.GetString(Resource.String.GetPharmaciesBeginTitle);
                var progMessage = Resources.GetString(Resource.String.GetPharmaciesBeginMessage);

                var pharmacy = CreatePatientPharmacy();

                ServiceResponse response;
                using (new ProgressView(this, progTitle, progMessage))
                {
                    // Search is always asked for Retail pharmacies; any mail-order choice only
                    // takes effect later through FilterResults.
                    response = await pharmacy.Search(searchSelection, PHARMACY_FILTER_BY_TYPE.Retail, radius, searchParams, this._visitStateAbbreviation);
                }

                OnSearchComplete(response, pharmacy);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On search click failed");
            }

        }

        /// <summary>
        /// Turns the service response into the next step: an error alert, a results screen or a
        /// no-results alert. It also records the error flag that back navigation uses.
        /// </summary>
        private void OnSearchComplete(ServiceResponse searchResponse, PatientPharmacy patientPharmacy)
        {
            try
            {
                // Was the service call successful?
                if (!searchResponse.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.InformationLookupFailure_Pharmacy, searchResponse.Messages);
                    // The flag is kept so a later back press returns Result.FirstUser.
                    _hasNewCropError = patientPharmacy.HasNewCropError;
                }
                else
                {
                    // Warp the search results as necessary.
                    patientPharmacy.RestrictToState = this._visitStateAbbreviation;
                    if (_supportFilterType)
                    {
                        // The spinner position indexes the filter adapter, for example position 1
                        // selects MailOrder because the list is Retail then MailOrder.
                        patientPharmacy.FilterResults(searchPharmacyFilterByAdapter[this._spnPharmacyFilterBy.SelectedItemPosition]);
                    }
                    else {
                        patientPharmacy.FilterResults(new PharmacyFilterByType(PHARMACY_FILTER_BY_TYPE.Retail, Localize.TextSearchPharmacyFilterByRetail.t(this)));
                    }

                    // Did we get search results from the service call?
                    if (patientPharmacy.SearchResults != null && patientPharmacy.SearchResults.Count > 0)
                    {
                        // Go to the search results.
                        var resultsIntent = new Intent(ApplicationContext, typeof(PharmacySearchResultsActivity));
                        // The whole pharmacy object, with its filtered results, goes to the
                        // results screen as a JSON string in the intent extra.
                        resultsIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_PHARMACY, JsonConvert.SerializeObject(patientPharmacy));
                        resultsIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, this._patientIdEncrypted);
                        // Started for a result so that a successful pick on the results screen
                        // comes back through OnActivityResult and is passed on.
                        StartActivityForResult(resultsIntent, REQUEST_CODE_SEARCH_RESULTS);
                    }
                    else
                    {
                        // Let the user know that no results were returned.
                        MessageAlert.ShowAlertOk(this, Localize.AlertTitleNoPharmaciesFound.t(this), Localize.TextNoPharmaciesFound.t(this));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On search complete");
            }
        }
        #endregion

        /// <summary>
        /// Builds a fresh search object for each search and restricts it to the visit state only
        /// when one was passed in.
        /// </summary>
        private PatientPharmacy CreatePatientPharmacy()
        {
            var patientPharmacy = new PatientPharmacy();
            if (!string.IsNullOrEmpty(this._visitStateAbbreviation))
            {
                patientPharmacy.RestrictToState = this._visitStateAbbreviation;
            }
            return patientPharmacy;
        }

        /// <summary>
        /// Each Validate method shows the outcome next to its control and returns whether it
        /// passed. An exception is logged and counts as invalid, which blocks the search.
        /// </summary>
        private bool ValidateCity()
        {
            try
            {
                ValidationContainer validation = PatientPharmacy.ValidateCity(_txtCity.Text);
                return _cityUtil.DisplayValidation(validation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate city failed");
            }

            return false;
        }

        private bool ValidateState()
        {
            try
            {
                ValidationContainer validation = PatientPharmacy.ValidateState(_spnState.SelectedItem.ToString());
                return _spnStateUtil.DisplayValidation(validation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate state failed");
            }

            return false;
        }

        private bool ValidateRadius()
        {
            try
            {
                ValidationContainer validation = PatientPharmacy.ValidateRadius(_spnRadius.SelectedItem.ToString());
                return _spnRadiusUtil.DisplayValidation(validation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate radius failed");
            }

            return false;
        }

        private bool ValidatePostalCode()
        {
            try
            {
                // The second argument is passed as true to the shared postal code validator; the
                // result is shown in the zip field's error view.
                ValidationContainer validation = PatientPharmacy.ValidatePostalCode(_txtZip.Text, true);
                return _postalCodeUtil.DisplayValidation(validation);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate postal code failed");
            }

            return false;
        }

        /// <summary>
        /// Clears the error messages shown for the city, state and zip fields before a new
        /// validation pass.
        /// </summary>
        private void HideErrors()
        {
            _cityUtil.HideErrors();

            _txtStateError.Visibility = ViewStates.Gone;

            _postalCodeUtil.HideErrors();
        }

        private void SetupTextFields()
        {
            try
            {
                _rlZip = FindViewById<RelativeLayout>(Resource.Id.layoutZip);
                _rlCityState = FindViewById<RelativeLayout>(Resource.Id.layoutCity);

                #region TypeOfSearch
                TextView txtTypeOfSearch = FindViewById<TextView>(Resource.Id.txtSpnTypeOfSearch);
                _spnTypeOfSearch = FindViewById<Spinner>(Resource.Id.spnTypeOfSearch);
                TextView txtTypeOfSearchError = FindViewById<TextView>(Resource.Id.txtSpnTypeOfSearchError);
                _spnTypeOfSearchUtil = new SpinnerUtil(_spnTypeOfSearch, txtTypeOfSearch, txtTypeOfSearchError);
                // The handler is attached before the adapter is set; it stores the chosen entry
                // and switches the visible input section.
                _spnTypeOfSearch.ItemSelected += new EventHandler<AdapterView.ItemSelectedEventArgs>(OnSearchTypeItemSelected);

                searchTypeAdapter = new PharmacySearchTypeAdapter(this, GetPharmacySearchSelections());
                _spnTypeOfSearch.Adapter = searchTypeAdapter;
                #endregion

                // ZipCode filters
                #region Zip
                _txtZip = FindViewById<EditText>(Resource.Id.etZip);
                TextView txtZipWatermark = FindViewById<TextView>(Resource.Id.txtZipWatermark);
                TextView txtZipError = FindViewById<TextView>(Resource.Id.txtZipError);

                _postalCodeUtil = new EditTextUtil(_txtZip, txtZipError);
                _postalCodeUtil.CreateWatermark(txtZipWatermark);
                #endregion

                // StateCity filters
                #region City
                _txtCity = FindViewById<EditText>(Resource.Id.etCity);
                TextView txtCityWatermark = FindViewById<TextView>(Resource.Id.txtCityWatermark);
                TextView txtCityError = FindViewById<TextView>(Resource.Id.txtCityError);

                _cityUtil = new EditTextUtil(_txtCity, txtCityError);
                _cityUtil.CreateWatermark(txtCityWatermark);
                #endregion

                #region State
                _txtStateError = FindViewById<TextView>(Resource.Id.txtSpnStateError);
                _spnState = FindViewById<Spinner>(Resource.Id.spnState);
                TextView txtState = FindViewById<TextView>(Resource.Id.txtSpnState);

                _spnStateUtil = new SpinnerUtil(_spnState, _txtStateError, txtState);

                ArrayAdapter<string> adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerDropDownItem, StateList.States);
                _spnState.Adapter = adapter;
                #endregion

                // Radius filters
                #region Radius
                TextView txtTitle = FindViewById<TextView>(Resource.Id.txtSpnRadius);
                _spnRadius = FindViewById<Spinner>(Resource.Id.spnRadius);
                TextView txtError = FindViewById<TextView>(Resource.Id.txtSpnRadiusError);

                _spnRadiusUtil = new SpinnerUtil(_spnRadius, txtTitle, txtError);

                ArrayAdapter<string> radiusAdapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerDropDownItem, PatientPharmacy.SearchRadius);
                _spnRadius.Adapter = radiusAdapter;

                // When there is more than one radius, the second entry is preselected; with a
                // single entry the spinner's default first item stays selected.
                if (PatientPharmacy.SearchRadius.Count > 1)
                {
                    _spnRadius.SetSelection(1);
                }
                #endregion

                // The Filter By views are only found and made visible in this branch, so
                // _spnPharmacyFilterBy and its adapter stay null whenever _supportFilterType is
                // false.
                if (_supportFilterType)
                {
                    //Filter By
                    FindViewById<RelativeLayout>(Resource.Id.viewFilterBy).Visibility = ViewStates.Visible;
                    FindViewById<TextView>(Resource.Id.txtFilterBy).Visibility = ViewStates.Visible;
                    TextView txtFilterByError = FindViewById<TextView>(Resource.Id.txtSpnFilterByError);
                    _spnPharmacyFilterBy = FindViewById<Spinner>(Resource.Id.spnPharmacyFilterBy);
                    _spnPharmacyFilterBy.Visibility = ViewStates.Visible;
                    _spnPharmacyFilterByUtil = new SpinnerUtil(_spnPharmacyFilterBy, txtFilterByError);

                    searchPharmacyFilterByAdapter = new PharmacyFilterByAdapter(this, GetPharmacyFilterBySelections());
                    _spnPharmacyFilterBy.Adapter = searchPharmacyFilterByAdapter;
                    // Position 0 is Retail in the list from GetPharmacyFilterBySelections, so that
                    // filter is the default.
                    _spnPharmacyFilterBy.SetSelection(0);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; fields set before the exception stay in use and
                // later ones remain null.
                Logger.Instance.Error(ex, "Setup text fields failed");
            }

        }

        /// <summary>
        /// Hides both input sections and then shows the one for the selection. Location and None
        /// show neither, because they need no typed input.
        /// </summary>
        private void ShowSection(PharmacySearchSelection selection)
        {
            _rlZip.Visibility = ViewStates.Gone;
            _rlCityState.Visibility = ViewStates.Gone;

            switch (selection._type)
            {
                case PHARMACY_SEARCH_SELECTION.ZipCode:
                    _rlZip.Visibility = ViewStates.Visible;
                    break;

                case PHARMACY_SEARCH_SELECTION.CityState:
                    _rlCityState.Visibility = ViewStates.Visible;
                    break;
                case PHARMACY_SEARCH_SELECTION.Location:
                    break;
            }
        }

        private void OnSearchTypeItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // The current spinner position is used to read the adapter for both the stored
            // selection and the visible section, so the two always agree.
            this._currentSearchSelection = searchTypeAdapter[this._spnTypeOfSearch.SelectedItemPosition];
            ShowSection(searchTypeAdapter[this._spnTypeOfSearch.SelectedItemPosition]);
        }

        /// <summary>
        /// Builds the search-type list from back to front by inserting at index 0. With location
        /// available it is None, Location, ZipCode, CityState; otherwise it is None, ZipCode,
        /// CityState.
        /// </summary>
        private List<PharmacySearchSelection> GetPharmacySearchSelections()
        {
            List<PharmacySearchSelection> searchTypeResults = new List<PharmacySearchSelection>(){
                new PharmacySearchSelection(PHARMACY_SEARCH_SELECTION.ZipCode, Localize.TextSearchPharmacyTypeZip.t(this)),
                new PharmacySearchSelection(PHARMACY_SEARCH_SELECTION.CityState, Localize.TextSearchPharmacyTypeCityState.t(this))
            };

            // Location is offered only when location services are on and the permission flag from
            // OnCreate is true.
            if (_locationManager.LocationServicesEnabled() && _locationPermissionGranted) {
				searchTypeResults.Insert(0, new PharmacySearchSelection(PHARMACY_SEARCH_SELECTION.Location, Localize.TextSearchPharmacyTypeLocation.t(this)));
            }
            // None always comes first and has an empty label, so the spinner opens with no real
            // search type chosen.
            searchTypeResults.Insert(0, new PharmacySearchSelection(PHARMACY_SEARCH_SELECTION.None, ""));

            return searchTypeResults;
        }

        /// <summary>
        /// Returns Retail then MailOrder; their positions match the spinner indexes used in
        /// OnSearchComplete.
        /// </summary>
        private List<PharmacyFilterByType> GetPharmacyFilterBySelections()
        {
            return new List<PharmacyFilterByType>(){
                new PharmacyFilterByType(PHARMACY_FILTER_BY_TYPE.Retail, Localize.TextSearchPharmacyFilterByRetail.t(this)),
                new PharmacyFilterByType(PHARMACY_FILTER_BY_TYPE.MailOrder, Localize.TextSearchPharmacyFilterByMailOrder.t(this))
            };
        }
        #endregion
    }
}
