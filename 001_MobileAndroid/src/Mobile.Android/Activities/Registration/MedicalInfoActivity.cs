/*
 * Shows and edits a patient's medications, allergies, medical conditions and social-history
 * answers, then saves them in one update call. OnResume loads the data once through
 * GetMedicalInfo. GetMedicalInfo fills _patientDetails and the two pick lists, then SetupFields
 * binds the lists and the question rows. Add and edit screens are started for a result, and
 * OnActivityResult merges what they return into the _patientDetails lists. Every edit sets
 * _changesPending. The save menu item or the back prompt calls SaveChanges. In wizard mode a
 * successful save moves on to the primary-physician or insurance screen, and the result of that
 * screen is passed back to this activity's caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Mobile.Android;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Newtonsoft.Json;
using static Mobile.Android.Adapters.MedicationRecyclerViewAdapter;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Fragment = AndroidX.Fragment.App.Fragment;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    /// <summary>
    /// Runs in portrait only and is not exported. It also handles clicks on the social-history
    /// radio buttons through View.IOnClickListener, which OnClick implements.
    /// </summary>
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class MedicalInfoActivity : BaseActivity, View.IOnClickListener
    {
        /// <summary>
        /// Request codes that OnActivityResult uses to tell apart the child screens. The medication
        /// list and medication details both use 1; the drug-allergy and non-drug-allergy screens
        /// both use 2; the physician and insurance screens only pass their result back to the
        /// caller.
        /// </summary>
        private readonly int REQUEST_CODE_MEDICATIONS = 1;
        private readonly int REQUEST_CODE_ALLERGIES = 2;
        private readonly int REQUEST_CODE_PCP = 3;
        private readonly int REQUEST_CODE_RTE_INSURANCE_SUBSCRIBER_ID = 4;

        /// <summary>
        /// Row indexes in the allergy-type dialog built by OnAddMedicationAllergyClick. They must
        /// match the order of the two strings in that list: drug first, then non-drug.
        /// </summary>
        private const int ALLERGY_TYPE_DRUG = 0;
        private const int ALLERGY_TYPE_NON_DRUG = 1;

        /// <summary>
        /// AllergyId value that a returned allergy carries when the user typed a name that is not
        /// in the catalog. OnActivityResult replaces it with a fresh negative id before adding the
        /// allergy.
        /// </summary>
        private const int ADD_ALLERGY_OTHER_ID = -1;

        /// <summary>
        /// Copied from the launching intent in OnCreate. _wizardMode and _checkUpdateMedicalProfile
        /// decide where a successful save leads. _isDependent stops the user-level "has data" flags
        /// from being set after a save.
        /// </summary>
        private bool _wizardMode;
        private bool _isDependent;
        private bool _checkUpdateMedicalProfile;

        private string _patientIdEncrypted;

        /// <summary>
        /// Stays null until the first OnResume. GetMedicalInfo creates it before the request
        /// returns, so OnResume does not load again on later resumes, whether or not that first
        /// load succeeded.
        /// </summary>
        private PatientDetails _patientDetails;
        /// <summary>
        /// Static, so it is shared by every instance in the process. Each pre-decrement hands out
        /// the next unused negative id: -2, then -3, and so on. These never equal the -1 sentinel
        /// or any positive catalog id.
        /// </summary>
        private static long _otherAllergyTempId = -1;

        private Patient _selectedPatient;

        private Button _btnAddMedication;
        private Button _btnAddMedicationAllergy;
        private Button _btnAddMedicalCondition;

        /// <summary>
        /// Set by every add, edit, remove and answer change, and by the start of SaveChanges. Only
        /// a successful save clears it. GoBackRequested reads it to decide whether to show the save
        /// prompt.
        /// </summary>
        private bool _changesPending = false;
        private List<SocialHistoryQuestion> _socialHistoryQuestions = new List<SocialHistoryQuestion>();

        /// <summary>
        /// Pick list for the non-drug allergy screen: catalog allergies whose AllergyId is not on
        /// the patient. OnActivityResult takes entries out when they are added, and
        /// OnMedicationAllergyRemoved puts them back.
        /// </summary>
        private List<Allergy> _allergies = new List<Allergy>();
        private IComparer<Allergy> _sortAllergiesComparer = new SortAllergies();
        private LinearLayout _llSocialHistory;
        private bool _isChild;

        /// <summary>
        /// Pick list for the "add medical condition" dialog: catalog conditions not on the patient,
        /// sorted by description. Entries are removed when chosen and reinserted when removed from
        /// the patient.
        /// </summary>
        private List<MedicalCondition> _medicalConditions = new List<MedicalCondition>();
        private IComparer<MedicalCondition> _sortMedicalConditionsComparer = new SortMedicalConditions();

        /// <summary>
        /// Each list has a RecyclerView, an adapter and a divider decoration. The Load methods
        /// create the adapter and decoration once and reuse them on later calls.
        /// </summary>
        private RecyclerView _rvMedications;
        private MedicationRecyclerViewAdapter _medicationsAdapter;
        private AndroidX.RecyclerView.Widget.DividerItemDecoration _decoratorMedications;

        private RecyclerView _rvAllergies;
        private AllergyRecyclerViewAdapter _allergiesAdapter;
        private AndroidX.RecyclerView.Widget.DividerItemDecoration _decoratorAllergies;

        private RecyclerView _rvMedicalConditions;
        private MedicalConditionRecyclerViewAdapter _medicalConditionsAdapter;
        private AndroidX.RecyclerView.Widget.DividerItemDecoration _decoratorMedicalConditions;

        #region Class Inherited Methods

        /// <summary>
        /// Reads the mode flags and the encrypted patient id from the intent, sets up the toolbar,
        /// and wires the three add buttons. Loading the data is left to OnResume. Any exception is
        /// logged and the error page is opened instead.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                _wizardMode = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SETUP_WIZARD, false);
                _isDependent = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_DEPENDENT, false);
                _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                _isChild = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_CHILD, false);
                _checkUpdateMedicalProfile = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, false);

                SetContentView(Resource.Layout.activity_medical_info);

                Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.pageTitleMedicalInfo);

                // _selectedPatient is looked up only when an id was passed. List.Find leaves it
                // null when no patient matches. DisplayPcp checks for null before reading
                // HasMissingRteSubscriberId.
                if (!string.IsNullOrEmpty(_patientIdEncrypted))
                {
                    _selectedPatient = User.Instance.Patients.Find(x => x.PatientIdEncrypted.Equals(_patientIdEncrypted));
                }

                _btnAddMedication = FindViewById<Button>(Resource.Id.btnAddMedication);
                _btnAddMedication.Click += OnAddMedicationClick;

                _btnAddMedicationAllergy = FindViewById<Button>(Resource.Id.btnAddAllergy);
                _btnAddMedicationAllergy.Click += OnAddMedicationAllergyClick;

                _btnAddMedicalCondition = FindViewById<Button>(Resource.Id.btnAddMedicalCondition);
                _btnAddMedicalCondition.Click += OnAddMedicalConditionClick; ;

                _rvMedications = FindViewById<RecyclerView>(Resource.Id.rvMedications);
                _rvAllergies = FindViewById<RecyclerView>(Resource.Id.rvAllergies);
                _rvMedicalConditions = FindViewById<RecyclerView>(Resource.Id.rvMedicalConditions);

            }
            catch (System.Exception ex)
            {
                // If any step above throws, the fields after it stay unset. For that reason the
                // activity sends the user to the error page rather than showing a half-built
                // screen.
                Util.Common.Logging.Logger.Instance.Error(ex, "Failed to load medical info page");
                StartActivity(typeof(ErrorPageActivity));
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

        protected override void OnRestart()
        {
            base.OnRestart();
        }

        protected override void OnResume()
        {
            base.OnResume();

            try
            {
                // Loads only on the first resume. Returning from a child screen resumes this
                // activity again, and the edits already merged into _patientDetails would be lost
                // if the data were fetched a second time.
                if (_patientDetails == null)
                {
                    this.RunOnUiThread(async () =>
                    {
                        await GetMedicalInfo();
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On resume failed");
            }
        }

        /// <summary>
        /// Merges a child screen's result into _patientDetails by request code. Medication and
        /// allergy results are applied only on Result.Ok. Physician and insurance results are
        /// forwarded to this activity's caller whatever their code.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == REQUEST_CODE_MEDICATIONS)
            {
                if (resultCode == Result.Ok)
                {
                    // The medication screen returns the medication as JSON. It also returns the
                    // edit flag that OnMedicationDetails set, which is what tells an edit apart
                    // from an add.
                    bool isEditMedication = data.GetBooleanExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, false);
                    string strMedication = data.GetStringExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS);
                    if (!string.IsNullOrWhiteSpace(strMedication))
                    {
                        Medication medication = JsonConvert.DeserializeObject<Medication>(strMedication);
                        if (medication != null && _patientDetails != null)
                        {
                            _changesPending = true;
                            // An edit is matched by PatientMedicationId. Only Description, Dosage
                            // and MedicationFrequencyDirectionsId are copied onto the existing
                            // entry. If no entry matches, nothing changes, but _changesPending is
                            // still set.
                            if (isEditMedication)
                            {
                                //edit existing medication
                                Medication existingMedication = _patientDetails.PatientMedications.Find(obj => obj.PatientMedicationId == medication.PatientMedicationId);
                                if (existingMedication != null)
                                {
                                    existingMedication.Description = medication.Description;
                                    existingMedication.Dosage = medication.Dosage;
                                    existingMedication.MedicationFrequencyDirectionsId = medication.MedicationFrequencyDirectionsId;
                                }
                            }
                            else
                            {
                                //add new medication
                                _patientDetails.PatientMedications.Add(medication);
                            }

                            // Refreshes the medication list after
                            // _patientDetails.PatientMedications, the list handed to the adapter
                            // in LoadCurrentMedications, has changed.
                            _medicationsAdapter.NotifyDataSetChanged();
                        }
                    }
                }
            }
            else if (requestCode == REQUEST_CODE_ALLERGIES)
            {
                if (resultCode == Result.Ok)
                {
                    try
                    {
                        // Both allergy screens report on this one request code. Any failure, such
                        // as missing JSON, is caught below and only logged.
                        Allergy tempAllergy = JsonConvert.DeserializeObject<Allergy>(data.GetStringExtra(ApplicationSession.EXTRA_ALLERGY_DETAILS));
                        // A non-drug allergy has no positive MedicationId, so it is matched by
                        // AllergyId; a drug allergy is matched by MedicationId. For example, a
                        // returned allergy with MedicationId 42 updates the patient allergy that
                        // has MedicationId 42, whatever its AllergyId.
                        Allergy allergy = (tempAllergy.MedicationId == null || tempAllergy.MedicationId <= 0)
                            ? _patientDetails.PatientAllergies.Find(a => a.AllergyId == tempAllergy.AllergyId)
                            : _patientDetails.PatientAllergies.Find(a => a.MedicationId == tempAllergy.MedicationId);

                        if (allergy != null)
                        {
                            allergy.Description = tempAllergy.Description;
                            allergy.Reaction = tempAllergy.Reaction;
                        }
                        else
                        {
                            // A typed-in allergy arrives with AllergyId -1. With
                            // _otherAllergyTempId at -1, the first one becomes -2 and the next -3,
                            // so each keeps a distinct id in the list.
                            if (tempAllergy.AllergyId == ADD_ALLERGY_OTHER_ID)
                            {
                                tempAllergy.AllergyId = --_otherAllergyTempId;
                            }

                            _patientDetails.PatientAllergies.Add(tempAllergy);
                        }

                        _changesPending = true;

                        // Only catalog allergies, which have positive ids, leave the non-drug pick
                        // list. This stops the same catalog allergy from being offered again.
                        if (tempAllergy.AllergyId != null && tempAllergy.AllergyId > 0)
                        {
                            _allergies.RemoveAll(obj => obj.AllergyId == tempAllergy.AllergyId);
                        }

                        _allergiesAdapter.NotifyDataSetChanged();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Error adding/updating allergy list.");
                    }
                }
            }
            else if (requestCode == REQUEST_CODE_PCP)
            {
                // The physician screen was started by DisplayPcp. Its result is handed back
                // unchanged, and this activity closes, so the whole chain returns to whoever
                // launched the wizard.
                SetResult(resultCode, data);
                Finish();
            }
            else if (requestCode == REQUEST_CODE_RTE_INSURANCE_SUBSCRIBER_ID)
            {
                SetResult(resultCode, data);
                Finish();
            }
        }

        #endregion

        #region Class Private Methods
        /// <summary>
        /// Handles a tap in the condition dialog. e.Which indexes _medicalConditions, the same list
        /// given to MedicalConditionListAdapter, so the tapped row and the chosen entry line up.
        /// _changesPending is set before the outcome is known, so it stays set even if the "not
        /// listed" dialog is cancelled.
        /// </summary>
        private void OnMedicalConditionSelected(object sender, DialogClickEventArgs e)
        {
            MedicalCondition selectedMedicalCondition = _medicalConditions[e.Which];

            _changesPending = true;

            if (_patientDetails.PatientMedicalConditions == null)
            {
                _patientDetails.PatientMedicalConditions = new List<MedicalCondition>();
            }

            // A catalog entry with MedicalConditionId 0 stands for "not listed". It opens a
            // free-text dialog, and the typed condition is added with both ids set to -1. That
            // entry stays in the pick list so it can be chosen again.
            if (selectedMedicalCondition.MedicalConditionId == 0)
            {
                //add using a dialog and set id to -1 until saved

                AddOtherMedicalCondition(GetString(Resource.String.titleAddMedicalConditionNotListed), (otherText) =>
                {
                    MedicalCondition tempMedicalCondition = new MedicalCondition()
                    {
                        MedicalConditionId = -1,
                        PatientMedicalConditionId = -1,
                        Description = otherText
                    };

                    _patientDetails.PatientMedicalConditions.Add(tempMedicalCondition);
                    _medicalConditionsAdapter.NotifyDataSetChanged();
                });
            }
            else
            {
                // A catalog condition moves from the pick list to the patient's list, so the
                // dialog cannot offer it twice.
                _patientDetails.PatientMedicalConditions.Add(selectedMedicalCondition);
                _medicalConditions.Remove(selectedMedicalCondition);
            }

            // Refreshes right away for the catalog case. In the "not listed" case the dialog is
            // still open here, so the callback refreshes again once text is entered.
            _medicalConditionsAdapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Adds the save action, which OnOptionsItemSelected routes to OnActionButtonClicked.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.save_menu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The async save runs from a posted UI-thread lambda, so the menu handler returns
                // true at once without awaiting it.
                case Resource.Id.actionMenuSave:
                    RunOnUiThread(async () =>
                    {
                        await OnActionButtonClicked();
                    });

                    return true;

                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        private void OnAddMedicalConditionClick(object sender, EventArgs e)
        {
            try
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Resource.Style.AlertDialogCustom));
                builder.SetTitle(Resource.String.titleSelectMedicalConditionToAdd);
                // The dialog lists the current _medicalConditions pick list. Its tap handler reads
                // that same list by index.
                builder.SetAdapter(new MedicalConditionListAdapter(this, _medicalConditions), (s, eA) => OnMedicalConditionSelected(s, eA));
                builder.Create().Show();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, "On add medical conditions click failed");
            }
        }

        private void OnAddMedicationAllergyClick(object sender, EventArgs e)
        {
            try
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Resource.Style.AlertDialogCustom));

                builder.SetTitle(Localize.AlertTitleSelectAllergyType.t(this));
                // The two rows are at index 0 for drug and index 1 for non-drug, matching
                // ALLERGY_TYPE_DRUG and ALLERGY_TYPE_NON_DRUG in OnAllergyTypeSelected.
                builder.SetAdapter(new StringListAdapter(this, new List<string>
                {
                     Localize.TextAllergyTypeDrug.t(this),
                     Localize.TextAllergyTypeNonDrug.t(this)
                }), (s, eA) => OnAllergyTypeSelected(s, eA));

                builder.Create().Show();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, $"{nameof(MedicalInfoActivity)}::OnAddMedicationAllergyClick - On add medication allergy click failed");
            }
        }

        /// <summary>
        /// Starts the screen that matches the chosen allergy type. Both screens return under
        /// REQUEST_CODE_ALLERGIES, and OnActivityResult tells them apart by MedicationId. Any other
        /// index starts nothing.
        /// </summary>
        void OnAllergyTypeSelected(object sender, DialogClickEventArgs e)
        {
            switch (e.Which)
            {
                // A drug allergy is picked from the medication search screen. That screen receives
                // the full patient details as JSON, and the flag makes it return an allergy
                // instead of a medication.
                case ALLERGY_TYPE_DRUG:
                    Intent intent = new Intent(this, typeof(SelectMedicationActivity));
                    intent.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(_patientDetails));
                    intent.PutExtra(ApplicationSession.EXTRA_IS_MEDICATION_ALLERGY, true);

                    StartActivityForResult(intent, REQUEST_CODE_ALLERGIES);
                    break;
                // A non-drug allergy is picked from _allergies, the catalog entries not already on
                // the patient.
                case ALLERGY_TYPE_NON_DRUG:
                    Intent addIntent = new Intent(this, typeof(AllergyDetailsActivity));

                    addIntent.PutExtra(ApplicationSession.EXTRA_NON_DRUG_ALLERGIES, JsonConvert.SerializeObject(_allergies));

                    StartActivityForResult(addIntent, REQUEST_CODE_ALLERGIES);
                    break;
            }
        }

        /// <summary>
        /// The medication search screen receives a JSON snapshot of the patient details. Changes
        /// made there come back only through OnActivityResult, not through this snapshot.
        /// </summary>
        private void OnAddMedicationClick(object sender, EventArgs e)
        {
            try
            {
                Intent intent = new Intent(ApplicationContext, typeof(SelectMedicationActivity));

                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(_patientDetails));

                StartActivityForResult(intent, REQUEST_CODE_MEDICATIONS);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, "On add medication click failed");
            }
        }

        /// <summary>
        /// Binds the medication list when _patientDetails and its medication list exist. On the
        /// first call it creates the adapter, layout manager, divider and click handlers. On later
        /// calls it reattaches the same adapter and decoration and passes it the current list
        /// through SetItems.
        /// </summary>
        private void LoadCurrentMedications()
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientMedications != null)
                {
                    // The adapter is created only once. This keeps ItemClick and ItemLongClick
                    // from being subscribed more than once, which would open a screen or a prompt
                    // twice per tap.
                    if (_medicationsAdapter == null)
                    {
                        _decoratorMedications = new AndroidX.RecyclerView.Widget.DividerItemDecoration(_rvMedications.Context, AndroidX.RecyclerView.Widget.DividerItemDecoration.Vertical);
                        _decoratorMedications.Drawable = GetDrawable(Resource.Drawable.divider_bar_thick);

                        _medicationsAdapter = new MedicationRecyclerViewAdapter(this, _patientDetails.PatientMedications, _patientDetails.MedicationFrequencies);
                        _rvMedications.SetAdapter(_medicationsAdapter);
                        _rvMedications.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvMedications.AddItemDecoration(_decoratorMedications);

                        _medicationsAdapter.ItemClick += OnMedicationDetails;
                        _medicationsAdapter.ItemLongClick += OnMedicationRemoved;
                    }
                    else
                    {
                        _rvMedications.SetAdapter(_medicationsAdapter);
                        _rvMedications.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvMedications.AddItemDecoration(_decoratorMedications);

                        _medicationsAdapter.SetItems(_patientDetails.PatientMedications);
                        _medicationsAdapter.NotifyDataSetChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load current medications failed");
            }
        }

        /// <summary>
        /// A tap opens the details screen with the edit flag set. OnActivityResult then updates the
        /// entry with the matching PatientMedicationId instead of adding a new one.
        /// </summary>
        private void OnMedicationDetails(object sender, Medication medication)
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientMedications != null && medication != null)
                {
                    Intent intent = new Intent(this, typeof(MedicationDetailsActivity));

                    intent.PutExtra(ApplicationSession.EXTRA_MEDICATION_DETAILS, JsonConvert.SerializeObject(medication));
                    intent.PutExtra(ApplicationSession.EXTRA_EDIT_MEDICATION, true);
                    intent.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(_patientDetails));

                    StartActivityForResult(intent, REQUEST_CODE_MEDICATIONS);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, $"{nameof(MedicalInfoActivity)}::OnMedicationDetails - failed");
            }
        }

        private void OnMedicationRemoved(object sender, Medication medication)
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientMedications != null && medication != null)
                {
                    // Removal happens only after the user confirms in the yes/no prompt. The null
                    // passed last means "no" takes no action.
                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.titleConfirm), GetString(Resource.String.bodyRemoveItem), () =>
                    {
                        _changesPending = true;

                        _patientDetails.PatientMedications.Remove(medication);

                        _medicationsAdapter.NotifyDataSetChanged();
                    }, null);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, $"{nameof(MedicalInfoActivity)}::OnMedicationRemoved - failed");
            }
        }

        /// <summary>
        /// Binds the allergy list the same way LoadCurrentMedications binds medications: create and
        /// wire the adapter once, then reattach it and refresh its items on later calls.
        /// </summary>
        private void LoadCurrentMedicationAllergies()
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientAllergies != null)
                {
                    if (_allergiesAdapter == null)
                    {
                        _decoratorAllergies = new AndroidX.RecyclerView.Widget.DividerItemDecoration(_rvAllergies.Context, AndroidX.RecyclerView.Widget.DividerItemDecoration.Vertical);
                        _decoratorAllergies.Drawable = GetDrawable(Resource.Drawable.divider_bar_thick);

                        _allergiesAdapter = new AllergyRecyclerViewAdapter(this, _patientDetails.PatientAllergies);
                        _rvAllergies.SetAdapter(_allergiesAdapter);
                        _rvAllergies.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvAllergies.AddItemDecoration(_decoratorAllergies);

                        _allergiesAdapter.ItemClick += OnMedicationAllergyDetails;
                        _allergiesAdapter.ItemLongClick += OnMedicationAllergyRemoved;
                    }
                    else
                    {
                        _rvAllergies.SetAdapter(_allergiesAdapter);
                        _rvAllergies.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvAllergies.AddItemDecoration(_decoratorAllergies);

                        _allergiesAdapter.SetItems(_patientDetails.PatientAllergies);
                        _allergiesAdapter.NotifyDataSetChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load current medication allergies failed");
            }
        }

        /// <summary>
        /// A tap opens the allergy details screen in edit mode. On return, OnActivityResult finds
        /// the same entry by MedicationId or AllergyId and updates its description and reaction.
        /// </summary>
        private void OnMedicationAllergyDetails(object sender, Allergy allergy)
        {
            try
            {
                Intent intent = new Intent(this, typeof(AllergyDetailsActivity));

                intent.PutExtra(ApplicationSession.EXTRA_ALLERGY_DETAILS, JsonConvert.SerializeObject(allergy));
                intent.PutExtra(ApplicationSession.EXTRA_EDIT_ALLERGY, true);
                // A lifted comparison on a nullable MedicationId is false for null, so a null id
                // opens the screen in non-drug mode.
                intent.PutExtra(ApplicationSession.EXTRA_IS_MEDICATION_ALLERGY, allergy.MedicationId > 0);

                StartActivityForResult(intent, REQUEST_CODE_ALLERGIES);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On medication allergy selected failed");
            }
        }

        private void OnMedicationAllergyRemoved(object sender, Allergy allergy)
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientAllergies != null && allergy != null)
                {
                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.titleConfirm), GetString(Resource.String.bodyRemoveItem), () =>
                    {
                        _changesPending = true;

                        _patientDetails.PatientAllergies.Remove(allergy);

                        // Only catalog allergies, which have positive ids, go back on the pick
                        // list. AllergyByName looks the allergy up by description. The list is
                        // sorted after the insert, so the insert position has no lasting effect.
                        if (allergy.AllergyId > 0)
                        {
                            Allergy patientAllergy = _patientDetails.AllergyByName(allergy.Description);
                            if (patientAllergy != null)
                            {
                                _allergies.Insert(0, patientAllergy);
                                _allergies.Sort(_sortAllergiesComparer);
                            }
                        }

                        _allergiesAdapter.NotifyDataSetChanged();
                    }, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On medication allergy removed from list failed");
            }
        }

        /// <summary>
        /// Binds the four sections in a fixed order. Each Load method skips its section when its
        /// list is null, and SetupSocialHistoryQuestions returns early when there are no questions.
        /// </summary>
        private void SetupFields()
        {
            LoadCurrentMedications();
            LoadCurrentMedicationAllergies();
            LoadCurrentMedicalConditions();
            SetupSocialHistoryQuestions();
        }

        /// <summary>
        /// Binds the condition list the same way the other two lists are bound. Conditions have
        /// only a long-press handler, so tapping a condition does nothing.
        /// </summary>
        private void LoadCurrentMedicalConditions()
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientMedicalConditions != null)
                {
                    if (_medicalConditionsAdapter == null)
                    {
                        _decoratorMedicalConditions = new AndroidX.RecyclerView.Widget.DividerItemDecoration(_rvMedicalConditions.Context, AndroidX.RecyclerView.Widget.DividerItemDecoration.Vertical);
                        _decoratorMedicalConditions.Drawable = GetDrawable(Resource.Drawable.divider_bar_thick);

                        _medicalConditionsAdapter = new MedicalConditionRecyclerViewAdapter(this, _patientDetails.PatientMedicalConditions);
                        _rvMedicalConditions.SetAdapter(_medicalConditionsAdapter);
                        _rvMedicalConditions.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvMedicalConditions.AddItemDecoration(_decoratorMedicalConditions);

                        _medicalConditionsAdapter.ItemLongClick += OnMedicalConditionRemoved;
                    }
                    else
                    {
                        _rvMedicalConditions.SetAdapter(_medicalConditionsAdapter);
                        _rvMedicalConditions.SetLayoutManager(new LinearLayoutManager(this) { Orientation = RecyclerView.Vertical });
                        _rvMedicalConditions.AddItemDecoration(_decoratorMedicalConditions);

                        _medicalConditionsAdapter.SetItems(_patientDetails.PatientMedicalConditions);
                        _medicalConditionsAdapter.NotifyDataSetChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, $"{nameof(MedicalInfoActivity)}::LoadCurrentMedicalConditions - failed");
            }
        }

        private void OnMedicalConditionRemoved(object sender, MedicalCondition medicalCondition)
        {
            try
            {
                if (_patientDetails != null && _patientDetails.PatientMedicalConditions != null && medicalCondition != null)
                {
                    MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.titleConfirm), GetString(Resource.String.bodyRemoveItem), () =>
                    {
                        _changesPending = true;

                        _patientDetails.PatientMedicalConditions.Remove(medicalCondition);

                        // A removed catalog condition goes back on the pick list and the list is
                        // sorted again. A typed-in condition has id -1 and is dropped.
                        if (medicalCondition.MedicalConditionId > 0)
                        {
                            MedicalCondition patientCondition = _patientDetails.MedicalConditionByName(medicalCondition.Description);
                            if (patientCondition != null)
                            {
                                _medicalConditions.Insert(0, patientCondition);
                                _medicalConditions.Sort(_sortMedicalConditionsComparer);
                            }
                        }

                        _medicalConditionsAdapter.NotifyDataSetChanged();
                    }, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, $"{nameof(MedicalInfoActivity)}::OnMedicalConditionRemoved - failed");
            }
        }

        /// <summary>
        /// Shows a text dialog and calls OnOtherAdded with the typed text only when OK is pressed.
        /// The OK button stays disabled while the text box is empty, so a blank entry cannot be
        /// added.
        /// </summary>
        private void AddOtherMedicalCondition(string title, Action<string> OnOtherAdded)
        {
            try
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(this, Resource.Style.AlertDialogCustom));

                builder.SetTitle(title);

                EditText input = new EditText(this);
                builder.SetView(input);

                // The input-method manager is captured once and used by both buttons to hide the
                // keyboard, which was forced open at the end of this method.
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);

                // Set up the buttons
                builder.SetPositiveButton(GetString(Resource.String.buttonLabelOk), (sender, e) =>
                {
                    // The keyboard is hidden before the callback runs, because the forced keyboard
                    // does not go away on its own when the dialog closes.
                    imm.HideSoftInputFromWindow(input.WindowToken, 0);

                    OnOtherAdded?.Invoke(input.Text);
                });

                builder.SetNegativeButton(GetString(Resource.String.buttonLabelCancel), (sender, e) =>
                {
                    imm.HideSoftInputFromWindow(input.WindowToken, 0);
                });

                // The OK button only exists once the dialog is shown, so it can be disabled only
                // after Show.
                AlertDialog dlg = builder.Create();
                dlg.Show();
                dlg.Window.Attributes.HorizontalMargin = 20f;
                dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;

                // The button follows the text length. Typing "a" enables OK, and deleting it
                // disables OK again.
                input.TextChanged += (sender, e) =>
                {
                    if (input.Text.Length > 0)
                    {
                        dlg.GetButton((int)DialogButtonType.Positive).Enabled = true;
                    }
                    else
                    {
                        dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
                    }
                };
                // Opens the keyboard right away so the user can type without first tapping the
                // box.
                imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add other item failed");
            }
        }

        /// <summary>
        /// Returns false and shows an alert if any social-history answer is still
        /// SocialHistoryUnselected. SaveChanges calls this first, so nothing is sent until every
        /// question is answered.
        /// </summary>
        private bool ValidateSocialHistory()
        {
            bool isValid = true;

            foreach (SocialHistoryQuestion socialHistoryQuestion in _patientDetails.SocialHistory)
            {
                // The method is called on the constant, so a null AnswerValue simply counts as
                // answered rather than throwing.
                if (ExamValues.SocialHistoryUnselected.Equals(socialHistoryQuestion.AnswerValue))
                {
                    isValid = false;
                    break;
                }
            }

            if (!isValid)
            {
                MessageAlert.ShowAlertOk(this, Localize.AlertTitleMissingSocialHistory.t(this), Localize.TextAnswerSocialHistory.t(this));
            }
            return isValid;
        }

        /// <summary>
        /// Rebuilds one row per question inside llSocialHistory. Clearing the layout first keeps a
        /// second call from adding the rows twice.
        /// </summary>
        private void SetupSocialHistoryQuestions()
        {
            if (_patientDetails == null || _patientDetails.SocialHistory == null)
            {
                return;
            }

            _llSocialHistory = FindViewById<LinearLayout>(Resource.Id.llSocialHistory);
            _llSocialHistory.RemoveAllViews();

            foreach (SocialHistoryQuestion socialHistoryQuestion in _patientDetails.SocialHistory)
            {
                View itemView = LayoutInflater.Inflate(Resource.Layout.list_item_social_history, null, false);

                _llSocialHistory.AddView(itemView);

                // Children see the wording written for minors; everyone else sees the standard
                // question.
                itemView.FindViewById<TextView>(Resource.Id.tvSocialHistoryTitle).Text = _isChild ? socialHistoryQuestion.QuestionForMinor : socialHistoryQuestion.Question;

                RadioButton rbYes = itemView.FindViewById<RadioButton>(Resource.Id.rbSocialHistoryYes);
                RadioButton rbNo = itemView.FindViewById<RadioButton>(Resource.Id.rbSocialHistoryNo);

                // Only the positive and negative values check a button. Any other value, including
                // unselected, leaves both buttons clear until the user answers.
                if (socialHistoryQuestion.AnswerValue.Equals(ExamValues.SocialHistoryPositive))
                {
                    rbYes.Checked = true;
                }
                else if (socialHistoryQuestion.AnswerValue.Equals(ExamValues.SocialHistoryNegative))
                {
                    rbNo.Checked = true;
                }

                // Each button's Tag holds its question's SocialHistoryId, which OnClick uses to
                // find the question again. Both buttons share the activity as their click
                // listener.
                rbYes.SetOnClickListener(this);
                rbYes.Tag = socialHistoryQuestion.SocialHistoryId;

                rbNo.SetOnClickListener(this);
                rbNo.Tag = socialHistoryQuestion.SocialHistoryId;
            }
        }

        /// <summary>
        /// Handles clicks on the social-history radio buttons. It finds the question by the id
        /// stored in the button's Tag, records the answer based on which button was clicked, and
        /// marks the question and the screen as changed.
        /// </summary>
        public void OnClick(View v)
        {
            if (v is RadioButton rb)
            {
                string id = (string)rb.Tag;
                SocialHistoryQuestion question = _patientDetails.SocialHistory.Find(x => x.SocialHistoryId.Equals(id));
                question.HasChanged = true;
                question.AnswerValue = v.Id == Resource.Id.rbSocialHistoryYes
                        ? ExamValues.SocialHistoryPositive : ExamValues.SocialHistoryNegative;
                _changesPending = true;
            }
        }

        /// <summary>
        /// Sends the hardware back button through the same save prompt as the toolbar's up button.
        /// </summary>
        public override void OnBackPressed()
        {
            this.GoBackRequested();
        }

        protected override void GoBackRequested()
        {
            try
            {
                // With unsaved edits, the prompt's positive button saves and closes only if the
                // save succeeds. The negative button closes without saving. Without edits, the
                // activity closes at once.
                if (_changesPending)
                {
                    string title = GetString(Resource.String.prompt_discard_changes);
                    string positive = GetString(Resource.String.yes);
                    string negative = GetString(Resource.String.no);

                    Alert alert = new Alert(this, title);
                    alert.SetPositiveButton(positive, OnSaveBeforeExitConfirmed);
                    alert.SetNegativeButton(negative, OnSaveBeforeExitCanceled);
                    alert.Show();
                }
                else
                {
                    Finish();
                }
            }
            catch (System.Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Go back request failed");
            }
        }
        private void OnSaveBeforeExitConfirmed()
        {
            try
            {
                // Finish runs only when SaveChanges returns true. A failed validation or a failed
                // update leaves the user on this screen.
                this.SaveChanges().ContinueWith(task =>
                 {
                     if (task.Result)
                     {
                         Finish();
                     }
                 });
            }
            catch (System.Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Save before exit confirmed falied");
            }
        }

        /// <summary>
        /// Closes without saving, so the edits in _patientDetails are discarded.
        /// </summary>
        private void OnSaveBeforeExitCanceled()
        {
            Finish();
        }


        private async Task OnActionButtonClicked()
        {
            try
            {
                // In wizard mode a successful save moves on through DisplayPcp. Outside wizard
                // mode the save result only shows up in the alerts, and the screen stays open.
                if (_wizardMode)
                {
                    bool isSuccess = await SaveChanges();

                    if (isSuccess)
                    {
                        DisplayPcp();
                    }
                }
                else
                {
                    await SaveChanges();
                }
            }
            catch (System.Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "On action button click failed");
            }
        }

        /// <summary>
        /// Chooses the next wizard step. When launched to update the medical profile, the order is:
        /// physician screen if the login settings require it, otherwise insurance if the subscriber
        /// id is missing, otherwise return to the caller. In the normal wizard it just opens the
        /// physician screen.
        /// </summary>
        private void DisplayPcp()
        {
            try
            {
                Intent intent = new Intent(this, typeof(PcpActivity));

                intent.PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, _checkUpdateMedicalProfile);
                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                intent.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                intent.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);

                if (_checkUpdateMedicalProfile)
                {
                    // This step and the insurance step are started for a result, so
                    // OnActivityResult can pass their outcome back and close this activity.
                    if (User.Instance._loginSettings.MandatoryPrimaryPhysicianCapture)
                    {
                        //Launch PCP activity first
                        StartActivityForResult(intent, REQUEST_CODE_PCP);
                    }
                    else if (_selectedPatient != null && _selectedPatient.HasMissingRteSubscriberId)
                    {
                        // Runs only for a known patient flagged as missing the insurance
                        // subscriber id.
                        DisplayInsurance();
                    }
                    else
                    {
                        //Workflow was launched to update Medical info. Updates are complete and patient has no missing info. We're done.
                        Intent returnIntent = new Intent();
                        // Reports to the caller that the medical information was updated and no
                        // further step is needed.
                        returnIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, true);
                        SetResult(Result.Ok, returnIntent);
                        Finish();
                    }
                }
                else
                {
                    // In the normal wizard the physician screen is started without waiting for a
                    // result, and this activity stays open underneath it.
                    StartActivity(intent);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PCP activity failed");
            }
        }
        /// <summary>
        /// Opens the insurance screen with the same patient and mode values. Its result comes back
        /// under REQUEST_CODE_RTE_INSURANCE_SUBSCRIBER_ID and is forwarded to the caller.
        /// </summary>
        private void DisplayInsurance()
        {
            try
            {
                Intent intent = new Intent(this, typeof(InsuranceActivity));

                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                intent.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                intent.PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, _checkUpdateMedicalProfile);

                StartActivityForResult(intent, REQUEST_CODE_RTE_INSURANCE_SUBSCRIBER_ID);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load insurance activity failed");
            }
        }

        #endregion

        #region Async Methods
        /// <summary>
        /// Fetches the patient's details while a progress view is shown. On success it builds the
        /// two pick lists and binds every section; on failure it shows the server messages.
        /// </summary>
        private async Task GetMedicalInfo()
        {
            try
            {
                string title = this.GetString(Resource.String.titleMedicalInfo);
                string message = this.GetString(Resource.String.bodyLoadingMedicalInformation);

                PatientDetailsResponse response;

                using (new ProgressView(this, title, message))
                {
                    // _patientDetails is created before the await, so OnResume treats the load as
                    // done from this point on.
                    if (_patientDetails == null)
                    {
                        _patientDetails = new PatientDetails();
                    }
                    // Details fills _patientDetails itself. The response object only carries the
                    // success flag and the messages.
                    response = (PatientDetailsResponse)(await _patientDetails.Details(_patientIdEncrypted));
                }

                if (response.Successful)
                {
                    // The pick lists are the catalog minus the patient's own items, compared by
                    // id. For example, catalog allergy ids {1, 2, 3} with patient id {2} leave {1,
                    // 3}. Enumerable.Except also merges catalog entries that share an id.
                    _allergies.AddRange(_patientDetails.Allergies.Except(_patientDetails.PatientAllergies, new AllergyIdComparer()));
                    _medicalConditions.AddRange(_patientDetails.MedicalConditions.Except(_patientDetails.PatientMedicalConditions, new MedicalConditionIdComparer()));
                    _medicalConditions.Sort(_sortMedicalConditionsComparer);

                    _socialHistoryQuestions.AddRange(_patientDetails.SocialHistory);
                    
                    SetupFields();
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.danger, response.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load medical info failed");
            }
        }

        /// <summary>
        /// Validates the answers and sends all four lists in one update. Returns true only when
        /// validation passes and the server reports success. Any exception is logged and counts as
        /// failure.
        /// </summary>
        private async Task<bool> SaveChanges()
        {
            try
            {
                // Marked as pending before validation, so a failed or rejected save leaves the
                // back prompt in place. Only a successful response clears it.
                _changesPending = true;

                bool isSuccess = true;
                if (ValidateSocialHistory())
                {
                    User user = User.Instance;
                    string message = this.Resources.GetString(Resource.String.bodySavingMedicalInformation);
                    string title = this.Resources.GetString(Resource.String.titleMedicalInfo);

                    ServiceResponse response;

                    using (new ProgressView(this, title, message))
                    {
                        // Each "has" flag is true when its list has at least one item, and the
                        // full lists go with them. This relies on the three patient lists not
                        // being null.
                        response = await _patientDetails.Update(_patientIdEncrypted, _patientDetails.PatientMedications.Count > 0,
                            _patientDetails.PatientAllergies.Count > 0, _patientDetails.PatientMedicalConditions.Count > 0, _patientDetails.PatientMedications,
                            _patientDetails.PatientAllergies, _patientDetails.PatientMedicalConditions, _patientDetails.SocialHistory);
                    }

                    if (!response.Successful)
                    {
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.danger, response.Messages);
                    }
                    else
                    {
                        _changesPending = false;

                        // After a successful save for the account's own patient, all three "has"
                        // flags are set to true. This happens even when a list was saved empty.
                        if (user.UserPatient != null && !_isDependent)
                        {
                            user.UserPatient.HasPatientAllergies = true;
                            user.UserPatient.HasPatientMedicalConditions = true;
                            user.UserPatient.HasPatientMedications = true;

                            //Update existing PatientProfile
                                if (_wizardMode && _checkUpdateMedicalProfile)
                                {
                                    // In the profile-update flow, the profile update is recorded
                                    // and an OK result is set, so that result still reaches the
                                    // caller if the activity closes without going through
                                    // DisplayPcp.
                                    await PatientDetails.LastProfileUpdate(_patientIdEncrypted);
                                    SetResult(Result.Ok);
                                }
                        }
                    }

                    // The save result is the server's success flag. Failure messages have already
                    // been shown above.
                    return response.Successful;
                }
                else
                {
                    // Validation failed, so no request is sent. ValidateSocialHistory has already
                    // shown the alert.
                    isSuccess = false;
                }

                return isSuccess;
            }
            catch (Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Save changes failed");
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Orders allergies by Description, ignoring case under the invariant culture, with null
        /// entries last. For example, "aspirin" and "Aspirin" compare as equal. If the comparison
        /// throws, the error is logged and 0 is returned so the sort can continue.
        /// </summary>
        private class SortAllergies : IComparer<Allergy>
        {
            public int Compare(Allergy left, Allergy right)
            {
                try
                {
                    if (left == null)
                    {
                        if (right == null)
                        {
                            return 0;
                        }
                        return 1;
                    }
                    if (right == null)
                    {
                        return -1;
                    }
                    return string.Compare(left.Description, right.Description, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception ex)
                {
                    Util.Common.Logging.Logger.Instance.Error(ex, "Compare allergies failed");
                    return 0;
                }
            }

        }

        /// <summary>
        /// Orders medical conditions exactly as SortAllergies orders allergies: case-insensitive by
        /// Description, nulls last, and 0 after a logged error. GetMedicalInfo and
        /// OnMedicalConditionRemoved use it to keep the pick list in alphabetical order.
        /// </summary>
        private class SortMedicalConditions : IComparer<MedicalCondition>
        {
            public int Compare(MedicalCondition left, MedicalCondition right)
            {
                try
                {
                    if (left == null)
                    {
                        if (right == null)
                        {
                            return 0;
                        }
                        return 1;
                    }

                    if (right == null)
                    {
                        return -1;
                    }

                    return string.Compare(left.Description, right.Description, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception ex)
                {
                    Util.Common.Logging.Logger.Instance.Error(ex, $"{nameof(SortMedicalConditions)}::Compare - Compare medical conditions failed");
                    return 0;
                }
            }
        }

        /// <summary>
        /// Treats two allergies as equal when their AllergyId values match, ignoring description
        /// and reaction. GetMedicalInfo uses it with Except to remove the patient's allergies from
        /// the catalog.
        /// </summary>
        private class AllergyIdComparer : IEqualityComparer<Allergy>
        {
            public bool Equals(Allergy x, Allergy y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                else if (x == null || y == null)
                {
                    return false;
                }
                else
                {
                    return x.AllergyId == y.AllergyId;
                }
            }

            /// <summary>
            /// The hash comes from the same AllergyId that Equals compares, so allergies that are
            /// equal get the same hash, as Except needs.
            /// </summary>
            public int GetHashCode(Allergy obj)
            {
                return obj.AllergyId.GetHashCode();
            }
        }

        /// <summary>
        /// Compares medical conditions only by MedicalConditionId, with a hash from the same field.
        /// GetMedicalInfo uses it to remove the patient's conditions from the catalog.
        /// </summary>
        private class MedicalConditionIdComparer : IEqualityComparer<MedicalCondition>
        {
            public bool Equals(MedicalCondition x, MedicalCondition y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                else if (x == null || y == null)
                {
                    return false;
                }
                else
                {
                    return x.MedicalConditionId == y.MedicalConditionId;
                }
            }

            public int GetHashCode(MedicalCondition obj)
            {
                return obj.MedicalConditionId.GetHashCode();
            }
        }
    }
}
