/*
 * Drives the pharmacy step of a visit flow. Setup builds a list footer with save, add-pharmacy and
 * continue-without-pharmacy controls, fetches the patient's pharmacies into a PatientPharmacy if
 * none are held yet, and then LoadPharmacies rebuilds the list adapter from it. Tapping a row sets
 * _visit.CurrentPharmacy, a long press removes a pharmacy after confirmation, and the add button
 * opens PharmacySearchActivity, whose result replaces _patientPharmacy. Saving goes through
 * UpdatePharmacy, which sends the chosen pharmacy, loads payment options and then updates the
 * visit request. The service line's PharmacySelectionRequired and PharmacyStateMatchRule flags
 * decide whether continuing without a pharmacy is allowed and whether a row can be picked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Android.Adapters;
using Mobile.Android.Adapters.AdapterObjects;
using Mobile.Android.UIUtilities;
using Mobile.Util.Android.Cloned;
using Mobile.Util.Common.Logging;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.Android
{
	public class EVisitPharmacyFragment : EVisitBaseFragment, IHierarchicalElement, View.IOnClickListener
	{
		private List<Pharmacy> _pharmacies;
		ListView _listView;
		TextView _txtNoItems;
		private Button _btnSaveAndContinue;
		private Button _btnAddPharmacy;
		private LinearLayout _llAddPharmacy;
		private List<PharmacyAdapterItem> _pharmacyListItems;
		private PharmacyListAdapter _pharmacyListAdapter;
		/// <summary>
		/// Stays null until GetPharmacyList or a successful search result sets it. Setup tests it
		/// to decide whether to fetch, and ValidateFields and EnableContinue read HasNewCropError
		/// from it without a null check.
		/// </summary>
		private PatientPharmacy _patientPharmacy;
		private View footer;
		private TextView _separator;
		private LinearLayout _llContinueWithoutPharmacy;
		private LinearLayout _llStateRuleWarning;
		private RadioButton _rbContinueWithoutPharmacy;
		/// <summary>
		/// Request code that OnActivityResult matches to recognise the pharmacy search result.
		/// </summary>
		private readonly int REQUEST_CODE_PHARMACY_SEARCH = 1;
		/// <summary>
		/// Set on the first OnResume, so location permission is requested once per fragment
		/// instance. It records that the request was made, not that permission was granted.
		/// </summary>
		private bool _initialPermissionGranted;

		/// <summary>
		/// Step position of this fragment, taken from the pharmacy value of EVisitSteps.
		/// </summary>
		public int Number => (int)EVisitSteps.Pharmacy;

		public bool Added { get; set; }

		public void OnClick(View v)
		{
			switch (v.Id)
			{
				case Resource.Id.btnPhotosFragContinue:

					break;
			}
		}

		protected override int LayoutId => Resource.Layout.FragmentEVisitPharmacy;

		public override string FragmentName => "Pharmacy Info";

		

		/// <summary>
		/// Each time visibility changes, the list is reloaded if pharmacy data exists and the
		/// fragment is being shown. The continue-without visibility rule from Setup is then applied
		/// again.
		/// </summary>
		public override void OnHiddenChanged(bool hidden)
		{
			base.OnHiddenChanged(hidden);
			Logger.Instance.Debug("OnHiddenChanged...");
			if (_patientPharmacy != null && !hidden)
                LoadPharmacies();
			// This also runs while hiding. When either flag is set, the radio is also unchecked so
			// a stale choice cannot remain.
			if (_visit.CurrentServiceLine.PharmacySelectionRequired || _visit.CurrentServiceLine.PharmacyStateMatchRule)
			{
				_separator.Visibility = ViewStates.Gone;
				_llContinueWithoutPharmacy.Visibility = ViewStates.Gone;
				_rbContinueWithoutPharmacy.Visibility = ViewStates.Gone;
				_rbContinueWithoutPharmacy.Checked = false;
			}
			else
			{
				_separator.Visibility = ViewStates.Visible;
				_llContinueWithoutPharmacy.Visibility = ViewStates.Visible;
				_rbContinueWithoutPharmacy.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Order matters: every footer view must be found before the visibility rules run and
		/// before LoadPharmacies, which writes to _txtNoItems and _btnSaveAndContinue.
		/// </summary>
		protected override void Setup()
		{
			_listView = _view.FindViewById<ListView>(Resource.Id.lstPharmaciesList);
			_listView.ChoiceMode = ChoiceMode.Single;
			_llStateRuleWarning = _view.FindViewById<LinearLayout>(Resource.Id.llPharmacyStateMatchRule);
            
			// Inflated without a parent. Its llRoot child is added to the list as a footer once
			// the controls are set up.
			footer = Activity.LayoutInflater.Inflate(Resource.Layout.PharmacyListFooterRow, null, false);

			LinearLayout footerRoot = footer.FindViewById<LinearLayout>(Resource.Id.llRoot);
			_txtNoItems = footer.FindViewById<TextView>(Resource.Id.txtNoPharmacies);

			_btnSaveAndContinue = footer.FindViewById<Button>(Resource.Id.btnSaveAndContinue);
			_btnSaveAndContinue.Click += async (object sender, EventArgs e) =>
			{
				await OnSaveClick(sender, e);
			};

			_btnAddPharmacy = footer.FindViewById<Button>(Resource.Id.btnAddPharmacy);
			_btnAddPharmacy.Click += OnAddPharmacyClicked;

			_llAddPharmacy = footer.FindViewById<LinearLayout>(Resource.Id.llAddPharmacy);
			_llAddPharmacy.Click += OnAddPharmacyClicked;

			_separator = footer.FindViewById<TextView>(Resource.Id.separator1);

			_llContinueWithoutPharmacy = footer.FindViewById<LinearLayout>(Resource.Id.llContinueWithoutPharmacy);
            
			_rbContinueWithoutPharmacy = footer.FindViewById<RadioButton>(Resource.Id.rbContinueWithoutPharmacy);
            
			// When a pharmacy is required or must match the visit state, the option to continue
			// without one is hidden. The radio's click handler is attached only in the other
			// branch.
			if (_visit.CurrentServiceLine.PharmacySelectionRequired || _visit.CurrentServiceLine.PharmacyStateMatchRule)
			{
				_separator.Visibility = ViewStates.Gone;
				_llContinueWithoutPharmacy.Visibility = ViewStates.Gone;
				_rbContinueWithoutPharmacy.Visibility = ViewStates.Gone;
			}
			else
			{
				_separator.Visibility = ViewStates.Visible;
				_llContinueWithoutPharmacy.Visibility = ViewStates.Visible;
				_rbContinueWithoutPharmacy.Visibility = ViewStates.Visible;

				// Choosing to continue without a pharmacy clears the visit's pharmacy and the list
				// highlight, then recomputes whether the save button is enabled.
				_rbContinueWithoutPharmacy.Click += (sender, e) => {
					_visit.CurrentPharmacy = null;
					_pharmacyListAdapter.SetSelectedItem(null);
					EnableContinue();
				};
			}

			// The state warning shows only under the state-match rule.
			_llStateRuleWarning.Visibility = _visit.CurrentServiceLine.PharmacyStateMatchRule ? ViewStates.Visible : ViewStates.Gone;
			footer.Visibility = ViewStates.Visible;
			_listView.AddFooterView(footerRoot);

			// GetPharmacyList assigns _patientPharmacy before its first await, so LoadPharmacies
			// finds it non-null. It also runs after a failed search, using whatever list the new
			// object holds.
			if (_patientPharmacy == null)
			{
				Activity.RunOnUiThread(async () =>
				{
					await GetPharmacyList();

					LoadPharmacies();
				});
			}
			else
			{
				LoadPharmacies();
			}
		}

		/// <summary>
		/// Valid when the search reported the error flag, a pharmacy is chosen, or neither rule
		/// flag is set. For example, with both flags false, an empty selection still passes.
		/// </summary>
		protected override bool ValidateFields()
		{			
			return _patientPharmacy.HasNewCropError || _visit.CurrentPharmacy != null || 
				(!_visit.CurrentServiceLine.PharmacySelectionRequired && !_visit.CurrentServiceLine.PharmacyStateMatchRule);
		}

		protected override async Task<bool> SaveData()
		{
			return await UpdatePharmacy();
		}
        

		public override void OnResume()
		{
			base.OnResume();

			if (!_initialPermissionGranted)
			{
				_initialPermissionGranted = true;
				PermissionManager.RequestLocationPermissions(Activity);
			}
		}

		/// <summary>
		/// An Ok result replaces the whole PatientPharmacy with the JSON passed back and preselects
		/// its SelectedPharmacy. A FirstUser result only sets the error flag.
		/// </summary>
		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (requestCode == REQUEST_CODE_PHARMACY_SEARCH)
			{
				if (resultCode == (int)Result.Ok)
				{
					// If the extra deserializes to null, LoadPharmacies fails when it reads the
					// list, and its catch logs the error.
					_patientPharmacy = JsonConvert.DeserializeObject<PatientPharmacy>(data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_PHARMACY));
					if (_patientPharmacy != null && _patientPharmacy.SelectedPharmacy != null)
					{
						_visit.CurrentPharmacy = _patientPharmacy.SelectedPharmacy;
					}

					LoadPharmacies();
				}
				else if (resultCode == (int)Result.FirstUser)
				{
					//the user selected a manual pharmacy on the newcrop search
					//we need to disable the continue/save button
					_patientPharmacy.HasNewCropError = true;
					// Recomputes the button state, which now depends on HasNewCropError being
					// true.
					EnableContinue();
				}
			}
		}

		private void OnAddPharmacyClicked(object sender, EventArgs e)
		{
			try
			{
				Intent intent = new Intent(Activity, typeof(PharmacySearchActivity));
				intent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _visit.CurrentPatient.PatientIdEncrypted);
				// The visit state abbreviation is passed only under the state-match rule.
				// Otherwise the extra is null.
				var state = _visit.CurrentServiceLine.PharmacyStateMatchRule ? _visit.CurrentState.Abbreviation : null;
				intent.PutExtra(ApplicationSession.EXTRA_PHARMACY_VISIT_STATE, state);
				StartActivityForResult(intent, REQUEST_CODE_PHARMACY_SEARCH);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Open pharmacy search failed");
			}
		}

		/// <summary>
		/// Rebuilds every adapter item unchecked and replaces the adapter. The previous selection
		/// is restored by PharmacyID when it is still listed, and cleared when it is not.
		/// </summary>
		private void LoadPharmacies()
		{
			try
			{
				_pharmacies = _patientPharmacy.PatientPharmacies;

				// An empty list shows the no-pharmacies text and drops any current choice.
				if (_pharmacies.Count < 1)
				{
					_txtNoItems.Visibility = ViewStates.Visible;
					_visit.CurrentPharmacy = null;
				}
				else
				{
					_txtNoItems.Visibility = ViewStates.Gone;
				}

				_pharmacyListItems = new List<PharmacyAdapterItem>();
				foreach(var p in _pharmacies)
				{
					var item = new PharmacyAdapterItem()
					{
						Pharmacy = p,
						Checked = false
					};
					_pharmacyListItems.Add(item);
				}

				if (_pharmacyListAdapter != null)
				{
					// The old adapter is disposed before a new one takes its place.
					_pharmacyListAdapter.Dispose();
				}
                
				var state = _visit.CurrentServiceLine.PharmacyStateMatchRule ? _visit.CurrentState.Abbreviation : null;
				_pharmacyListAdapter = new PharmacyListAdapter(Activity, _pharmacyListItems, state);
                
				_listView.Adapter = _pharmacyListAdapter;

				if (_visit.CurrentPharmacy != null)
				{
					// Matches on ID, not reference, because the list objects may be new. For
					// example, with a current ID of 42 and rows 10 and 42, row index 1 is
					// highlighted and scrolled to.
					var selectedPharmacy = _pharmacyListItems.Find((p) => p.Pharmacy.PharmacyID == _visit.CurrentPharmacy.PharmacyID);

					if (selectedPharmacy == null)
					{
						_visit.CurrentPharmacy = null;
					}
					else
					{
						_pharmacyListAdapter.SetSelectedItem(selectedPharmacy);
						_listView.SetSelection(_pharmacyListItems.IndexOf(selectedPharmacy));
						UncheckContinueWithoutPharmacy();
					}
				}

				// Removing before adding keeps exactly one handler attached across repeated
				// reloads.
				_listView.ItemClick -= OnClickListItem;
				_listView.ItemClick += OnClickListItem;

				_listView.ItemLongClick -= OnLongClickListItem;
				_listView.ItemLongClick += OnLongClickListItem;
                
				// Run last so the button reflects the final selection.
				EnableContinue();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Load pharmacy failed");
			}
		}

		private void OnClickListItem(object sender, AdapterView.ItemClickEventArgs e)
		{
			try
			{
				var selectedPharmacy = _pharmacyListAdapter[e.Position];
				// The tap is accepted when there is no state rule, the pharmacy is in the visit
				// state, or it is mail order. For example, with visit state TX, a non-mail-order
				// CA pharmacy is ignored.
				var isMatchRuleOk = !_visit.CurrentServiceLine.PharmacyStateMatchRule || selectedPharmacy.Pharmacy.State == _visit.CurrentState.Abbreviation || selectedPharmacy.Pharmacy.IsMailOrder;
				if (selectedPharmacy != null && selectedPharmacy.Pharmacy != null && isMatchRuleOk)
				{
					_pharmacyListAdapter.SetSelectedItem(selectedPharmacy);
					_visit.CurrentPharmacy = selectedPharmacy.Pharmacy;
					UncheckContinueWithoutPharmacy();
				}

				// Runs even when the tap was rejected, so the button always matches the current
				// state.
				EnableContinue();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Pharmacy selection failed");
			}
		}

		private void UncheckContinueWithoutPharmacy()
		{
			try
			{
				// The radio is only touched when it is shown, which is when neither flag is set.
				if (!_visit.CurrentServiceLine.PharmacySelectionRequired && !_visit.CurrentServiceLine.PharmacyStateMatchRule)
					_rbContinueWithoutPharmacy.Checked = false;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Uncheck continue without pharmacy failed");
			}
		}

		private void OnLongClickListItem(object sender, AdapterView.ItemLongClickEventArgs e)
		{
			try
			{
				var selectedPharmacy = _pharmacyListAdapter[e.Position];
				// The pharmacy name fills the format placeholder in the confirmation message.
				var alert = new Alert(Activity, GetString(Resource.String.remove_pharmacy_alert_title), string.Format(GetString(Resource.String.remove_pharmacy_alert_message), selectedPharmacy.Pharmacy.Name));
				alert.SetPositiveButton(GetString(Resource.String.ok_button), async () =>
				{
					await DeletePharmacy(selectedPharmacy.Pharmacy);
				});
				alert.SetNegativeButton(GetString(Resource.String.cancel_button), null);
				alert.Show();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Delete pharmacy failed");
			}
		}

		/// <summary>
		/// The server call runs under a progress view that is disposed when the using block ends.
		/// On success the list is rebuilt from _patientPharmacy, and on failure the server messages
		/// are shown.
		/// </summary>
		private async Task DeletePharmacy(Pharmacy selectedPharmacy)
		{
			try
			{
				ServiceResponse response;

				using (new ProgressView(Activity, GetString(Resource.String.deleting_title), GetString(Resource.String.deleting_message)))
				{
					response = await _patientPharmacy.DisassociatePatientToPharmacy(_visit.CurrentPatient.PatientIdEncrypted, selectedPharmacy.PharmacyID);
				}

				if (response.Successful)
				{
					LoadPharmacies();
				}
				else
				{
					MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.error_code, response.Messages);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Delete pharmacy failed");
			}
		}

		private void EnableContinue()
		{
			// Same rule as ValidateFields, except that FragmentHasNeededData takes the place of
			// the current-pharmacy check.
			_btnSaveAndContinue.Enabled = FragmentHasNeededData() || _patientPharmacy.HasNewCropError ||
				(!_visit.CurrentServiceLine.PharmacySelectionRequired && !_visit.CurrentServiceLine.PharmacyStateMatchRule);
		}

		private async Task GetPharmacyList()
		{
			var title = Resources.GetString(Resource.String.loading_title);
			var message = Resources.GetString(Resource.String.loading_message);

			// A new PatientPharmacy replaces any earlier one. Under the state-match rule,
			// RestrictToState is set before the search runs.
			_patientPharmacy = new PatientPharmacy();

			if (_visit.CurrentServiceLine.PharmacyStateMatchRule)
				_patientPharmacy.RestrictToState = _visit.CurrentState.Abbreviation;

			ServiceResponse response;

			using (new ProgressView(Context, title, message))
			{
				response = await _patientPharmacy.SearchByPatient(_visit.CurrentPatient.PatientIdEncrypted);
			}

			if (!response.Successful)
			{
				MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.error_code, response.Messages);
			}
		}

		/// <summary>
		/// Runs in two phases, each under its own progress view disposed in a finally block. The
		/// first saves the pharmacy choice; the second updates the visit request, whose success
		/// becomes the result. A failed first phase shows the messages and returns false, and any
		/// exception is logged and also returns false.
		/// </summary>
		private async Task<bool> UpdatePharmacy()
		{
			try
			{

				var title = Resources.GetString(Resource.String.connecting);
				var message = Resources.GetString(Resource.String.saving_selection);
				ProgressView pv = new ProgressView(Activity, title, message);

				ServiceResponse response;
				try
				{
					// With the search error flag set, no server call is made and the step counts
					// as successful.
					if (_patientPharmacy.HasNewCropError)
					{
						response = new ServiceResponse() { Successful = true };

					}
					else
					{
						// The ID stays null when continuing without a pharmacy.
						long? pharmId = null;
						if (_visit.CurrentPharmacy != null)
							pharmId = _visit.CurrentPharmacy.PharmacyID;
						response = await _visit.UpdatePharmacy(_visit.PatientVisit.PatientVisitIdEncrypted,pharmId);
                        // The returned value is ignored; payment option failures never fail the
                        // save.
                        await GetPaymentOptions();
					}
				}
				finally
				{
					pv?.Dispose();
				}

				if (!response.Successful)
				{
					MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.error_code, response.Messages);
					return false;
				}

				Logger.Instance.Info("Pharmacy successfully updated.");
				pv = new ProgressView(Activity, GetString(Resource.String.update_title), GetString(Resource.String.update_request_message));
				try
				{
					response = await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
				}
				finally
				{
					pv?.Dispose();
				}

				return response.Successful;
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Update pharmacy failed failed");
				return false;
			}
		}

        /// <summary>
        /// Payment options are fetched only when billing authorization is required, and stored on
        /// the visit on success. Failures and exceptions are only logged, and the method always
        /// returns true.
        /// </summary>
        private async Task<bool> GetPaymentOptions()
        {
            try
            {
                    if (_visit.UserRequiresBillingAuthorization)
                    {
                        GetPaymentOptionsResponse response = await UserAccount.GetPaymentOptions();
                        if (response.Successful)
                        {
                            Logger.Instance.Info("Retrieved payment options");
                            _visit.PaymentOptions = response.PaymentOptions;
                        }
                        else
                        {
                            Logger.Instance.Error("Failed to retreive list of payment options");
                        }
                    }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Get Payment info failed");
               
            }
            return true;
        }

    }
}
