/*
 * Lets the user pick one of the signed-in user's patients and enter a service code, then sends
 * both to the registration call and reports the outcome. OnCreate fills the list from
 * User.Instance.Patients and wires the list and the button. SelectPatient stores the choice in
 * _selectedPatient. OnAddServiceClicked reads that choice, validates the code and calls
 * Registration.AddService. A success alert closes the screen once it is dismissed; a failure alert
 * leaves the screen open so the user can try again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // Adds a service to a patient's plan from a code the user was given.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class AddServiceActivity : BaseActivity
    {
        /// <summary>
        /// Holds the same patients, in the same order, as the adapter's rows, so a clicked row
        /// position indexes straight into it.
        /// </summary>
        private List<Patient> _patients;
        /// <summary>
        /// Null until a row is tapped or the list holds exactly one patient; OnAddServiceClicked
        /// will not submit while it is null.
        /// </summary>
        private Patient _selectedPatient;
        private TextView _txtSelectedPatient;
        private EditText _txtServiceCode;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentViewWithToolbar(Resource.Layout.activity_add_service, Resource.Id.asToolbar, Resource.String.add_service_title);

                _patients = User.Instance.Patients;
                _txtSelectedPatient = FindViewById<TextView>(Resource.Id.txtAddServicePatient);
                _txtServiceCode = FindViewById<EditText>(Resource.Id.txtServiceCode);

                ListView list = FindViewById<ListView>(Resource.Id.lvAddServicePatients);
                // The adapter shows only display names, and Select keeps the order, so row i is
                // _patients[i].
                list.Adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleListItem1, _patients.Select(p => p.DisplayName).ToList());
                list.ItemClick += (sender, e) => SelectPatient(_patients[e.Position]);
                // With a single patient there is nothing to choose, so that patient is
                // preselected; with zero patients the list is empty and pressing the button only
                // brings up the select-patient alert.
                if (_patients.Count == 1)
                {
                    SelectPatient(_patients[0]);
                }

                // The lambda makes the handler effectively async void, but OnAddServiceClicked
                // wraps its whole body in its own try block and logs anything thrown.
                FindViewById<Button>(Resource.Id.btnAddService).Click += async (sender, e) => await OnAddServiceClicked();
            }
            catch (Exception ex)
            {
                // A failure while loading opens the error page on top; this activity is not
                // finished.
                Logger.Instance.Error(ex, "Failed to load add service page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void SelectPatient(Patient patient)
        {
            _selectedPatient = patient;
            _txtSelectedPatient.Text = patient.DisplayName;
        }

        private async Task OnAddServiceClicked()
        {
            try
            {
                UIHelper.HideSoftKeyboard(this);
                // The patient check comes first, so the user is asked to choose a patient before
                // any code error is shown.
                if (_selectedPatient == null)
                {
                    MessageAlert.ShowAlertOk(this, Resource.String.add_service_title, Resource.String.add_service_select_patient);
                    return;
                }
                // The validator's result is shown against the code field; a false return means an
                // error is displayed and nothing is sent.
                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtServiceCode,
                    CommonFieldValidator.StringRequired(_txtServiceCode.Text, "add_service_code_required")))
                {
                    return;
                }

                ServiceResponse response;
                // The using block ends the progress view as soon as the awaited call returns or
                // throws.
                using (new ProgressView(this, GetString(Resource.String.add_service_title), GetString(Resource.String.add_service_progress)))
                {
                    // The code is trimmed before sending, so surrounding spaces are not part of
                    // the request.
                    response = await Registration.AddService(_selectedPatient.PatientIdEncrypted, _txtServiceCode.Text.Trim());
                }

                if (response.Successful)
                {
                    // Finish runs only after the user dismisses the success alert.
                    MessageAlert.ShowAlertOk(this, Resource.String.add_service_title, Resource.String.add_service_success, Finish);
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.add_service_failed_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged; the user sees no alert.
                Logger.Instance.Error(ex, "Add service failed");
            }
        }
    }
}
