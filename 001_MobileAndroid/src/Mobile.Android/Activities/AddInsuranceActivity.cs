/*
 * Lets a patient pick an insurance payer, fill in the subscriber details that payer asks for,
 * optionally attach card photos, and then add, update or apply that insurance. OnCreate reads the
 * mode flags and any existing insurance or visit from the intent. OnPostCreate then loads the
 * payer list, the labels and the relationships, and SetupFields wires the form. Choosing a payer
 * runs InsuranceSelected, which shows or hides each section through ShowOrHideFields. The button
 * routes to one of three flows by mode, and each flow runs ValidateInputFields before calling the
 * registration service. A successful flow returns its outcome as JSON extras through SetResult and
 * closes the activity.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

using FFImageLoading;

using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Android;
using Mobile.Util.Android.Cloned;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;

using Newtonsoft.Json;

using static Android.Views.View;
using static AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
	/// <summary>
	/// Locked to portrait and not exported, so only intents from inside the app can start this
	/// screen.
	/// </summary>
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar",
		ScreenOrientation = ScreenOrientation.Portrait,
		Exported = false)]

	public class AddInsuranceActivity : BaseActivity
	{
		#region Private Fields

		/// <summary>
		/// Insurance id given to the placeholder entry that SetupFields puts at index 0 of the
		/// payer list, so that no real payer is selected at first.
		/// </summary>
		private const string INVALID_INSURANCE_ID = "";

		/// <summary>
		/// Date that the date picker opens on and the source of _subscriberDOB. It starts as today
		/// in OnCreate and becomes the stored DOB when an existing insurance is being edited.
		/// </summary>
		private DateTime _dobCurrent;
		/// <summary>
		/// Date of birth sent to the service. ShowOrHideFields sets it to null when the selected
		/// payer does not require a date of birth.
		/// </summary>
		private DateTime? _subscriberDOB;

		/// <summary>
		/// True when the caller asked to edit an existing insurance. It picks the title and the
		/// button text, and it is echoed back in the result of AddInsurance.
		/// </summary>
		public bool _updateInsurance;
		/// <summary>
		/// Wizard mode: the button runs UpdateInsuranceBeforeUsing, the payer spinner is locked,
		/// and going back reports that nothing was updated.
		/// </summary>
		private bool _updateInsuranceFromWizard;
		private string _patientIdEncrypted;
		/// <summary>
		/// Visit read from the intent. UseSavedOrNewInsurance and UpdateInsuranceBeforeUsing read
		/// _visit.PatientVisit, so callers of those modes must pass the visit extra.
		/// </summary>
		public Visit _visit;
		/// <summary>
		/// Payment-screen mode: it takes priority in OnAddInsuranceClicked and is the only mode
		/// that shows the save-for-future-visits checkbox.
		/// </summary>
		public bool _paymentScreenAddInsurance;
		/// <summary>
		/// Existing insurance being edited, or null when a new one is added. Its presence stops
		/// ShowOrHideFields from wiping the prefilled fields, and it makes AddInsurance call the
		/// update endpoint instead of the add endpoint.
		/// </summary>
		private PatientRetailInsuranceInfo _updatePatientInsuranceInfo;
		/// <summary>
		/// Payer list from the service. After SetupFields, index 0 holds a placeholder, so spinner
		/// positions and list indexes match one to one.
		/// </summary>
		private List<RetailInsuranceInfo> _insuranceList;
		private RetailInsuranceInfo _selectedInsurance;
		/// <summary>
		/// Id of the payer selected in the spinner; this is the id sent on add and update calls.
		/// </summary>
		private string _insuranceId;
		/// <summary>
		/// Label texts from the service. When one is not null it replaces the label and hint that
		/// the layout gives the matching field.
		/// </summary>
		private string _insuranceNameLabel;
		private string _subscriberIdLabel;
		private string _subscriberGroupNumberLabel;
		private string _subscriberFirstNameLabel;
		private string _subscriberLastNameLabel;
		private string _subscriberDobLabel;
		private string _subscriberRelationshipLabel;
		/// <summary>
		/// URLs of card images already stored. They are kept only while the selected payer is the
		/// one being edited, and UpdateInsuranceBeforeUsing and AddInsurance compare them with the
		/// new photos to decide on deletion.
		/// </summary>
		private string _insuranceCardFrontImageURL;
		private string _insuranceCardBackImageURL;
		/// <summary>
		/// Whether the photo section is shown and whether photos are required. Both are recomputed
		/// from the payer flags on each selection.
		/// </summary>
		private bool _insuranceImagesEnabled;
		private bool _insuranceImagesRequired;
		/// <summary>
		/// Mirrors the checkbox and is sent to UseSavedOrNewInsurance. It is reset to the service
		/// default on setup and on each payer change in payment mode.
		/// </summary>
		private bool _saveForFutureVisits = true;
		/// <summary>
		/// Default for the save checkbox as sent by the service. The field initializer applies only
		/// until GetInsuranceInfo succeeds.
		/// </summary>
		private bool _insuranceSaveForFutureVisitsDefaultValue = true;

		private Spinner _spinnerSelectInsurance;
		private EditText _txtEnterInsuranceName;
		private EditText _txtEnterSubscriberId;
		private EditText _txtEnterSubscriberGroupNumber;
		private EditText _txtEnterSubscriberFirstName;
		private EditText _txtEnterSubscriberLastName;
		private EditText _txtEnterSubscriberDob;
		private TextView _tvlblRTEInsuranceName;
		private TextView _tvlblInsuranceName;
		private TextView _tvRTEInsuranceName;
		private TextView _tvlblSubscriberId;
		private TextView _tvlblSubscriberGroupNumber;
		private TextView _tvlblSubscriberFirstName;
		private TextView _tvlblSubscriberLastName;
		private TextView _tvlblSubscriberDob;
		private TextView _tvlblRelationship;
		private CheckBox _chkSaveForFutureVisits;
		private LinearLayout _llSpinnerInsuranceList;
		private LinearLayout _llRTEInsuranceName;
		private LinearLayout _llInsuranceName;
		private LinearLayout _llSubscriberId;
		private LinearLayout _llSubscriberGroupNumber;
		private LinearLayout _llSubscriberFirstName;
		private LinearLayout _llSubscriberLastName;
		private LinearLayout _llSubscriberDob;
		private LinearLayout _llSaveForFutureVisits;

		/// <summary>
		/// Fragment holding the card photo capture. It supplies the image data, the photo-exists
		/// flags and photo validation, and it is shown or hidden through fragment transactions.
		/// </summary>
		private InsurancePhotosFragment _fragmentInsurancePhotos;

		private LinearLayout _llSpinnerRelationshipList;
		private Spinner _spinnerSelectRelationship;
		/// <summary>
		/// Relationships from the service. The relationship spinner has an extra default entry at
		/// position 0, so spinner position p maps to index p - 1 here.
		/// </summary>
		private List<RegistrationRelationship> _relationshipList;
		private RegistrationRelationship _selectedRelationship;

		#endregion


		#region Project Methods

		/// <summary>
		/// Reads the mode flags, the patient id and the JSON-serialized insurance and visit from
		/// the intent before inflating the layout. Data loading is left to OnPostCreate.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			_patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
			_updateInsurance = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE, false);
			_updateInsuranceFromWizard = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE_FROM_EVISIT_PATIENT_WIZARD, false);

			var updateInsuranceString = this.Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE);
			// A missing or blank extra gives null, which means a new insurance is being added
			// rather than an existing one edited.
			_updatePatientInsuranceInfo = !string.IsNullOrWhiteSpace(updateInsuranceString) ? JsonConvert.DeserializeObject<PatientRetailInsuranceInfo>(updateInsuranceString) : null;
			_paymentScreenAddInsurance = Intent.GetBooleanExtra(ApplicationSession.EXTRA_PAYMENT_SCREEN_ADD_INSURANCE, false);

			var visitString = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT);
			// Stays null when no visit is passed. Only the payment and wizard flows read it.
			_visit = !string.IsNullOrWhiteSpace(visitString) ? JsonConvert.DeserializeObject<Visit>(visitString) : null;

			SetContentView(Resource.Layout.viewAddInsurance);

			var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar_add_insurance);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayShowHomeEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			// Default date for the picker until a stored DOB or a user choice replaces it.
			_dobCurrent = DateTime.Today;

			// The same screen serves add and update; only the title and, later, the button text
			// differ.
			if (!_updateInsurance)
			{
				SupportActionBar.SetTitle(Resource.String.add_insurance_title);
			}
			else
			{
				SupportActionBar.SetTitle(Resource.String.text_update_insurance);
			}
		}

		/// <summary>
		/// Starts the async load after creation so the layout and the toolbar already exist when
		/// SetupFields looks up the views.
		/// </summary>
		protected override void OnPostCreate(Bundle savedInstanceState)
		{
			base.OnPostCreate(savedInstanceState);
			try
			{
				// The async lambda runs GetInsuranceInfo on the UI thread, so the view updates
				// after each await run there.
				RunOnUiThread(async () =>
				{
					await GetInsuranceInfo();
				});
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Resume add insurance view failed");
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnStart()
		{
			base.OnStart();
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		/// <summary>
		/// Hardware back follows the same path as the toolbar up button, so wizard callers always
		/// get their result extra.
		/// </summary>
		public override void OnBackPressed()
		{
			try
			{
				GoBackRequested();
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "On back button pressed failed");
			}
		}

		/// <summary>
		/// Fetches the payer list and the field labels, then the relationships, and only when both
		/// succeed does it build the form. An empty payer list or a failed relationship call shows
		/// an alert and closes the screen. A failed first call shows the server error and leaves
		/// the screen open and unbuilt.
		/// </summary>
		private async Task GetInsuranceInfo()
		{
			var regHandler = new Registration();
			GetInsuranceInfoResponse response;

			// The using block closes the progress view before the response is handled, so the
			// alerts below are not covered by it.
			using (new ProgressView(this, Localize.AlertTitleGettingInsuranceInfo.t(this)))
			{
				response = await regHandler.GetInsuranceInfo();
			}
			// The labels and the save default are stored before SetupFields runs, because
			// SetupFields reads them to fill labels, hints and the checkbox.
			if (response.Successful)
			{
				Logger.Instance.Debug("Got the insurance info");
				_insuranceList = response.RetailInsuranceInfo;
				_insuranceNameLabel = response.InsuranceNameLabel;
				_subscriberIdLabel = response.SubscriberIdLabel;
				_subscriberGroupNumberLabel = response.SubscriberGroupNumberLabel;
				_subscriberFirstNameLabel = response.SubscriberFirstNameLabel;
				_subscriberLastNameLabel = response.SubscriberLastNameLabel;
				_subscriberDobLabel = response.SubscriberDOBLabel;
				_subscriberRelationshipLabel = response.InsuranceRelationshipToSubscriberLabel;
				_insuranceSaveForFutureVisitsDefaultValue = response.InsuranceSaveForFutureVisitsDefaultValue;
				// Relationships are fetched only when there is at least one payer; with no payers
				// the form cannot be used, so the screen closes.
				if (_insuranceList.Count > 0)
				{
					GetPatientRelationshipsResponse relResponse;
					using (new ProgressView(this, Localize.AlertTitleGettingInsuranceInfo.t(this)))
					{
						relResponse = await regHandler.GetPatientRelationships();
					}
					// SetupFields runs only here, after both calls have succeeded, so
					// _relationshipList and _insuranceList are set when it runs.
					if (relResponse.Successful)
					{
						Logger.Instance.Debug("Got the insurance relationships");
						_relationshipList = relResponse.Relationships;
						SetupFields();
					}
					else
					{
						MessageAlert.ShowAlertOk(this, Resource.String.text_general_error_title, Resource.String.text_get_insurance_info_empty_error, () =>
						{
							Finish();
						});
					}
				}
				else
				{
					// Same alert as the failed relationship call; dismissing it finishes the
					// activity.
					MessageAlert.ShowAlertOk(this, Resource.String.text_general_error_title, Resource.String.text_get_insurance_info_empty_error, () =>
					{
						Finish();
					});
				}
			}
			else
			{
				// The first call failed; the server messages decide the text, and the activity
				// stays open.
				MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_error_get_insurance_info_title, response.Messages);
			}
		}

		/// <summary>
		/// Looks up the views, applies the server labels, hides every payer-dependent section,
		/// fills both spinners and preselects the stored values when editing. Handlers are removed
		/// before being added, so running it again does not double-subscribe them. Any exception is
		/// logged, which can leave the form partly wired.
		/// </summary>
		private void SetupFields()
		{
			try
			{
				_llSpinnerInsuranceList = FindViewById<LinearLayout>(Resource.Id.linearLayout_select_insurance);
				_llRTEInsuranceName = FindViewById<LinearLayout>(Resource.Id.linearLayout_insurance_rte_name);
				_llInsuranceName = FindViewById<LinearLayout>(Resource.Id.linearLayout_insurance_name);
				_llSubscriberId = FindViewById<LinearLayout>(Resource.Id.linearLayout_subscriber_id);
				_llSubscriberGroupNumber = FindViewById<LinearLayout>(Resource.Id.linearLayout_subscriber_group_number);
				_llSubscriberFirstName = FindViewById<LinearLayout>(Resource.Id.linearLayout_subscriber_first_name);
				_llSubscriberLastName = FindViewById<LinearLayout>(Resource.Id.linearLayout_subscriber_last_name);
				_llSubscriberDob = FindViewById<LinearLayout>(Resource.Id.linearLayout_subscriber_dob);
				_llSpinnerRelationshipList = FindViewById<LinearLayout>(Resource.Id.linearLayout_relationship_to_subscriber);
				_fragmentInsurancePhotos = (InsurancePhotosFragment)SupportFragmentManager.FindFragmentById(Resource.Id.fragment_insurance_photos);

				_tvlblRTEInsuranceName = FindViewById<TextView>(Resource.Id.textView_insurance_from_rte);
				_tvRTEInsuranceName = FindViewById<TextView>(Resource.Id.textView_select_insurance_rte);
				_tvlblInsuranceName = FindViewById<TextView>(Resource.Id.textView_insurance_name);
				_txtEnterInsuranceName = FindViewById<EditText>(Resource.Id.edittext_enter_insurance_name);
				_tvlblSubscriberId = FindViewById<TextView>(Resource.Id.textView_subscriber_id);
				_txtEnterSubscriberId = FindViewById<EditText>(Resource.Id.edittext_enter_subscriber_id);

				// Editing an RTE insurance hides the payer spinner and shows the payer name as
				// read-only text. Only the subscriber id is prefilled, which is also the only
				// field ValidateInputFields checks in that case.
				if (_updatePatientInsuranceInfo != null && _updatePatientInsuranceInfo.isRTE)
				{
					_llSpinnerInsuranceList.Visibility = ViewStates.Gone;
					_llRTEInsuranceName.Visibility = ViewStates.Visible;
					_tvRTEInsuranceName.Text = _updatePatientInsuranceInfo.InsuranceName;

					if (!string.IsNullOrEmpty(_updatePatientInsuranceInfo.SubscriberId))
					{
						_txtEnterSubscriberId.Text = _updatePatientInsuranceInfo.SubscriberId;
					}
				}
				else
				{
					_llSpinnerInsuranceList.Visibility = ViewStates.Visible;
					_llRTEInsuranceName.Visibility = ViewStates.Gone;
				}

				// A null label keeps the text from the layout; a non-null one sets both the label
				// and the input hint.
				if (_insuranceNameLabel != null)
				{
					_tvlblInsuranceName.Text = _insuranceNameLabel;
					_txtEnterInsuranceName.Hint = _insuranceNameLabel;
				}

				if (_subscriberIdLabel != null)
				{
					_tvlblSubscriberId.Text = _subscriberIdLabel;
					_txtEnterSubscriberId.Hint = _subscriberIdLabel;
				}
				_tvlblSubscriberGroupNumber = FindViewById<TextView>(Resource.Id.textView_subscriber_group_number);
				_txtEnterSubscriberGroupNumber = FindViewById<EditText>(Resource.Id.edittext_enter_subscriber_group_number);
				if (_subscriberGroupNumberLabel != null)
				{
					_tvlblSubscriberGroupNumber.Text = _subscriberGroupNumberLabel;
					_txtEnterSubscriberGroupNumber.Hint = _subscriberGroupNumberLabel;
				}
				_tvlblSubscriberFirstName = FindViewById<TextView>(Resource.Id.textView_subscriber_first_name);
				_txtEnterSubscriberFirstName = FindViewById<EditText>(Resource.Id.edittext_enter_subscriber_first_name);
				if (_subscriberFirstNameLabel != null)
				{
					_tvlblSubscriberFirstName.Text = _subscriberFirstNameLabel;
					_txtEnterSubscriberFirstName.Hint = _subscriberFirstNameLabel;
				}
				_tvlblSubscriberLastName = FindViewById<TextView>(Resource.Id.textView_subscriber_last_name);
				_txtEnterSubscriberLastName = FindViewById<EditText>(Resource.Id.edittext_enter_subscriber_last_name);
				if (_subscriberLastNameLabel != null)
				{
					_tvlblSubscriberLastName.Text = _subscriberLastNameLabel;
					_txtEnterSubscriberLastName.Hint = _subscriberLastNameLabel;
				}
				_tvlblSubscriberDob = FindViewById<TextView>(Resource.Id.textView_subscriber_dob);
				_txtEnterSubscriberDob = FindViewById<EditText>(Resource.Id.edittext_enter_subscriber_dob);
				if (_subscriberDobLabel != null)
				{
					_tvlblSubscriberDob.Text = _subscriberDobLabel;
					_txtEnterSubscriberDob.Hint = _subscriberDobLabel;
				}

				_tvlblRelationship = FindViewById<TextView>(Resource.Id.textView_relationship);
				if (_subscriberRelationshipLabel != null)
				{
					_tvlblRelationship.Text = _subscriberRelationshipLabel;
				}

				// Dynamically when subscriber selected
				_llInsuranceName.Visibility = ViewStates.Gone;
				// These sections stay hidden until InsuranceSelected runs ShowOrHideFields with
				// the chosen payer's requirements.
				_llSubscriberGroupNumber.Visibility = ViewStates.Gone;
				_llSubscriberFirstName.Visibility = ViewStates.Gone;
				_llSubscriberLastName.Visibility = ViewStates.Gone;
				_llSubscriberDob.Visibility = ViewStates.Gone;
				_llSpinnerRelationshipList.Visibility = ViewStates.Gone;
				SetInsurancePhotosSectionVisibility(false);

				// The DOB field opens the date picker on finger-up instead of taking typed input.
				// OnDateSet writes the chosen date back into the field.
				_txtEnterSubscriberDob.Touch += (s, e) =>
				{
					if (e.Event.Action == MotionEventActions.Up)
					{
						ShowDOBDialog();
					}
				};

				// Relationship to member Spinner
				_spinnerSelectRelationship = FindViewById<Spinner>(Resource.Id.spinner_select_relationship);
				// Names are added in list order, so the adapter's default entry plus this list
				// gives the position p -> index p - 1 mapping that RelationshipSelected relies on.
				var relationshipsString = new List<string>();

				foreach (RegistrationRelationship relation in _relationshipList)
				{
					relationshipsString.Add(relation.Name);
				}
				// The third argument is the default prompt shown at position 0, ahead of the
				// relationship names.
				_spinnerSelectRelationship.Adapter = new StringListWithDefaultAdapter(this, relationshipsString, Localize.TextSelectRelationship.t(this));
				// Removing the handler first keeps exactly one subscription if this method runs
				// more than once.
				_spinnerSelectRelationship.ItemSelected -= RelationshipSelected;
				_spinnerSelectRelationship.ItemSelected += RelationshipSelected;

				// Payer (insurance list) Spinner
				if (_insuranceList != null)
				{
					// Insurance selection spinner has default value so this is not used.
					// But adding to support the use of spinner position in other parts of the code
					_insuranceList.Insert(0, new RetailInsuranceInfo { InsuranceId = INVALID_INSURANCE_ID });

					// The adapter gets the list with the placeholder already inserted, so a
					// spinner position can index _insuranceList directly.
					_spinnerSelectInsurance = FindViewById<Spinner>(Resource.Id.spinner_select_insurances);
					_spinnerSelectInsurance.Adapter = new AddInsuranceDropDownListAdapter(this, _insuranceList);
					_spinnerSelectInsurance.ItemSelected -= InsuranceSelected;
					_spinnerSelectInsurance.ItemSelected += InsuranceSelected;

					// Preselects the stored payer only for non-RTE edits, since the RTE case hides
					// this spinner.
					if (_updatePatientInsuranceInfo != null && _updateInsurance && !_updatePatientInsuranceInfo.isRTE)
					{
						// The search runs over the list that includes the placeholder, so
						// foundIndex is also the spinner position. For example, the third real
						// payer is found at index 3 and selected at position 3.
						var foundIndex = _insuranceList.FindIndex(p => p.InsuranceId.Equals(_updatePatientInsuranceInfo.InsuranceId));
						var foundInsurance = foundIndex >= 0 ? _insuranceList[foundIndex] : null;

						if (foundInsurance != null)
						{
							_spinnerSelectInsurance.SetSelection(foundIndex);
							_insuranceId = foundInsurance.InsuranceId;
							_txtEnterSubscriberId.Text = _updatePatientInsuranceInfo.SubscriberId;
							_txtEnterInsuranceName.Text = _updatePatientInsuranceInfo.AlternateInsuranceName;
							_txtEnterSubscriberGroupNumber.Text = _updatePatientInsuranceInfo.SubscriberGroupNumber;
							_txtEnterSubscriberFirstName.Text = _updatePatientInsuranceInfo.SubscriberFirstName;
							_txtEnterSubscriberLastName.Text = _updatePatientInsuranceInfo.SubscriberLastName;
							if (_updatePatientInsuranceInfo.SubscriberDob.HasValue)
							{
								_dobCurrent = _updatePatientInsuranceInfo.SubscriberDob.Value;
								_txtEnterSubscriberDob.Text = string.Format("{0:d}", _dobCurrent);
							}
							// When no relationship matches, FindIndex gives -1 and the +1 selects
							// position 0, the default prompt. A match at index 2 selects position
							// 3.
							var foundRelationshipIndex = _relationshipList.FindIndex(r => r.Id.Equals(_updatePatientInsuranceInfo.RelationshipToSubscriberId));
							_spinnerSelectRelationship.SetSelection(foundRelationshipIndex + 1);
							// From the wizard the payer is fixed, so the spinner is disabled and
							// only the subscriber details can change.
							if (_updateInsuranceFromWizard)
							{
								_spinnerSelectInsurance.Enabled = false;
							}
						}
					}
				}

				_llSaveForFutureVisits = FindViewById<LinearLayout>(Resource.Id.linearLayout_save_for_future_visits);
				_chkSaveForFutureVisits = FindViewById<CheckBox>(Resource.Id.check_save_for_future_visits);
				// The checkbox and the backing field both start from the service default so they
				// agree before the user touches the checkbox.
				_chkSaveForFutureVisits.Checked = _insuranceSaveForFutureVisitsDefaultValue;
				_saveForFutureVisits = _insuranceSaveForFutureVisitsDefaultValue;
				_chkSaveForFutureVisits.CheckedChange -= SaveForFutureVisitsToggle;
				_chkSaveForFutureVisits.CheckedChange += SaveForFutureVisitsToggle;

				var btnGo = FindViewById<Button>(Resource.Id.btn_add_insurance);
				btnGo.Text = _updateInsurance ? Localize.ButtonUpdateInsurance.t(this) : Localize.ButtonAddInsurance.t(this);
				// The button picks its flow in OnAddInsuranceClicked by mode, not by the text set
				// here.
				btnGo.Click -= OnAddInsuranceClicked;
				btnGo.Click += OnAddInsuranceClicked;

				// The save-for-future-visits choice is only shown on the payment screen, which is
				// the only flow that sends it.
				if (_paymentScreenAddInsurance)
				{
					_llSaveForFutureVisits.Visibility = ViewStates.Visible;
				}
				else
				{
					_llSaveForFutureVisits.Visibility = ViewStates.Gone;
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "AddInsuranceActivity::SetupFields failed");
			}
		}

		/// <summary>
		/// Routes the button by mode, checking the payment screen first, then the wizard, then
		/// plain add or update. Each flow runs in an async lambda on the UI thread.
		/// </summary>
		private void OnAddInsuranceClicked(object sender, EventArgs e)
		{
			if (_paymentScreenAddInsurance)
			{
				RunOnUiThread(async () =>
				{
					await UseSavedOrNewInsurance();
				});
			}
			else if (_updateInsuranceFromWizard)
			{
				RunOnUiThread(async () =>
				{
					await UpdateInsuranceBeforeUsing();
				});
			}
			else
			{
				RunOnUiThread(async () =>
				{
					await AddInsurance();
				});
			}
		}

		/// <summary>
		/// Hides the keyboard, then opens the picker on _dobCurrent. Android date pickers use
		/// zero-based months, so March 15 opens as year, 2, 15.
		/// </summary>
		private void ShowDOBDialog()
		{
			UIHelper.HideSoftKeyboard(this);

			// On API level N the dialog is built without the custom date picker style; every other
			// level gets the style resource.
			if (Build.VERSION.SdkInt == BuildVersionCodes.N)
			{
				new DatePickerDialog(this, OnDateSet, _dobCurrent.Year, _dobCurrent.Month - 1, _dobCurrent.Day).Show();
			}
			else
			{
				new DatePickerDialog(this, Resource.Style.AppTheme_DatePickerStyle, OnDateSet, _dobCurrent.Year, _dobCurrent.Month - 1, _dobCurrent.Day).Show();
			}
		}

		/// <summary>
		/// Stores the picked date as both the picker default and the DOB to send, shows it in the
		/// short date format of the current culture, and validates it at once so an error appears
		/// next to the field.
		/// </summary>
		private void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			try
			{
				_dobCurrent = e.Date;
				_subscriberDOB = _dobCurrent;
				_txtEnterSubscriberDob.Text = string.Format("{0:d}", _dobCurrent);

				bool valid = true;
				// A local flag is used because only the field error and the focus side effects of
				// SetFieldError matter here.
				SetFieldError(_txtEnterSubscriberDob, PatientRegistration.Instance.ValidateDOB(_txtEnterSubscriberDob.Text.Trim()), ref valid);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Date set failed");
			}
		}

		/// <summary>
		/// Resets the form for the newly selected payer and shows only the sections that payer
		/// requires. It is called from InsuranceSelected before the validation errors are cleared.
		/// </summary>
		private void ShowOrHideFields()
		{
			// Field values are wiped only when adding; when editing, the values prefilled by
			// SetupFields survive the selection event raised by SetSelection.
			if (_updatePatientInsuranceInfo == null)
			{
				_txtEnterInsuranceName.Text = null;
				_txtEnterSubscriberId.Text = null;
				_txtEnterSubscriberGroupNumber.Text = null;
				_txtEnterSubscriberFirstName.Text = null;
				_txtEnterSubscriberLastName.Text = null;
				_txtEnterSubscriberDob.Text = null;
				_spinnerSelectRelationship.SetSelection(0);
			}

			// In payment mode each payer change restores the save checkbox and its backing field
			// to the service default.
			if (_paymentScreenAddInsurance)
			{
				_chkSaveForFutureVisits.Checked = _insuranceSaveForFutureVisitsDefaultValue;
				_saveForFutureVisits = _insuranceSaveForFutureVisitsDefaultValue;
			}

			if (_selectedInsurance.RequiresAlternateInsuranceName)
			{
				_llInsuranceName.Visibility = ViewStates.Visible;
			}
			else
			{
				_llInsuranceName.Visibility = ViewStates.Gone;
			}

			if (_selectedInsurance.RequiresSubscriberGroupNumber)
			{
				_llSubscriberGroupNumber.Visibility = ViewStates.Visible;
			}
			else
			{
				_llSubscriberGroupNumber.Visibility = ViewStates.Gone;
			}

			if (_selectedInsurance.RequiresSubscriberName)
			{
				_llSubscriberFirstName.Visibility = ViewStates.Visible;
				_llSubscriberLastName.Visibility = ViewStates.Visible;
			}
			else
			{
				_llSubscriberFirstName.Visibility = ViewStates.Gone;
				_llSubscriberLastName.Visibility = ViewStates.Gone;
			}

			// The DOB to send follows the requirement: it becomes _dobCurrent (today, the stored
			// DOB or the last picked date) when required, and null otherwise.
			if (_selectedInsurance.RequiresSubscriberDateOfBirth)
			{
				_llSubscriberDob.Visibility = ViewStates.Visible;
				_subscriberDOB = _dobCurrent;
			}
			else
			{
				_llSubscriberDob.Visibility = ViewStates.Gone;
				_subscriberDOB = null;
			}

			// Initialize gives the fragment the payer id, any stored image URLs and whether photos
			// are required, after the section is made visible.
			if (_insuranceImagesEnabled)
			{
				SetInsurancePhotosSectionVisibility(true);

				_fragmentInsurancePhotos.Initialize(_insuranceId, _insuranceCardFrontImageURL, _insuranceCardBackImageURL, _insuranceImagesRequired);
			}
			else
			{
				SetInsurancePhotosSectionVisibility(false);
			}

			// Hiding the relationship section also drops any earlier choice, so a relationship id
			// is not sent for a payer that does not ask for one.
			if (_selectedInsurance.RequiresRelationshipToSubscriber)
			{
				_llSpinnerRelationshipList.Visibility = ViewStates.Visible;
			}
			else
			{
				_llSpinnerRelationshipList.Visibility = ViewStates.Gone;
				_selectedRelationship = null;
			}
		}

		/// <summary>
		/// Keeps _saveForFutureVisits equal to the checkbox state.
		/// </summary>
		private void SaveForFutureVisitsToggle(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			if (e.IsChecked)
			{
				_saveForFutureVisits = true;
			}
			else
			{
				_saveForFutureVisits = false;
			}
		}

		/// <summary>
		/// Runs when a payer is chosen in the spinner. It records the choice, works out the photo
		/// settings, restores stored image URLs when the choice matches the insurance being edited,
		/// then refreshes the sections and clears old errors.
		/// </summary>
		private void InsuranceSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			_selectedInsurance = _insuranceList[e.Position];
			_insuranceId = _selectedInsurance.InsuranceId;

			// When the payer configuration value is present it is OR-ed with the insurance's own
			// flag; otherwise the own flag alone decides. For example, a config of false with
			// Supports true gives true, and a missing config with Supports false gives false.
			_insuranceImagesEnabled = _selectedInsurance.PayerConfigSupportsInsuranceCardImages.HasValue ?
				_selectedInsurance.PayerConfigSupportsInsuranceCardImages.Value || _selectedInsurance.SupportsInsuranceCardImages
				: _selectedInsurance.SupportsInsuranceCardImages;

			_insuranceImagesRequired = _selectedInsurance.PayerConfigRequiresInsuranceCardImages.HasValue ?
				_selectedInsurance.PayerConfigRequiresInsuranceCardImages.Value || _selectedInsurance.RequiresInsuranceCardImages
				: _selectedInsurance.RequiresInsuranceCardImages;

			// Stored card images belong only to the insurance being edited, so switching to
			// another payer clears the URLs and the photo fragment starts empty.
			if (_updatePatientInsuranceInfo != null && !_updatePatientInsuranceInfo.isRTE && _updatePatientInsuranceInfo.InsuranceId == _insuranceId)
			{
				_insuranceCardFrontImageURL = _updatePatientInsuranceInfo.InsuranceCardImageFrontUrl;
				_insuranceCardBackImageURL = _updatePatientInsuranceInfo.InsuranceCardImageBackUrl;
			}
			else
			{
				_insuranceCardFrontImageURL = null;
				_insuranceCardBackImageURL = null;
			}

			// Camera and storage permissions are requested only for payers whose card photos are
			// enabled.
			if(_insuranceImagesEnabled)
			{
				PermissionManager.RequestCameraAndStoragePermissions(this);
			}

			// Sections are refreshed before errors are cleared, so fields hidden by this payer do
			// not keep errors from the previous one.
			ShowOrHideFields();
			ClearValidationErrors();
		}

		/// <summary>
		/// Maps the spinner position to a relationship, skipping the default prompt at position 0:
		/// position 1 gives index 0, and position 0 gives null. The error on the selected view is
		/// cleared afterwards.
		/// </summary>
		private void RelationshipSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			try
			{
				// Position 0 is the default prompt, so it leaves no relationship selected.
				if (e.Position > 0)
				{
					_selectedRelationship = _relationshipList[e.Position - 1];
				}
				else
				{
					_selectedRelationship = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Select relationship item failed");
			}
			((TextView)_spinnerSelectRelationship.SelectedView).SetError(null, null);
		}

		/// <summary>
		/// Removes every field error, the payer spinner error, the photo validation state and the
		/// relationship error. Any exception is logged instead of thrown.
		/// </summary>
		private void ClearValidationErrors()
		{
			try
			{
				// Text1 is the text view of the selected item inside the payer spinner, which is
				// where ValidateInputFields puts the no-payer error.
				TextView errorText = _spinnerSelectInsurance.FindViewById<TextView>(global::Android.Resource.Id.Text1);

				if (errorText != null)
				{
					errorText.Error = null;
				}
				_txtEnterSubscriberId.Error = null;
				_txtEnterInsuranceName.Error = null;
				_txtEnterSubscriberGroupNumber.Error = null;
				_txtEnterSubscriberFirstName.Error = null;
				_txtEnterSubscriberLastName.Error = null;
				_txtEnterSubscriberDob.Error = null;
				_fragmentInsurancePhotos.ResetValidation();

				((TextView)_spinnerSelectRelationship.SelectedView).Error = null;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Exception trying to clear validation errors in AddInsuranceActivity");
			}
		}

		/// <summary>
		/// Payment-screen flow: after validation it sends the entered details, the save choice and
		/// any photo data for the visit. On success it returns the resulting insurance and the
		/// copay as JSON extras and finishes; on failure it shows the server messages.
		/// </summary>
		private async Task UseSavedOrNewInsurance()
		{
			try
			{
				if (ValidateInputFields())
				{
					var registration = new Registration();
					UseSavedOrNewInsuranceInfoResponse response;

					using (new ProgressView(this, Localize.AlertTitleGettingInsuranceInfo.t(this)))
					{
						// The second argument is null because this call passes the insurance
						// details themselves. UpdateInsuranceBeforeUsing uses the same call with
						// only a saved insurance id.
						response = await registration.UseSavedOrNewInsurance(
							_visit.PatientVisit.PatientVisitIdEncrypted,
							null,
							_selectedInsurance.InsuranceId,
							_txtEnterSubscriberId.Text,
							_saveForFutureVisits,
							_txtEnterSubscriberFirstName.Text,
							_txtEnterSubscriberLastName.Text,
							_subscriberDOB,
							_txtEnterSubscriberGroupNumber.Text,
							_txtEnterInsuranceName.Text,
							_selectedRelationship != null ? _selectedRelationship.Id : null,
							_fragmentInsurancePhotos?.FrontImageData,
							_fragmentInsurancePhotos?.BackImageData
							);

					}
					if (response.Successful)
					{
						UIHelper.HideSoftKeyboard(this);

						//indicate that this is a patient insurance record created in RAV mobile
						response.PatientRetailInsuranceInfo.AddedFromRAV = true;
						var intent = new Intent();
						intent.PutExtra(ApplicationSession.EXTRA_PATIENT_RETAIL_INSURANCE, JsonConvert.SerializeObject(response.PatientRetailInsuranceInfo));
						// A missing copay is passed as a null extra, so the receiver has to handle
						// its absence.
						intent.PutExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE_COPAY, response.Copay.HasValue ? JsonConvert.SerializeObject(response.Copay.Value) : null);
						SetResult(Result.Ok, intent);
						Finish();
					}
					else
					{
						MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), response.Messages);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Debug("Use Save or new  insurance failed in insurance info tableview controller", e);
			}
		}

		/// <summary>
		/// Wizard flow: it first updates the stored insurance with the form values and photo
		/// changes, then applies that insurance to the visit by its id. Both results go back to the
		/// caller, together with a flag saying the update happened.
		/// </summary>
		private async Task UpdateInsuranceBeforeUsing()
		{
			try
			{
				if (ValidateInputFields())
				{
					var reg = new Registration();

					if (_updatePatientInsuranceInfo != null)
					{
						bool deleteInsuranceImages = false;
						string insuranceImageFront = null;
						string insuranceImageBack = null;

						// Photos are considered only when the fragment reports a change. Otherwise
						// nothing is deleted and no image data is sent.
						if(_fragmentInsurancePhotos != null && _fragmentInsurancePhotos.InsuranceImagesUpdated)
						{
							bool hasPreviousImages = !string.IsNullOrEmpty(_insuranceCardFrontImageURL) && !string.IsNullOrEmpty(_insuranceCardBackImageURL);
							bool hasNewImages = _fragmentInsurancePhotos.FrontPhotoExists && _fragmentInsurancePhotos.BackPhotoExists;

							// Images are deleted only when both stored URLs existed and the new
							// photos are not both present. For example, stored front and back with
							// the back photo removed gives delete true and no image data. A new
							// pair of photos sends both images and no delete.
							deleteInsuranceImages = hasPreviousImages && !hasNewImages;
							insuranceImageFront = hasNewImages ? _fragmentInsurancePhotos.FrontImageData : null;
							insuranceImageBack = hasNewImages ? _fragmentInsurancePhotos.BackImageData : null;
						}

						UpdatePatientRetailInsuranceResponse updateResult;
						using (new ProgressView(this, Localize.AlertTitleUpdatingInsurance.t(this)))
						{
							// The RTE flag and the stored patient insurance id come from the
							// insurance being edited, while the payer and subscriber values come
							// from the form.
							updateResult = await reg.UpdatePatientInsuranceInfo(
								_patientIdEncrypted,
								_updatePatientInsuranceInfo.PatientInsuranceId,
								_insuranceId,
								_txtEnterSubscriberId.Text,
								_txtEnterSubscriberFirstName.Text,
								_txtEnterSubscriberLastName.Text,
								_subscriberDOB,
								_txtEnterSubscriberGroupNumber.Text,
								_txtEnterInsuranceName.Text,
								_updatePatientInsuranceInfo.isRTE,
								_selectedRelationship != null ? _selectedRelationship.Id : null,
								deleteInsuranceImages,
								insuranceImageFront,
								insuranceImageBack);
						}

						if (updateResult.Successful)
						{
							Logger.Instance.Info("Successfully updated insurance.");
							UseSavedOrNewInsuranceInfoResponse usingNewInsurance;

							using (new ProgressView(this, Localize.AlertTitleGettingInsuranceInfo.t(this)))
							{
								// Only the visit id and the updated insurance id are passed, so
								// the visit uses the record just saved rather than new details.
								usingNewInsurance = await reg.UseSavedOrNewInsurance(
									 _visit.PatientVisit.PatientVisitIdEncrypted,
									 updateResult.PatientInsuranceId, null, null, null, null, null, null, null, null, null, null, null);
							}

							if (usingNewInsurance.Successful)
							{
								UIHelper.HideSoftKeyboard(this);

								var intent = new Intent();
								intent.PutExtra(ApplicationSession.EXTRA_PATIENT_RETAIL_INSURANCE, JsonConvert.SerializeObject(usingNewInsurance.PatientRetailInsuranceInfo));
								intent.PutExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE_COPAY, usingNewInsurance.Copay.HasValue ? JsonConvert.SerializeObject(usingNewInsurance.Copay.Value) : null);

								// The wizard flag extra lets the caller tell a completed update
								// apart from the back path, which sends the same flag as false.
								if (_updateInsuranceFromWizard)
								{
									intent.PutExtra(ApplicationSession.EXTRA_DID_UPDATE_INSURANCE_FROM_EVISIT_PATIENT_WIZARD, true);
								}
								SetResult(Result.Ok, intent);
								Finish();
							}
							else
							{
								MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), usingNewInsurance.Messages);
							}
						}
						else
						{
							// The invalid subscriber id code gets a yes/no alert. Its action
							// returns Ok without any extras and closes the screen; every other
							// error shows the server messages.
							ResponseMessage invalidMessage = updateResult.Messages.Find(x => x.Code.Equals("elig_invalidsubscriberid"));
							if (invalidMessage != null)
							{
								// The null argument fills the other choice's action slot, so only
								// the action given here closes the screen.
								MessageAlert.ShowAlertYesNo(this, Localize.AlertTitleError.t(this), invalidMessage.Messages[0], null, new Action(() =>
								{
									SetResult(Result.Ok);
									Finish();
									UIHelper.HideSoftKeyboard(this);
								}));
							}
							else
							{
								MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), updateResult.Messages);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "AddInsuranceActivity::OnAddInsuranceClicked failed");
			}
		}

		/// <summary>
		/// Default flow for adding or updating the patient's stored insurance outside payment and
		/// wizard modes. On success it returns the selected payer and the update flag to the
		/// caller; errors are shown and the screen stays open.
		/// </summary>
		private async Task AddInsurance()
		{
			try
			{
				if (ValidateInputFields())
				{
					var reg = new Registration();
					// With existing insurance info the record is updated, using the same photo
					// rules as the wizard flow. Without it a new record is added.
					if (_updatePatientInsuranceInfo != null)
					{
						bool deleteInsuranceImages = false;
						string insuranceImageFront = null;
						string insuranceImageBack = null;

						if (_fragmentInsurancePhotos != null && _fragmentInsurancePhotos.InsuranceImagesUpdated)
						{
							bool hasPreviousImages = !string.IsNullOrEmpty(_insuranceCardFrontImageURL) && !string.IsNullOrEmpty(_insuranceCardBackImageURL);
							bool hasNewImages = _fragmentInsurancePhotos.FrontPhotoExists && _fragmentInsurancePhotos.BackPhotoExists;

							deleteInsuranceImages = hasPreviousImages && !hasNewImages;
							insuranceImageFront = hasNewImages ? _fragmentInsurancePhotos.FrontImageData : null;
							insuranceImageBack = hasNewImages ? _fragmentInsurancePhotos.BackImageData : null;
						}

						ServiceResponse updateResult;
						using (new ProgressView(this, Localize.AlertTitleUpdatingInsurance.t(this)))
						{
							updateResult = await reg.UpdatePatientInsuranceInfo(_patientIdEncrypted,
								_updatePatientInsuranceInfo.PatientInsuranceId,
								_insuranceId,
								_txtEnterSubscriberId.Text,
								_txtEnterSubscriberFirstName.Text,
								_txtEnterSubscriberLastName.Text,
								_subscriberDOB,
								_txtEnterSubscriberGroupNumber.Text,
								_txtEnterInsuranceName.Text,
								_updatePatientInsuranceInfo.isRTE,
								_selectedRelationship != null ? _selectedRelationship.Id : null,
								deleteInsuranceImages,
								insuranceImageFront,
								insuranceImageBack);
						}
						if (updateResult.Successful)
						{
							Logger.Instance.Info("Successfully updated insurance.");
							var intent = new Intent();
							// The result carries the selected payer, not the saved record,
							// together with whether this was an update.
							intent.PutExtra(ApplicationSession.EXTRA_ADD_INSURANCE, JsonConvert.SerializeObject(_selectedInsurance));
							intent.PutExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE, _updateInsurance);
							SetResult(Result.Ok, intent);
							Finish();
							UIHelper.HideSoftKeyboard(this);
						}
						else
						{
							ResponseMessage invalidMessage = updateResult.Messages.Find(x => x.Code.Equals("elig_invalidsubscriberid"));
							if (invalidMessage != null)
							{
								MessageAlert.ShowAlertYesNo(this, Localize.AlertTitleError.t(this), invalidMessage.Messages[0], null, new Action(() =>
								{
									SetResult(Result.Ok);
									Finish();
									UIHelper.HideSoftKeyboard(this);
								}));
							}
							else
							{
								MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), updateResult.Messages);
							}
						}
					}
					else
					{
						// Adding has no stored images to delete, so any photo data the fragment
						// holds is sent directly.
						ServiceResponse response;
						using (new ProgressView(this, Localize.AlertTitleAddingInsurance.t(this)))
						{
							response = await reg.AddPatientInsuranceInfo(
								_patientIdEncrypted,
								_insuranceId,
								_txtEnterSubscriberId.Text,
								_txtEnterSubscriberFirstName.Text,
								_txtEnterSubscriberLastName.Text,
								_subscriberDOB,
								_txtEnterSubscriberGroupNumber.Text,
								_txtEnterInsuranceName.Text,
								_selectedRelationship != null ? _selectedRelationship.Id : null,
								_fragmentInsurancePhotos?.FrontImageData,
								_fragmentInsurancePhotos?.BackImageData
								);
						}
						if (response.Successful)
						{
							Logger.Instance.Info("Successfully added insurance.");
							var intent = new Intent();
							intent.PutExtra(ApplicationSession.EXTRA_ADD_INSURANCE, JsonConvert.SerializeObject(_selectedInsurance));
							intent.PutExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE, _updateInsurance);
							SetResult(Result.Ok, intent);
							Finish();
							UIHelper.HideSoftKeyboard(this);
						}
						else
						{
							MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_error_get_insurance_info_title, response.Messages);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "AddInsuranceActivity::OnAddInsuranceClicked failed");
			}
		}

		/// <summary>
		/// Checks the form against the selected payer's requirements and marks each failed field
		/// with an error. For an RTE edit only the subscriber id is checked. The relationship and
		/// photo checks use their own error display instead of SetFieldError.
		/// </summary>
		private bool ValidateInputFields()
		{
			bool valid = true;

			// RTE edits hide the payer spinner and the other sections, so the subscriber id is the
			// only input left to check.
			if (_updatePatientInsuranceInfo != null && _updatePatientInsuranceInfo.isRTE)
			{
				if (string.IsNullOrWhiteSpace(_txtEnterSubscriberId.Text))
				{
					_txtEnterSubscriberId.Error = GetString(Resource.String.alert_invalid_member_id);
					valid = false;
				}
				else
				{
					valid = true;
				}
			}
			else
			{
				// The no-payer error goes on the text view inside the spinner, since the spinner
				// itself has no error display.
				if (string.IsNullOrWhiteSpace(_selectedInsurance.InsuranceId)) // spinner value pos 0: means not selected
				{
					TextView errorText = _spinnerSelectInsurance.FindViewById<TextView>(global::Android.Resource.Id.Text1);
					errorText.Error = GetString(Resource.String.error_title_no_insurance_selected);
					valid = false;
				}
				else
				{
					valid = true;
				}

				// Each payer requirement flag turns on its matching check, mirroring which
				// sections ShowOrHideFields made visible.
				if (_selectedInsurance != null)
				{
					if (_selectedInsurance.RequiresSubscriberId)
					{
						if (string.IsNullOrWhiteSpace(_txtEnterSubscriberId.Text))
						{
							_txtEnterSubscriberId.Error = GetString(Resource.String.alert_invalid_member_id);
							valid = false;
						}
						else
						{
							valid = true;
						}
					}

					if (_selectedInsurance.RequiresAlternateInsuranceName)
					{
						SetFieldError(_txtEnterInsuranceName, PatientRegistration.Instance.ValidateInsuranceName(_txtEnterInsuranceName.Text.Trim()), ref valid);
					}

					if (_selectedInsurance.RequiresSubscriberGroupNumber)
					{
						SetFieldError(_txtEnterSubscriberGroupNumber, PatientRegistration.Instance.ValidateGroupNumber(_txtEnterSubscriberGroupNumber.Text.Trim()), ref valid);
					}

					if (_selectedInsurance.RequiresSubscriberName)
					{
						SetFieldError(_txtEnterSubscriberFirstName, PatientRegistration.Instance.ValidateFirstName(_txtEnterSubscriberFirstName.Text.Trim()), ref valid);
						SetFieldError(_txtEnterSubscriberLastName, PatientRegistration.Instance.ValidateLastName(_txtEnterSubscriberLastName.Text.Trim()), ref valid);
					}

					if (_selectedInsurance.RequiresSubscriberDateOfBirth)
					{
						SetFieldError(_txtEnterSubscriberDob, PatientRegistration.Instance.ValidateDOB(_txtEnterSubscriberDob.Text.Trim()), ref valid);
					}

					// Photo validation is left to the fragment, which shows its own errors.
					if(_insuranceImagesEnabled && _fragmentInsurancePhotos != null && !_fragmentInsurancePhotos.ValidateInsurancePhotos())
					{
						valid = false;
					}

					if (_selectedInsurance.RequiresRelationshipToSubscriber)
					{
						// Position 0 is the default prompt, so a required relationship that is
						// still on it fails with an error on the shown item.
						if (_spinnerSelectRelationship.SelectedItemPosition == 0)
						{
							((TextView)_spinnerSelectRelationship.SelectedView).Error = Localize.ErrorTitleRelationshipEmpty.t(this);
							valid = false;
						}
					}
				}
				else
				{
					valid = false;
				}
			}
			return valid;
		}

		/// <summary>
		/// Shows or clears the error on a field. On failure it also clears valid and requests
		/// focus, but only while valid was still true. For example, an invalid first name and an
		/// invalid last name in order focus the first name only.
		/// </summary>
		private void SetFieldError(TextView field, string error, ref bool valid)
		{
			if (!string.IsNullOrEmpty(error))
			{
				field.Error = error;
				// Focus is requested before valid is cleared, so later failures see false and
				// leave the focus where it is.
				if (valid)
				{
					field.RequestFocus();
				}
				valid = false;
			}
			else
			{
				field.Error = null;
			}
		}

		/// <summary>
		/// Shows or hides the photo fragment through a transaction. Hiding keeps the fragment and
		/// its state, so photos taken earlier remain when it is shown again.
		/// </summary>
		private void SetInsurancePhotosSectionVisibility(bool visible)
		{
			// A transaction is committed only when the visibility actually changes.
			if(_fragmentInsurancePhotos.IsVisible != visible)
			{
				var transaction = SupportFragmentManager.BeginTransaction();

				if (visible)
				{
					transaction.Show(_fragmentInsurancePhotos);
				}
				else
				{
					transaction.Hide(_fragmentInsurancePhotos);
				}

				transaction.Commit();
			}
		}

		/// <summary>
		/// Closes the screen. In wizard mode it first returns Ok with the update flag set to false,
		/// so the wizard can tell that nothing was updated.
		/// </summary>
		protected override void GoBackRequested()
		{
			try
			{
				// Outside the wizard no result is set, so the caller gets the activity's default
				// result.
				if (_updateInsuranceFromWizard)
				{
					var intent = new Intent();
					intent.PutExtra(ApplicationSession.EXTRA_DID_UPDATE_INSURANCE_FROM_EVISIT_PATIENT_WIZARD, false);
					SetResult(Result.Ok, intent);
				}
				// Finish runs in every mode, after the wizard result has been set.
				Finish();
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Go back request failed");
			}
		}
		#endregion
	}
}
