/*
 * Lets the user add or edit one medication's name, dosage and frequency. OnCreate reads the
 * medication and patient details as JSON from the intent, falling back to new objects, and
 * SetupFields fills the controls and binds the frequency spinner to the patient's frequency list.
 * On save, ValidateFields checks dosage and frequency; the medication is then updated from the
 * controls, and both objects go back as JSON in an OK result with the edit flag. The frequency
 * adapter puts a blank placeholder at position 0, so spinner positions run one ahead of the
 * patient's list.
 */
namespace Mobile.Android
{
    using System;
    using System.Collections.Generic;

    using Mobile.Android.UIUtilities;
    using Mobile.Android.Adapters;
    using Mobile.BLL.Common.BusinessObjects;
    using Mobile.Util.Common;
    using Mobile.Util.Common.Logging;
    using Mobile.Util.Common.Localization;
    using Mobile.Util.Common.Validation;
    using Mobile.DOL.Common;
    using Mobile.DAL.Common;
    using Mobile.SAL.Common;

    using global::Android.App;
    using global::Android.OS;
    using global::Android.Webkit;
    using global::Android.Util;
    using global::Android.Widget;
    using global::Android.Content;

    using Newtonsoft.Json;

    using global::Android.Graphics;
    using Mobile.BLL.Common.Validation;
	using AndroidX.AppCompat.Widget;

	[Activity (Theme = "@style/DORVINIXTheme.NoActionBar",
						  Label = "MedicationDetailsActivity",
						  Exported = false)]
	public class MedicationDetailsActivity : BaseActivity
    {
		private PatientDetails _patientDetails = null;
		private Medication _medication = null;
		public Boolean _EditMedication = false;
        private TextView _txtEnterMedicationName;
        private EditText _txtEnterDosageDetail;
        private Spinner _spnEnterFrequencyDetail;
        private SpinnerUtil _tvFrequencyUtil;

		/// <summary>
		/// Shared by all instances in the process and decremented on each use, so medications
		/// created without an id get distinct negative temporary ids: -1, then -2, and so on.
		/// </summary>
		private static long _patientMedicationTempId = -1;

		protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Create your application here
            SetContentView(Resource.Layout.medicationDetailsLayout);

