/*
 * Collects a new dependent's name, date of birth, relationship, gender, preferred language and,
 * for users with RTE classes, an employer or insurance account and subscriber id. It then either
 * registers the dependent through Registration or returns it to the calling screen as JSON.
 * OnCreate reads the user's insurance data before wiring views, and OnResume loads the lists, each
 * successful list load rebinding the spinners through SetupFields. The employer spinner handler
 * and the subscriber id switch share state that ValidateFields and OnSaveClicked read when save is
 * tapped.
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
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;
using Mobile.Android.UIUtilities;
using Mobile.Util.Common.Localization;
using Newtonsoft.Json;
using AndroidX.AppCompat.Widget;

namespace Mobile.Android
{
    /// <summary>
    /// adds a dependent
    /// </summary>
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
    public class DependentAddActivity : BaseActivity, View.IOnTouchListener
    {
        private const int DobDialogID = 0;

        // display validation messages
        private TextView _tvDOBError;
        private TextView _lblInsurance;

        // all the textEditFields on the page
        private TextView _txtDOB;
        private TextViewUtil _txtDOBUtil;        
        private TextView _txtSubscriberIdWatermark;        
        // spinner/dropdown fields on the page
        private Spinner _spnRelationship;
        private Spinner _spnEmployerOrInsurance;
        // the selected date of birth
        private DateTime _dob;

        // relative layout elements
        private RelativeLayout _rlEmployerOrInsurance;
        private RelativeLayout _rlSubscriberId;
        private EditText _txtFirstName;
        private EditTextUtil _txtFirstNameUtil;
        private EditText _txtLastName;
        private EditTextUtil _txtLastNameUtil;
        private EditText _txtSubscriberId;
        private EditTextUtil _txtSubscriberIdUtil;
        /// <summary>
        /// SpinnerUtil pairs a spinner with its error label; the value its DisplayValidation
        /// returns is used directly as that field's valid flag in ValidateFields.
        /// </summary>
        private SpinnerUtil _tvRelationshipUtil;
        private SpinnerUtil _tvEmployerOrInsuranceErrorUtil;
        /// <summary>
        /// Used only by ValidateGender; the gender value itself is read from the two radio buttons
        /// in OnSaveClicked.
        /// </summary>
        private RadioGroup _radioGroup;
        private TextView tvRadioGroupError;

        private Switch _switchHearingImpaired;
        private TextView _txtLanguageHeader;
        private Spinner _spnLanguage;
        private SpinnerUtil _spnLanguageUtil;

        // list of available relationship types
        private List<Relationship> _relationshipTypes = new List<Relationship>();

        // list of available eligibility accounts/employers
        private List<EligibilityAccount> _eligibilityAccount = new List<EligibilityAccount>();

        // insurance information of the user
        private List<InsuranceInformation> _insuranceInformation = new List<InsuranceInformation>();

        /// <summary>
        /// Null until a language load succeeds; once loaded, index 0 is a placeholder with id -1
        /// and Language_ItemSelected indexes this list by spinner position.
        /// </summary>
        private List<Language> _languages;
        /// <summary>
        /// Sent with the dependent. The value -1 means the placeholder is selected, which
        /// ValidateLanguage rejects; it holds 0 before any selection event arrives.
        /// </summary>
        private long _selectedLanguageId;

        // toggle for RTE mandatory fields
        private SwitchCompat _switchUseMySubscriberId;
        /// <summary>
        /// Copied from the user in InitializeInsuranceInfo; decides whether the insurance section
        /// is shown, whether OnResume loads eligibility accounts and whether employer and
        /// subscriber id are validated.
        /// </summary>
        private bool _hasRteClasses;
        /// <summary>
        /// True when the caller wants the dependent handed back instead of registered;
        /// OnSaveClicked then builds a Patient and sets it as the activity result.
        /// </summary>
        private bool _returnToManage;

        /// <summary>
        /// Guid.Empty means no account has been taken. Prefilled only when the user has exactly one
        /// insurance entry, replaced whenever a non-zero employer spinner position is chosen, and
        /// sent to AddDependent.
        /// </summary>
        private Guid _employerAccountId = Guid.Empty;
        private string _employerAccountName;

        // subscriber id of the user's insurance for the selected employer account
        private string _subscriberId;

        // validation flags
        private bool _displaySubscriberIdRow;

        /// <summary>
        /// Last employer spinner position chosen, restored by SetupFields after the adapters are
        /// rebuilt so a later list load keeps the user's choice; position 0 is the no-account
        /// entry.
        /// </summary>
        private int _selectedEligibilityAccountPosition = 0;

        /// <summary>
        /// A localized prompt received from API for the subscriber ID field
        /// </summary>
        private string _subscriberIdPrompt = null;

        /// <summary>
        /// The onCreate function.
        /// </summary>
        /// <param name="bundle">incoming bundle</param>
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                SetContentView(Resource.Layout.AddDependentActivity);

                // get the action bar, set title and back button
                var toolbar = FindViewById<global::AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.me_add_toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.me_btn_add_dep_label);

                // get the flag that determines if we should return to the manage page or render the add button text
                _returnToManage = Intent.GetBooleanExtra(ApplicationSession.EXTRA_ADD_DEPENDENT_FROM_MANAGE, false);

                // create the saveButton
                var saveButton = FindViewById<Button>(Resource.Id.me_add_save_btn);

                // click method for save button
                saveButton.Click += async (sender, e) => { await OnSaveClicked(); };

                // default the date to today
                _dob = DateTime.Today;

                // Must run before InitializeTextInputFields, which reads _hasRteClasses to show or
                // hide the insurance section.
                InitializeInsuranceInfo();
                InitializeTextInputFields();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load add dependent page failed");
                // The error page is started on top of this activity; this activity is not finished
                // here.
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

        public override void OnBackPressed()
        {
            // Hardware back goes through GoBackRequested, the same call the list-load failure
            // alerts make when dismissed.
            GoBackRequested();
        }

        /// <summary>
        /// Prefills the employer account and subscriber id only when the user has exactly one
        /// insurance entry. With two or more entries each pass clears them; with a null or empty
        /// list the loop body never runs and the defaults stay.
        /// </summary>
        private void InitializeInsuranceInfo()
        {
            //fetch flag
            _hasRteClasses = User.Instance.HasRteClasses;
            //fetch insurance info
            _insuranceInformation = User.Instance.InsuranceInfo;
            if (_insuranceInformation != null)
            {
                foreach (InsuranceInformation insur in _insuranceInformation)
                {
                    // The count check does not depend on insur, so every pass writes the same
                    // outcome; with one entry the single pass copies that entry's values.
                    if (_insuranceInformation.Count == 1)
                    {
                        _employerAccountName = insur.EmployerAccountName;
                        _employerAccountId = insur.EmployerAccountId;
                        _subscriberId = insur.SubscriberId;
                    }
                    else
                    {
                        _employerAccountName = null;
                        _employerAccountId = Guid.Empty;
                        _subscriberId = null;
                    }
                }
            }
        }

        /// <summary>
        /// Called from OnResume after GetEligibilityAccounts so the prefilled account can be found
        /// in the loaded list, selected in the spinner and used to show or hide the subscriber row.
        /// </summary>
        private void SetUpInsuranceTextFields()
        {
            if (_eligibilityAccount != null)
            {
                if (_employerAccountId != Guid.Empty)
                {
                    // If the prefilled account is not in the loaded list the index is -1, item is
                    // null and nothing below changes.
                    int employeraccountIdIndex = _eligibilityAccount.FindIndex(p => p.Id.Equals(_employerAccountId));
                    EligibilityAccount item = employeraccountIdIndex >= 0 ? _eligibilityAccount[employeraccountIdIndex] : null;

                    if (item != null)
                    {
                        // Spinner position 0 is the no-account entry, so list index i sits at
                        // position i + 1; an account at index 2 is selected at position 3.
                        _spnEmployerOrInsurance.SetSelection(employeraccountIdIndex + 1);
                        _employerAccountId = item.Id;
                        if (item.HasRteClass)
                        {
                            _displaySubscriberIdRow = true;
                            _rlSubscriberId.Visibility = ViewStates.Visible;
                            _switchUseMySubscriberId.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            _displaySubscriberIdRow = false;
                            _rlSubscriberId.Visibility = ViewStates.Gone;
                            _switchUseMySubscriberId.Visibility = ViewStates.Gone;
                        }
                    }
                }
                else
                {
                    // With no prefilled account the subscriber row and switch stay hidden until
                    // the user picks an account.
                    _rlSubscriberId.Visibility = ViewStates.Gone;
                    _switchUseMySubscriberId.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                Logger.Instance.Debug("Eligibility Account is null");
            }
        }

        /// <summary>
        /// Changed the selection of Employer or Insurance Provider spinner
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param> 
        private void DisplayEligibilityAccountSelection(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            try
            {
                if (_eligibilityAccount != null)
                {
                    EligibilityAccount item = ((EligibilityAccountListAdapter)_spnEmployerOrInsurance.Adapter)[_spnEmployerOrInsurance.SelectedItemPosition];
                    // Saved so SetupFields can restore the same position after it rebuilds the
                    // adapter.
                    _selectedEligibilityAccountPosition = e.Position;
                    if (e.Position > 0)
                    {
                        _employerAccountId = item.Id;
                        _displaySubscriberIdRow = item.HasRteClass;
                        // Resets the switch for the new account; its CheckedChange handler clears
                        // and re-enables the subscriber field when the state actually changes from
                        // checked.
                        _switchUseMySubscriberId.Checked = false;
                        if (!_displaySubscriberIdRow)
                        {
                            _rlSubscriberId.Visibility = ViewStates.Gone;
                            _switchUseMySubscriberId.Visibility = ViewStates.Gone;
                            _txtSubscriberId.Text = "";
                        }
                        else
                        {
                            _rlSubscriberId.Visibility = ViewStates.Visible;
                            _switchUseMySubscriberId.Visibility = ViewStates.Visible;

                            if (_insuranceInformation != null)
                            {
                                // Find returns null when the user has no insurance for this
                                // account, which leaves _subscriberId null; turning the switch on
                                // then sets null text in the field.
                                InsuranceInformation insur = _insuranceInformation.Find(p => p.EmployerAccountId.Equals(_employerAccountId));

                                // Cleared first so a previously selected account's subscriber id
                                // is never reused.
                                _subscriberId = null;
                                if (insur?.SubscriberId != null)
                                {
                                    _subscriberId = insur.SubscriberId;
                                }
                            }
                        }
                    }
                    else
                    {
                        _rlSubscriberId.Visibility = ViewStates.Gone;
                        _switchUseMySubscriberId.Visibility = ViewStates.Gone;
                        _txtSubscriberId.Text = "";

                        // With this flag false ValidateFields skips the subscriber id check and
                        // treats it as valid.
                        _displaySubscriberIdRow = false;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Select eligibility account item failed");
            }
        }

        /// <summary>
        /// Handles logic when save button is clicked
        /// </summary>
        /// <returns>nothing</returns>
        private async Task OnSaveClicked()
        {
            try
            {
                // Any invalid field stops the save here; ValidateFields has already updated the
                // error labels.
                var validFlag = ValidateFields();
                if (!validFlag)
                {
                    return;
                }

                string titleString = GetString(Resource.String.init_loading_title);
                string messageString = GetString(Resource.String.init_loading_text);

                // the generic serviceresponse needed later
                ServiceResponse serviceResponse = null;

                // get the selected relationship type
                var item = ((RelationshipListAdapter)_spnRelationship.Adapter)[_spnRelationship.SelectedItemPosition];

                //get radio buttons
                string gender = "M";
                RadioButton maleRadioButton = FindViewById<RadioButton>(Resource.Id.fpc_radio_male);
                RadioButton femaleRadioButton = FindViewById<RadioButton>(Resource.Id.fpc_radio_female);
                if (maleRadioButton.Checked)
                {
                    gender = "M";
                }

                else if (femaleRadioButton.Checked)
                {
                    gender = "F";
                }

                if (!_returnToManage)
                {
                    // The ProgressView is disposed when the block exits, including when
                    // AddDependent throws, before the response is examined.
                    using (new ProgressView(this, titleString, messageString))
                    {
                        // Sends the subscriber id text as it is, which is empty when a selection
                        // change hid the row.
                        serviceResponse = await new Registration()
                            .AddDependent(_txtFirstName.Text, _txtLastName.Text,
                            item.RelationshipTypeId, gender, _dob, _employerAccountId, _txtSubscriberId.Text, _selectedLanguageId, _switchHearingImpaired.Checked);
                    }

                    if (serviceResponse.Successful)
                    {
                        // Finishes without setting a result on this path.
                        Finish();
                    }
                    else
                    {
                        MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.dialog_generic_error_title,
                            serviceResponse.Messages);
                    }
                }
                else
                {
                    // Only personal fields go into the Patient; the employer account and
                    // subscriber id are not passed back on this path.
                    Patient dependent = new Patient()
                    {
                        FirstName = _txtFirstName.Text,
                        LastName = _txtLastName.Text,
                        DateOfBirth = _dob,
                        Gender = gender,
                        Relationship = item.RelationshipType,
                        RelationshipId = item.RelationshipTypeId,
                        PatientLanguageId = _selectedLanguageId,
                        IsHearingImpaired = _switchHearingImpaired.Checked
                    };

                    var dependentIntent = new Intent();
                    // The caller receives the dependent as a JSON string under
                    // EXTRA_PATIENT_DEPENDENT_FOR_MANAGE together with Result.Ok.
                    dependentIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_DEPENDENT_FOR_MANAGE, JsonConvert.SerializeObject(dependent));
                    SetResult(Result.Ok, dependentIntent);
                    Finish();
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged only; this catch shows the user no alert.
                Logger.Instance.Error(ex, "Save failed");
            }
        }

        /// <summary>
        /// Gets the list of relationship types from the service
        /// </summary>
        /// <returns>nothing</returns>
        private async Task GetRelationshipTypes()
        {
            try
            {
                string titleString = GetString(Resource.String.init_loading_title_with_ellipsis);
                string messageString = GetString(Resource.String.init_loading_text_with_ellipsis);
                PatientRelationshipsResponse serviceResponse;
                using (new ProgressView(this, titleString, messageString))
                {
                    serviceResponse = await Registration.GetRelationshipTypes();
                }

                if (serviceResponse.Successful == true)
                {
                    // AddRange appends, which is why OnResume calls this only while the list is
                    // empty.
                    _relationshipTypes.AddRange(serviceResponse.RelationshipTypes);
                    // SetupFields rebuilds both spinner adapters, so whichever of this load and
                    // GetEligibilityAccounts finishes later decides the final binding.
                    SetupFields();
                }
                else
                {
                    // Dismissing the alert calls GoBackRequested.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.dialog_generic_error_title, serviceResponse.Messages, () => GoBackRequested());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add click failed");
            }
        }

        /// <summary>
        /// Return the list of employer accounts
        /// </summary>
        /// <returns>nothing</returns>
        private async Task GetEligibilityAccounts()
        {
            try
            {
                string titleString = GetString(Resource.String.init_loading_title_with_ellipsis);
                string messageString = GetString(Resource.String.init_loading_text_with_ellipsis);
                EligibilityAccountsResponse serviceResponse;
                using (new ProgressView(this, titleString, messageString))
                {
                    serviceResponse = await PatientDetails.GetEligibilityAccounts();
                }

                if (serviceResponse.Successful)
                {
                    // May be null; SetupFields then falls back to a localized subscriber id title.
                    _subscriberIdPrompt = serviceResponse.SubscriberIdPrompt;
                    _eligibilityAccount.AddRange(serviceResponse.EligibilityAccount);
                    SetupFields();
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.dialog_generic_error_title,
                        serviceResponse.Messages, () => GoBackRequested());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add click failed");
            }

        }

        /// <summary>
        /// CheckedRadioButtonId is -1 when no button in the group is checked, so any non-negative
        /// id passes.
        /// </summary>
        private bool ValidateGender()
        {
            var flag = _radioGroup.CheckedRadioButtonId > -1;
            if (!flag)
            {
                this.tvRadioGroupError.Text = base.GetString(Resource.String.account_settings_genderError);
                this.tvRadioGroupError.Visibility = ViewStates.Visible;
                return flag;
            }
            tvRadioGroupError.Visibility = ViewStates.Gone;
            return flag;
        }

        /// <summary>
        /// Passes when _languages is null, so a failed or pending language load never blocks
        /// saving; once loaded, the placeholder id -1 fails and shows the error label.
        /// </summary>
        private bool ValidateLanguage()
        {
            if (_languages != null)
            {
                var tvError = FindViewById<TextView>(Resource.Id.me_lbl_preferred_language_error);
                var flag = !(_selectedLanguageId == -1);
                if (!flag)
                {
                    tvError.Visibility = ViewStates.Visible;
                    return flag;
                }
                tvError.Visibility = ViewStates.Gone;
                return flag;
            }
            return true;
        }


        /// <summary>
        /// Handles field validation and displaying error messages below the field
        /// </summary>
        /// <returns>Returns a bool depending if the fields are valid</returns>
        private bool ValidateFields()
        {
            try
            {
                // flags to determine if the field is valid
                var selectedRelationship = ((RelationshipListAdapter)_spnRelationship.Adapter)[_spnRelationship.SelectedItemPosition];
                var selectedEligibilityAccount = ((EligibilityAccountListAdapter)_spnEmployerOrInsurance.Adapter)[_spnEmployerOrInsurance.SelectedItemPosition];

                var validFirstNameFlag = _txtFirstNameUtil.DisplayValidation(Registration.ValidateDependentFirstName(_txtFirstName.Text));
                var validLastNameFlag = _txtLastNameUtil.DisplayValidation(Registration.ValidateDependentLastName(_txtLastName.Text));
                // The date is validated as the current culture's short date string of _dob.
                var validDobFlag = _txtDOBUtil.DisplayValidation(Registration.ValidateDependentDob(_dob.ToShortDateString()));
                var validRelationshipFlag = _tvRelationshipUtil.DisplayValidation(Registration.ValidateDependentRelationship(selectedRelationship.RelationshipType));


                // logic to validate spinners and subscriberIDs
                bool validEmployerAccountFlag = false;
                bool validSubscriberFlag = false;
                // Without RTE classes the insurance section is hidden, so both insurance checks
                // count as passed.
                if (_hasRteClasses)
                {
                    // validate employer or insurance info
                    validEmployerAccountFlag = _tvEmployerOrInsuranceErrorUtil.DisplayValidation(Registration.ValidateEmployerOrInsuranceProvider(selectedEligibilityAccount.Name));

                    //Validate subscriber id if we are displaying
                    if (_displaySubscriberIdRow)
                    {
                        validSubscriberFlag = _txtSubscriberIdUtil.DisplayValidation(Registration.ValidateMemberOrSubscriberId(_txtSubscriberId.Text));
                    }
                    else
                    {
                        validSubscriberFlag = true;
                    }
                }
                else
                {
                    //else the fields are not set, assume valid
                    validEmployerAccountFlag = true;
                    validSubscriberFlag = true;
                }
                if (validFirstNameFlag && validLastNameFlag && validDobFlag && validRelationshipFlag
                    && ValidateGender() && ValidateLanguage() && validEmployerAccountFlag && validSubscriberFlag)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validation failed");
                return false;
            }
        }

        /// <summary>
        /// The onResume function that fires whenever this activity comes into focus
        /// </summary>
        /// <returns>nothing</returns>
        protected override void OnResume()
        {
            base.OnResume();

            try
            {
                // Relationship types load once; later resumes skip the call because the filled
                // list is kept.
                if (_relationshipTypes == null || _relationshipTypes.Count == 0)
                {
                    RunOnUiThread(async () =>
                    {
                        await GetRelationshipTypes();
                    });
                }
                if (_hasRteClasses)
                {
                    if (_eligibilityAccount == null || _eligibilityAccount.Count == 0)
                    {
                        // SetUpInsuranceTextFields follows the awaited load inside the same
                        // lambda, so the prefilled account is looked up only after the list
                        // exists.
                        RunOnUiThread(async () =>
                        {
                            await GetEligibilityAccounts();
                            SetUpInsuranceTextFields();
                        });
                    }
                }
                // Languages have no such guard and are fetched on every resume.
                RunOnUiThread(async () =>
                {
                    await GetPatientLanguages();
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume dependent view failed");
            }
        }


        /// <summary>
        /// fires on touch of date of birth textview box. shows dob
        /// popup and obclick for the accept/decline button
        /// </summary>
        /// <param name="v">The view we are touching</param>
        /// <param name="e">the motion event we are taking</param>
        /// <returns></returns>
        public bool OnTouch(View v, MotionEvent e)
        {
            // The picker opens when the finger lifts on the date field; returning true for every
            // event means the field never handles touches itself.
            if (e.Action == MotionEventActions.Up && v == _txtDOB)
            {
                UIHelper.HideSoftKeyboard(this);
                ShowDOBDialog();
            }
            return true;
        }

        /// <summary>
        /// Initializes the input fields, dropdowns and switches on the page
        /// </summary>
        private void InitializeTextInputFields()
        {
            // create the textview for the results message
            var txtFirstNameError = FindViewById<TextView>(Resource.Id.me_lbl_first_name_error);
            // create the text editor for the user to enter information into
            _txtFirstName = FindViewById<EditText>(Resource.Id.me_add_first_name_edit);
            //Initialize our EditText and Error util message class
            var txtFirstNameValidation = FindViewById<TextView>(Resource.Id.me_add_first_name_validation);
            // Each EditTextUtil pairs an input with its error label and validation or hint view
            // for DisplayValidation.
            _txtFirstNameUtil = new EditTextUtil(_txtFirstName, txtFirstNameError, txtFirstNameValidation);

            var txtLastNameError = FindViewById<TextView>(Resource.Id.me_lbl_last_name_error);
            _txtLastName = FindViewById<EditText>(Resource.Id.me_add_last_name_edit);
            var txtLastNameValidation = FindViewById<TextView>(Resource.Id.me_add_last_name_validation);
            _txtLastNameUtil = new EditTextUtil(_txtLastName, txtLastNameError, txtLastNameValidation);

            // Pressing Next on the last name opens the date picker instead of moving focus; any
            // other action stays unhandled so its default behavior runs.
            _txtLastName.EditorAction += (sender, e) =>
            {
                e.Handled = false;
                if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Next)
                {
                    UIHelper.HideSoftKeyboard(this);
                    ShowDOBDialog();
                    e.Handled = true;
                }
            };

            // error labels
            _tvDOBError = FindViewById<TextView>(Resource.Id.me_lbl_dob_error);

            _txtDOB = FindViewById<TextView>(Resource.Id.me_add_dob_edit);
            var txtDOBValidation = FindViewById<TextView>(Resource.Id.me_add_dob_validation);
            _txtDOBUtil = new TextViewUtil(_txtDOB, _tvDOBError, txtDOBValidation);
            // Touches on the date field are routed to this activity's OnTouch.
            _txtDOB.SetOnTouchListener(this);

            #region Subscriber Id

            var txtSubscriberIdError = FindViewById<TextView>(Resource.Id.me_lbl_subscriber_id_error);
            _txtSubscriberId = FindViewById<EditText>(Resource.Id.me_add_subscriber_id_edit);
            _txtSubscriberIdWatermark = FindViewById<TextView>(Resource.Id.me_add_subscriber_id_watermark);
            _txtSubscriberIdUtil = new EditTextUtil(_txtSubscriberId, txtSubscriberIdError, _txtSubscriberIdWatermark);

            #endregion
            // create the relationship dropdown
            var relationshipErrorTextView = FindViewById<TextView>(Resource.Id.me_lbl_relationship);
            _spnRelationship = FindViewById<Spinner>(Resource.Id.me_add_relationship_spinner);
            _tvRelationshipUtil = new SpinnerUtil(_spnRelationship, relationshipErrorTextView);

            // create the Employer or Insurance Provider dropdown
            var tvEmployerOrInsuranceError = FindViewById<TextView>(Resource.Id.me_lbl_employer_spinner);
            _spnEmployerOrInsurance = FindViewById<Spinner>(Resource.Id.me_add_employer_spinner);
            _tvEmployerOrInsuranceErrorUtil = new SpinnerUtil(_spnEmployerOrInsurance, tvEmployerOrInsuranceError);

            var isPrimaryUser = User.Instance.UserPatient.IsPrimary;
            // Attached before any adapter exists; it fires once SetupFields binds the employer
            // adapter and a selection is made.
            _spnEmployerOrInsurance.ItemSelected += DisplayEligibilityAccountSelection;

            #region Gender

            tvRadioGroupError = FindViewById<TextView>(Resource.Id.account_settings_gender_error);
            _radioGroup = FindViewById<RadioGroup>(Resource.Id.fpc_radio_group);
            #endregion


            #region Hearing Impaired Switch

            _switchHearingImpaired = FindViewById<Switch>(Resource.Id.me_add_switch_hearing_impaired);
            _switchHearingImpaired.Checked = false;
            _txtLanguageHeader = FindViewById<TextView>(Resource.Id.me_add_lbl_language_spinner);
            _spnLanguage = FindViewById<Spinner>(Resource.Id.me_add_spinner_language);
            var tvLanguageError = FindViewById<TextView>(Resource.Id.me_lbl_preferred_language_error);
            _spnLanguageUtil = new SpinnerUtil(_spnLanguage, tvLanguageError);
            #endregion

            // layouts
            _rlEmployerOrInsurance = FindViewById<RelativeLayout>(Resource.Id.me_add_relative_layout_employer_insurance);
            _rlSubscriberId = FindViewById<RelativeLayout>(Resource.Id.me_add_relative_layout_subscriber_id);
            _lblInsurance = FindViewById<TextView>(Resource.Id.fpe_lbl_insurance);
            _switchUseMySubscriberId = FindViewById<SwitchCompat>(Resource.Id.nab_switch_primary_caretaker_demo);
            _switchUseMySubscriberId.Text = Localize.ToggleUseMySubscriberId.t(this);
            // Starts off so the subscriber field is editable until the user opts to reuse their
            // own id.
            _switchUseMySubscriberId.Checked = false;

            // Switch for using the user's own subscriber id
            _switchUseMySubscriberId.CheckedChange += (sender, e) =>
            {
                // Checked copies the user's subscriber id for the chosen account and locks the
                // field; unchecked clears and unlocks it.
                if (_switchUseMySubscriberId.Checked)
                {
                    _txtSubscriberId.Text = _subscriberId;
                    _txtSubscriberId.Enabled = false;
                }
                else
                {
                    _txtSubscriberId.Text = "";
                    _txtSubscriberId.Enabled = true;

                }
            };

            // Initial visibility follows the RTE flag; the subscriber row starts visible and is
            // narrowed later by SetUpInsuranceTextFields and the employer selection handler.
            if (_hasRteClasses)
            {
                _lblInsurance.Visibility = ViewStates.Visible;
                _rlEmployerOrInsurance.Visibility = ViewStates.Visible;
                _spnEmployerOrInsurance.Visibility = ViewStates.Visible;
                _rlSubscriberId.Visibility = ViewStates.Visible;
                _switchUseMySubscriberId.Visibility = ViewStates.Visible;
            }
            else
            {
                _lblInsurance.Visibility = ViewStates.Gone;
                _rlEmployerOrInsurance.Visibility = ViewStates.Gone;
                _spnEmployerOrInsurance.Visibility = ViewStates.Gone;
                _rlSubscriberId.Visibility = ViewStates.Gone;
                _switchUseMySubscriberId.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Handles the data binding for Relationship type and employer name lists
        /// </summary>
        private void SetupFields()
        {
            // The relationship adapter receives the negation of the user patient's IsPrimary flag.
            var isPrimaryUser = !User.Instance.UserPatient.IsPrimary;
            _spnRelationship.Adapter = new RelationshipListAdapter(this, _relationshipTypes, isPrimaryUser);
            _spnEmployerOrInsurance.Adapter = new EligibilityAccountListAdapter(this, _eligibilityAccount);

            try
            {
                // A position that no longer fits the rebuilt list throws; the error is logged and
                // the watermark update below still runs.
                _spnEmployerOrInsurance.SetSelection(_selectedEligibilityAccountPosition, true);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Eligibility Account list changed, defaulting to 0 option.");
            }
            //update hint label
            if (_subscriberIdPrompt != null)
                _txtSubscriberIdWatermark.Text = _subscriberIdPrompt;
            else
                _txtSubscriberIdWatermark.Text = Localize.TitleSubscriberId.t(this);
        }

        /// <summary>
        /// fires when date is set in date of birth dialog
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event set in calendar dialog</param>
        private void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            try
            {
                _dob = e.Date;

                // Shown in the current culture's short date pattern, the same pattern
                // ToShortDateString gives ValidateFields.
                _txtDOB.Text = $"{_dob:d}";
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Date set failed");
            }
        }

        /// <summary>
        /// Shows the date of birth dialog
        /// </summary>
        private void ShowDOBDialog()
        {
            try
            {
                //Workaround for Crash on Android 7 devices  
                if (Build.VERSION.SdkInt == BuildVersionCodes.N)
                {
                    // DatePickerDialog months are zero-based, so 15 March 2010 opens as (2010, 2,
                    // 15); OnDateSet receives a DateTime, so no offset is undone there.
                    new DatePickerDialog(this, OnDateSet, _dob.Year, _dob.Month - 1, _dob.Day).Show();

                }
                else
                {
                    new DatePickerDialog(this, Resource.Style.MyDatePickerDialogTheme, OnDateSet, _dob.Year, _dob.Month - 1, _dob.Day).Show();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Create dialog failed");
            }
        }

        /// <summary>
        /// On success the language header and spinner become visible; on failure they are left
        /// untouched and _languages keeps its previous value.
        /// </summary>
        private async Task GetPatientLanguages()
        {
            try
            {
                string titleString = Resources.GetString(Resource.String.init_loading_title_with_ellipsis);
                string messageString = Resources.GetString(Resource.String.init_loading_text_with_ellipsis);

                PatientLanguagesResponse serviceResponse = null;
                using (new ProgressView(this, titleString, messageString))
                {
                    serviceResponse = await PatientDetails.GetLanguages();
                }

                if (serviceResponse.Successful)
                {
                    _languages = serviceResponse.Languages;
                    _txtLanguageHeader.Visibility = ViewStates.Visible;
                    _spnLanguage.Visibility = ViewStates.Visible;
                    // Inserted before the adapter is built from serviceResponse.Languages;
                    // Language_ItemSelected maps spinner position 0 to this entry's id -1, which
                    // ValidateLanguage rejects.
                    _languages.Insert(0, new Language(-1, Resources.GetString(Resource.String.empty_language_selector_text), "", -1));
                    _spnLanguage.Adapter = new PreferredLanguageAdapter(this, serviceResponse.Languages);
                    _spnLanguage.ItemSelected += (sender, e) => { Language_ItemSelected(sender, e); };
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load languages failed");
            }
        }

        private void Language_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            try
            {
                // Indexes _languages by spinner position; an out-of-range position is caught and
                // logged, leaving the previously selected id.
                _selectedLanguageId = _languages[e.Position].PatientLanguageId;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error selecting language");
            }
        }
    }
}
