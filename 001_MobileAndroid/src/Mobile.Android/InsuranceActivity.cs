/*
 * Lists a patient's retail insurance entries and lets the user add, edit or delete them, with
 * close behavior that depends on how the screen was launched. OnCreate reads the launch flags and
 * finds the views. Every OnResume calls GetPatientInsuranceInfo, which fetches the entries, splits
 * out the RTE subset and hands off to InitializeInsurance and LoadPatientInsurnaceList to fill the
 * RecyclerView. Tapping a row opens AddInsuranceActivity for editing, and a long press confirms a
 * deletion that is followed by a fresh fetch. Back, up and the done item all lead to
 * CloseInsuranceActivity, which may warn when no RTE entry has a subscriber ID before finishing,
 * returning a result or jumping to DependentsActivity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class InsuranceActivity : BaseActivity
    {
        private IMenuItem menuItemAdd;
        private IMenuItem menuItemDone;
        private TextView _noInsurance;
        private List<PatientRetailInsuranceInfo> _patientInsurance;

        private string _patientIdEncrypted;
        private bool _wizardMode;
        private bool _checkUpdateMedicalProfile;
        private bool updateInsurance;
        private List<PatientRetailInsuranceInfo> _patientInsuranceList;
        /// <summary>
        /// Holds the fetched entries whose isRTE is true. It stays null until a fetch returns at
        /// least one entry. It drives the subscriber-ID check on close and, in medical-profile
        /// mode, the rows shown.
        /// </summary>
        private List<PatientRetailInsuranceInfo> _rteInsuranceList = null;
        private PatientRetailInsuranceInfo _patientRetailInsuranceInfo;
        private InsuranceRecyclerViewAdapter _insuranceAdapter;
        private RecyclerView _rvInsurances;
        private DividerItemDecoration _decoratorInsurance;
        private List<Patient> patients;
        /// <summary>
        /// Looked up from User.Instance.Patients in GetPatientInsuranceInfo, and read by
        /// OnCreateOptionsMenu to decide whether the add item is offered.
        /// </summary>
        private Patient _selectedPatient;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Missing extras default to false, so a launch carrying only the patient ID, as from
            // ProfileActivity, takes the plain non-wizard path throughout.
            _checkUpdateMedicalProfile = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, false);
            _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
            _wizardMode = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SETUP_WIZARD, false);

            SetContentView(Resource.Layout.insurance_recycler_view);
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            SupportActionBar.SetTitle(Resource.String.title_insurance_header);

            _noInsurance = FindViewById<TextView>(Resource.Id.tv_no_insurance);
            _rvInsurances = FindViewById<RecyclerView>(Resource.Id.rv_insurance_list);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.overflow, menu);

            menuItemAdd = menu.FindItem(Resource.Id.action_add);
            menuItemDone = menu.FindItem(Resource.Id.action_done);

            // In wizard mode the done item is always shown, and add is hidden only when the screen
            // was opened to update the medical profile from the visit wizard.
            if (_wizardMode)
            {
                menuItemDone.SetVisible(true);

                if (_checkUpdateMedicalProfile)
                {
                    menuItemAdd.SetVisible(false);
                }
                else
                {
                    menuItemAdd.SetVisible (true);
                }
            }
            else
            {
                menuItemDone.SetVisible(false);

                // Outside the wizard, adding depends on the patient's
                // RetailInsuranceCaptureEnabled. While _selectedPatient is still null, the add
                // item stays hidden.
                if (_selectedPatient != null && _selectedPatient.RetailInsuranceCaptureEnabled)
                {
                    menuItemAdd.SetVisible(true);
                }
                else
                {
                    menuItemAdd.SetVisible(false);
                }
            }

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_add:
                    OnAddClicked();
                    return true;

                case Resource.Id.action_done:
                    OnDoneClicked();
                    return true;

            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void GoBackRequested()
        {
            CloseInsuranceActivity();
        }

        private void CloseInsuranceActivity()
        {
            try
            {
                // Becomes true as soon as any RTE entry has a non-empty SubscriberId. For example,
                // RTE entries with IDs "" and "123" give true, while two empty IDs give false.
                bool RTEInsuranceSubscriberIdHasValue = false;

                if (_rteInsuranceList != null)
                {
                    foreach (PatientRetailInsuranceInfo item in _rteInsuranceList)
                    {
                        if (!string.IsNullOrEmpty(item.SubscriberId))
                        {
                            RTEInsuranceSubscriberIdHasValue = true;
                        }
                    }
                }

                if (_wizardMode)
                {
                    if (_checkUpdateMedicalProfile)
                    {
                        // With no subscriber ID the user is warned first. The result is still
                        // delivered, carrying false, once the alert's action runs.
                        if (RTEInsuranceSubscriberIdHasValue == false)
                        {
                            MessageAlert.ShowAlertYesNo(this, Localize.TitleIdIsRequired.t(this), Localize.TextIdIsRequired.t(this), null, () =>
                            {
                                OnCloseInsuranceFromVisitWizard(RTEInsuranceSubscriberIdHasValue);
                            });
                        }
                        else
                        {
                            OnCloseInsuranceFromVisitWizard (RTEInsuranceSubscriberIdHasValue);
                        }
                    }
                    else
                    {
                        // ClearTop with SingleTop returns to an existing DependentsActivity in the
                        // task and removes this screen and anything above it, instead of stacking
                        // a new copy.
                        Intent intentDependentsAct = new Intent (this, typeof (DependentsActivity));
                        intentDependentsAct.SetFlags (ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        StartActivity (intentDependentsAct);
                    }
                }
                else
                {
                    // A null or empty RTE list closes straight away. The warning appears only when
                    // RTE entries exist and none of them has a subscriber ID.
                    if (_rteInsuranceList != null && _rteInsuranceList.Count > 0 && RTEInsuranceSubscriberIdHasValue == false)
                    {
                        MessageAlert.ShowAlertYesNo(this, Localize.TitleIdIsRequired.t(this), Localize.TextIdIsRequired.t(this), null, () => { Finish(); });
                    }
                    else
                    {
                        Finish();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "onDismiss : from insurance activity");
            }
        }

        /// <summary>
        /// Returns a Result.Ok intent to the caller and then finishes. Its
        /// EXTRA_UPDATED_MEDICAL_INFO flag tells whether an RTE subscriber ID was found.
        /// </summary>
        public void OnCloseInsuranceFromVisitWizard(bool rteInsuranceSubscriberIdHasValue)
        {
            try
            {
                Intent resultIntent = new Intent();
                resultIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, rteInsuranceSubscriberIdHasValue);
                SetResult(Result.Ok, resultIntent);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "OnCloseInsuranceFromVisitWizard failed");
            }
        }

        /// <summary>
        /// Opens AddInsuranceActivity in add mode for the same patient. The list is refreshed by
        /// the OnResume fetch when this screen comes back to the front.
        /// </summary>
        public void OnAddClicked()
        {
            try
            {
                Intent addInsurancteIntent = new Intent(this, typeof(AddInsuranceActivity));
                addInsurancteIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                StartActivity(addInsurancteIntent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load add insurance activity failed");
            }
        }

        public void OnDoneClicked()
        {
            CloseInsuranceActivity();
        }

        protected override void OnResume()
        {
            base.OnResume();

            try
            {
                // The fetch runs on every resume, so entries added, edited or deleted in
                // AddInsuranceActivity show up when the user comes back.
                RunOnUiThread(async () =>
                {
                    await GetPatientInsuranceInfo();
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume insurance view failed");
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

        /// <summary>
        /// The hardware back button takes the same path as the toolbar up action, so the
        /// subscriber-ID check runs either way.
        /// </summary>
        public override void OnBackPressed()
        {
            GoBackRequested();
        }

        private void InitializeInsurance()
        {
            // The empty-state label follows the full fetched list and is hidden when that list has
            // at least one entry.
            if (_patientInsuranceList != null && _patientInsuranceList.Count > 0)
            {
                _noInsurance.Visibility = ViewStates.Gone;
            }
            else
            {
                _noInsurance.Visibility = ViewStates.Visible;
            }

            LoadPatientInsurnaceList();
        }

        /// <summary>
        /// Does nothing until a fetch has set _patientInsuranceList. The first call builds the
        /// divider and adapter and subscribes the click handlers. Later calls reuse the adapter,
        /// swap in the current items and notify it, so the handlers are attached only once.
        /// </summary>
        private void LoadPatientInsurnaceList()
        {
            try
            {
                if (_patientInsuranceList != null)
                {
                    if (_insuranceAdapter == null)
                    {
                        _decoratorInsurance = new DividerItemDecoration(_rvInsurances.Context, DividerItemDecoration.Vertical);
                        _decoratorInsurance.Drawable = GetDrawable(Resource.Drawable.item_divider);

                        // In medical-profile mode only the RTE entries are listed; otherwise every
                        // fetched entry is.
                        if (!_checkUpdateMedicalProfile)
                        {
                            _insuranceAdapter = new InsuranceRecyclerViewAdapter(this, _patientInsuranceList, false);
                        }
                        else
                        {
                            if (_rteInsuranceList != null)
                            {
                                _insuranceAdapter = new InsuranceRecyclerViewAdapter(this, _rteInsuranceList, false);
                            }
                        }

                        _rvInsurances.SetAdapter(_insuranceAdapter);

                        _rvInsurances.SetLayoutManager(new LinearLayoutManager(this)
                        {
                            Orientation = LinearLayoutManager.Vertical
                        });

                        _rvInsurances.AddItemDecoration(_decoratorInsurance);

                        _insuranceAdapter.ItemClick += OnUpdatePatientInsurance;
                        _insuranceAdapter.ItemLongClick += OnPatientInsuranceRemoved;
                    }
                    else
                    {
                        _rvInsurances.SetAdapter(_insuranceAdapter);

                        _rvInsurances.SetLayoutManager(new LinearLayoutManager(this)
                        {
                            Orientation = LinearLayoutManager.Vertical
                        });

                        _rvInsurances.AddItemDecoration(_decoratorInsurance);

                        if (!_checkUpdateMedicalProfile)
                        {
                            _insuranceAdapter.SetItems(_patientInsuranceList);
                        }
                        else
                        {
                            if (_rteInsuranceList != null)
                            {
                                _insuranceAdapter.SetItems(_rteInsuranceList);
                            }
                        }

                        _insuranceAdapter.NotifyDataSetChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load insurance list failed");
            }
        }

        /// <summary>
        /// A tap opens AddInsuranceActivity in update mode and passes the chosen entry serialized
        /// as JSON, so the editor can prefill it.
        /// </summary>
        private void OnUpdatePatientInsurance(object sender, PatientRetailInsuranceInfo patientInsurance)
        {
            try
            {
                if (_patientInsuranceList != null)
                {
                    Intent addInsuranceIntent = new Intent(this, typeof(AddInsuranceActivity));
                    addInsuranceIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                    addInsuranceIntent.PutExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE, true);
                    addInsuranceIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE, JsonConvert.SerializeObject(patientInsurance));
                    StartActivity(addInsuranceIntent);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "InsurnaceActivity::OnUpdatePatientInsurance - failed");
            }
        }

        private void OnPatientInsuranceRemoved(object sender, PatientRetailInsuranceInfo patientInsurance)
        {
            try
            {
                // RTE entries cannot be removed from here, so long-pressing one does nothing.
                if (_patientInsuranceList != null && !patientInsurance.isRTE)
                {
                    string message = string.Format(GetString(Resource.String.alert_message_delete_insurance), patientInsurance.InsuranceName);

                    // The deletion runs only from the alert's confirm action. It runs on the UI
                    // thread so that its progress view and any follow-up alert can touch views.
                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.alert_title_delete_insurance), message, () =>
                    {
                        RunOnUiThread(async () =>
                        {
                            await DeleteInsurance(patientInsurance.PatientInsuranceId);
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "InsuranceActivity::OnPatientInsuranceRemoved - failed");
            }
        }

        /// <summary>
        /// When a patient ID is present, the patient is found in User.Instance.Patients.
        /// hasMissingRte is then set if that patient lacks an RTE subscriber ID or has RTE
        /// benefits, and the flag goes to the service call. With no ID, hasMissingRte stays false
        /// and _selectedPatient keeps its previous value.
        /// </summary>
        private async Task GetPatientInsuranceInfo()
        {
            Registration registration = new Registration();
            GetPatientInsuranceInfoResponse response;

            bool hasMissingRte = false;

            if (!string.IsNullOrEmpty(_patientIdEncrypted))
            {
                patients = User.Instance.Patients;
                _selectedPatient = patients.Find(x => x.PatientIdEncrypted.Equals(_patientIdEncrypted));
                hasMissingRte = _selectedPatient.HasMissingRteSubscriberId || _selectedPatient.HasRteBenefits;
            }

            // The progress view is disposed as soon as the awaited call returns, so it covers only
            // the network request.
            using (new ProgressView(this, Localize.AlertTitleGettingInsuranceInfo.t(this)))
            {
                response = await registration.GetPatientInsuranceInfo(_patientIdEncrypted, hasMissingRte);
            }

            // On failure an error alert is shown, and the previous list and RTE subset are left as
            // they were.
            if (response.Successful)
            {
                _patientInsuranceList = response.PatientRetailInsuranceInfo;

                if (_patientInsuranceList != null && _patientInsuranceList.Count > 0)
                {
                    _rteInsuranceList = _patientInsuranceList.FindAll(x => x.isRTE.Equals(true));
                }

                InitializeInsurance();
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), response.Messages);
            }
        }

        /// <summary>
        /// Deletes one entry by its PatientInsuranceId. On success it runs GetPatientInsuranceInfo
        /// again, so the list, the empty-state label and the RTE subset match the server.
        /// </summary>
        private async Task DeleteInsurance(string patientInsuranceId)
        {
            Registration registration = new Registration();
            ServiceResponse response;

            using (new ProgressView(this, Localize.AlertTitleRemovingInsurance.t(this)))
            {
                response = await registration.DeletePatientInsuranceInfo(_patientIdEncrypted, patientInsuranceId);
            }

            if (response.Successful)
            {
                Logger.Instance.Info("Successfully deleted insurance.");

                RunOnUiThread(async () =>
                {
                    await GetPatientInsuranceInfo();
                });
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Localize.AlertTitleError.t(this), response.Messages);
            }
        }
    }
}
