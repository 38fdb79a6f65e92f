/*
 * Shows a list of profile options for one patient, who arrives as JSON in the launching intent,
 * and opens a matching screen when an option is tapped. OnCreate reads the patient, sets up the
 * toolbar and header text, and fills optionList with localized labels. OnResume binds that list to
 * the RecyclerView through SetPatientOptions. A tap returns the label text, and OnListItemClick
 * compares it with the same resource strings to choose which activity to start, passing the
 * patient's encrypted id and flags as extras. Only the demographics screen is started for a
 * result, and a successful result updates the in-memory patient's picture URL.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ProfileActivity : BaseActivity
    {
        /// <summary>
        /// Request code for the details screen, so OnActivityResult acts only on results coming
        /// back from that launch.
        /// </summary>
        readonly int UPDATE_CHANGES_PICTURE = 100;
        /// <summary>
        /// The labels in this list are shown in the list and also identify the tapped option, so
        /// their order is the display order. They are filled once, in OnCreate.
        /// </summary>
        List<string> optionList = new List<string>();
        private ProfileListAdapter _profileListAdapter;
        private RecyclerView _rvPatientOptions;
        private DividerItemDecoration _decoratorPatientOptions;
        private TextView _tvHeaderSelectOptionForPatient;
        private Patient _selectedPatient;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Every later step reads this patient, so it must be set before the header text and
            // the option labels below are built.
            _selectedPatient = JsonConvert.DeserializeObject<Patient>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_PROFILE));

            SetContentView(Resource.Layout.profile);
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            SupportActionBar.SetTitle(Resource.String.profile);

            _rvPatientOptions = FindViewById<RecyclerView>(Resource.Id.rvPatientOptions);
            _tvHeaderSelectOptionForPatient = FindViewById<TextView>(Resource.Id.tvHeaderSelectOptionForPatient);

            string queryString = GetString(Resource.String.select_option_for_patient);
            // Any format placeholder in the resource string receives the patient's display name.
            queryString = string.Format(queryString, _selectedPatient.DisplayName);
            _tvHeaderSelectOptionForPatient.Text = queryString;

            optionList.Add(GetString(Resource.String.demographics));
            optionList.Add(GetString(Resource.String.medical_condition));
            // The third label depends on Is18, giving an adult or child title. The click handler
            // accepts either text as the primary care option.
            optionList.Add(_selectedPatient.Is18 ? Localize.TitlePCP.t(this) : Localize.TitlePCPChild.t(this));

            // The insurance option is added only when at least one of the three flags is true, so
            // the list holds three or four entries.
            if (_selectedPatient.RetailInsuranceCaptureEnabled || _selectedPatient.HasMissingRteSubscriberId || _selectedPatient.HasRteBenefits)
            {
                optionList.Add (GetString (Resource.String.title_insurance_header));
            }
        }

        protected override void OnResume()
        {
            try
            {
                // The list is bound here, not in OnCreate, so it is set up again each time the
                // screen returns to the foreground. A failure is logged, and the screen stays
                // open.
                base.OnResume();
                SetPatientOptions();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume dependent view failed");
            }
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

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Other request codes, and results that are not Ok, such as a cancelled screen, are
            // ignored.
            if (requestCode == UPDATE_CHANGES_PICTURE && resultCode == Result.Ok)
            {
                try
                {
                    string patientIdEncrypted = data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                    string profilePictureUrl = data.GetStringExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL);

                    // Both extras must be non-blank. The returned id is only checked for presence.
                    // The change stays in memory, so the next details launch passes the new URL.
                    if (!string.IsNullOrWhiteSpace(patientIdEncrypted) && !string.IsNullOrWhiteSpace(profilePictureUrl) && _selectedPatient != null)
                    {
                        _selectedPatient.ProfilePictureUrl = profilePictureUrl;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Update chages in profile picture failed");
                }
            }
        }

        private void SetPatientOptions()
        {
            try
            {
                // The first call creates the adapter and the divider and wires the click handler.
                // Later resumes take the else branch and reuse them.
                if (_profileListAdapter == null)
                {
                    _decoratorPatientOptions = new DividerItemDecoration(_rvPatientOptions.Context, DividerItemDecoration.Vertical);
                    _decoratorPatientOptions.Drawable = GetDrawable(Resource.Drawable.item_divider);

                    _profileListAdapter = new ProfileListAdapter(this, optionList);
                    _rvPatientOptions.SetAdapter(_profileListAdapter);

                    _rvPatientOptions.SetLayoutManager(new LinearLayoutManager(this)
                    {
                        Orientation = LinearLayoutManager.Vertical
                    });

                    _rvPatientOptions.AddItemDecoration(_decoratorPatientOptions);

                    // Removing the handler before adding it keeps a single subscription.
                    _profileListAdapter.ItemClick -= OnListItemClick;
                    _profileListAdapter.ItemClick += OnListItemClick;
                }
                else
                {
                    _rvPatientOptions.SetAdapter(_profileListAdapter);

                    _rvPatientOptions.SetLayoutManager(new LinearLayoutManager(this)
                    {
                        Orientation = LinearLayoutManager.Vertical
                    });

                    // Removing the divider before adding it stops a second divider from being
                    // drawn on each resume.
                    _rvPatientOptions.RemoveItemDecoration(_decoratorPatientOptions);
                    _rvPatientOptions.AddItemDecoration(_decoratorPatientOptions);

                    // The same optionList is pushed again, and the whole list is redrawn.
                    _profileListAdapter.SetItems(optionList);
                    _profileListAdapter.NotifyDataSetChanged();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load dependents failed");
            }
        }

        private void OnListItemClick(object sender, string e)
        {
            // e is the label text of the tapped row. Each branch compares it with the current
            // localized string using case-sensitive Equals. A label that matches no branch does
            // nothing.
            string selectedOption = e;

            if (selectedOption.Equals(GetString(Resource.String.demographics)))
            {
                OnDetailsRequested(_selectedPatient);
            }
            else if (selectedOption.Equals(GetString(Resource.String.medical_condition)))
            {
                OnMedicalInfoRequested(_selectedPatient);
            }
            else if(selectedOption.Equals(Localize.TitlePCP.t(this)) || selectedOption.Equals(Localize.TitlePCPChild.t(this)))
            {
                OnPcpRequested(_selectedPatient);
            }
            else if (selectedOption.Equals(GetString(Resource.String.title_insurance_header)))
            {
                OnInsuranceRequested(_selectedPatient);
            }
        }

        private void OnDetailsRequested(Patient patient)
        {
            try
            {
                Intent patientDetailsIntent = new Intent(this, typeof(PatientDetailsActivity));
                // The dependent flag is true when this patient's encrypted id differs from the
                // signed-in user's id.
                patientDetailsIntent.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted);
                patientDetailsIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patient.PatientIdEncrypted);
                patientDetailsIntent.PutExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL, patient.ProfilePictureUrl);
                // The screen is started for a result with UPDATE_CHANGES_PICTURE, so a picture
                // change made there returns through OnActivityResult.
                StartActivityForResult(patientDetailsIntent, UPDATE_CHANGES_PICTURE);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load patient details failed");
            }
        }

        private void OnMedicalInfoRequested(Patient patient)
        {
            try
            {
                Intent medicalInfoIntent = new Intent(this, typeof(MedicalInfoActivity));
                medicalInfoIntent.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted);
                medicalInfoIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patient.PatientIdEncrypted);
                // The child flag is the inverse of Is18. The same rule is used for the primary
                // care screen below.
                medicalInfoIntent.PutExtra(ApplicationSession.EXTRA_IS_CHILD, !patient.Is18);
                StartActivity(medicalInfoIntent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load medical info activity failed");
            }
        }

        private void OnPcpRequested(Patient patient)
        {
            try
            {
                Intent pcpIntent = new Intent(this, typeof(PcpActivity));
                // The primary care screen gets no dependent flag, only the id and the child flag.
                pcpIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patient.PatientIdEncrypted);
                pcpIntent.PutExtra(ApplicationSession.EXTRA_IS_CHILD, !patient.Is18);
                StartActivity(pcpIntent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load medical info activity failed");
            }
        }

        private void OnInsuranceRequested(Patient patient)
        {
            try
            {
                Intent insuranceIntent = new Intent(this, typeof(InsuranceActivity));
                // The insurance screen receives only the patient's encrypted id.
                insuranceIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patient.PatientIdEncrypted);
                StartActivity(insuranceIntent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load insurance activity failed");
            }
        }
    }
}