            var toolbar = FindViewById<global::AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.chatHotConnectionActivity_toolbarMain);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetTitle(Resource.String.medicationDetailsTitle);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			_EditMedication = this.Intent.GetBooleanExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, false);

			string medicationDetailsJson = Intent.GetStringExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS);
			if (!string.IsNullOrWhiteSpace(medicationDetailsJson))
			{
				this._medication = JsonConvert.DeserializeObject<Medication>(medicationDetailsJson);
			}
			else
			{
				this._medication = new Medication();
			}
			// Only a medication arriving without a PatientMedicationId gets a temporary id; an id
			// that came in the intent is kept unchanged.
			if (!this._medication.PatientMedicationId.HasValue)
			{
				this._medication.PatientMedicationId = _patientMedicationTempId--;
			}

			string patientDetailsJson = this.Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_DETAILS);
			if (!string.IsNullOrWhiteSpace(patientDetailsJson))
			{
				this._patientDetails = JsonConvert.DeserializeObject<PatientDetails>(patientDetailsJson);
			}
			else
			{
				this._patientDetails = new PatientDetails();
			}

			Button buttonMedicationDetailsSave = FindViewById<Button>(Resource.Id.buttonMedicationDetailsSave);
			buttonMedicationDetailsSave.Click += delegate {
				OnAddMedicationClicked();
			};

			SetupFields();

			// The label depends only on the edit flag from the intent: the update text when
			// editing, the add text otherwise.
			String buttonText = _EditMedication ? Localize.ButtonUpdateMedication.t(this) : Localize.ButtonAddMedication.t(this);
			buttonMedicationDetailsSave.Text = buttonText;
		}

		private void SetupFields()
        {
			// A null list makes the adapter constructor or FindIndex throw. The catch below only
			// logs it, leaving the controls as far as they were set.
			List<MedicationFrequency> MedicationFrequencies = this._patientDetails.MedicationFrequencies;

			try
			{
				_txtEnterMedicationName = FindViewById<TextView>(Resource.Id.medicationdetails_txt_medicationName);
                _txtEnterDosageDetail = FindViewById<EditText>(Resource.Id.medicationdetails_edt_enterDosage);
                _spnEnterFrequencyDetail = FindViewById<Spinner>(Resource.Id.medicationdetails_spn_selectFrequency);

                //Instantiate the frequency spinner util
                TextView frequencyErrorview = FindViewById<TextView>(Resource.Id.medicationdetailsActivity_tv_frequencyValidation);
                _spnEnterFrequencyDetail = FindViewById<Spinner>(Resource.Id.medicationdetails_spn_selectFrequency);
                // SpinnerUtil pairs the spinner with a separate error TextView, because a Spinner
                // has no Error property like an EditText does.
                _tvFrequencyUtil = new SpinnerUtil(_spnEnterFrequencyDetail, frequencyErrorview);

				if (this._medication != null)
				{
                    _txtEnterMedicationName.Text = this._medication.Description;
                    _txtEnterDosageDetail.Text = this._medication.Dosage;

					_spnEnterFrequencyDetail.Adapter = new MedicationFrequencyListAdapter(this, MedicationFrequencies);
                    // FindIndex gives the position in the patient's list, or -1 when nothing
                    // matches. Adding one steps past the adapter's placeholder, so a match at
                    // index 2 selects spinner position 3, and no match selects the placeholder at
                    // position 0.
                    int matchedFrequencyIndex = MedicationFrequencies.FindIndex(f => f.Id == this._medication.MedicationFrequencyDirectionsId);
                    //+1 because adapter GetCustomView is adding entry
                    _spnEnterFrequencyDetail.SetSelection(matchedFrequencyIndex + 1);
                }
                else
                {
                    _txtEnterMedicationName.Text = null;
                    _txtEnterDosageDetail.Text = null;
                    _spnEnterFrequencyDetail.Adapter = null;
                }
			}
			catch ( Exception ex )
			{
				Logger.Instance.Error ( ex, "Setup fields failed" );
			}
		}

        /// <summary>
        /// Validates the fields.
        /// </summary>
        /// <returns><c>true</c>, if fields was validated, <c>false</c> otherwise.</returns>
        private Boolean ValidateFields()
        {
            try
            {
                bool validationSucceeded = true;

                // Each check runs even when an earlier one fails, so every invalid field shows its
                // own error at the same time.
                ValidationContainer validationContainer = CommonFieldValidator.StringRequired(_txtEnterDosageDetail.Text, "validation_med_detail_dosage_empty");

                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtEnterDosageDetail, validationContainer))
                {
                    validationSucceeded = false;
                }

                // When the placeholder at position 0 is selected, its Name is empty, so the
                // required check fails and asks the user to pick a frequency.
                validationContainer = CommonFieldValidator.StringRequired(((MedicationFrequencyListAdapter)_spnEnterFrequencyDetail.Adapter)[_spnEnterFrequencyDetail.SelectedItemPosition].Name, "validation_med_detail_frequency_empty");

                if (!_tvFrequencyUtil.DisplayValidation(validationContainer))
                {
                    validationSucceeded = false;
                }

                return validationSucceeded;
            }
            catch (Exception ex)
            {
                // Any exception during validation, such as a missing adapter, counts as invalid,
                // so nothing is saved.
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

		private void OnAddMedicationClicked()
		{
			try
			{
                
				if (ValidateFields())
				{
                    // Validation passed, so the selected entry has a non-empty name and is not the
                    // placeholder; its Id is stored on the medication.
                    MedicationFrequency frequency = ((MedicationFrequencyListAdapter)_spnEnterFrequencyDetail.Adapter)[_spnEnterFrequencyDetail.SelectedItemPosition];

					this._medication.Description = _txtEnterMedicationName.Text;
                    this._medication.Dosage = _txtEnterDosageDetail.Text;
                    this._medication.MedicationFrequencyDirectionsId = frequency.Id;

                    var intent = new Intent();
                    intent.PutExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS, JsonConvert.SerializeObject(this._medication));
                    intent.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(this._patientDetails));
                    intent.PutExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, this._EditMedication);
                    SetResult(Result.Ok, intent);
                    Finish();
				}
				else
				{
					return;
				}

				// Invalid input returns above, so the keyboard is hidden only on the success path,
				// after Finish has been requested.
				UIHelper.HideSoftKeyboard(this);
			}
			catch ( Exception ex )
			{
				Logger.Instance.Error ( ex, "Verify click failed" );
			}
		}
	}
}
