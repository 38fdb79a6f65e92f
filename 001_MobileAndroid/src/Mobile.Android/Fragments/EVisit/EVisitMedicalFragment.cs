/*
 * Runs the medical step of the e-visit wizard. It collects the visit reason, with a free-text box
 * when the reason is "other", an answer on whether to notify the PCP, pregnancy and breastfeeding
 * answers, and visit photos. Answers are written straight onto the shared _visit object, so other
 * wizard steps see them. Setup and OnResume build the views, and OnResume also loads patient
 * details and photos while none are loaded. OnHiddenChanged resets the step when the wizard comes
 * back with a different patient. ValidateFields decides whether the step may be saved, and
 * SaveData then sends the "other" reason, the patient's medical lists and the visit request to the
 * server, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FFImageLoading;
using Java.IO;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Request;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Xamarin.Media;

namespace Mobile.Android
{
    /// <summary>
    /// Wizard step that serves as its own click listener for social-history radio buttons and its
    /// own touch listener for the two date fields; Number places it in the wizard at the
    /// EVisitSteps.Medical position.
    /// </summary>
    public class EVisitMedicalFragment : EVisitBaseFragment, IHierarchicalElement, View.IOnClickListener, View.IOnTouchListener
    {
        /// <summary>
        /// Reads and writes _visit.CurrentPatientDetails, so details loaded here are shared through
        /// the visit object. The value stays null until LoadPatientDetails succeeds, and OnResume
        /// uses that null to decide whether to load.
        /// </summary>
        private PatientDetails _patientDetails { get { return _visit.CurrentPatientDetails; } set { _visit.CurrentPatientDetails = value; } }

        protected override int LayoutId { get { return Resource.Layout.fragment_evisit_medical; } }

        public override string FragmentName { get { return "Medical Info"; } }

        public int Number { get { return (int)EVisitSteps.Medical; } }

        public bool Added { get; set; }

        /// <summary>
        /// Request codes passed to StartActivityForResult and matched again in OnActivityResult to
        /// tell a gallery pick from a camera capture.
        /// </summary>
        private const int SELECT_PHOTO_FROM_GALLERY = 1;
        private const int TAKE_PHOTO_WITH_CAMERA = 2;
        /// <summary>
        /// Pixels taken off the screen width before it is split into grid columns; with a 1080 px
        /// wide screen each photo cell is (1080 - 105) / 3 = 325 px, using integer division.
        /// </summary>
        private const int CONST_GRID_MARGINS = 105;
        private const int CONST_GRID_COLUMNS = 3;

        /// <summary>
        /// Id of the blank first item in the pregnancy spinner. It maps to a null answer and is
        /// also the value the pregnancy and breastfeeding validators compare SelectedItemId
        /// against.
        /// </summary>
        private const int PREGNANCY_SPINNER_CLEAR_ITEM_ID = 0;
        /// <summary>
        /// Pregnancy answer id treated as "pregnant": it shows the due-date question instead of the
        /// menstrual-period question.
        /// </summary>
        private const int PREGNANCY_POSITIVE_ANSWER_ID = 1;

        /// <summary>
        /// Pregnancy spinner items: the blank clear item followed by _visit.PregnancyAnswers; the
        /// list is rebuilt only when the visit has answers.
        /// </summary>
        private List<PregnancyAnswer> _pregnancyAnswers;
        /// <summary>
        /// Breastfeeding spinner items in a fixed order (blank, Yes, No), so positions 0, 1 and 2
        /// mean unanswered, true and false.
        /// </summary>
        private List<string> _breastfeedingAnswers;
        private ScrollView _scrollView;
        private Spinner _spnReason;
        private SpinnerUtil _visitReasonsUtil;
        private TextView _tvReasonOtherWatermark;
        private TextView _tvReasonOtherDetail;
        private List<VisitReason> _visitReasons;
        private EditText _txtReasonOther;
        private TextView _txtReasonOtherError;
        private EditTextUtil _visitReasonOtherUtil;
        private RecyclerView _rcvAddPictures;
        private VisitAddPhotosAdapter _addPhotosAdapter;
        /// <summary>
        /// Base address returned by the image-list calls; CreateImageDialog joins it with a photo
        /// name to load the full-size image.
        /// </summary>
        private string _uriVisitImages;
        private List<PatientVisitImage> _patientVisitImages;
        private LinearLayout _pcpLayout;
        private LinearLayout _llPregnancyContainer;
        private LinearLayout _llDueDateContainer;
        private LinearLayout _llMenstrualPeriodContainer;
        private LinearLayout _llBreastfeedingContainer;
        private Spinner _spnPregnancy;
        private Spinner _spnBreastfeeding;
        private TextView _txtDueDate;
        private TextView _txtMenstrualPeriod;
        private TextView _txtBreastfeedingError;
        private TextView _txtPregnancyError;
        private TextView _txtDueDateError;
        private TextView _pcpError;
        private TextView _pcpDetails;
        private RadioGroup _rgPcpAnswer;
        /// <summary>
        /// File the camera intent writes into; OnActivityResult decodes it again when the camera
        /// request returns.
        /// </summary>
        private File _addPhotoFile;
        /// <summary>
        /// Patient id recorded when the fragment is hidden, compared when it is shown again to
        /// detect a patient change.
        /// </summary>
        private string _currentPatientIdEncrypted;

        private Button btnSaveAndContinue;

        /// <summary>
        /// Social-history radio buttons carry their SocialHistoryId in Tag. The matching question
        /// is marked changed and set to the positive value for the accept button, and to the
        /// negative value for any other button. Views that are not radio buttons are ignored.
        /// </summary>
        public void OnClick(View v)
        {
            var button = v as RadioButton;
            if (button != null)
            {
                string key = (string)button.Tag;
                SocialHistoryQuestion question = _patientDetails.SocialHistory.Find(x => x.SocialHistoryId.Equals(key));
                question.HasChanged = true;
                question.AnswerValue = (button.Id == Resource.Id.radio_accept) ? ExamValues.SocialHistoryPositive : ExamValues.SocialHistoryNegative;
            }
        }

        /// <summary>
        /// Opens a date picker only on the finger-up action, so one tap opens one dialog. Returning
        /// true consumes every touch on these views, so they never get their default touch
        /// handling.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            if (e.Action == MotionEventActions.Up)
            {
                if (v == _txtDueDate)
                {
                    ShowDueDatePicker();
                }

                if (v == _txtMenstrualPeriod)
                {
                    ShowMenstrualDatePicker();
                }
            }

            return true;
        }

        /// <summary>
        /// Called by the base fragment to wire the view. Reasons and pregnancy questions are built
        /// first, then the save button, then the PCP block, which is shown only when the service
        /// line asks to notify primary care.
        /// </summary>
        protected override void Setup()
        {
            _scrollView = _view.FindViewById<ScrollView>(Resource.Id.sv_evisit_medical);
            SetupReasons();

            SetupPregnancyQuestions();
            btnSaveAndContinue = _view.FindViewById<Button>(Resource.Id.btn_save_and_continue);
            // The async lambda awaits the base class save flow, so validation and SaveData run in
            // order for each tap.
            btnSaveAndContinue.Click += async (sender, e) => await OnSaveClick(sender, e);
            btnSaveAndContinue.Enabled = true;

            _pcpLayout = _view.FindViewById<LinearLayout>(Resource.Id.ll_medical_send_ccr_to_pcp);
            _pcpLayout.Visibility = _visit.CurrentServiceLine.NotifyPrimaryCare ? ViewStates.Visible : ViewStates.Gone;

            // The PCP error text is set here but stays hidden until ValidatePcp finds no answer.
            _view.FindViewById<TextView>(Resource.Id.tv_title_visit_wizard_send_ccr_to_pcp).Text = Localize.TitleVisitWizardSendCcrToPcp.t(Activity);
            _pcpError = _view.FindViewById<TextView>(Resource.Id.tv_error_visit_wizard_send_ccr_to_pcp);
            _pcpError.Text = Localize.ErrorVisitWizardPcpNotAnswered.t(Activity);

            _pcpDetails = _view.FindViewById<TextView>(Resource.Id.tv_pcp_details);
            // Builds the PCP display text from the current patient's primary physician, with
            // localized phone and fax labels.
            _pcpDetails.Text = PatientDetails.BuildPcp(_visit.CurrentPatient.PrimaryPhysician, Localize.TitlePcpPhone.t(Activity), Localize.TitlePcpFax.t(Activity));

            _view.FindViewById<TextView>(Resource.Id.tv_title_visit_wizard_pcp_disclaimer).Text = Localize.TitleVisitWizardPcpDisclaimer.t(Activity);

            _rgPcpAnswer = _view.FindViewById<RadioGroup>(Resource.Id.rg_pcp_answer);
            // Removing the method-group handler before adding it keeps a single subscription if
            // Setup runs more than once.
            _rgPcpAnswer.CheckedChange -= OnCheckedChange;
            _rgPcpAnswer.CheckedChange += OnCheckedChange;
        }

        /// <summary>
        /// Turns the radio selection into the three-state CurrentNotifyPrimaryCare: No gives false,
        /// Yes gives true, and any other id, such as the -1 reported after ClearCheck, gives null.
        /// Any change hides the "not answered" error.
        /// </summary>
        private void OnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            _pcpError.Visibility = ViewStates.Gone;

            switch (e.CheckedId)
            {
                case Resource.Id.rb_pcpNo:
                    _visit.CurrentNotifyPrimaryCare = false;
                    break;

                case Resource.Id.rb_pcpYes:
                    _visit.CurrentNotifyPrimaryCare = true;
                    break;

                default:
                    _visit.CurrentNotifyPrimaryCare = null;
                    break;
            }
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp; so every validator still runs after a failure and
        /// each shows its own error. Which pregnancy validators apply is decided by which
        /// containers are currently visible.
        /// </summary>
        protected override bool ValidateFields()
        {
            var isValid = ValidateVisitReason();
            // The minimum length of the "other" text is enforced only here, at save time; while
            // typing it is checked without it.
            isValid &= ValidateReasonOther(valideteMinLenght: true);

            if (_visit.CurrentServiceLine.NotifyPrimaryCare)
                isValid &= ValidatePcp();

            if (_llPregnancyContainer.Visibility == ViewStates.Visible)
                isValid &= ValidatePregnancy();

            if (_llDueDateContainer.Visibility == ViewStates.Visible)
                isValid &= ValidateDueDate();

            if (_llBreastfeedingContainer.Visibility == ViewStates.Visible)
                isValid &= ValidateBreastfeeding();
            
            // Scrolls to the top on failure so the user lands near the first field that may show
            // an error.
            if (!isValid)
                _scrollView.ScrollTo(0, 0);

            return isValid;
        }

        /// <summary>
        /// -1 is the RadioGroup value for "nothing checked". The error appears only when the
        /// service line requires the PCP question.
        /// </summary>
        private bool ValidatePcp()
        {
            if (_visit.CurrentServiceLine.NotifyPrimaryCare && _rgPcpAnswer.CheckedRadioButtonId == -1)
            {
                _pcpError.Visibility = ViewStates.Visible;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reasons and pregnancy questions are rebuilt on every resume. Patient details, then
        /// photos, are loaded one after the other only while no details are held, so later resumes
        /// do not fetch photos again.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            SetupReasons();
            SetupPregnancyQuestions();

            if (_patientDetails == null)
            {
                Activity.RunOnUiThread(async () =>
                {
                    await LoadPatientDetails();
                    await GetPhotoUrls();
                });
            }
        }

        /// <summary>
        /// When hidden, remembers the current patient. When shown again with a different patient,
        /// it clears the reason, the "other" view and the PCP answer, refreshes the PCP text, and
        /// reloads patient details. Photos and pregnancy answers are left as they are.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            // Guards against a call that arrives before the visit has been set.
            if (_visit == null)
                return;

            if (!hidden)
            {
                if (_visit.CurrentPatient.PatientIdEncrypted != _currentPatientIdEncrypted)
                {
                    Activity.RunOnUiThread(async () =>
                    {
                        _visit.CurrentReason = null;
                        // Position 0 is the blank placeholder for unscheduled visits, or the
                        // single fixed reason for scheduled ones.
                        _spnReason.SetSelection(0);
                        SetReasonOtherView();

                        _visit.CurrentNotifyPrimaryCare = null;
                        _pcpLayout.Visibility = _visit.CurrentServiceLine.NotifyPrimaryCare ? ViewStates.Visible : ViewStates.Gone;

                        if (_visit.CurrentServiceLine.NotifyPrimaryCare)
                        {
                            _rgPcpAnswer.ClearCheck();
                            _pcpDetails.Text = PatientDetails.BuildPcp(_visit.CurrentPatient.PrimaryPhysician, Localize.TitlePcpPhone.t(Activity), Localize.TitlePcpFax.t(Activity));
                        }

                        await LoadPatientDetails();
                    });
                }
            }
            else
            {
                _currentPatientIdEncrypted = _visit.CurrentPatient.PatientIdEncrypted;
            }
        }

        #region "Reason"

        /// <summary>
        /// Builds the reason spinner. A scheduled visit that already has a non-blank reason gets a
        /// list holding only that reason. Otherwise the list is a blank placeholder followed by the
        /// service line's reasons. The previously chosen reason is reselected if the list contains
        /// it. Any failure is logged and leaves the views as far as they were set up.
        /// </summary>
        private void SetupReasons()
        {
            try
            {
                _visitReasons = new List<VisitReason>();

                if (_visit.IsScheduledVisit && _visit.CurrentReason != null && !string.IsNullOrWhiteSpace(_visit.CurrentReason.Reason))
                {
                    _visitReasons.Add(_visit.CurrentReason);
                }
                else
                {
                    // Placeholder with id -1 and empty text; choosing it makes Reason_ItemSelected
                    // set CurrentReason back to null.
                    _visitReasons.Add(new VisitReason() { ReasonId = -1, Reason = string.Empty });
                    _visitReasons.AddRange(_visit.CurrentServiceLine.VisitReasons);
                }

                _spnReason = _view.FindViewById<Spinner>(Resource.Id.spn_evisit_medical_reason);
                _spnReason.Adapter = new ReasonListAdapter(Activity, _visitReasons);
                TextView textViewReason = _view.FindViewById<TextView>(Resource.Id.tv_evisit_medical_validation_reason);
                _visitReasonsUtil = new SpinnerUtil(_spnReason, textViewReason);

                _txtReasonOther = _view.FindViewById<EditText>(Resource.Id.et_evisit_medical_reason_other);
                _txtReasonOtherError = _view.FindViewById<TextView>(Resource.Id.tv_evisit_medical_reason_other_error);
                _tvReasonOtherWatermark = _view.FindViewById<TextView>(Resource.Id.tv_evisit_medical_reason_other_watermark);
                _visitReasonOtherUtil = new EditTextUtil(_txtReasonOther, _txtReasonOtherError);
                // The watermark TextView is attached to the "other" edit box through EditTextUtil.
                _visitReasonOtherUtil.CreateWatermark(_tvReasonOtherWatermark);
                _txtReasonOther.TextChanged += OnReasonOther_TextChanged;

                _tvReasonOtherDetail = _view.FindViewById<TextView>(Resource.Id.tv_evisit_medical_reason_other_detail);
                _tvReasonOtherDetail.Visibility = ViewStates.Gone;


                // Runs before the saved selection is restored, so the "other" box already matches
                // the reason the visit holds.
                SetReasonOtherView();

                if (_visit.CurrentReason != null && _visitReasons.Contains(_visit.CurrentReason))
                {
                    int index = _visitReasons.IndexOf(_visit.CurrentReason);
                    _spnReason.SetSelection(index);
                }

                _spnReason.ItemSelected += Reason_ItemSelected;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error loading setup reasons");
            }
        }

        /// <summary>
        /// Live validation while typing, without the minimum-length rule, so only format errors
        /// show until save.
        /// </summary>
        private void OnReasonOther_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                ValidateReasonOther(valideteMinLenght: false);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On validate reason other failed");
            }
        }

        /// <summary>
        /// True only when the current reason's text, lowercased, equals "other". A null reason
        /// gives false. A reason whose text is null throws on ToLower, and that exception is caught
        /// and also gives false.
        /// </summary>
        private bool ReasonIsOther()
        {
            try
            {
                if (_visit.CurrentReason == null)
                    return false;

                if (_visit.CurrentReason.Reason.ToLower() == "other")
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "ReasonIsOther failed");
                return false;
            }
        }

        /// <summary>
        /// Shows the free-text box, its watermark and an Invisible error slot, which keeps its
        /// space, when the reason is "other", and hides all of them with Gone otherwise. The extra
        /// detail text is shown only when the visit enables it and has a non-empty value; in the
        /// "other" case it is never hidden here, so it keeps its earlier state.
        /// </summary>
        private void SetReasonOtherView()
        {
            try
            {
                if (ReasonIsOther())
                {
                    _txtReasonOther.Visibility = ViewStates.Visible;
                    _tvReasonOtherWatermark.Visibility = ViewStates.Visible;
                    _txtReasonOtherError.Visibility = ViewStates.Invisible;

                    if (_visit.DisplayOtherReasonDetails && !string.IsNullOrEmpty(_visit.OtherReasonDetails))
                    {
                        _tvReasonOtherDetail.Visibility = ViewStates.Visible;
                        _tvReasonOtherDetail.Text = _visit.OtherReasonDetails;
                    }
                }
                else
                {
                    _txtReasonOther.Visibility = ViewStates.Gone;
                    _tvReasonOtherWatermark.Visibility = ViewStates.Gone;
                    _txtReasonOtherError.Visibility = ViewStates.Gone;
                    _tvReasonOtherDetail.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Set reason other failed");
            }
        }

        /// <summary>
        /// A null reason is replaced by an empty placeholder so the validator always gets a string.
        /// This leaves CurrentReason non-null afterwards. The result shown by SpinnerUtil becomes
        /// the return value.
        /// </summary>
        private bool ValidateVisitReason()
        {
            try
            {
                if (_visit.CurrentReason == null)
                {
                    _visit.CurrentReason = new VisitReason() { ReasonId = -1, Reason = string.Empty };
                }

                ValidationContainer reasonValidation = Visit.ValidateVisitReason(_visit.CurrentReason.Reason);
                return _visitReasonsUtil.DisplayValidation(reasonValidation);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error validating visit reason");
                return false;
            }
        }

        /// <summary>
        /// Copies the chosen list item into CurrentReason. A non-blank, non-"other" choice clears
        /// any typed "other" text and validates right away. A blank choice resets CurrentReason to
        /// null so validation later treats it as missing.
        /// </summary>
        private void Reason_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            try
            {
                _visit.CurrentReason = _visitReasons[e.Position];

                if (!string.IsNullOrWhiteSpace(_visit.CurrentReason.Reason))
                {
                    if (!ReasonIsOther())
                    {
                        _txtReasonOther.Text = string.Empty;
                        ValidateVisitReason();
                    }
                    SetReasonOtherView();
                }
                else
                {
                    _visit.CurrentReason = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error selecting reason other");
            }
        }

        /// <summary>
        /// Checks the typed text only when the reason is "other"; every other reason passes. The
        /// validation result is always displayed before returning.
        /// </summary>
        private bool ValidateReasonOther(bool valideteMinLenght)
        {
            try
            {
                if (ReasonIsOther())
                {
                    ValidationContainer otherReasonValidation = Visit.ValidateOtherVisitReason(_txtReasonOther.Text, valideteMinLenght);
                    _visitReasonOtherUtil.DisplayValidation(otherReasonValidation);

                    if (otherReasonValidation.HasErrors())
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error validating reason other");
                return false;
            }
        }

        #endregion

        #region "Photos"
        /// <summary>
        /// Fetches the visit's image list behind a progress view. On success it stores the base uri
        /// and images and refreshes the grid; an unsuccessful response changes nothing, and
        /// exceptions are only logged.
        /// </summary>
        private async Task GetPhotoUrls()
        {
            try
            {
                using (new ProgressView(Activity, GetString(Resource.String.dialog_message_please_wait)))
                {
                    PatientVisitImageListResponse response = await _visit.GetPatientVisitImageList(_visit.PatientVisit.PatientVisitIdEncrypted);

                    if (response.Successful)
                    {
                        _patientVisitImages = new List<PatientVisitImage>();
                        _uriVisitImages = response.Uri;
                        _patientVisitImages = response.PatientVisitImages;
                        SetPhotosAdapter();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error while attempting to upload image");
            }
        }

        /// <summary>
        /// The menu order matters: item 0 is the photo library and item 1 is camera capture, which
        /// is how OnImageUploadTypeSelected reads e.Which.
        /// </summary>
        private void OnUploadPhotoClicked()
        {
            try
            {
                string[] menuOptions = new string[]
                {
                Resources.GetString(Resource.String.select_photo_menu_photo_library),
                Resources.GetString(Resource.String.select_photo_menu_photo_capture)
                };

                var alert = new Alert(Activity, GetString(Resource.String.add_patient_photo_context_msg));
                alert.SetPositiveButton(GetString(Resource.String.alert_ok_button), null);
                alert.SetItems(menuOptions, OnImageUploadTypeSelected);
                alert.Show();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Upload photo click failed");
            }
        }

        /// <summary>
        /// Starts the picker that matches the chosen menu item. With no camera, a warning is logged
        /// and nothing else happens.
        /// </summary>
        private void OnImageUploadTypeSelected(object sender, DialogClickEventArgs e)
        {
            try
            {
                var picker = new MediaPicker(Activity);
                if (e.Which == 0) // Select Photo from Library
                {
                    Intent photoIntent = picker.GetPickPhotoUI();
                    StartActivityForResult(photoIntent, SELECT_PHOTO_FROM_GALLERY);
                }
                else if (e.Which == 1) // Photo Capture
                {
                    if (!picker.IsCameraAvailable)
                    {
                        Logger.Instance.Warn("No camera available");
                    }
                    else
                    {
                        // Create a file name to store the captured photo
                        _addPhotoFile = new Java.IO.File(FileUtil.GetDorvoraDocumentsDir(Activity), string.Format("IMG_{0}_evisit_medical_picture.jpg", 0));

                        Intent cameraIntent = FileUtil.CreateImageCaptureIntent(Activity, _addPhotoFile);
                        StartActivityForResult(cameraIntent, TAKE_PHOTO_WITH_CAMERA);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Image upload type selected");
            }
        }

        /// <summary>
        /// Handles only results with Result.Ok; cancelled pickers do nothing. Both sources are
        /// decoded within the visit's maximum upload width and height before the upload is queued
        /// on the UI thread.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            try
            {
                base.OnActivityResult(requestCode, resultCode, data);

                if (resultCode == (int)Result.Ok)
                {
                    Bitmap bitmap = null;
                    switch (requestCode)
                    {
                        case SELECT_PHOTO_FROM_GALLERY:
                            var mediaTask = data.GetMediaFileExtraAsync(Activity);
                            // Blocks until the media file extra resolves, because the path is
                            // needed before decoding.
                            mediaTask.Wait();
                            bitmap = ImageLoader.DecodeFromFile(mediaTask.Result.Path, (int)Visit.MAX_PHOTO_UPLOAD_WIDTH, (int)Visit.MAX_PHOTO_UPLOAD_HEIGHT);
                            break;
                        case TAKE_PHOTO_WITH_CAMERA:
                            if (_addPhotoFile != null)
                                bitmap = ImageLoader.DecodeFromFile(_addPhotoFile.Path, (int)Visit.MAX_PHOTO_UPLOAD_WIDTH, (int)Visit.MAX_PHOTO_UPLOAD_HEIGHT);
                            break;

                        default:
                            // Any other request code is only logged, and bitmap stays null, so
                            // nothing is uploaded.
                            Logger.Instance.Warn("PatientDetailsActivity::OnActivityResult - Unhandled requestCode = " + requestCode.ToString());
                            break;
                    }

                    if (bitmap != null)
                    {
                        Activity.RunOnUiThread(async () => { await UploadPhoto(bitmap); });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Upload image activity result failed");
            }
        }

        /// <summary>
        /// Compresses the bitmap and uploads the bytes for the current visit. A successful response
        /// returns the complete new image list, which replaces the local one and refreshes the
        /// grid. Null compressed data skips the upload.
        /// </summary>
        private async Task UploadPhoto(Bitmap bitmap)
        {
            try
            {
                byte[] compressedImage = ImageLoader.CompressToByteAry(bitmap);
                if (compressedImage != null)
                {
                    string base64 = System.Convert.ToBase64String(compressedImage);

                    using (new ProgressView(Activity, GetString(Resource.String.dialog_message_please_wait)))
                    {
                        PatientVisitImageListResponse response = await _visit.UploadPatientVisitImage(_visit.PatientVisit.PatientVisitIdEncrypted, compressedImage);

                        if (response.Successful)
                        {
                            _uriVisitImages = response.Uri;
                            _patientVisitImages = response.PatientVisitImages;
                            SetPhotosAdapter();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error while attempting to upload image");
            }
        }

        /// <summary>
        /// Removal needs a photo name and a user patient. The server call takes the visit id, the
        /// patient id and the photo name, and its returned list replaces the local one.
        /// </summary>
        private async Task RemovePhoto(string photoUrl)
        {
            try
            {
                if (photoUrl != null && _visit.UserPatient != null)
                {
                    using (new ProgressView(Activity, GetString(Resource.String.dialog_message_please_wait)))
                    {
                        PatientVisitImageListResponse response = await _visit.RemovePatientVisitImage(_visit.PatientVisit.PatientVisitIdEncrypted, _visit.UserPatient.PatientIdEncrypted, photoUrl);
                        if (response.Successful)
                        {
                            _uriVisitImages = response.Uri;
                            _patientVisitImages = response.PatientVisitImages;
                            SetPhotosAdapter();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error while attempting to remove image");
            }
        }

        /// <summary>
        /// Sizes grid cells from the screen width. The adapter and its ItemClick handler are
        /// created only once, so clicks are not handled twice. Later calls reattach the same
        /// adapter with a new three-column grid manager and push the new items.
        /// </summary>
        private void SetPhotosAdapter()
        {
            _rcvAddPictures = _view.FindViewById<RecyclerView>(Resource.Id.rv_evisit_add_pictures);

            int width = (Resources.DisplayMetrics.WidthPixels - CONST_GRID_MARGINS) / CONST_GRID_COLUMNS;

            //create the adapter just the first time...
            if (_addPhotosAdapter == null)
            {
                _addPhotosAdapter = new VisitAddPhotosAdapter(Activity, _uriVisitImages, _patientVisitImages, width, true);
                _rcvAddPictures.SetAdapter(_addPhotosAdapter);
                _rcvAddPictures.SetLayoutManager(new GridLayoutManager(Context, CONST_GRID_COLUMNS));
                _addPhotosAdapter.ItemClick += OnPhotoSelected;
            }
            else
            {
                _rcvAddPictures.SetAdapter(_addPhotosAdapter);
                _rcvAddPictures.SetLayoutManager(new GridLayoutManager(Context, CONST_GRID_COLUMNS));
                _addPhotosAdapter.SetItems(_uriVisitImages, _patientVisitImages, true);
                _addPhotosAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// A null or empty photo name from the adapter opens the upload menu; any other name opens
        /// the enlarged-image dialog.
        /// </summary>
        private void OnPhotoSelected(object sender, string photoUrl)
        {
            if ((photoUrl == null) || (photoUrl == ""))
            {
                OnUploadPhotoClicked();
            }
            else
            {
                CreateImageDialog(photoUrl);
            }
        }

        /// <summary>
        /// Shows the photo in a themed dialog. The full address is the stored base uri plus "/"
        /// plus the photo name, loaded with a memory cache. The spinner is hidden on the UI thread
        /// once loading succeeds. "Remove" deletes the photo on the server; "Done" only closes the
        /// dialog.
        /// </summary>
        private void CreateImageDialog(string photoUrl)
        {
            var dialog_builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Resource.Style.dlg_image_display));
            View dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_enlarge_image, null);
            var imageView = dialogView.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.iv_Image);
            var dialogSpinner = dialogView.FindViewById<ProgressBar>(Resource.Id.patient_image_progress);

            dialog_builder.SetView(dialogView);

            if (!string.IsNullOrWhiteSpace(photoUrl))
            {
                dialogSpinner.Visibility = ViewStates.Visible;
                string uri = _uriVisitImages + "/" + photoUrl;
                ImageService.Instance.LoadUrl(uri)
                            .Success(() => Activity.RunOnUiThread(() => dialogSpinner.Visibility = ViewStates.Invisible))
                            .WithCache(FFImageLoading.Cache.CacheType.Memory)
                            .Into(imageView);
            }
            else
            {
                dialogSpinner.Visibility = ViewStates.Invisible;
            }

            dialog_builder.SetNegativeButton(Resources.GetString(Resource.String.alert_remove_button), async (object sender, DialogClickEventArgs sea) =>
            {
                await RemovePhoto(photoUrl);
            });

            dialog_builder.SetPositiveButton(Resources.GetString(Resource.String.alert_done_button), (sender, e) => { });

            Dialog dlg = dialog_builder.Create();
            dlg.Show();
        }

        #endregion

        #region "Pregnancy"

        /// <summary>
        /// Builds both spinners and finds the date fields and containers, then restores saved
        /// answers from _visit.PregnancyInfo and sets container visibility.
        /// </summary>
        private void SetupPregnancyQuestions()
        {
            if (_visit.PregnancyAnswers != null)
            {
                _pregnancyAnswers = new List<PregnancyAnswer>();
                _pregnancyAnswers.Add(new PregnancyAnswer() { PregnancyAnswerId = PREGNANCY_SPINNER_CLEAR_ITEM_ID, PregnancyAnswerText = string.Empty });
                _pregnancyAnswers.AddRange(_visit.PregnancyAnswers);
            }

            _breastfeedingAnswers = new List<string>();
            // Blank, Yes, No: the positions used by SetSelection below and by
            // OnBreastfeedingAnswerSelected.
            _breastfeedingAnswers.Add(string.Empty);
            _breastfeedingAnswers.Add(Localize.ButtonYes.t(Context));
            _breastfeedingAnswers.Add(Localize.ButtonNo.t(Context));

            _txtDueDate = _view.FindViewById<TextView>(Resource.Id.txtDueDate);
            _txtMenstrualPeriod = _view.FindViewById<TextView>(Resource.Id.txtMenstrualPeriod);

            _spnPregnancy = _view.FindViewById<Spinner>(Resource.Id.spn_Pregnancy);
            _spnBreastfeeding = _view.FindViewById<Spinner>(Resource.Id.spn_Breastfeeding);

            _llPregnancyContainer = _view.FindViewById<LinearLayout>(Resource.Id.ll_pregnancy_container);
            _llDueDateContainer = _view.FindViewById<LinearLayout>(Resource.Id.ll_duedate_container);
            _llMenstrualPeriodContainer = _view.FindViewById<LinearLayout>(Resource.Id.ll_menstrualperiod_container);
            _llBreastfeedingContainer = _view.FindViewById<LinearLayout>(Resource.Id.ll_breastfeeding_container);

            _txtPregnancyError = _view.FindViewById<TextView>(Resource.Id.txtPregnancyError);
            _txtDueDateError = _view.FindViewById<TextView>(Resource.Id.txtDueDateError);
            _txtBreastfeedingError = _view.FindViewById<TextView>(Resource.Id.txtBreastfeedingError);

            _spnPregnancy.Adapter = new PregnancyAdapter(Activity, _pregnancyAnswers);
            if (_pregnancyAnswers != null)
                _spnPregnancy.SetSelection(Math.Max(0, _pregnancyAnswers.FindIndex(x => x.PregnancyAnswerId == (_visit.PregnancyInfo?.AreYouPregnant ?? PREGNANCY_SPINNER_CLEAR_ITEM_ID))));
            _spnPregnancy.ItemSelected -= (sender, e) => { OnPregnancyAnswerSelected(sender, e); };
            _spnPregnancy.ItemSelected += (sender, e) => { OnPregnancyAnswerSelected(sender, e); };

            _spnBreastfeeding.Adapter = new BreastfeedingAdapter(Activity, _breastfeedingAnswers);
            // Maps the nullable saved answer to a spinner position: true to 1, false to 2, null to
            // 0.
            _spnBreastfeeding.SetSelection(_visit.PregnancyInfo?.AreYouBreastfeeding == true ? 1 : (_visit.PregnancyInfo?.AreYouBreastfeeding == false ? 2 : 0));
            _spnBreastfeeding.ItemSelected -= (sender, e) => { OnBreastfeedingAnswerSelected(sender, e); };
            _spnBreastfeeding.ItemSelected += (sender, e) => { OnBreastfeedingAnswerSelected(sender, e); };

            _txtDueDate.SetOnTouchListener(this);
            _txtMenstrualPeriod.SetOnTouchListener(this);

            // Runs after the spinner selections are set, so container visibility reflects the
            // restored answers.
            RestorePregnancyQuestionsUI();
        }

        private void ShowDueDatePicker()
        {
            // Android's DatePickerDialog counts months from zero, hence Month - 1; the picker
            // opens on today.
            DatePickerDialog dialog = new DatePickerDialog(Context, OnDueDateSelected, DateTime.Now.Year, DateTime.Now.Month - 1, DateTime.Now.Day);
            dialog.SetTitle("Estimated due date");
            dialog.Show();
        }

        private void ShowMenstrualDatePicker()
        {
            DatePickerDialog dialog = new DatePickerDialog(Context, OnMenstrualDateSelected, DateTime.Now.Year, DateTime.Now.Month - 1, DateTime.Now.Day);
            dialog.SetTitle("First day of your last menstrual period");
            // MaxDate is in milliseconds since 1970-01-01, so the menstrual-period picker cannot
            // go past today.
            dialog.DatePicker.MaxDate = (long)(DateTime.Now.Date - new DateTime(1970, 1, 1).Date).TotalMilliseconds;
            dialog.Show();
        }

        /// <summary>
        /// Shows the chosen date in the short-date "{0:d}" format and stores it. With a date now
        /// set, the breastfeeding question is shown.
        /// </summary>
        private void OnDueDateSelected(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            _txtDueDateError.Visibility = ViewStates.Gone;
            _txtDueDate.Text = string.Format("{0:d}", e.Date);
            _visit.PregnancyInfo.EstimatedDueDate = e.Date;
            _llBreastfeedingContainer.Visibility = _visit.PregnancyInfo.EstimatedDueDate.HasValue ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OnMenstrualDateSelected(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            _txtMenstrualPeriod.Text = string.Format("{0:d}", e.Date);
            _visit.PregnancyInfo.LastMenstrualPeriod = e.Date;
        }

        /// <summary>
        /// The clear item becomes a null answer. Picking the same answer again, including a
        /// selection event raised while restoring saved state, returns early, so the dependent
        /// dates and breastfeeding answer are not wiped by ResetPregnancyQuestions.
        /// </summary>
        private void OnPregnancyAnswerSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            _txtPregnancyError.Visibility = ViewStates.Gone;
            PregnancyAnswer selectedAnswer = _pregnancyAnswers[e.Position];
            int? answer = selectedAnswer.PregnancyAnswerId == PREGNANCY_SPINNER_CLEAR_ITEM_ID ? (int?)null : selectedAnswer.PregnancyAnswerId;
            if (answer == _visit.PregnancyInfo.AreYouPregnant)
                return;
            _visit.PregnancyInfo.AreYouPregnant = answer;

            ResetPregnancyQuestions();
        }

        private void OnBreastfeedingAnswerSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            _txtBreastfeedingError.Visibility = ViewStates.Gone;
            string selectedAnswer = _breastfeedingAnswers[e.Position];
            if (!string.IsNullOrEmpty(selectedAnswer))
            {
                // Compares against the same localized Yes text used to build the list; any other
                // non-empty item means false.
                _visit.PregnancyInfo.AreYouBreastfeeding = selectedAnswer == Localize.ButtonYes.t(Context) ? true : false;
            }
            else
            {
                _visit.PregnancyInfo.AreYouBreastfeeding = null;
            }
        }

        /// <summary>
        /// Rebuilds visibility from saved state. The pregnancy block follows the service line. A
        /// positive answer shows the due date, and shows breastfeeding only once a due date exists.
        /// Any other answer shows the menstrual period and breastfeeding. No answer hides all
        /// three.
        /// </summary>
        private void RestorePregnancyQuestionsUI()
        {
            try
            {
                _llPregnancyContainer.Visibility = _visit.CurrentServiceLine.ShowPregnancyQuestions ? ViewStates.Visible : ViewStates.Gone;

                if (_visit.CurrentServiceLine.ShowPregnancyQuestions && _visit.PregnancyInfo.AreYouPregnant != null)
                {
                    bool isPositive = _visit.PregnancyInfo.AreYouPregnant == PREGNANCY_POSITIVE_ANSWER_ID;
                    _llDueDateContainer.Visibility = isPositive ? ViewStates.Visible : ViewStates.Gone;
                    _llMenstrualPeriodContainer.Visibility = isPositive ? ViewStates.Gone : ViewStates.Visible;

                    if (isPositive)
                    {
                        _llBreastfeedingContainer.Visibility = _visit.PregnancyInfo.EstimatedDueDate.HasValue ? ViewStates.Visible : ViewStates.Gone;
                    }
                    else
                    {
                        _llBreastfeedingContainer.Visibility = ViewStates.Visible;
                    }
                }
                else
                {
                    _llDueDateContainer.Visibility = ViewStates.Gone;
                    _llMenstrualPeriodContainer.Visibility = ViewStates.Gone;
                    _llBreastfeedingContainer.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to restore pregnancy questions UI");
            }
        }

        /// <summary>
        /// Clears dates and the breastfeeding answer, both in the visit and on screen, hides all
        /// dependent blocks, then reopens them for the new answer. A positive answer shows only the
        /// due date, and breastfeeding appears after a date is picked in OnDueDateSelected. Any
        /// other answer shows the menstrual period and breastfeeding together.
        /// </summary>
        private void ResetPregnancyQuestions()
        {
            try
            {
                _visit.PregnancyInfo.EstimatedDueDate = null;
                _visit.PregnancyInfo.LastMenstrualPeriod = null;
                _visit.PregnancyInfo.AreYouBreastfeeding = null;
                _txtDueDate.Text = null;
                _txtMenstrualPeriod.Text = null;
                _spnBreastfeeding.SetSelection(0);
                _txtDueDateError.Visibility = ViewStates.Gone;
                _txtBreastfeedingError.Visibility = ViewStates.Gone;
                _llDueDateContainer.Visibility = ViewStates.Gone;
                _llMenstrualPeriodContainer.Visibility = ViewStates.Gone;
                _llBreastfeedingContainer.Visibility = ViewStates.Gone;

                if (_visit.PregnancyInfo.AreYouPregnant != null)
                {
                    if (_visit.PregnancyInfo.AreYouPregnant == PREGNANCY_POSITIVE_ANSWER_ID)
                    {
                        _llDueDateContainer.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        _llMenstrualPeriodContainer.Visibility = ViewStates.Visible;
                        _llBreastfeedingContainer.Visibility = ViewStates.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to reset pregnancy questions");
            }
        }

        private bool ValidatePregnancy()
        {
            try
            {
                // Passes when the spinner's selected item id differs from the clear item id 0, and
                // sets the error's visibility from the same test.
                var pregnancyAnswerSelected = _spnPregnancy.SelectedItemId != PREGNANCY_SPINNER_CLEAR_ITEM_ID;
                _txtPregnancyError.Visibility = pregnancyAnswerSelected ? ViewStates.Gone : ViewStates.Visible;
                return pregnancyAnswerSelected;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error validating pregnancy answer");
                return false;
            }
        }

        private bool ValidateDueDate()
        {
            try
            {
                // Checks the displayed text, not the stored date; ResetPregnancyQuestions clears
                // both together.
                bool dueDateSelected = !string.IsNullOrEmpty(_txtDueDate.Text);
                _txtDueDateError.Visibility = dueDateSelected ? ViewStates.Gone : ViewStates.Visible;
                return dueDateSelected;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error validating estimated due date");
                return false;
            }
        }

        private bool ValidateBreastfeeding()
        {
            try
            {
                // Uses the same id-0 test as the pregnancy spinner, so position 0, the blank item,
                // is expected to fail.
                var BreastfeedingAnswerSelected = _spnBreastfeeding.SelectedItemId != PREGNANCY_SPINNER_CLEAR_ITEM_ID;
                _txtBreastfeedingError.Visibility = BreastfeedingAnswerSelected ? ViewStates.Gone : ViewStates.Visible;
                return BreastfeedingAnswerSelected;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error validating breastfeeding answer");
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Called by the base save flow after ValidateFields passes; true lets the wizard move on.
        /// </summary>
        protected override async Task<bool> SaveData()
        {
            return await UpdatePatientFile();
        }

        #region Patient Information

        /// <summary>
        /// Fetches details for the current patient into a new object while a progress view is
        /// shown. The shared details are replaced only on success. On failure the server messages
        /// are shown in an alert and the earlier value, possibly null, is kept.
        /// </summary>
        private async Task<bool> LoadPatientDetails()
        {
            try
            {
                var patientDetails = new PatientDetails();
                ServiceResponse response;
                using (new ProgressView(Context, GetString(Resource.String.medical_background_details_dialog_header), GetString(Resource.String.medical_background_details_dialog_message)))
                {
                    response = await patientDetails.Details(_visit.CurrentPatient.PatientIdEncrypted);
                }

                if (response.Successful)
                {
                    _patientDetails = patientDetails;
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_evisit_error, response.Messages);
                }

                return response.Successful;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error loading patient details");
                return false;
            }
        }
        /// <summary>
        /// Saves in a fixed order: the typed "other" reason, then the patient's medication, allergy
        /// and condition lists with social history, then, in a second progress view, the visit
        /// request. Each step runs only if the one before it succeeded. Returns true only when the
        /// visit request succeeds; any earlier failure leaves response null, shows an alert and
        /// returns false.
        /// </summary>
        private async Task<bool> UpdatePatientFile()
        {
            try
            {
                List<Medication> meds = _patientDetails.PatientMedications;
                List<Allergy> allergies = _patientDetails.PatientAllergies;
                List<MedicalCondition> conditions = _patientDetails.PatientMedicalConditions;
                // Each has-flag is true when its list holds at least one item, for example two
                // medications give hasMeds true.
                bool hasMeds = (meds.Count > 0);
                bool hasAllergies = (allergies.Count > 0);
                bool hasConditions = (conditions.Count > 0);

                ServiceResponse response = null;
                string header = Resources.GetString(Resource.String.progress_dialog_header_default);
                string message = Resources.GetString(Resource.String.progress_dialog_message_default);
                var reasonOtherResponse = new ServiceResponse { Successful = true };
                using (new ProgressView(Activity, header, message))
                {
                    if (ReasonIsOther())
                    {
                        reasonOtherResponse = await Visit.UpdateReason(_visit.PatientVisit.PatientVisitIdEncrypted, _txtReasonOther.Text);                        
                        if (reasonOtherResponse.Successful)
                            _visit.CurrentReason = new VisitReason() { Reason = _txtReasonOther.Text };
                    }

                    if (reasonOtherResponse.Successful)
                        reasonOtherResponse = await _patientDetails.Update(_visit.CurrentPatient.PatientIdEncrypted, hasMeds, hasAllergies, hasConditions, meds, allergies, conditions, _patientDetails.SocialHistory);
                }

                if (!reasonOtherResponse.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_evisit_error, reasonOtherResponse.Messages);
                }
                else
                {
                    using (new ProgressView(Activity, GetString(Resource.String.evisit_sendpatientprovisionversion_please_wait), GetString(Resource.String.evisit_sendpatientprovisionversion_please_wait_text)))
                    {
                        response = await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
                    }
                }
                // Reached as false when the reason or patient update failed, because response was
                // never assigned in that path.
                return response != null && response.Successful;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Update patient file failed");
                return false;
            }
        }

        #endregion
    }
}
