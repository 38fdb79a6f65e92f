/*
 * Runs the first page of a visit-request wizard. The user picks a patient, then a location,
 * service line, communication method, phone number, provider, last doctor visit date and invited
 * family member, and each section is revealed only after the one before it validates. Sections are
 * tracked as ELEMENT_STATE values in _currentContainer and _elementStateStack: the Show*Container
 * methods push and reveal a section, BackupToContainer pops and hides back to an earlier one, and
 * ShowNextContainer, wired to _btnContinueOrSave and usually fired through PerformClick, picks
 * what comes next. Picker screens are opened with StartActivityForResult, and their answers return
 * through OnActivityResult keyed by the request-code fields, which write into the shared _visit
 * object and then advance the wizard again. Server calls run from async lambdas on the UI thread
 * or the thread pool, and SaveData ends the page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.CutomUI;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Validation;
using Org.Json;
using DORVINIX.Mobile.Core;

namespace Mobile.Android
{
    /// <summary>
    /// The fragment passes itself to SetOnClickListener, SetOnTouchListener and
    /// SetOnLongClickListener, so OnClick, OnTouch and OnLongClick below switch on the view id to
    /// tell the fields apart.
    /// </summary>
    public class EVisitPatientFragment : EVisitBaseFragment, IHierarchicalElement, View.IOnClickListener, View.IOnTouchListener, View.IOnLongClickListener
    {
        /// <summary>
        /// Each request code is unique, so OnActivityResult can tell which StartActivityForResult
        /// call a result belongs to. The values 100 to 500 each pair with one launch site in this
        /// class: state, service line, provider, participant, address update and medical-profile
        /// update.
        /// </summary>
        private readonly int SELECT_STATE_REQUEST_CODE = 100;
        private readonly int SELECT_SERVICE_LINE_REQUEST_CODE = 150;
        private readonly int SELECT_PROVIDER_REQUEST_CODE = 200;
        private readonly int PARTICIPANT_DETAILS_REQUEST_CODE = 300;
        readonly int UPDATE_ADDRESS_CODE = 400;
        readonly int UPDATE_MEDICAL_PROFILE = 500;
        private const int PERMISSIONS_REQUEST_CODE = 600;
        private const int WRITE_EXTERNAL_STORAGE_PERMISSIONS_REQUEST_CODE = 700;
        private const int CAMERA_PERMISSIONS_REQUEST_CODE = 800;
        private const int MICROPHONE_PERMISSIONS_REQUEST_CODE = 900;
        /// <summary>
        /// Holds the sections revealed so far, in order. The bottom entry is whatever
        /// _currentContainer held when Setup ran (PATIENT by default), and after each
        /// Show*Container(true) the top equals _currentContainer. ValidateFields re-validates every
        /// entry, and BackupToContainer pops entries to go back.
        /// </summary>
        private Stack<ELEMENT_STATE> _elementStateStack = new Stack<ELEMENT_STATE>();
        /// <summary>
        /// The section most recently revealed. ShowNextContainer validates and advances from this
        /// value, so callers set it before clicking _btnContinueOrSave.
        /// </summary>
        private ELEMENT_STATE _currentContainer;
        public static string PackageName;

        private ScrollView _scrollViewScreen;
        private List<Patient> _patients;
        private Patient _selectedPatient;
        private Spinner _spnPatients;
        private SpinnerUtil _patientsUtil;
        private string _visitId;
        private TextSubTextView _location;
        private TextSubTextView _serviceLine;
        private TextSubTextView _provider;
        private TextView _providerLabel;
        private TextSubTextView _invite;
        private TextView _txtLastVisit;
        /// <summary>
        /// Seeds the date picker. It starts from the visit's stored last-visit date, or today when
        /// none is stored, and follows each date the user picks.
        /// </summary>
        private DateTime _optLastVisit;
        private TextView _phoneLabel;
        private EditTextUtil _phoneUtil;
        private EditText _txtPhone;
        /// <summary>
        /// Stays false until the first CheckVideoPermissions call. That call only asks for
        /// permissions, and every later call inspects what was granted and explains anything
        /// missing.
        /// </summary>
        private bool _initialPermissionsGranted = false;
        /// <summary>
        /// Set once SelectPatient accepts a patient. On a later selection it makes SelectPatient
        /// run ValidatePatient, so the spinner's error display is refreshed.
        /// </summary>
        private bool _patientHasBeenSelected;
        /// <summary>
        /// Finishes the page: its click handler checks the patient address and then calls
        /// OnSaveClick. _btnContinueOrSave, by contrast, only advances to the next section.
        /// </summary>
        private Button _btnSaveAndContinue;

        const int LastVisitDialogID = 0;
        private Button _btnContinueOrSave;
        /// <summary>
        /// These two flags are copied into _visit.VideoCapable and _visit.MicCapable by SaveData,
        /// so they must reflect the last permission check before saving.
        /// </summary>
        private bool _cameraPermissionAllowed = false;
        private bool _micPermissionAllowed = false;
        /// <summary>
        /// Remembered when a medical-profile update is launched, so that SetupPatients can find the
        /// same patient again when _selectedPatientProfileUpdated is set.
        /// </summary>
        private string _selectedPatientIdEncrypted;
        private string _selectedPatientProfilePictureUrl;
        private bool _selectedPatientProfileUpdated = false;

        /// <summary>
        /// Reports this page's position as the Patient value of EVisitSteps.
        /// </summary>
        public int Number { get => (int)EVisitSteps.Patient; }
        public bool Added { get; set; }

        private LinearLayout _llLocationContainer;
        private LinearLayout _llServiceLineContainer;
        private LinearLayout _llCommunicationMethodContainer;
        private LinearLayout _llProviderContainer;
        private LinearLayout _llLastVisitContainer;
        private LinearLayout _llPhoneNumberContainer;
        private LinearLayout _llInviteFamilyMemberContainer;
        private RadioGroup _rgCommunicationMethod;
        /// <summary>
        /// Set true only around the programmatic radio check in ContinueWithPhoneVisit. While it is
        /// true, the CheckedChange handler does not click _btnContinueOrSave itself.
        /// </summary>
        private bool _proceedWithPhoneVisitForVideoRequiredState;

        /// <summary>
        /// The numeric values follow the order in which sections appear. The CheckedChange handler
        /// in Setup compares values numerically against COMMUNICATION_METHOD, so new members must
        /// keep this order.
        /// </summary>
        private enum ELEMENT_STATE
        {
            PATIENT = 0,
            LOCATION = 1,
            SERVICE_LINE = 2,
            COMMUNICATION_METHOD = 3,
            PHONE_NUMBER = 4,
            PROVIDER = 5,
            LAST_VISIT = 6,
            INVITE_FAMILY_MEMBER = 7,
            SAVE_AND_CONTINUE = 8
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// The arguments are ignored. Because _initialPermissionsGranted is already true after the
        /// first request, this re-check takes the inspecting branch and alerts about whatever is
        /// still denied.
        /// </summary>
        public override void RequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            CheckVideoPermissions();
        }

        /// <summary>
        /// Return true if all video permissions are granted.
        /// </summary>
        private bool CheckVideoPermissions()
        {
            // Becomes true only when the first-call request reports full access, or when the later
            // check returns AllPermissions.
            bool hasAllPermissionsRequired = false;

            // First call: ask for the permissions and return what the request itself reports; no
            // alert is shown on this path.
            if (_initialPermissionsGranted == false)
            {
                _initialPermissionsGranted = true;
                hasAllPermissionsRequired = Util.Android.Cloned.PermissionManager.RequestNecessaryPermissions(Activity);
                _cameraPermissionAllowed = true;
                _micPermissionAllowed = true;
            }
            else
            { 
                // With no state chosen, it returns false without inspecting permissions or showing
                // an alert.
                if (_visit.CurrentState == null)
                {
                    return false;
                }

                // Picks the "video required" or "video optional" text variant for every alert
                // below. The same property decides which buttons AlertMessagesForPermissions
                // offers.
                var isVideoRequiredCantFallBackToPhone = _visit.CurrentServiceLine.IsVideoRequiredAndCannotFallBackToPhone;
                var permissionResponse = Util.Android.Cloned.PermissionManager.CheckPermissionAccess(Activity);
                // Each denied outcome records the two capability flags and shows an alert. Only
                // AllPermissions returns true from this branch, so callers in ShowNextContainer
                // and PostServiceLineSelection stop advancing on every other outcome.
                switch (permissionResponse)
                {
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.NoPermissions:
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleCameraMicStorageAccessDenied.t(Activity), 
                            isVideoRequiredCantFallBackToPhone ? Localize.TextCameraMicStorageVideoRequired.t(Activity) : Localize.TextCameraMicStorageVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.MicAndCameraPermissions:
                        _cameraPermissionAllowed = false;
                        _micPermissionAllowed = false;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleMicAndCameraAccessDenied.t(Activity),
                             isVideoRequiredCantFallBackToPhone ? Localize.TextMicAndCameraVideoRequired.t(Activity) : Localize.TextMicAndCameraVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.MicAndStoragePermissions:
                        _cameraPermissionAllowed = false;
                        _micPermissionAllowed = true;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleCameraAndStorageAccessDenied.t(Activity),
                            isVideoRequiredCantFallBackToPhone ? Localize.TextCameraAndStorageVideoRequired.t(Activity) : Localize.TextCameraAndStorageVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.CameraAndStoragePermissions:
                        _cameraPermissionAllowed = true;
                        _micPermissionAllowed = false;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleMicAndStorageAccessDenied.t(Activity),
                            isVideoRequiredCantFallBackToPhone ? Localize.TextMicAndStorageVideoRequired.t(Activity) : Localize.TextMicAndStorageVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.NoCameraPermissions:
                        _cameraPermissionAllowed = false;
                        _micPermissionAllowed = true;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleCameraAccessDenied.t(Activity),
                            isVideoRequiredCantFallBackToPhone ? Localize.TextCameraVideoRequired.t(Activity) : Localize.TextCameraVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.NoMicPermissions:
                        _cameraPermissionAllowed = true;
                        _micPermissionAllowed = false;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleMicrophoneRequired.t(Activity),
                            isVideoRequiredCantFallBackToPhone ? Localize.TextMicrophoneVideoRequired.t(Activity) : Localize.TextMicrophoneVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.NoStoragePermissions:
                        _cameraPermissionAllowed = true;
                        _micPermissionAllowed = true;
                        AlertMessagesForPermissions(Activity, Localize.AlertTitleStorageAccessDenied.t(Activity),
                            isVideoRequiredCantFallBackToPhone ? Localize.TextStorageVideoRequired.t(Activity) : Localize.TextStorageVideoOptional.t(Activity));
                        break;
                    case Util.Android.Cloned.PermissionManager.CheckPermissions.AllPermissions:
                        _cameraPermissionAllowed = true;
                        _micPermissionAllowed = true;
                        hasAllPermissionsRequired = true;
                        break;
                    default:
                        // An unlisted outcome is only logged; the method then returns false and no
                        // alert is shown.
                        Util.Common.Logging.Logger.Instance.Debug("Default case" + permissionResponse);
                        break;
                }
            }

            return hasAllPermissionsRequired;
        }

        /// <summary>
        /// Builds the denied-permission dialog. When video is required and a phone fallback isn't
        /// allowed, it offers only Settings and Cancel. Otherwise it also offers to continue as a
        /// phone visit.
        /// </summary>
        public void AlertMessagesForPermissions(Activity activity, string title, string videoMessage)
        {
            // Returning here keeps the two-button dialog from also falling through to the
            // three-button one below.
            if (_visit.CurrentServiceLine.IsVideoRequiredAndCannotFallBackToPhone)
            {
                Alert alert = new Alert(activity, title, videoMessage);
                alert.SetPositiveButton(GetString(Resource.String.text_settings), GoToSettings);
                alert.SetNegativeButton(GetString(Resource.String.action_cancel), OnCancel);
                alert.Show();
                return;
            }
            else if (_visit.CurrentServiceLine.IsVideoRequired)
            {
                // Appends a paragraph after a blank line. For example, a message "A" becomes "A",
                // an empty line, then the continue-with-phone text.
                videoMessage = string.Format("{0}\n\n{1}", videoMessage, Localize.TextVideoRequiredResourcesDeniedContinueWithPhoneVisit.t(Activity));
            }
            Alert alert2 = new Alert(activity, title, videoMessage);
            // Continuing with a phone visit goes through ContinueWithPhoneVisit, which moves the
            // wizard on without needing video permissions.
            alert2.SetPositiveButton(GetString(Resource.String.text_continue_with_phone_visit), ContinueWithPhoneVisit);
            alert2.SetNegativeButton(GetString(Resource.String.text_settings), GoToSettings);
            alert2.SetNeutralButton(GetString(Resource.String.action_cancel), OnCancel);
            alert2.Show();
        }

       

        /// <summary>
        /// Switches the visit to phone and moves the wizard to the phone-number section without
        /// waiting for another button tap.
        /// </summary>
        private void ContinueWithPhoneVisit()
        {
            // This is needed to stop a state change from triggering another call to this method.
            _proceedWithPhoneVisitForVideoRequiredState = true;
            _rgCommunicationMethod.Check(Resource.Id.rbPhone);
            _proceedWithPhoneVisitForVideoRequiredState = false;
            // Forces the current section to COMMUNICATION_METHOD, whatever was showing.
            // ShowNextContainer then validates the phone choice just made and reveals the
            // phone-number section.
            _currentContainer = ELEMENT_STATE.COMMUNICATION_METHOD;
            ShowNextContainer(this, EventArgs.Empty);
        }

        public void GoToSettings()
        {
            UIHelper.GoToSettings();
        }
        
        /// <summary>
        /// Returns to HomeActivity. With ClearTop and SingleTop, an existing HomeActivity on the
        /// back stack is reused, and the activities above it, including this wizard, are removed.
        /// Failures are only logged.
        /// </summary>
        public void OnCancel()
        {
            try
            {
                Intent intent = new Intent(Activity, typeof(HomeActivity));
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "onDismiss");
            }
        }

        /// <summary>
        /// Handles the answer from each picker or profile screen launched by this fragment. Most
        /// branches store the choice in _visit, update the matching field, back up to the changed
        /// section so later answers are cleared, and click _btnContinueOrSave to run
        /// ShowNextContainer again.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == SELECT_STATE_REQUEST_CODE && resultCode == (int)Result.Ok)
            {
                try
                {
                    // A missing intent or malformed JSON throws, and the catch below logs it;
                    // nothing in the visit changes in that case.
                    State selectedState = Newtonsoft.Json.JsonConvert.DeserializeObject<State>(data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_STATE));
                    // Picking the state that is already current does nothing, so the later
                    // sections and their answers survive.
                    if (_visit.CurrentState == null || selectedState.Id != _visit.CurrentState.Id)
                    {
                        // A coupon tied to the earlier choices is dropped on a state change,
                        // except for scheduled visits.
                        ClearCouponCodeIfNecessary();

                        _visit.CurrentState = selectedState;

                        _location.SetData(_visit.CurrentState.Name, string.Empty, true);

                        if (!_visit.IsScheduledVisit)
                        {
                            // OnClick opens the provider picker for the current state and service
                            // line, so an on-demand visit falls back to the next available
                            // provider. Scheduled visits keep their provider.
                            _visit.CurrentProvider = null;
                            _provider.SetData(Localize.TextNextAvailable.t(Activity), Localize.TextTapToSelectProvider.t(Activity), true);
                        }

                        // Backup so this selection gets cleared.
                        BackupToContainer(ELEMENT_STATE.LOCATION);

                        // If a method was checked, ClearCheck raises CheckedChange with id -1, and
                        // the handler in Setup sets _visit.CurrentCommunicationMethod to null.
                        _rgCommunicationMethod.ClearCheck();
                        // Runs ShowNextContainer from LOCATION. It validates the new state, then
                        // either refreshes the existing visit and fetches service lines or creates
                        // a visit request.
                        _btnContinueOrSave.PerformClick();
                    }
                }
                catch (Exception e)
                {
                    Util.Common.Logging.Logger.Instance.Error(e, "Failed getting selected state from intent");
                }
            }

            // This starts a separate if/else chain from the state branch above. The request codes
            // differ, so at most one branch does anything.
            if (requestCode == SELECT_SERVICE_LINE_REQUEST_CODE)
            {
                if (resultCode == (int)Result.Ok)
                {
                    try
                    {
                        // Check if go home request in EvisitActivity to be processed in SelectServiceLineActivity
                        if (data.GetBooleanExtra(ApplicationSession.EXTRA_LAUNCH_CORE_BH_VISIT_FROM_EVISIT_PATIENT_WIZARD, false))
                        {
                            Util.Common.Logging.Logger.Instance.Debug($"EvisitPatientFragment::OnActivityResult - Core BH Service Line selected, going home.");
                            // Go Home
                            Intent intent = new Intent(Activity, typeof(HomeActivity));
                            // The flag is passed on to HomeActivity, and ClearTop closes this
                            // wizard.
                            intent.PutExtra(ApplicationSession.EXTRA_LAUNCH_CORE_BH_VISIT_FROM_EVISIT_PATIENT_WIZARD, true);
                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        }
                        else
                        {
                            ServiceLine selectedServiceLine = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceLine>(data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_SERVICE_LINE));
                            // A different service line drops any coupon; re-choosing the same line
                            // keeps it.
                            if (_visit.CurrentServiceLineId != selectedServiceLine.Id)
                            {
                                ClearCouponCodeIfNecessary();
                            }

                            _visit.CurrentServiceLine = selectedServiceLine;
                            if (_visit.CurrentServiceLine != null)
                            {
                                _visit.CurrentServiceLineId = selectedServiceLine.Id;
                            }

                            _serviceLine.SetData(selectedServiceLine.DisplayName, string.Empty, true);
                            // The visit fee starts as the line's copay. ShowNextContainer replaces
                            // it with the copay from the benefits check when the line has RTE
                            // benefits.
                            _visit.CurrentVisitFee = selectedServiceLine.Copay;
                            _visit.CurrentReason = null;

                            if (!_visit.IsScheduledVisit)
                            {
                                _visit.CurrentProvider = null;
                                _provider.SetData(Localize.TextNextAvailable.t(Activity), Localize.TextTapToSelectProvider.t(Activity), true);
                            }

                            // Backup so this selection gets cleared.
                            BackupToContainer(ELEMENT_STATE.SERVICE_LINE);

                            _rgCommunicationMethod.ClearCheck();
                            _btnContinueOrSave.PerformClick();
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Common.Logging.Logger.Instance.Error(e, "Failed getting selected state from intent");
                    }
                }
            }
            else if (requestCode == SELECT_PROVIDER_REQUEST_CODE)
            {
                if (resultCode == (int)Result.Ok)
                {
                    string selectedProvider = data.GetStringExtra(ApplicationSession.EXTRA_VISIT_SELECTED_PROVIDER);

                    if (!string.IsNullOrWhiteSpace(selectedProvider))
                    {
                        Provider provider = Newtonsoft.Json.JsonConvert.DeserializeObject<Provider>(selectedProvider);
                        _visit.CurrentProvider = provider;
                        _provider.SetData(_visit.CurrentProvider.DisplayNameLong, _visit.CurrentProvider.SpecialtyNames, true);

                        // Before the visit exists on the server, the provider is kept only in
                        // _visit. Afterwards the change is sent in the background, and
                        // UpdateVisitProvider reports failures on the UI thread.
                        if (_visit.IsVisitCreated && _visit.CurrentProvider != null)
                        {
                            ThreadPool.QueueUserWorkItem(async state =>
                            {
                                await UpdateVisitProvider();
                            });
                        }
                    }
                }
            }
            else if (requestCode == PARTICIPANT_DETAILS_REQUEST_CODE)
            {
                if (resultCode == (int)Result.Ok)
                {
                    string invitedParticipantName = data.GetStringExtra(ApplicationSession.EXTRA_VISIT_INVITED_PARTICIPANT_NAME);
                    string invitedParticipantEmail = data.GetStringExtra(ApplicationSession.EXTRA_VISIT_INVITED_PARTICIPANT_EMAIL);

                    // A first invite creates the participant object, and later edits overwrite its
                    // name and email in place.
                    if (_visit.CurrentInvitedParticipant == null)
                    {
                        _visit.CurrentInvitedParticipant = new VisitParticipant();
                    }
                    _visit.CurrentInvitedParticipant.ParticipantName = invitedParticipantName;
                    _visit.CurrentInvitedParticipant.ParticipantEmail = invitedParticipantEmail;

                    _invite.SetData(invitedParticipantName, invitedParticipantEmail, true);
                }
            }
            else if (requestCode == UPDATE_ADDRESS_CODE)
            {
                if (resultCode == (int)Result.Ok)
                {
                    try
                    {
                        string patientDetailsJson = data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_DETAILS);

                        // This is true when the address screen was opened from the save button
                        // (CheckMissingPatientAddress is called with true there). That way the
                        // wizard can finish once the address is filled in.
                        bool continueWizardAfterUpdate = data.GetBooleanExtra(ApplicationSession.EXTRA_CONTINUE_WIZARD_AFTER_UPDATE, false);

                        if (!string.IsNullOrWhiteSpace(patientDetailsJson))
                        {
                            PatientContact details = Newtonsoft.Json.JsonConvert.DeserializeObject<PatientContact>(patientDetailsJson);
                            if (details != null)
                            {
                                // Matches on the encrypted patient id. If no patient matches,
                                // FindIndex gives -1, the indexer throws, and the catch below logs
                                // it.
                                int index = _patients.FindIndex(p => details.PatientIdEncrypted.Equals(p.PatientIdEncrypted));
                                _selectedPatient = _patients[index];

                                // For on-demand visits the patient's state is taken from the new
                                // address abbreviation. A scheduled visit keeps the state it was
                                // booked for.
                                if (_visit.IsScheduledVisit == false) {
                                    _selectedPatient.StateId = _visit.StateByAbbreviation(details.State).Id;
                                }

                                _selectedPatient.HasAddress = true;

                                if (continueWizardAfterUpdate)
                                {
                                    // Clicks the save button again. This time
                                    // CheckMissingPatientAddress passes, because HasAddress is now
                                    // true, so OnSaveClick runs.
                                    _btnSaveAndContinue.PerformClick();
                                }
                                else
                                {
                                    // Re-runs the patient gates with the now-complete address, as
                                    // if the patient had just been picked.
                                    SelectPatient(_selectedPatient);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Common.Logging.Logger.Instance.Error(e, "Failed updating patient details from intent");
                    }
                }
                else
                {
                    // A cancelled address update leaves the patient unusable: a lone patient exits
                    // to home, and otherwise the spinner returns to the placeholder.
                    ClearPatientOrCancel();
                }
            }
            else if (requestCode == UPDATE_MEDICAL_PROFILE)
            {
                if (resultCode == (int)Result.Ok)
                {
                    try
                    {
                        // Without this flag the profile counts as not updated, and the update
                        // prompt is shown again.
                        if (data.GetBooleanExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, false))
                        {
                            _selectedPatient.MustUpdateProfile = false;
                            _selectedPatient.HasAddress = true;
                            _selectedPatientProfileUpdated = true;

                            if (_visit.CurrentPatient == null)
                            {
                                _visit.CurrentPatient = _selectedPatient;
                            }

                            // The primary physician comes back only when the login settings
                            // require it. A missing extra sets it to null, and unreadable JSON is
                            // logged while the previous value is kept.
                            if (User.Instance._loginSettings.MandatoryPrimaryPhysicianCapture)
                            {
                                string selectedPcpJson = data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_PCP);
                                try
                                {
                                    _selectedPatient.PrimaryPhysician = selectedPcpJson != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<PrimaryCarePhysician>(selectedPcpJson) : null;
                                }
                                catch (Exception ex)
                                {
                                    Util.Common.Logging.Logger.Instance.Error(ex, "Unable to update primary care physician in visit wizard.");
                                }
                            }

                            // SelectPatient now passes the profile gate because MustUpdateProfile
                            // was cleared above. The click then advances from whichever section is
                            // current.
                            SelectPatient(_selectedPatient);
                            _btnContinueOrSave.PerformClick();

                            // If the patient still has no state here, one is taken from the
                            // patient's StateId. StateId.Value throws when there is none, and the
                            // outer catch logs it.
                            if (_visit.CurrentState == null)
                            {
                                _visit.CurrentState = _visit.StateById(_selectedPatient.StateId.Value);
                                _location.SetData(_visit.CurrentState == null ? Localize.TextSelectState.t(Activity) : _visit.CurrentState.Name, "", true);
                                // Reveals and pushes the location section so the state can be seen
                                // or chosen.
                                ShowLocationContainer(true);
                            }
                        }
                        else
                        {
                            MustUpdateProfile(_selectedPatient, _visit.IsScheduledVisit);
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Common.Logging.Logger.Instance.Error(e, "Failed updating patient medical profile info from intent");
                    }
                }
                else
                {
                    // Cancelling the update with only one patient re-opens the prompt, because
                    // there is no other patient to fall back to. With several patients the spinner
                    // returns to the placeholder at index 0.
                    if (_visit.Patients.Count == 1)
                    {
                        MustUpdateProfile(_selectedPatient, _visit.IsScheduledVisit);
                        return;
                    }

                    _spnPatients.SetSelection(0);
                }
            }
        }

        protected override int LayoutId { get => Resource.Layout.fragment_evisit_patient; }

        public override string FragmentName => "Patient Info";

        /// <summary>
        /// True when the visit's state abbreviation matches no known state, or matches one that is
        /// no longer supported. For example, an unknown abbreviation gives null and therefore true;
        /// a supported state gives false.
        /// </summary>
        private bool AllowStateSelection
        {
            get
            {
                State state = _visit.StateByAbbreviation(_visit.PatientVisit.VisitState);

                return state == null || !state.IsSupportedState;
            }
        }

        /// <summary>
        /// Builds the page. It finds the views, hooks up the listeners, fills fields from _visit,
        /// and sets up patients and the phone number. If a patient is already chosen, it then
        /// advances past the patient section.
        /// </summary>
        protected override void Setup()
        {
            // Seeds the stack with the starting section, PATIENT unless _currentContainer was set
            // earlier, so BackupToContainer(PATIENT) has an entry to stop at.
            _elementStateStack.Push(_currentContainer);
            _scrollViewScreen = _view.FindViewById<ScrollView>(Resource.Id.eV_patient_scroll_view);

            _btnContinueOrSave = _view.FindViewById<Button>(Resource.Id.eV_patient_save_button);

            // Removing the handler first keeps a repeated Setup from attaching ShowNextContainer
            // twice, which would advance two sections per click.
            _btnContinueOrSave.Click -= ShowNextContainer;
            _btnContinueOrSave.Click += ShowNextContainer;

            _llLocationContainer = _view.FindViewById<LinearLayout>(Resource.Id.llLocationContainer);
            _llServiceLineContainer = _view.FindViewById<LinearLayout>(Resource.Id.llServiceLineContainer);
            _llCommunicationMethodContainer = _view.FindViewById<LinearLayout>(Resource.Id.llCommunicationMethodContainer);
            _llProviderContainer = _view.FindViewById<LinearLayout>(Resource.Id.llProviderContainer);
            _llLastVisitContainer = _view.FindViewById<LinearLayout>(Resource.Id.llLastVisitContainer);
            _llPhoneNumberContainer = _view.FindViewById<LinearLayout>(Resource.Id.llPhoneNumberContainer);
            _llInviteFamilyMemberContainer = _view.FindViewById<LinearLayout>(Resource.Id.llInviteFamilyMemberContainer);

            _rgCommunicationMethod = _view.FindViewById<RadioGroup>(Resource.Id.rgCommunicationMethod);
            // Keeps _visit.CurrentCommunicationMethod in sync with the radio buttons. When the
            // user changes the method while later sections are open, it backs up to this section
            // and advances again.
            _rgCommunicationMethod.CheckedChange += (sender, e) =>
            {
                bool communicationMethodChanged = false;

                // An id of -1 means nothing is checked, which happens after ClearCheck.
                if (e.CheckedId != -1)
                {
                    switch (e.CheckedId)
                    {
                        case Resource.Id.rbPhone:
                            // The flag is true only for a real change, so tapping the
                            // already-selected button does not re-advance the wizard.
                            communicationMethodChanged = _visit.CurrentCommunicationMethod != DOL.Common.PatientVisit.COMMUNICATION_METHOD_PHONE;
                            _visit.CurrentCommunicationMethod = DOL.Common.PatientVisit.COMMUNICATION_METHOD_PHONE;
                            break;
                        case Resource.Id.rbVideo:
                            communicationMethodChanged = _visit.CurrentCommunicationMethod != DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO;
                            _visit.CurrentCommunicationMethod = DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO;
                            break;
                    }

                    // For example, with PHONE_NUMBER (4) showing, switching to video hides every
                    // section after COMMUNICATION_METHOD (3), so phone, provider and later
                    // sections are revisited for the new method.
                    if ((int)_currentContainer > (int)ELEMENT_STATE.COMMUNICATION_METHOD)
                    {
                        // Backup so this selection gets cleared.
                        BackupToContainer(ELEMENT_STATE.COMMUNICATION_METHOD);
                    }

                    // The click runs ShowNextContainer from COMMUNICATION_METHOD. For video this
                    // checks permissions first, and then the phone-number section is revealed.
                    if (communicationMethodChanged && !_proceedWithPhoneVisitForVideoRequiredState)
                    {
                        _btnContinueOrSave.PerformClick();
                    }
                }
                else
                {
                    _visit.CurrentCommunicationMethod = null;
                }
            };

            _patientHasBeenSelected = false;
            // The picker opens on the stored last-visit date, or on today when none is stored.
            _optLastVisit = _visit.CurrentLastDoctorVisitDate ?? DateTime.Today;

            _location = _view.FindViewById<TextSubTextView>(Resource.Id.tvLocationTextField);
            // For a scheduled visit in a supported state, the label shows the booked state. With
            // no state, or an unsupported one, it falls back to the select prompt when
            // CurrentState is null.
            if (_visit.IsScheduledVisit == true)
            {
                if (_visit.CurrentState == null || AllowStateSelection)
                {
                    _location.SetData(_visit.CurrentState == null ? Localize.TextSelectState.t(Activity) : _visit.CurrentState.Name, "", true);
                }
                else
                {
                    // The state is no longer supported. Schedule connect is not allowed.
                    _location.SetData(_visit.CurrentState.Name, "", true);
                }
            }
            else
            {
                _location.SetData(_visit.CurrentState == null ? Localize.TextSelectState.t(Activity) : _visit.CurrentState.Name, "", true);
            }
            // The location field is clickable for every visit type. The service-line field below
            // is clickable only for on-demand visits, because scheduled visits take their line
            // from GetServiceLines.
            _location.SetOnClickListener(this);

            _serviceLine = _view.FindViewById<TextSubTextView>(Resource.Id.tvServiceLineTextField);
            if (_visit.IsScheduledVisit == false)
            {
                _serviceLine.SetOnClickListener(this);
            }

            _provider = _view.FindViewById<TextSubTextView>(Resource.Id.tvProviderTextField);
            _providerLabel = _view.FindViewById<TextView>(Resource.Id.tvProviderLabel);

            VisitParticipant invitedParticipant = _visit.CurrentInvitedParticipant;

            _invite = _view.FindViewById<TextSubTextView>(Resource.Id.tvInviteTextField);

            if (invitedParticipant != null)
            {
                _invite.SetData(invitedParticipant.ParticipantName, invitedParticipant.ParticipantEmail, true);
            }
            else
            {
                // Placeholder text shown when nobody is invited. OnLongClick puts it back after an
                // invite is removed.
                _invite.SetData("Tap to Invite a Family Member", "", true);
            }
            _invite.SetOnClickListener(this);
            _invite.SetOnLongClickListener(this);

            SetupLastVisit();

            _btnSaveAndContinue = _view.FindViewById<Button>(Resource.Id.btnContinue);

            // Save order matters. Clearing focus from the phone field fires
            // OnPhoneNumber_FocusChanged, which stores the typed number in _visit before anything
            // is saved.
            _btnSaveAndContinue.Click += async (sender, e) =>
            {
                _txtPhone.ClearFocus();
                _btnSaveAndContinue.RequestFocus();
                // With no address on file, this shows the address alert and stops.
                // OnActivityResult clicks this button again once the address has been updated.
                if (CheckMissingPatientAddress(_visit.CurrentPatient, true))
                {
                    return;
                }

                await OnSaveClick(sender, e);
            };

            // Starts the background contact lookup. Its result is written to _txtPhone later on
            // the UI thread.
            GetUserContactInfo();
            SetupPatients();
            SetupPhoneNumber();
            // Set by SetupPatients when a patient was pre-selected or was the only one. The click
            // moves from PATIENT to the location section.
            if (_selectedPatient != null)
            {
                _btnContinueOrSave.PerformClick();
            }
        }

        /// <summary>
        /// Fills the patient spinner. An existing visit patient is the only entry, and that patient
        /// may be asked to update the profile. A lone patient is selected at once. A re-entry after
        /// a profile update picks that patient again. Otherwise the list starts with a blank
        /// placeholder followed by every patient.
        /// </summary>
        private void SetupPatients()
        {
            try
            {
                _patients = new List<Patient>();
                _selectedPatient = _visit.CurrentPatient;
                if (_selectedPatient != null)
                {
                    _patients.Add(_selectedPatient);
                    MustUpdateProfile(_selectedPatient, _visit.IsScheduledVisit);
                }
                else if (_visit.Patients.Count == 1)
                {
                    _patients.Add(_visit.Patients[0]);
                    // Simulates choosing position 0 of the one-entry list. Patient_ItemSelected
                    // doesn't click onward with a single entry, so the PerformClick at the end of
                    // Setup advances instead.
                    Patient_ItemSelected(this, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                }
                else
                {
                    if (_selectedPatientProfileUpdated)
                    {
                        // Finds the patient whose profile was just updated by the id saved in
                        // MustUpdateProfile. If none matches, Find returns null and the next steps
                        // fail into the catch below.
                        Patient selectedPatient = _visit.Patients.Find(x => x.PatientIdEncrypted.Equals(_selectedPatientIdEncrypted));
                        _patients.Add(selectedPatient);
                        Patient_ItemSelected(this, new AdapterView.ItemSelectedEventArgs(null, null, 0, 0));
                    }
                    else
                    {
                        // The blank entry at index 0 stands for "no patient". ClearPatientOrCancel
                        // returns the spinner to it.
                        _patients.Add(new Patient());
                        _patients.AddRange(_visit.Patients);
                    }
                }

                _spnPatients = _view.FindViewById<Spinner>(Resource.Id.eV_patient_dropdown);
                _spnPatients.Adapter = new PatientListAdapter(Activity, _patients);

                TextView spnPatientsError = _view.FindViewById<TextView>(Resource.Id.eV_patient_dropdown_error);
                _patientsUtil = new SpinnerUtil(_spnPatients, spnPatientsError);

                // The selection handler is attached only when no patient was picked above, so
                // spinners built around a fixed patient don't re-run selection.
                if (_selectedPatient == null)
                {
                    _spnPatients.ItemSelected += (sender, e) => Patient_ItemSelected(sender, e);
                }
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Setup patients failed");
            }
        }

        private void SetupLastVisit()
        {
            try
            {
                _txtLastVisit = _view.FindViewById<TextView>(Resource.Id.tvLastVisitTextField);

                if (_visit.CurrentLastDoctorVisitDate.HasValue)
                {
                    // Uses the current culture's short date pattern; ValidateLastVisit later
                    // validates this same text.
                    _txtLastVisit.Text = string.Format("{0:d}", _visit.CurrentLastDoctorVisitDate);
                }

                // Touch, not click, opens the picker; see OnTouch.
                _txtLastVisit.SetOnTouchListener(this);

                // Both the label and the field are removed from the layout when the last-visit
                // question is disabled for this visit.
                _view.FindViewById<TextView>(Resource.Id.tvLastVisitLabel).Visibility = _visit.IsLastDoctorVisitQuestionEnabled ? ViewStates.Visible : ViewStates.Gone;
                _view.FindViewById<EditText>(Resource.Id.tvLastVisitTextField).Visibility = _visit.IsLastDoctorVisitQuestionEnabled ? ViewStates.Visible : ViewStates.Gone;
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Error on last visit setup");
            }
        }

        private void ShowLastDoctorVisitDatePicker()
        {
            // DatePickerDialog months are zero-based, hence Month - 1.
            DatePickerDialog dialog = new DatePickerDialog(Context, OnLastVisitDateSet, _optLastVisit.Year, _optLastVisit.Month - 1, _optLastVisit.Day);
            dialog.SetTitle("Last Doctor Visit");
            dialog.Show();
            dialog.DatePicker.MaxDate = DateTime.Now.ToFileTime();
        }

        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.tvLocationTextField:
                    {
                        Intent intent = new Intent(Activity, typeof(SelectStateActivity));
                        // The picker receives the state list and the whole visit as JSON extras,
                        // and returns the chosen state as JSON under EXTRA_SELECTED_STATE.
                        intent.PutExtra(ApplicationSession.EXTRA_VISIT_STATE_LIST, Newtonsoft.Json.JsonConvert.SerializeObject(_visit.States));
                        intent.PutExtra(ApplicationSession.EXTRA_STATE_PATIENT_VISIT_ID, Newtonsoft.Json.JsonConvert.SerializeObject(_visit));
                        StartActivityForResult(intent, SELECT_STATE_REQUEST_CODE);
                        break;
                    }

                case Resource.Id.tvServiceLineTextField:
                    {
                        Intent intent = new Intent(Activity, typeof(SelectServiceLineActivity));
                        intent.PutExtra(ApplicationSession.EXTRA_VISIT_SERVICE_LINE_LIST, Newtonsoft.Json.JsonConvert.SerializeObject(_visit.ServiceLines));
                        intent.PutExtra(ApplicationSession.EXTRA_SERVICE_LINE_PATIENT_VISIT_ID, Newtonsoft.Json.JsonConvert.SerializeObject(_visit));
                        StartActivityForResult(intent, SELECT_SERVICE_LINE_REQUEST_CODE);
                        break;
                    }

                case Resource.Id.tvProviderTextField:
                    {
                        // Providers are chosen per state, so without a state only a toast is shown
                        // and no picker opens.
                        if (_visit.CurrentState == null)
                        {
                            Toast.MakeText(Context, Resource.String.viw_error_state, ToastLength.Long).Show();
                            break;
                        }

                        Intent intent = new Intent(Activity, typeof(SelectProviderActivity));

                        intent.PutExtra(ApplicationSession.EXTRA_VISIT_PROVIDER_STATE, _visit.CurrentState.Abbreviation);
                        // The picker also receives the current service line id, which fails if no
                        // line is chosen.
                        intent.PutExtra(ApplicationSession.EXTRA_VISIT_PROVIDER_SERVICE_LINE, _visit.CurrentServiceLine.Id);
                        StartActivityForResult(intent, SELECT_PROVIDER_REQUEST_CODE);

                        break;
                    }

                case Resource.Id.tvInviteTextField:
                    {
                        Intent intent = new Intent(Activity, typeof(ParticipantDetailsActivity));
                        // Passing the current participant lets the details screen edit it rather
                        // than start empty.
                        if (_visit.CurrentInvitedParticipant != null)
                        {
                            intent.PutExtra(ApplicationSession.EXTRA_VISIT_PARTICIPANT, Newtonsoft.Json.JsonConvert.SerializeObject(_visit.CurrentInvitedParticipant));
                        }
                        StartActivityForResult(intent, PARTICIPANT_DETAILS_REQUEST_CODE);
                        break;
                    }
            }
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            // Opens the picker when the finger lifts on the last-visit field. Returning true for
            // every touch consumes the event, so the field's own touch handling doesn't run.
            if (e.Action == MotionEventActions.Up && v == _txtLastVisit)
            {
                ShowLastDoctorVisitDatePicker();
            }

            return true;
        }

        private void OnLastVisitDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            try
            {
                // The date is stored in three places: the picker seed, the visible field and the
                // visit. It is then validated so an earlier error is cleared or a new one shown.
                _optLastVisit = e.Date;
                _txtLastVisit.Text = string.Format("{0:d}", _optLastVisit);

                _visit.CurrentLastDoctorVisitDate = e.Date;

                ValidateLastVisit();
            }
            catch (Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Set Last Visit date failed");
            }
        }

        /// <summary>
        /// Handles a spinner choice. It clears the coupon when the patient changes, runs the
        /// patient gates or clears everything for the placeholder, backs up to the patient section,
        /// and advances when a patient was accepted from a multi-entry list.
        /// </summary>
        private void Patient_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            try
            {
                _selectedPatient = _patients[e.Position];

                // The coupon is kept only when the same, real patient is chosen again. The
                // placeholder, a first choice or a different patient all clear it.
                if (_selectedPatient.PatientIdEncrypted == null || _visit.CurrentPatient == null || _selectedPatient.PatientIdEncrypted != _visit.CurrentPatient.PatientIdEncrypted)
                {
                    ClearCouponCodeIfNecessary();
                }

                if (_selectedPatient.PatientIdEncrypted != null)
                {
                    SelectPatient(_selectedPatient);
                }
                else
                {
                    // The placeholder resets every patient-dependent choice in _visit and in the
                    // fields.
                    _patientHasBeenSelected = false;
                    _selectedPatient = null;
                    ClearVisitInfoOnPatientSelected();
                    _visit.CurrentPatient = null;
                }
                // Hides every section after the patient, so the steps start again for the new
                // choice.
                BackupToContainer(ELEMENT_STATE.PATIENT);
                // CurrentPatient is set only if SelectPatient got past every gate. A patient
                // stopped by an alert doesn't advance the wizard.
                if (_visit.CurrentPatient != null && _patients.Count > 1)
                {
                    _btnContinueOrSave.PerformClick();
                }
            }
            catch (Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Error selecting patient");
            }
        }

        /// <summary>
        /// Returns true as soon as the alert is shown, without waiting for the user. The OK action
        /// opens the details screen, and its answer comes back under UPDATE_ADDRESS_CODE.
        /// </summary>
        private bool CheckMissingPatientAddress(Patient patient, bool continueAfterUpdate = false)
        {
            bool missingAddress = false;
            if (patient.HasAddress == false)
            {
                MessageAlert.ShowAlertOk(Activity, Localize.AlertTitleCheckForAddress.t(Activity), Localize.TextCheckForAddressMessage.t(Activity), () =>
                {
                    // The patient counts as a dependent when it isn't the logged-in user's own
                    // patient record.
                    Intent intent = new Intent(Activity, typeof(PatientDetailsActivity))
                        .PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted)
                        .PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patient.PatientIdEncrypted)
                        .PutExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL, patient.ProfilePictureUrl)
                        .PutExtra(ApplicationSession.EXTRA_CHECK_FOR_ADDRESS, true)
                        .PutExtra(ApplicationSession.EXTRA_CONTINUE_WIZARD_AFTER_UPDATE, continueAfterUpdate);
                    StartActivityForResult(intent, UPDATE_ADDRESS_CODE);
                });
                missingAddress = true;
            }

            return missingAddress;
        }

        /// <summary>
        /// Called without awaiting from SelectPatient. It checks core services only for users with
        /// no missing forms and no core services yet, and logs in to the SDK only if the check
        /// succeeds and the user now has them.
        /// </summary>
        private async void CheckDorvoraCoreServices()
        {
            if (User.Instance.IsMissingPatientForms == false && User.Instance.HasCoreServices == false)
            {
                var response = await PatientDetails.VerifyCoreServices();

                if (response.Successful && User.Instance.HasCoreServices)
                {
                    CoreSDKManager.Instance.LoginWithToken(Activity, response.DorvoraCoreServices.EncryptedRSAString, OnSDKLoginComplete);
                }
            }
        }

        /// <summary>
        /// A failed SDK login is reported and logged but doesn't stop the wizard.
        /// </summary>
        private void OnSDKLoginComplete(bool completed, int code, string error)
        {
            // Handle when we are done. We will not enable core services for failure, but will complete the wizard.
            if (completed)
            {
                Util.Common.Logging.Logger.Instance.Debug($"SDK login complete in visit wizard");
                return;
            }

            // Errors while reporting to the SDK are discarded so that the local log call below
            // still runs.
            try
            {
                var parameters = new Dictionary<string, string>();
                parameters.Add("Method", "OnSDKLoginComplete");
                parameters.Add("Error Code", code.ToString());
                parameters.Add("Error Message", error);

                CoreSDKManager.Instance.LogSDKError("Login to core mobile sdk failed", "error", parameters);
            }
            catch (Exception)
            {
            }

            Util.Common.Logging.Logger.Instance.Error("SDK login failed: {0} in visit wizard", error);
        }

        /// <summary>
        /// Puts a patient through fixed gates, in order: adult dependent, eligibility, active
        /// visit, profile update. Any one of them shows an alert and stops. A patient who passes is
        /// stored in _visit, the server visit is refreshed, and on-demand choices are cleared. The
        /// state is then derived from the patient, or else from the user's own patient record.
        /// </summary>
        private void SelectPatient(Patient patient)
        {
            // eVisit appt should fail if the requesting user of the eVisit app tries to select either the dependent, child, or spouse. 
            //Show alert, takes them back to select patient screen.
            string pronoun;
            // Fills the third placeholder of the adult-dependent text. For example, Gender "F"
            // gives "her", and any value other than "M" or "F" gives "their".
            if (patient.Gender == "M")
                pronoun = "his";
            else if (patient.Gender == "F")
                pronoun = "her";
            else
                pronoun = "their";

            var adultDepTitle = Localize.AlertTitleAdultDependent.t(Activity);
            var adultDepMessage = Localize.TextAdultDependent.t(Activity);
            // The adult-dependent message is formatted before the check because {0}, {1} and {2}
            // take first name, last name and pronoun.
            adultDepMessage = string.Format(adultDepMessage, patient.FirstName, patient.LastName, pronoun);

            if (patient.IsAdultDependent)
            {
                MessageAlert.ShowAlertOk(Activity, adultDepTitle, adultDepMessage, () => ClearPatientOrCancel());
                return;
            }

            var cerTitle = Localize.AlertTitleDependentIneligible.t(Activity);
            var cerMessage = Localize.TextDependentIneligible.t(Activity);
            cerMessage = string.Format(cerMessage, patient.FirstName, patient.LastName);

            if (!patient.IsEligible)
            {
                MessageAlert.ShowAlertOk(Activity, cerTitle, cerMessage, () => ClearPatientOrCancel());
                return;
            }

            var cerActiveVisitTitle = Localize.AlertTitleCheckActiveVisit.t(Activity);
            var cerActiveVisitMessage = string.Format(Localize.TextCheckActiveVisit.t(Activity), patient.FirstName, patient.LastName);

            // A patient with an active visit can't start another one here. The user may resume the
            // existing visit or pick someone else.
            if (string.IsNullOrWhiteSpace(patient.ActiveVisitIdEncrypted) == false)
            {
                // When visits are limited to the requesting person, only the user who requested
                // the active visit may resume it; others are told and sent back.
                if (_visit.LimitVisitsToRequestingPerson && User.Instance.UserIdEncrypted != patient.RequestingUserIdEncrypted)
                {
                    MessageAlert.ShowAlertOk(Activity, Localize.AlertTitleActiveEvisit.t(Activity), string.Format(Localize.TextActiveVisitWithDifferentRequester.t(Activity), patient.DisplayName), () => ClearPatientOrCancel());
                    return;
                }

                Alert resumeDialog = new Alert(Activity, cerActiveVisitTitle, cerActiveVisitMessage);
                resumeDialog.SetPositiveButton(this.GetString(Resource.String.text_yes), () =>
                {
                    // The active visit is looked up in the user's cached list. If it isn't found,
                    // Yes does nothing and the dialog just closes.
                    PatientVisit pv = User.Instance.ActiveVisitById(patient.ActiveVisitIdEncrypted);

                    if (pv != null)
                    {
                        Activity.RunOnUiThread(async () =>
                        {
                            await UIHelper.StartEvisit(Activity, pv);
                            Activity.Finish();
                        });
                    }
                });
                resumeDialog.SetNegativeButton(this.GetString(Resource.String.text_no), () => ClearPatientOrCancel());
                resumeDialog.Show();

                return;
            }

            // Stops here while the update prompt is shown. The prompt's answer returns through
            // UPDATE_MEDICAL_PROFILE and calls SelectPatient again.
            if (MustUpdateProfile(patient, _visit.IsScheduledVisit))
            {
                return;
            }

            CheckDorvoraCoreServices();


            var cerScheduledVisitMessageWarning = string.Format(Localize.TextScheduledVisitWarningPeriod.t(Activity), patient.FirstName, patient.LastName);
            var cerScheduledVisitMessageConnect = string.Format(Localize.TextScheduledVisitConnectPeriod.t(Activity), patient.FirstName, patient.LastName);

            // Notices about the patient's own scheduled visits are shown only when starting an
            // on-demand visit. These dialogs don't stop the method, so the patient is still set
            // below while they are open.
            if (!(_visit.IsScheduledVisit))
            {
                // A scheduled visit in its connect window, with the visit flag on, offers to join
                // it from HomeActivity; No closes the wizard.
                if (patient.ScheduledVisitIdEncrypted != null && _visit.DisplayMessageForScheduledVisitConnectPeriod == true)
                {
                    Alert scheduledVisitDialogConnect = new Alert(Activity, Localize.AlertTitleScheduledVisit.t(Activity), cerScheduledVisitMessageConnect);
                    scheduledVisitDialogConnect.SetPositiveButton(Localize.ButtonConnectSmall.t(Activity), () =>
                    {
                        try
                        {
                            Intent intent = new Intent(Activity, typeof(HomeActivity));
                            intent.PutExtra(ApplicationSession.EXTRA_CONNECT_SCHEDULE_VISIT_FROM_EVISIT_PATIENT_WIZARD, patient.ScheduledVisitIdEncrypted);
                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                            StartActivity(intent);
                        }
                        catch (Exception ex)
                        {
                            Util.Common.Logging.Logger.Instance.Error(ex, "Open Schedule visit from visit wizard failed");
                        }
                    });
                    scheduledVisitDialogConnect.SetNegativeButton(this.GetString(Resource.String.text_no), () => Activity.Finish());
                    scheduledVisitDialogConnect.Show();
                }
                else if (patient.HasUpcomingScheduledVisit != null)
                {
                    if (patient.HasUpcomingScheduledVisit == true && _visit.DisplayMessageForScheduledVisitWarningPeriod == true) {
                        Alert scheduledVisitDialogWarning = new Alert(Activity, Localize.AlertTitleScheduledVisit.t(Activity), cerScheduledVisitMessageWarning);
                        // OK only closes the notice and the wizard continues; No finishes the
                        // activity.
                        scheduledVisitDialogWarning.SetPositiveButton(this.GetString(Resource.String.text_ok), () =>
                        {
                            return;
                        });
                        scheduledVisitDialogWarning.SetNegativeButton(this.GetString(Resource.String.text_no), () => Activity.Finish());
                        scheduledVisitDialogWarning.Show();
                    }
                    
                }
            }
            
            // Only a second or later accepted patient triggers validation, which refreshes the
            // spinner's validation display.
            if (_patientHasBeenSelected)
            {
                this.ValidatePatient();
            }

            _patientHasBeenSelected = true;
            _visit.CurrentPatient = patient;
            // When the visit already exists on the server, an UpdateVisitRequest is posted under a
            // progress view. The posted lambda isn't awaited here.
            if (_visit.PatientVisit != null)
            {
                ServiceResponse response = null;
                Activity.RunOnUiThread(async () =>
                {
                    using (var progress = new ProgressView(Activity, GetString(Resource.String.progress_title_updating_visit), GetString(Resource.String.progress_message_checking_visit_status)))
                    {
                        response = await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
                    }
                });
            }



            // On-demand visits reset every earlier choice, including the state, which is derived
            // again just below. Scheduled visits keep their booked details.
            if (_visit.IsScheduledVisit == false)
            {
                ClearVisitInfoOnPatientSelected();
            }

            if (patient.StateId.HasValue)
            {
                _visit.CurrentState = _visit.StateById(patient.StateId.Value);
            }
            else if (_visit.UserPatient != null)
            {
                // As we added the StateId for a Patient object when the eVisit is opened for the first time. 
                //We need to reset this so the Patient object causes the State properties for the Patient object to exist in this case. A possible hack for the time being.
                if (_visit.UserPatient.StateId.HasValue)
                {
                    _visit.CurrentState = _visit.StateById(_visit.UserPatient.StateId.Value);
                }
            }
            // Visit state relocation: a state that is no longer supported must be chosen again
            if (_visit.CurrentState != null && _visit.CurrentState.IsSupportedState == false)
            {
                _visit.CurrentState = null;
            }
            _location.SetData(_visit.CurrentState == null ? Localize.TextSelectState.t(Activity) : _visit.CurrentState.Name, string.Empty, true);
            // The minor-patient notice is informational only; the patient stays selected.
            if (patient.Is18 == false)
            {
                MessageAlert.ShowAlertOk(Activity, Localize.AlertTitleMinorPatient.t(Activity), Localize.TextMinorPatientConfirmation.t(Activity));
            }
        }

        /// <summary>
        /// Clears every visit choice that depends on the patient, along with the last-visit field
        /// and the radio buttons. ClearCheck fires CheckedChange with -1 when a method was checked.
        /// </summary>
        private void ClearVisitInfoOnPatientSelected()
        {
            _visit.CurrentState = null;
            _visit.CurrentServiceLine = null;
            _visit.CurrentReason = null;
            _visit.CurrentPatientDetails = null;
            _visit.CurrentInvitedParticipant = null;
            _visit.CurrentLastDoctorVisitDate = null;
            _visit.CurrentCommunicationMethod = null;
            _visit.CurrentVisitFee = null;

            _txtLastVisit.Text = null;
            _rgCommunicationMethod.ClearCheck();
        }

        /// <summary>
        /// Returns true when the patient must update the profile and the prompt has been shown;
        /// callers then stop. Update opens the details screen, with the answer handled under
        /// UPDATE_MEDICAL_PROFILE. No exits to home for scheduled visits, and otherwise clears the
        /// patient choice or exits.
        /// </summary>
        private bool MustUpdateProfile(Patient patient, bool isScheduledVisit)
        {
            string title = Localize.TitleUpdateMedicalProfile.t(Activity);
            string message = string.Empty;
            // Message precedence: the patient's own message first, then the physician-capture
            // variant when settings require it, then the plain text formatted with first and last
            // name.
            if (!string.IsNullOrEmpty(patient.PatientMustUpdateProfileMessage))
            {
                message = patient.PatientMustUpdateProfileMessage;
            }
            else
            {
                if (User.Instance._loginSettings.MandatoryPrimaryPhysicianCapture)
                {
                    message = string.Format(Localize.TextUpdateMedicalProfileWithPcp.t(Activity), patient.FirstName, patient.LastName);
                }
                else
                {
                    message = string.Format(Localize.TextUpdateMedicalProfile.t(Activity), patient.FirstName, patient.LastName);
                }
            }

            if (patient != null && patient.MustUpdateProfile)
            {
                Alert dialog = new Alert(Activity, title, message);
                dialog.SetPositiveButton(GetString(Resource.String.text_update), () =>
                {
                    try
                    {
                        // Stored in fields so that SetupPatients can locate this patient after the
                        // update.
                        _selectedPatientIdEncrypted = patient.PatientIdEncrypted;
                        _selectedPatientProfilePictureUrl = patient.ProfilePictureUrl;
                        Intent intent = new Intent(Activity, typeof(PatientDetailsActivity))
                            .PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, true)
                            .PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _selectedPatientIdEncrypted)
                            .PutExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL, _selectedPatientProfilePictureUrl)
                            .PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, true)
                            .PutExtra(ApplicationSession.EXTRA_IS_CHILD, !patient.Is18)
                            .PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted);

                        StartActivityForResult(intent, UPDATE_MEDICAL_PROFILE);
                    }
                    catch (Exception e)
                    {
                        Util.Common.Logging.Logger.Instance.Error(e, "Open Schedule visit from visit wizard failed");
                    }
                });

                if (isScheduledVisit)
                {
                    dialog.SetNegativeButton(this.GetString(Resource.String.text_no), () => OnCancel());
                }
                else
                {
                    dialog.SetNegativeButton(this.GetString(Resource.String.text_no), () => ClearPatientOrCancel());
                }

                dialog.Show();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Wires the phone field to its error and format views through EditTextUtil, stores the
        /// number on every focus change, and attaches PhoneNumberTextWatcher for input formatting.
        /// </summary>
        private void SetupPhoneNumber()
        {
            try
            {
                _phoneLabel = _view.FindViewById<TextView>(Resource.Id.tvPhoneLabel);
                TextView phoneError = _view.FindViewById<TextView>(Resource.Id.tvPhoneError);
                _txtPhone = _view.FindViewById<EditText>(Resource.Id.tvPhoneTextField);
                TextView phoneFormat = _view.FindViewById<TextView>(Resource.Id.tvPhoneFormat);
                _phoneUtil = new EditTextUtil(_txtPhone, phoneError, phoneFormat);

                // Removing before adding keeps a repeated setup from attaching the focus handler
                // twice.
                _txtPhone.FocusChange -= OnPhoneNumber_FocusChanged;
                _txtPhone.FocusChange += OnPhoneNumber_FocusChanged;

                _txtPhone.AddTextChangedListener(new HelperUtilities.PhoneNumberTextWatcher());
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Error on phone setup");
            }
        }

        /// <summary>
        /// Sends the user to HomeActivity with this visit's id so it can be rescheduled. It is
        /// reached from the licence check in SaveData.
        /// </summary>
        private void Reschedule()
        {
            try
            {
                Intent intent = new Intent(Activity, typeof(HomeActivity));
                intent.PutExtra(ApplicationSession.EXTRA_RESCHEDULE_PATIENT_VISIT_ID_ENCRYPTED, _visit.PatientVisit.PatientVisitIdEncrypted);
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(intent);

                Util.Common.Logging.Logger.Instance.Info("Reschedule Clicked");
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Reschedule eVisit from visit wizard failed");
            }
        }

        /// <summary>
        /// Final save of the page. It records the permission-based capabilities, and for an
        /// existing visit it sends them and (for scheduled visits) checks the provider's licence
        /// before saving the visit request. Any exception returns false.
        /// </summary>
        protected override async Task<bool> SaveData()
        {
            try
            {
                _visit.VideoCapable = _cameraPermissionAllowed;
                _visit.MicCapable = _micPermissionAllowed;
                if (_visit.IsVisitCreated)
                {
                    // The hardware update runs in an async lambda that SaveData doesn't await.
                    // SaveVisitData below may therefore start before that update finishes.
                    Activity.RunOnUiThread(async () =>
                    {
                        using (var progress = new ProgressView(Activity, GetString(Resource.String.update_hardware_availability_message)))
                        {
                            await Visit.UpdateHardwareCapabilities(_visit.PatientVisit.PatientVisitIdEncrypted, VideoManager.VideoPlatformVersion, _visit.MicCapable, true, _visit.VideoCapable);
                        }

                        if (_visit.PatientVisit != null)
                        {
                            _visit.PatientVisit.CommunicationMethod = _visit.CurrentCommunicationMethod;
                        }
                    });


                    // A provider not licensed for the chosen state stops the save; the check's
                    // callback offers Reschedule.
                    if (_visit.IsScheduledVisit == true)
                    {
                        if (!UIHelper.VerifyProviderIsLicensedForStates(Activity, _visit, _visit.CurrentState, _visit.IgnoreStateLicense, () => {
                            Reschedule();
                        }))
                        {
                            return false;
                        }
                    }

                    return await SaveVisitData();
                }

                return await SaveVisitData();
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Error performing save");
                return false;
            }
        }

        /// <summary>
        /// Loads the user's contact info on the thread pool. It fills the visit's contact number
        /// only when none has been entered, so a typed number isn't overwritten. The formatted
        /// number is then put into the field on the UI thread.
        /// </summary>
        private void GetUserContactInfo()
        {
            ThreadPool.QueueUserWorkItem(async a =>
            {
                try
                {
                    if (_visit != null && _visit.UserPatient != null)
                    {
                        var patientDetails = new PatientDetails();
                        var response = await patientDetails.ContactInfo(_visit.UserPatient.PatientIdEncrypted);

                        if (response.Successful)
                        {
                            _visit.UserContact = patientDetails.PatientContact;

                            if (_visit.UserContact != null)
                            {
                                if (string.IsNullOrWhiteSpace(_visit.CurrentContactNumber))
                                {
                                    _visit.CurrentContactNumber = _visit.UserContact.PrimaryPhoneNumber;
                                }

                                Activity.RunOnUiThread(() =>
                                {
                                    _txtPhone.Text = CommonFieldValidator.ParsePhoneNumber(_visit.CurrentContactNumber);
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Util.Common.Logging.Logger.Instance.Error(e, "Error loading patient contact info");
                }
            });
        }

        private async Task UpdateVisitPatient()
        {
            // A missing height or weight is sent as 0.
            int height = _visit.CurrentHeight ?? 0;
            int weight = _visit.CurrentWeight ?? 0;
            var response = await Visit.UpdatePatient(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.CurrentPatient.PatientIdEncrypted, height, weight);

            if (response.Successful)
            {
                Util.Common.Logging.Logger.Instance.Info("Updated visit patient, height, and weight ({0} - {1},{2})", _visit.CurrentPatient.DisplayName, height, weight);
            }
            else
            {
                Activity.RunOnUiThread(() =>
                {
                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_update_visit_stay_and_review, response.Messages);
                });
            }
        }

        private async Task UpdateVisitProvider()
        {
            // A null provider sends a null id, which is logged as "(first available)".
            var response = await Visit.UpdateProvider(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.CurrentProvider == null ? null : _visit.CurrentProvider.ProviderIdEncrypted);

            if (response.Successful)
            {
                Util.Common.Logging.Logger.Instance.Info("Updated visit provider to {0}", (_visit.CurrentProvider == null ? "(first available)" : _visit.CurrentProvider.DisplayNameShort));
            }
            else
            {
                Activity.RunOnUiThread(() =>
                {
                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_update_visit_stay_and_review, response.Messages);
                });
            }
        }

        /// <summary>
        /// Sends the current contact number for the existing visit. A failed response is shown on
        /// the UI thread, and exceptions are only logged because this runs on the thread pool.
        /// </summary>
        private async Task UpdateVisitContactNumber()
        {
            try
            {
                var response = await _visit.UpdatePhoneNumber(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.CurrentContactNumber);

                if (response.Successful)
                {
                    Util.Common.Logging.Logger.Instance.Info("Updated visit number to {0}", _visit.CurrentContactNumber);
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_update_visit_stay_and_review, response.Messages);
                    });
                }
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "EvisitPatientFramgnet::UpdateVisitContactNumber Exception");
            }
        }

        /// <summary>
        /// Validates every section on the stack, not just the current one. It shows one toast when
        /// any is invalid.
        /// </summary>
        protected override bool ValidateFields()
        {
            try
            {
                bool containersValid = true;
                foreach (ELEMENT_STATE state in _elementStateStack)
                {
                    // The &= operator on bool doesn't short-circuit. Every section's validator
                    // therefore runs and shows its own error, even after one has failed.
                    containersValid &= IsCurrentContainerValid(state);
                }

                if (!containersValid)
                {
                    Toast.MakeText(Activity, Resource.String.evisit_correct_field_errors_before_proceeding, ToastLength.Long).Show();
                }

                return containersValid;
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Validate fields failed");

                return false;
            }
        }

        /// <summary>
        /// Runs on both focus gain and focus loss. Each time, the field text is copied into the
        /// visit, and for an existing visit it is also sent to the server in the background.
        /// </summary>
        private void OnPhoneNumber_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            try
            {
                _visit.CurrentContactNumber = _txtPhone.Text;

                if (_visit.IsVisitCreated)
                {
                    ThreadPool.QueueUserWorkItem(async state =>
                    {
                        await UpdateVisitContactNumber();
                    });
                }
            }
            catch (Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Error on phone number focus changed");
            }
        }

        private bool ValidatePhoneNumber()
        {
            try
            {
                ValidationContainer validation = Visit.ValidatePhoneNumber(_txtPhone.Text, false);
                return _phoneUtil.DisplayValidation(validation);
            }
            catch (Exception ex)
            {
                Util.Common.Logging.Logger.Instance.Error(ex, "Error validating phone number");
                return false;
            }
        }

        /// <summary>
        /// With no patient, shows the "not selected" message under the spinner. Otherwise it passes
        /// an empty ValidationContainer to the spinner's validation display.
        /// </summary>
        private bool ValidatePatient()
        {
            try
            {
                if (_selectedPatient == null)
                {
                    return _patientsUtil.DisplayValidation("validation_patient_not_selected");
                }

                ValidationContainer validation = new ValidationContainer();
                return _patientsUtil.DisplayValidation(validation);
            }
            catch (Exception e)
            {
                Util.Common.Logging.Logger.Instance.Error(e, "Error validating patient");
                return false;
            }
        }

        private bool ValidateLocation()
        {
            if (_visit.CurrentState == null)
            {
                Toast.MakeText(Activity, Resource.String.viw_error_state, ToastLength.Long).Show();
                return false;
            }

            return true;
        }

        private bool ValidateServiceLine()
        {
            if (_visit.CurrentServiceLine == null)
            {
                Toast.MakeText(Activity, Resource.String.viw_error_service_line, ToastLength.Long).Show();
                return false;
            }

            return true;
        }

        private bool ValidateCommunicationMethod()
        {
            if (_visit.CurrentCommunicationMethod == null)
            {
                Toast.MakeText(Activity, Resource.String.viw_error_communication_method, ToastLength.Long).Show();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the text shown in the field, not _optLastVisit. On failure it focuses the
        /// field so the error is visible.
        /// </summary>
        private bool ValidateLastVisit()
        {
            ValidationContainer validation = Visit.ValidateLastDoctorVisit(_txtLastVisit.Text);

            if (!UIHelper.DisplayValidationError(Activity, _txtLastVisit, validation))
            {
                _txtLastVisit.RequestFocus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides sections back to the target, which must be on the stack or Peek throws once the
        /// stack is empty. For example, with stack PATIENT, LOCATION, SERVICE_LINE,
        /// COMMUNICATION_METHOD and target LOCATION, it hides COMMUNICATION_METHOD, then
        /// SERVICE_LINE, popping both. LOCATION stays on the stack as current and visible.
        /// </summary>
        private void BackupToContainer(ELEMENT_STATE elementStateToBackup)
        {
            while (_currentContainer != elementStateToBackup)
            {
                HideContainer(_currentContainer);
                _currentContainer = _elementStateStack.Peek();
                if (_currentContainer != elementStateToBackup)
                {
                    _elementStateStack.Pop();
                }
            }
        }

        /// <summary>
        /// PATIENT and SAVE_AND_CONTINUE have no case, so the patient spinner is never hidden here.
        /// </summary>
        private void HideContainer(ELEMENT_STATE elementState)
        {
            switch (elementState)
            {
                case ELEMENT_STATE.LOCATION:
                    ShowLocationContainer(false);
                    break;
                case ELEMENT_STATE.SERVICE_LINE:
                    ShowServiceLinesContainer(false);
                    break;
                case ELEMENT_STATE.COMMUNICATION_METHOD:
                    ShowCommunicationMethodContainer(false);
                    break;
                case ELEMENT_STATE.PHONE_NUMBER:
                    ShowPhoneNumberContainer(false);
                    break;
                case ELEMENT_STATE.PROVIDER:
                    ShowProviderContainer(false);
                    break;
                case ELEMENT_STATE.LAST_VISIT:
                    ShowLastVisitContainer(false);
                    break;
                case ELEMENT_STATE.INVITE_FAMILY_MEMBER:
                    ShowInviteFamilyMemberContainer(false);
                    break;
            }
        }

        /// <summary>
        /// The wizard's state machine, run by each click of _btnContinueOrSave. If the current
        /// section validates, it reveals the next one or calls the server first. The order is
        /// patient, location, service line, method, phone, then provider, last visit and invite as
        /// the visit allows, ending with a click on save.
        /// </summary>
        private void ShowNextContainer(object sender, EventArgs e)
        {
            if (IsCurrentContainerValid(_currentContainer))
            {
                switch (_currentContainer)
                {
                    case ELEMENT_STATE.PATIENT:
                        {
                            ShowLocationContainer(true);
                            break;
                        }

                    case ELEMENT_STATE.LOCATION:
                        {
                            // An existing visit is refreshed and its service lines re-read.
                            // Otherwise VisitRequests creates an on-demand visit request for this
                            // patient and state.
                            if (_visit.IsVisitCreated)
                            {
                                ServiceResponse response = new ServiceResponse();
                                Activity.RunOnUiThread(async () =>
                                {
                                    using (var progress = new ProgressView(Activity, GetString(Resource.String.update_hardware_availability_message)))
                                    {
                                        response = await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
                                    }
                                    if (response.Successful)
                                    {
                                        GetServiceLines();
                                    }
                                });
                            }
                            else
                            {
                                VisitRequests(_visit.CurrentPatient.PatientIdEncrypted, _visit.CurrentState.Id, Visit.ONDEMAND_VISIT);
                            }
                        }

                        break;

                    case ELEMENT_STATE.SERVICE_LINE:
                        {
                            // Without a visit or a chosen line nothing happens, and the wizard
                            // stays on this section.
                            if (_visit.PatientVisit != null && _visit.CurrentServiceLine != null)
                            {
                                // Lines with RTE benefits are checked on the server first. The
                                // returned copay replaces the visit fee, and a failure shows the
                                // error and stops before the next section.
                                if (_visit.CurrentServiceLine.HasRteBenefits)
                                {
                                    Activity.RunOnUiThread(async () =>
                                    {
                                        ProgressView progress = new ProgressView(Activity, Localize.ProgressTitleCheckingRteBenefits.t(Activity), Localize.TextPleaseWait.t(Activity));
                                        Util.Common.Logging.Logger.Instance.Debug(("Calling service lines with RTE with service line id = " + _visit.CurrentServiceLineId));
                                        var response = await _visit.UpdateServiceLineWithRTE(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.CurrentServiceLineId);
                                
                                        progress.Stop();
                                     
                                        if (response.Successful)
                                        {
                                            _visit.CurrentVisitFee = response.Copay;
                                            PostServiceLineSelection();
                                        }
                                        else
                                        {
                                            MessageAlert.ShowAlertOKForErrorCode(Activity, Localize.ErrorTitleRteBenefits.t(Activity), response.Messages);
                                        }
                                    
                                    });
                                }
                                else
                                {
                                    PostServiceLineSelection();
                                }
                            }
                        }

                        break;

                    case ELEMENT_STATE.COMMUNICATION_METHOD:
                        if (DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO == _visit.CurrentCommunicationMethod)
                        {
                            // Without every permission the wizard stays on this section. The alert
                            // from CheckVideoPermissions lets the user open settings, cancel, or
                            // continue by phone.
                            if (!CheckVideoPermissions()) break;

                            ShowPhoneNumberContainer(true);
                        }
                        else
                        {
                            ShowPhoneNumberContainer(true);
                        }
                        break;

                    case ELEMENT_STATE.PHONE_NUMBER:
                        {
                            // The provider section appears when the service line allows choosing a
                            // provider, or for scheduled visits. Otherwise the wizard skips to the
                            // last-visit question, the invite (video only) or the final save.
                            if (_visit.CurrentServiceLine.CanChooseProvider || _visit.IsScheduledVisit == true)
                            {
                                // For Scheduled visit, display the phone number's provider.
                                if (_visit.IsScheduledVisit == true && _visit.CurrentProvider != null)
                                {
                                    _provider.SetData(_visit.CurrentProvider.DisplayNameLong, _visit.CurrentProvider.SpecialtyNames, false);
                                }
                                else
                                {
                                    _provider.SetData(Localize.TextNextAvailable.t(Activity), Localize.TextTapToSelectProvider.t(Activity), true);
                                    // Only the selectable form of the field gets click and
                                    // long-click listeners. A scheduled visit's provider is shown
                                    // but can't be changed here.
                                    _provider.SetOnClickListener(this);
                                    _provider.SetOnLongClickListener(this);
                                }

                                _provider.Visibility = ViewStates.Visible;
                                _providerLabel.Visibility = ViewStates.Visible;
                                ShowProviderContainer(true);
                            }
                            else
                            {
                                _provider.Visibility = ViewStates.Gone;
                                _providerLabel.Visibility = ViewStates.Gone;

                                if (_visit.IsLastDoctorVisitQuestionEnabled)
                                {
                                    ShowLastVisitContainer(true);
                                }
                                else if (_visit.CurrentCommunicationMethod == DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO)
                                {
                                    ShowInviteFamilyMemberContainer(true);
                                }
                                else
                                {
                                    _btnSaveAndContinue.PerformClick();
                                }
                            }
                        }

                        break;

                    case ELEMENT_STATE.PROVIDER:
                        {
                            if (_visit.IsLastDoctorVisitQuestionEnabled)
                            {
                                ShowLastVisitContainer(true);
                            }
                            else if (_visit.CurrentCommunicationMethod == DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO)
                            {
                                ShowInviteFamilyMemberContainer(true);
                            }
                            else
                            {
                                // All done with this wizard. Finish it up.
                                _btnSaveAndContinue.PerformClick();
                            }
                        }

                        break;

                    case ELEMENT_STATE.LAST_VISIT:
                        if (_visit.CurrentCommunicationMethod == DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO)
                        {
                            ShowInviteFamilyMemberContainer(true);
                        }
                        else
                        {
                            // All done with this wizard. Finish it up.
                            _btnSaveAndContinue.PerformClick();
                        }

                        break;

                    case ELEMENT_STATE.INVITE_FAMILY_MEMBER:
                        // All done with this wizard. Finish it up.
                        _btnSaveAndContinue.PerformClick();
                        break;
                }
            }
        }

        /// <summary>
        /// PROVIDER and other unlisted sections always pass. A provider is optional because "next
        /// available" is the default.
        /// </summary>
        private bool IsCurrentContainerValid(ELEMENT_STATE elementState)
        {
            switch (elementState)
            {
                case ELEMENT_STATE.PATIENT:
                    return ValidatePatient();
                case ELEMENT_STATE.LOCATION:
                    return ValidateLocation();
                case ELEMENT_STATE.SERVICE_LINE:
                    return ValidateServiceLine();
                case ELEMENT_STATE.COMMUNICATION_METHOD:
                    return ValidateCommunicationMethod();
                case ELEMENT_STATE.PHONE_NUMBER:
                    return ValidatePhoneNumber();
                case ELEMENT_STATE.LAST_VISIT:
                    return ValidateLastVisit();
                case ELEMENT_STATE.INVITE_FAMILY_MEMBER:
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Asks the server for an on-demand visit request. With no service lines, or on failure, it
        /// shows a support-number alert: OK exits home, and going back is offered only when there
        /// are other patients. On success it stores the lines, creates the local PatientVisit with
        /// the new id, and shows the service-line section.
        /// </summary>
        private void VisitRequests(string patientId, int visitStateId, string visitType)
        {
            Activity.RunOnUiThread(async () =>
            {
                using (var progress = new ProgressView(Activity, GetString(Resource.String.update_hardware_availability_message)))
                {
                    VisitRequestResponse response = await Visit.VisitRequests(patientId, visitStateId, visitType);

                    if (response.Successful)
                    {
                        if (response.ServiceLines == null || response.ServiceLines.Count < 1)
                        {
                            Alert dialog = new Alert(Activity, GetString(Resource.String.visit_requests_warning_title), string.Format(GetString(Resource.String.visit_requests_warning_message), User.Instance.GetSupportPhoneNumber()));
                            dialog.SetPositiveButton(GetString(Resource.String.action_ok), () => OnCancel());
                            if (_patients.Count > 1)
                            {
                                dialog.SetNegativeButton(GetString(Resource.String.visit_requests_warning_go_back), () => ReturnToPatientSelect());
                            }
                            dialog.Show();
                        }
                        else
                        {
                            _visit.ServiceLines = response.ServiceLines;
                            _visitId = response.VisitId;

                            // From here on _visit.PatientVisit is set, which the service-line step
                            // and later server updates rely on.
                            _visit.PatientVisit = new DOL.Common.PatientVisit();
                            _visit.PatientVisit.PatientVisitIdEncrypted = response.VisitId;

                            _visit.CurrentServiceLine = null;
                            _serviceLine.SetData(Localize.TextServiceLineHint.t(Activity), "", true);
                            ShowServiceLinesContainer(true);
                        }
                    }
                    else
                    {
                        Alert dialog = new Alert(Activity, GetString(Resource.String.visit_requests_warning_title), string.Format(GetString(Resource.String.visit_requests_warning_message), User.Instance.GetSupportPhoneNumber()));
                        dialog.SetPositiveButton(GetString(Resource.String.action_ok), () => OnCancel());
                        if (_patients.Count > 1)
                        {
                            dialog.SetNegativeButton(GetString(Resource.String.visit_requests_warning_go_back), () => ReturnToPatientSelect());
                        }
                        dialog.Show();
                    }
                }
            });
        }

        /// <summary>
        /// Re-reads service lines for an existing visit. Scheduled visits must find the line they
        /// were booked with, or the failure alert is shown. On-demand visits reset the choice so
        /// the user picks again.
        /// </summary>
        private void GetServiceLines()
        {
            Activity.RunOnUiThread(async () =>
            {
                bool showFailedToRetrieveServiceLines = false;
                using (var progress = new ProgressView(Activity, GetString(Resource.String.update_hardware_availability_message)))
                {
                    var response = await Visit.GetServiceLines(_visit.PatientVisit.PatientVisitIdEncrypted);

                    if (response.Successful)
                    {
                        if (response.ServiceLines == null || response.ServiceLines.Count < 1)
                        {
                            // An empty list with other patients available offers going back to the
                            // patient choice. With one patient it falls through to the plain
                            // failure alert after the progress view closes.
                            if (_patients.Count > 1)
                            {
                                Alert dialog = new Alert(Activity, GetString(Resource.String.visit_requests_warning_title), string.Format(GetString(Resource.String.visit_requests_warning_message), User.Instance.GetSupportPhoneNumber()));
                                dialog.SetPositiveButton(GetString(Resource.String.action_ok), () => OnCancel());
                                dialog.SetNegativeButton(GetString(Resource.String.visit_requests_warning_go_back), () => ReturnToPatientSelect());
                                dialog.Show();
                            }
                            else
                            {
                                showFailedToRetrieveServiceLines = true;
                            }
                        }
                        else
                        {
                            // We need to select relevent service line
                            if (_visit.IsScheduledVisit == true)
                            {
                                // Matches by the stored service-line id. If no line matches, the
                                // scheduled visit can't continue and the failure alert is shown.
                                _visit.CurrentServiceLine = response.ServiceLines.Find(x => (x.Id == _visit.CurrentServiceLineId));

                                if (_visit.CurrentServiceLine != null)
                                {
                                    _visit.ServiceLines = response.ServiceLines;
                                    _serviceLine.SetData(_visit.CurrentServiceLine.DisplayName, "", false);

                                    await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
                                }
                                else
                                {
                                    showFailedToRetrieveServiceLines = true;
                                }
                            }
                            else
                            {
                                _visit.ServiceLines = response.ServiceLines;

                                _visit.CurrentServiceLine = null;
                                _serviceLine.SetData(Localize.TextServiceLineHint.t(Activity), "", true);
                            }

                            // Show the service line container.
                            ShowServiceLinesContainer(true);
                        }
                    }
                    else
                    {
                        showFailedToRetrieveServiceLines = true;
                    }
                }

                if (showFailedToRetrieveServiceLines)
                {
                    Alert dialog = new Alert(Activity, GetString(Resource.String.visit_requests_warning_title), string.Format(GetString(Resource.String.visit_requests_warning_message), User.Instance.GetSupportPhoneNumber()));
                    dialog.SetPositiveButton(GetString(Resource.String.action_ok), () => OnCancel());
                    dialog.Show();
                }
            });
        }

        /// <summary>
        /// Shows a progress view while updating the visit request, and returns whether the server
        /// accepted it.
        /// </summary>
        private async Task<bool> SaveVisitData()
        {
            ServiceResponse response = null;
            using (var progress = new ProgressView(Activity, GetString(Resource.String.progress_title_updating_visit), GetString(Resource.String.progress_message_checking_visit_status)))
            {
                response = await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
            }

            return response.Successful;
        }

        /// <summary>
        /// Backs up to the patient section, hiding everything after it so a different patient can
        /// be chosen.
        /// </summary>
        private void ReturnToPatientSelect()
        {
            BackupToContainer(ELEMENT_STATE.PATIENT);
        }

        /// <summary>
        /// Each Show*Container(true) makes its section visible, sets it as current and pushes it.
        /// Hiding changes only visibility, because BackupToContainer manages the stack itself.
        /// </summary>
        private void ShowLocationContainer(bool show)
        {
            _llLocationContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.LOCATION;
                _elementStateStack.Push(_currentContainer);

                // The scroll is queued through the thread pool back onto the UI thread, so it runs
                // after this call returns, not while the section is still being revealed.
                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Same reveal-and-push pattern as ShowLocationContainer, for the service-line section.
        /// </summary>
        private void ShowServiceLinesContainer(bool show)
        {
            _llServiceLineContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.SERVICE_LINE;
                _elementStateStack.Push(_currentContainer);

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Same reveal-and-push pattern, for the communication-method radio group.
        /// </summary>
        private void ShowCommunicationMethodContainer(bool show)
        {
            _llCommunicationMethodContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.COMMUNICATION_METHOD;
                _elementStateStack.Push(_currentContainer);

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Same reveal-and-push pattern, for the provider field.
        /// </summary>
        private void ShowProviderContainer(bool show)
        {
            _llProviderContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.PROVIDER;
                _elementStateStack.Push(_currentContainer);

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Same reveal-and-push pattern, for the last-visit date field.
        /// </summary>
        private void ShowLastVisitContainer(bool show)
        {
            _llLastVisitContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.LAST_VISIT;
                _elementStateStack.Push(_currentContainer);

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Besides the reveal-and-push pattern, this picks the section title from the chosen method
        /// and the current permissions.
        /// </summary>
        private void ShowPhoneNumberContainer(bool show)
        {
            _llPhoneNumberContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.PHONE_NUMBER;
                _elementStateStack.Push(_currentContainer);

                // If the user has permissions for video, but chose phone, let it be known.
                if (_visit.CurrentCommunicationMethod == DOL.Common.PatientVisit.COMMUNICATION_METHOD_PHONE ||
                    Util.Android.Cloned.PermissionManager.CheckPermissionAccess(Activity) != Util.Android.Cloned.PermissionManager.CheckPermissions.AllPermissions)
                {
                    // The phone-visit title is used for a phone choice, and also when any
                    // permission is missing, since the video may then fall back to phone. Only
                    // video with full access gets the video title.
                    _phoneLabel.Text = Localize.TitlePhoneContainerForPhoneVisit.t(Activity);
                }
                else
                {
                    _phoneLabel.Text = Localize.TitlePhoneContainerForVideoVisit.t(Activity);
                }

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// Same reveal-and-push pattern, for the invite field.
        /// </summary>
        private void ShowInviteFamilyMemberContainer(bool show)
        {
            _llInviteFamilyMemberContainer.Visibility = show ? ViewStates.Visible : ViewStates.Gone;

            if (show)
            {
                _currentContainer = ELEMENT_STATE.INVITE_FAMILY_MEMBER;
                _elementStateStack.Push(_currentContainer);

                ThreadPool.QueueUserWorkItem(a =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        _scrollViewScreen.FullScroll(FocusSearchDirection.Down);
                    });
                });
            }
        }

        /// <summary>
        /// A long press asks before removing the invite or resetting the provider to next
        /// available. Nothing is asked when there is nothing to clear. Every long press returns
        /// true, so it is consumed.
        /// </summary>
        public bool OnLongClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.tvInviteTextField:
                    {
                        if (_visit.CurrentInvitedParticipant != null)
                        {
                            MessageAlert.ShowAlertYesNo(Activity, GetString(Resource.String.alert_title_are_you_sure), GetString(Resource.String.alert_message_invite_are_you_sure), () =>
                            {
                                _visit.CurrentInvitedParticipant = null;

                                _invite.SetData("Tap to Invite a Family Member", "", true);
                            });
                        }

                        return true;
                    }

                case Resource.Id.tvProviderTextField:
                    {
                        if (_visit.CurrentProvider != null)
                        {
                            MessageAlert.ShowAlertYesNo(Activity, GetString(Resource.String.alert_title_confirmation), GetString(Resource.String.alert_message_provider_are_you_sure), () =>
                            {
                                _visit.CurrentProvider = null;

                                _provider.SetData(Localize.TextNextAvailable.t(Activity), Localize.TextTapToSelectProvider.t(Activity), true);
                            });
                        }

                        return true;
                    }
            }

            return true;
        }

        /// <summary>
        /// With a single patient there is nothing else to choose, so it exits to home. Otherwise it
        /// selects the placeholder at index 0.
        /// </summary>
        private void ClearPatientOrCancel()
        {
            if (_visit.Patients.Count == 1)
            {
                OnCancel();
                return;
            }

            _spnPatients.SetSelection(0); // No patient selected
        }

        /// <summary>
        /// Existing comments describe the method count check. The lone method is identified by its
        /// code, matched exactly ("video" or "phone").
        /// </summary>
        private void PostServiceLineSelection()
        {
            //user has selected a service line
            //check number of communication methods for available service line
            //if only one communication method, automatically set it
            if (_visit.CurrentServiceLine.CommunicationMethods.Count > 1)
            {
                //more than one method present, continue
                ShowCommunicationMethodContainer(true);
            }
            else //only 1 communication method
            {
                var _videoMethod = _visit.CurrentServiceLine.CommunicationMethods.FindAll(x => x.Code.Equals("video"));
                var _phoneMethod = _visit.CurrentServiceLine.CommunicationMethods.FindAll(x => x.Code.Equals("phone"));
                // For a single "video" method, permissions are checked first. If any is missing,
                // the alert from CheckVideoPermissions decides what happens next, and the phone
                // section isn't shown here. A line with no methods shows neither section.
                if (_videoMethod.Count == 1)
                {
                    if (CheckVideoPermissions())
                    {
                        _visit.CurrentCommunicationMethod = DOL.Common.PatientVisit.COMMUNICATION_METHOD_VIDEO;

                        //skip communication method container and proceed directly to phone container
                        ShowPhoneNumberContainer(true);
                    }
                }
                else if (_phoneMethod.Count == 1)
                {
                    _visit.CurrentCommunicationMethod = DOL.Common.PatientVisit.COMMUNICATION_METHOD_PHONE;

                    //skip communication method container and proceed directly to phone container
                    ShowPhoneNumberContainer(true);
                }
            }

            // When overflow flag is on, display this popup legal message.
            if (_visit.CurrentServiceLine.WillOverflow && _visit.CurrentState.DisplayOverflowProviderWarning
                && _visit.CurrentState.OverflowProviderWarningMessage != null)
            {
                Alert overflowAlert = new Alert(Activity, _visit.CurrentState.OverflowProviderWarningTitle, _visit.CurrentState.OverflowProviderWarningMessage);
                overflowAlert.SetPositiveButton(GetString(Resource.String.text_i_understand), null);
                overflowAlert.Show();
            }
        }

        /// <summary>
        /// Clears the coupon code unless this is a scheduled visit.
        /// </summary>
        private void ClearCouponCodeIfNecessary()
        {
            if (!_visit.IsScheduledVisit)
            {
                _visit.CurrentCouponCode = null;
            }
        }
    }
}
