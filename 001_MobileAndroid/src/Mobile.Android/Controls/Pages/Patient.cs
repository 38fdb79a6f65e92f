/*
 * Shows and edits a patient's contact details in an Android activity: height, weight, address,
 * phones, email, gender, hearing impairment, preferred language and profile picture. Launch extras
 * set the mode flags, and OnResume fetches the contact record and then the language list, copying
 * the record into the form. The save button and the back path both run ValidateFields and
 * SaveChanges, which copy the form into a separate PatientContact, may ask the user to confirm an
 * email already in use, and send it; on success the server's copy replaces _patientContact. In
 * wizard mode a successful save opens the demographics or medical info screen, and results go back
 * to the caller through SetResult. Picture changes are uploaded as soon as they are picked, apart
 * from the save button.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Transformations;
using FFImageLoading.Views;
using Java.IO;
using Newtonsoft.Json;
using Xamarin.Media;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Localization;
using Mobile.Util.Android.Cloned;
using Mobile.Android.UIUtilities;
using Mobile.Android.HelperUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.Android
{
    /// <summary>
    /// Exported = false means only components of this app can start the activity, and the screen is
    /// locked to portrait.
    /// </summary>
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PatientDetailsActivity : BaseActivity
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult and matched in OnActivityResult. They
        /// must stay distinct, because the switch picks its branch by value alone. Code 3 is used
        /// only when the medical info screen is opened in medical-profile update mode.
        /// </summary>
        private const int SELECT_PHOTO_FROM_GALLERY = 1;
        private const int TAKE_PHOTO_WITH_CAMERA = 2;
        private const int WIZARD_MODE_UPDATE_PROFILE = 3;

        private ImageViewAsync _imgProfilePicture = null;
        private Button _buttonChangeProfilePicture;
        private EditText _txtStreet1;
        private EditTextUtil _txtStreet1Util;
        private EditText _txtStreet2;
        private EditTextUtil _txtStreet2Util;
        private EditText _txtCity;
        private EditTextUtil _txtCityUtil;
        private Spinner _spnState;
        private SpinnerUtil _spnStateUtil;
        private EditText _txtZip;
        private EditTextUtil _txtZipUtil;
        private EditText _txtMobilePhone;
        private EditTextUtil _txtMobilePhoneUtil;
        private EditText _txtHomePhone;
        private EditTextUtil _txtHomePhoneUtil;
        private EditText _txtEmail;
        private EditTextUtil _txtEmailUtil;
        private RadioButton _rbGenderMale;
        private RadioButton _rbGenderFemale;
        private RadioButton _rbGenderOther;
        private Switch _switchHearingImpaired;
        private TextView _txtLanguageHeader;
        private Spinner _spnLanguage;
        private SpinnerUtil _spnLanguageUtil;
        private ProgressBar _spinner;
        private Button _btnSave;
        private EditText _txtWeight;
        private EditTextUtil _weightUtil;
        private EditText _txtHeight;
        private EditText _txtHeightInches;
        private EditTextUtil _heightUtil;
        private EditTextUtil _heightInchesUtil;
        private bool _wizardMode;
        private bool _isDependent;
        private bool _checkForAddress;
        /// <summary>
        /// Read from the launch intent and only handed back to the caller in
        /// ReturnAfterAddressUpdate. This activity does not act on it itself.
        /// </summary>
        private bool _continueAfterUpdate;
        /// <summary>
        /// Set once a picture upload or removal succeeds. CloseActivity then returns the encrypted
        /// id and the new picture URL to the caller instead of finishing without a result.
        /// </summary>
        private bool _checkForPicture;
        private bool _checkUpdateMedicalProfile;
        private bool _isChild;
        /// <summary>
        /// Filled from the medical info screen's result and forwarded in the results this activity
        /// sets. It stays false unless that screen has returned.
        /// </summary>
        private bool _didUpdateMedicalInfo;
        private string _patientIdEncrypted;
        private string _profilePictureUrl;
        /// <summary>
        /// The record as last loaded from or saved to the server. It is null until
        /// GetPatientDetails succeeds, and OnResume uses that null to decide whether to fetch.
        /// </summary>
        private PatientContact _patientContact;
        /// <summary>
        /// The copy built by SaveChanges and sent by UpdateContactInfo. It is null before the first
        /// save attempt, so the height and weight change handlers skip it until then.
        /// </summary>
        private PatientContact _contactInfoToSave;
        private TextView tvRadioGroupError;
        private RadioGroup _radioGroup;
        /// <summary>
        /// Marks that the permission request was made for this instance, not that it was granted.
        /// </summary>
        private bool _initialPermissionGranted = false;
        /// <summary>
        /// Target file for a camera capture. It is set just before the camera is launched and read
        /// back when TAKE_PHOTO_WITH_CAMERA returns.
        /// </summary>
        private File _profilePhotoFile;
        List<Language> _languages;
        /// <summary>
        /// Language id picked in the spinner. It is null until a language list loads and a
        /// selection is recorded, and -1 when the placeholder entry is chosen.
        /// </summary>
        long? _selectedLanguageId;
        /// <summary>
        /// True when the loaded record failed validation as displayed. It is passed with every
        /// contact update sent to the server.
        /// </summary>
        bool _isNewPatient;

        /// <summary>
        /// Reads the launch extras before inflating the layout, because the toolbar setup depends
        /// on them. Any failure during setup is logged and the error page is started; this activity
        /// itself is not finished here.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _wizardMode = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SETUP_WIZARD, false);
                _isDependent = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_DEPENDENT, false);
                _checkForAddress = Intent.GetBooleanExtra(ApplicationSession.EXTRA_CHECK_FOR_ADDRESS, false);
                _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                _profilePictureUrl = Intent.GetStringExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL);
                _continueAfterUpdate = Intent.GetBooleanExtra(ApplicationSession.EXTRA_CONTINUE_WIZARD_AFTER_UPDATE, false);
                _isChild = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_CHILD, false);
                _checkUpdateMedicalProfile = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, false);
                SetContentView(Resource.Layout.PatientDetails);
                Logger.Instance.Debug("PatientDetailsActivity::OnCreate _wizardMode = " + _wizardMode.ToString());
                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);

                // OnBackPressed and OnActionButtonClicked use the same condition. In the wizard
                // with custom demographics enabled, and outside medical-profile update mode, the
                // screen offers no back navigation.
                if (_wizardMode && User.Instance.PatientSettings.IsCustomPatientDemographicsEnabled && !_checkUpdateMedicalProfile)
                {
                    SupportActionBar.SetDisplayHomeAsUpEnabled(false);
                }
                else
                {
                    SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                }

                SupportActionBar.SetTitle(Resource.String.details);

                // Only finds views and wires handlers. Field values are filled later from
                // OnResume, once the server calls return.
                CreatePatientDetailFields();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load patient details page failed");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }
        protected override void OnResume()
        {
            base.OnResume();
            // Camera and storage permissions are requested once per activity instance, on the
            // first resume.
            if (!_initialPermissionGranted)
            {
                _initialPermissionGranted = true;
                PermissionManager.RequestCameraAndStoragePermissions(this);
            }

            // Data is fetched only while no record is held, so resuming after the gallery or
            // camera returns does not reload the form. After OnRestoreInstanceState the record
            // comes from the saved bundle, and this fetch, language list included, is skipped.
            if (_patientContact == null)
            {
                LoadProfilePicture();
                RunOnUiThread(async () =>
                {
                    // Languages load after details because GetPatientLanguages reads
                    // _patientContact.PatientLanguageId to preselect the spinner.
                    await GetPatientDetails();
                    await GetPatientLanguages();
                });
            }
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
        public override void OnBackPressed()
        {
            try
            {
                // In the locked wizard case, back only shows a message dialog and the screen stays
                // open. Otherwise GoBackRequested checks for unsaved edits before leaving.
                if (_wizardMode && User.Instance.PatientSettings.IsCustomPatientDemographicsEnabled && !_checkUpdateMedicalProfile)
                {
                    var alert = new Alert(this, GetString(Resource.String.E_2_Operations_170), GetString(Resource.String.your_information_updated_success));
                    alert.SetPositiveButton(GetString(Resource.String.ok), delegate { });
                    alert.Show();
                }
                else
                {
                    GoBackRequested();
                }
            }
            catch (Exception ee)
            {
                Logger.Instance.Error(ee, "On back button pressed failed");
            }
        }
        protected override void OnSaveInstanceState(Bundle outState)
        {
            // The key strings here must match those read in OnRestoreInstanceState. The record
            // travels as JSON, so a null record is stored as the text null and comes back as null.
            base.OnSaveInstanceState(outState);
            try
            {
                outState.PutBoolean("2", _wizardMode);
                outState.PutBoolean("3", _isDependent);
                outState.PutString("4", _patientIdEncrypted);
                outState.PutString("5", JsonConvert.SerializeObject(_patientContact));
                outState.PutString("6", _profilePictureUrl);
                outState.PutBoolean("7", _checkForAddress);
                outState.PutBoolean("8", _continueAfterUpdate);
                outState.PutBoolean("9", _checkUpdateMedicalProfile);
                Logger.Instance.Debug("PatientDetailsActivity::OnSaveInstanceState _wizardMode = " + _wizardMode.ToString());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PatientDetailsActivity:OnSaveInstanceState - Error saving data.");
            }
        }
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            // Restores the values written by OnSaveInstanceState under the same keys. A missing
            // boolean key reads as false and a missing string key as null. A read failure is
            // logged, leaving the fields as they were.
            base.OnRestoreInstanceState(savedInstanceState);
            try
            {
                _wizardMode = savedInstanceState.GetBoolean("2");
                _isDependent = savedInstanceState.GetBoolean("3");
                _patientIdEncrypted = savedInstanceState.GetString("4");
                _patientContact = JsonConvert.DeserializeObject<PatientContact>(savedInstanceState.GetString("5"));
                _profilePictureUrl = savedInstanceState.GetString("6");
                _checkForAddress = savedInstanceState.GetBoolean("7");
                _continueAfterUpdate = savedInstanceState.GetBoolean("8");
                _checkUpdateMedicalProfile = savedInstanceState.GetBoolean("9");
                Logger.Instance.Debug("PatientDetailsActivity::OnRestoreInstanceState _wizardMode = " + _wizardMode.ToString());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PatientDetailsActivity:OnRestoreInstanceState - Error restoring data.");
            }
        }
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            try
            {
                base.OnActivityResult(requestCode, resultCode, data);

                // Canceled or failed results are ignored for every request code, including a
                // return from the medical info screen.
                if (resultCode == Result.Ok)
                {  
                    Bitmap bitmap = null;
                    switch (requestCode)
                    {
                        case SELECT_PHOTO_FROM_GALLERY:
                            // The media extra is resolved asynchronously, and Wait blocks this
                            // callback until the path is known. The image is decoded scaled to the
                            // profile photo width and height limits.
                            var path = data.GetMediaFileExtraAsync(this);
                            path.Wait();
                            bitmap = ImageLoader.DecodeFromFile(path.Result.Path, (int)PatientDetails.MAX_PROFILE_PHOTO_WIDTH, (int)PatientDetails.MAX_PROFILE_PHOTO_HEIGHT);
                            break;

                        case TAKE_PHOTO_WITH_CAMERA:
                            // If the field was never set in this instance, no bitmap is produced
                            // and no upload follows.
                            if (_profilePhotoFile != null)
                            {
                                bitmap = ImageLoader.DecodeFromFile(_profilePhotoFile.Path, (int)PatientDetails.MAX_PROFILE_PHOTO_WIDTH, (int)PatientDetails.MAX_PROFILE_PHOTO_HEIGHT);
                            }
                            break;

                        // The medical info screen finished in update mode. Its updated flag and
                        // selected-PCP extra are relayed to this activity's caller, and this
                        // screen closes as well.
                        case WIZARD_MODE_UPDATE_PROFILE:
                            _didUpdateMedicalInfo = data.GetBooleanExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, false);
                            Intent i = new Intent();
                            i.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, _didUpdateMedicalInfo);
                            i.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_PCP));
                            SetResult(Result.Ok, i);
                            Logger.Instance.Warn("this is the WIZARD_MODE_UPDATE_PROFILE in patientDetails");
                            Finish();
                            break;

                        default:
                            Logger.Instance.Warn("PatientDetailsActivity::OnActivityResult - Unhandled requestCode = " + requestCode.ToString());
                            break;
                    };

                    // The upload runs as an async lambda posted to the UI thread, so the progress
                    // view and the picture reload touch views from that thread.
                    if (bitmap != null)
                    {
                        RunOnUiThread(async () =>
                        {
                            await UploadPhoto(bitmap);
                        });
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Upload image activity result failed");
            }
        }

        #region Private Methods
        public EditTextUtil HeightInchesUtil
        {
            get
            {
                return _heightInchesUtil;
            }

            set
            {
                this._heightInchesUtil = value;
            }
        }
        /// <summary>
        /// Looks up every form view and pairs each input with an EditTextUtil or SpinnerUtil, which
        /// later shows validation results next to it. The height and weight handlers are removed
        /// before being added, so repeated setup does not attach them twice. An error here is
        /// logged, and views later in the sequence stay unset.
        /// </summary>
        private void CreatePatientDetailFields()
        {
            try
            {
                // profile picture
                _imgProfilePicture = FindViewById<ImageViewAsync>(Resource.Id.img_profile_picture);
                _buttonChangeProfilePicture = FindViewById<Button>(Resource.Id.btn_change_profile_picture);
                _buttonChangeProfilePicture.Click += OnUploadPhotoClicked;

                _txtHeight = FindViewById<EditText>(Resource.Id.txt_height);
                var txtHeightHelper = FindViewById<TextView>(Resource.Id.txt_height_helper);
                var txtHeightError = FindViewById<TextView>(Resource.Id.txt_height_error);
                _heightUtil = new EditTextUtil(_txtHeight, txtHeightHelper, txtHeightError);
                _txtHeight.TextChanged -= OnHeightChanged;
                _txtHeight.TextChanged += OnHeightChanged;

                _txtHeightInches = FindViewById<EditText>(Resource.Id.txt_height_inches);
                var txtHeightHelperInches = FindViewById<TextView>(Resource.Id.txt_height_inches_helper);
                _heightInchesUtil = new EditTextUtil(_txtHeightInches, txtHeightHelper, txtHeightHelperInches);
                _txtHeightInches.TextChanged -= OnHeightChanged;
                _txtHeightInches.TextChanged += OnHeightChanged;

                _txtWeight = FindViewById<EditText>(Resource.Id.txt_weight);
                var txtWeightHelper = FindViewById<TextView>(Resource.Id.txt_weight_helper);
                var txtWeightError = FindViewById<TextView>(Resource.Id.txt_weight_error);
                _weightUtil = new EditTextUtil(_txtWeight, txtWeightHelper, txtWeightError);
                _txtWeight.TextChanged -= OnWeightChanged;
                _txtWeight.TextChanged += OnWeightChanged;

                var txtStreet1Helper = FindViewById<TextView>(Resource.Id.txt_street_1_helper);
                _txtStreet1 = FindViewById<EditText>(Resource.Id.txt_street_1);
                var txtStreet1Error = FindViewById<TextView>(Resource.Id.txt_street_1_error);
                _txtStreet1Util = new EditTextUtil(_txtStreet1, txtStreet1Helper, txtStreet1Error);

                var txtStreet2Helper = FindViewById<TextView>(Resource.Id.txt_street_2_helper);
                _txtStreet2 = FindViewById<EditText>(Resource.Id.txt_street_2);
                var txtStreet2Error = FindViewById<TextView>(Resource.Id.txt_street_2_error);
                _txtStreet2Util = new EditTextUtil(_txtStreet2, txtStreet2Helper, txtStreet2Error);

                var txtCityHelper = FindViewById<TextView>(Resource.Id.txt_city_helper);
                _txtCity = FindViewById<EditText>(Resource.Id.txt_city);
                var txtCityError = FindViewById<TextView>(Resource.Id.txt_city_error);
                _txtCityUtil = new EditTextUtil(_txtCity, txtCityHelper, txtCityError);

                var txtStateHelper = FindViewById<TextView>(Resource.Id.txt_state_helper);
                _spnState = FindViewById<Spinner>(Resource.Id.spn_state);
                var txtStateError = FindViewById<TextView>(Resource.Id.txt_state_error);
                _spnStateUtil = new SpinnerUtil(_spnState, txtStateHelper, txtStateError);
                // The state spinner lists StateList.States in order, so a state's array index is
                // its spinner position. AddPatientDetails relies on that when preselecting.
                var stateAdapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerItem, StateList.States);
                _spnState.Adapter = stateAdapter;

                var txtZipHelper = FindViewById<TextView>(Resource.Id.txt_zip_helper);
                _txtZip = FindViewById<EditText>(Resource.Id.txt_zip);
                var txtZipError = FindViewById<TextView>(Resource.Id.txt_zip_error);
                _txtZipUtil = new EditTextUtil(_txtZip, txtZipHelper, txtZipError);

                var txtMobilePhoneHelper = FindViewById<TextView>(Resource.Id.txt_mobile_phone_helper);
                _txtMobilePhone = FindViewById<EditText>(Resource.Id.txt_mobile_phone);
                var txtMobilePhoneError = FindViewById<TextView>(Resource.Id.txt_mobile_phone_error);
                _txtMobilePhoneUtil = new EditTextUtil(_txtMobilePhone, txtMobilePhoneHelper, txtMobilePhoneError);
                // Phone text passes through a PhoneNumberTextWatcher. ChangesPending runs both the
                // stored and the typed numbers through ParsePhoneNumber before comparing them.
                _txtMobilePhone.AddTextChangedListener(new PhoneNumberTextWatcher());


                var txtHomePhoneHelper = FindViewById<TextView>(Resource.Id.txt_home_phone_helper);
                _txtHomePhone = FindViewById<EditText>(Resource.Id.txt_home_phone);
                var txtHomePhoneError = FindViewById<TextView>(Resource.Id.txt_home_phone_error);
                _txtHomePhoneUtil = new EditTextUtil(_txtHomePhone, txtHomePhoneHelper, txtHomePhoneError);
                _txtHomePhone.AddTextChangedListener(new PhoneNumberTextWatcher());

                var txtEmailHelper = FindViewById<TextView>(Resource.Id.txt_email_helper);
                _txtEmail = FindViewById<EditText>(Resource.Id.txt_email);
                var txtEmailError = FindViewById<TextView>(Resource.Id.txt_email_error);
                _txtEmailUtil = new EditTextUtil(_txtEmail, txtEmailHelper, txtEmailError);

                _spinner = FindViewById<ProgressBar>(Resource.Id.spinner);

                _rbGenderMale = FindViewById<RadioButton>(Resource.Id.rb_gender_male);
                _rbGenderFemale = FindViewById<RadioButton>(Resource.Id.rb_gender_female);
                _rbGenderOther = FindViewById<RadioButton>(Resource.Id.rb_gender_other);
                _switchHearingImpaired = FindViewById<Switch>(Resource.Id.emergency_switch);
                _switchHearingImpaired.Checked = false;

                _txtLanguageHeader = FindViewById<TextView>(Resource.Id.txt_legalName);
                _spnLanguage = FindViewById<Spinner>(Resource.Id.spn_language);
                var txtLanguageError = FindViewById<TextView>(Resource.Id.txt_language_error);
                _spnLanguageUtil = new SpinnerUtil(_spnLanguage, txtLanguageError);

                tvRadioGroupError = FindViewById<TextView>(Resource.Id.tvErrorSex);
                _radioGroup = FindViewById<RadioGroup>(Resource.Id.radio_group);

                // For dependents the phone and email fields are not validated, and their labels
                // gain the localized optional suffix.
                if (!_isDependent)
                {
                    txtMobilePhoneError.Text = Resources.GetString(Resource.String.mobile_phone);
                    txtHomePhoneError.Text = Resources.GetString(Resource.String.home_phone);
                    txtEmailError.Text = Resources.GetString(Resource.String.email);
                }
                else
                {
                    txtMobilePhoneError.Text = string.Format(Resources.GetString(Resource.String.mobile_phone) + " " + Localize.PlaceHolderOptional.t(this));
                    txtHomePhoneError.Text = string.Format(Resources.GetString(Resource.String.home_phone) + " " + Localize.PlaceHolderOptional.t(this));
                    txtEmailError.Text = string.Format(Resources.GetString(Resource.String.email) + " " + Localize.PlaceHolderOptional.t(this));
                }

                _btnSave = FindViewById<Button>(Resource.Id.btn_save);
                // The save button runs OnActionButtonClicked, whose own catch keeps exceptions
                // from escaping the async handler.
                _btnSave.Click += async (object sender, EventArgs e) => { await OnActionButtonClicked(); };
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Create patient details failed");
            }
        }
        /// <summary>
        /// Combines feet and inches into total inches: 5 ft and 10 in gives 5 * 12 + 10 = 70. Both
        /// boxes empty gives 0, which is stored as null so no height is sent. Changes reach only
        /// _contactInfoToSave, which exists after the first save attempt.
        /// </summary>
        private void OnHeightChanged(object sender, TextChangedEventArgs e)
        {
            int? height = 0;
            if (!string.IsNullOrWhiteSpace(_txtHeight.Text))
            {
                height += Convert.ToInt32(_txtHeight.Text) * 12;
            }
            if (!string.IsNullOrWhiteSpace(_txtHeightInches.Text))
            {
                height += Convert.ToInt32(_txtHeightInches.Text);
            }

            if (_contactInfoToSave != null)
            {
                _contactInfoToSave.StatedHeight = (height == 0 ? null : height);
            }
        }

        /// <summary>
        /// Non-empty weight text is parsed to an int and copied into the pending save copy.
        /// Clearing the box leaves the previous value in that copy.
        /// </summary>
        private void OnWeightChanged(object sender, TextChangedEventArgs e)
        {
            var weight = _txtWeight.Text;
            if (!string.IsNullOrWhiteSpace(weight))
            {
                if (_contactInfoToSave != null)
                {
                    _contactInfoToSave.StatedWeight = Convert.ToInt32(weight);
                }
            }
        }

        /// <summary>
        /// Copies the loaded record into the form, with UIHelper splitting the stored height into
        /// the feet and inches boxes. It ends by validating the filled form, which also shows any
        /// field errors at once.
        /// </summary>
        private void AddPatientDetails()
        {
            try
            {
                UIHelper.UpdateHeight(_patientContact.StatedHeight, _txtHeight, _txtHeightInches);
                UIHelper.UpdateWeight(_patientContact.StatedWeight, _txtWeight);

                _txtStreet1.Text = _patientContact.Address1;
                _txtStreet2.Text = _patientContact.Address2;
                _txtCity.Text = _patientContact.City;
                // State is preselected only when the stored value matches a list entry exactly;
                // otherwise the spinner keeps its current choice.
                int index = Array.IndexOf(Mobile.BLL.Common.BusinessObjects.StateList.States, _patientContact.State);
                if (index >= 0)
                {
                    _spnState.SetSelection(index);
                }

                _txtZip.Text = _patientContact.ZipCode;
                _txtHomePhone.Text = CommonFieldValidator.ParsePhoneNumber(_patientContact.HomePhone);
                _txtMobilePhone.Text = CommonFieldValidator.ParsePhoneNumber(_patientContact.MobilePhone);
                _txtEmail.Text = _patientContact.EmailAddress;

                if (_patientContact.Gender != null)
                {
                    // F is tested before M because a value such as Female also contains m. Male,
                    // male or M fall through to the second test, and any other non-null value
                    // checks the third button. A null gender leaves all three unchecked.
                    if (_patientContact.Gender.ToLower().Contains("f"))
                    {
                        _rbGenderFemale.Checked = true;
                    }
                    else if (_patientContact.Gender.ToLower().Contains("m"))
                    {
                        _rbGenderMale.Checked = true;
                    }
                    else
                    {
                        _rbGenderOther.Checked = true;
                    }
                }

                _switchHearingImpaired.Checked = _patientContact.IsHearingImpaired;

                // A record that fails validation as loaded is marked new, and that flag goes with
                // every later update call.
                _isNewPatient = !ValidateFields();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add patient details failed");
            }
        }

        /// <summary>
        /// Loads the URL with FFImageLoading, cropped to a circle, downsampled to the view's
        /// current width and cached in memory only. The success callback hides the progress spinner
        /// on the UI thread. With no URL the spinner is hidden at once.
        /// </summary>
        private void LoadProfilePicture()
        {
            if (!string.IsNullOrWhiteSpace(_profilePictureUrl))
            {
                _spinner.Visibility = ViewStates.Visible;
                ImageService.Instance.LoadUrl(_profilePictureUrl)
                    .Success(new System.Action(() =>
                    {
                        RunOnUiThread(() =>
                        {
                            _spinner.Visibility = ViewStates.Invisible;
                        });
                    }))
                    .Transform(new CircleTransformation())
                    .DownSample(_imgProfilePicture.Width)
                    .WithCache(CacheType.Memory)
                    .Into(_imgProfilePicture);
            }
            else
            {
                _spinner.Visibility = ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Offers three choices in a list dialog. The array order fixes the Which index that
        /// OnImageUploadTypeSelected handles.
        /// </summary>
        private void OnUploadPhotoClicked(object sender, EventArgs e)
        {
            try
            {
                string[] imageUploadOptions = { Resources.GetString(Resource.String.A_49), Resources.GetString(Resource.String.A_48), Resources.GetString(Resource.String.A_39) };
                var alert = new Alert(this, Resources.GetString(Resource.String.A_55));
                alert.SetPositiveButton(Resources.GetString(Resource.String.cancel), delegate { });
                alert.SetItems(imageUploadOptions, OnImageUploadTypeSelected);
                alert.Show();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Upload photo click failed");
            }
        }
        /// <summary>
        /// Index 0 opens the picker, 1 launches the camera into a file, and any other index removes
        /// the picture on the server. The first two finish in OnActivityResult; removal finishes
        /// here. As an async void handler, its exceptions must be caught inside, which the catch
        /// does.
        /// </summary>
        private async void OnImageUploadTypeSelected(object sender, DialogClickEventArgs e)
        {
            try
            {
                MediaPicker _mediaPicker = new Xamarin.Media.MediaPicker(this);
                if (e.Which == 0) // gallery
                {
                    var intent = _mediaPicker.GetPickPhotoUI();
                    StartActivityForResult(intent, SELECT_PHOTO_FROM_GALLERY);
                }
                else if (e.Which == 1) // camera
                {
                    if (!_mediaPicker.IsCameraAvailable)
                    {
                        Logger.Instance.Warn("No camera available");
                        return;
                    }
                    
                    // The file name is built from the encrypted patient id, so every capture for
                    // the same patient writes to the same file.
                    _profilePhotoFile = new File(FileUtil.GetDorvoraDocumentsDir(this), String.Format("IMG_{0}_profile_picture.jpg", _patientIdEncrypted));
                    var intent = FileUtil.CreateImageCaptureIntent(this, _profilePhotoFile);
                    StartActivityForResult(intent, TAKE_PHOTO_WITH_CAMERA);
                }
                else // remove
                {
                    using (var pv = new ProgressView(this, Resources.GetString(Resource.String.processing)))
                    {
                        ProfilePictureResponse response = await PatientDetails.ClearProfilePicture(_patientIdEncrypted);
                        if (response.Successful)
                        {
                            // The memory cache is cleared so that LoadProfilePicture fetches the
                            // new image rather than a cached one for a matching URL.
                            ImageService.Instance.InvalidateMemoryCache();
                            _profilePictureUrl = response.Path;
                            _checkForPicture = true;
                            LoadProfilePicture();
                        }
                        else
                        {
                            MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.E_3_PatientProfile_v3, response.Messages);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Image upload type selected");
            }
        }

        /// <summary>
        /// Compresses the bitmap and sends it base64-encoded, with a file name built from the
        /// encrypted id. On success it reloads the picture from the returned path and sets
        /// _checkForPicture. A null byte array or a failed response changes nothing on screen.
        /// </summary>
        private async Task UploadPhoto(Bitmap bitmap)
        {
            try
            {
                byte[] profilePicture = ImageLoader.CompressToByteAry(bitmap);

                if (profilePicture != null)
                {
                    var profileUploadString = System.Convert.ToBase64String(profilePicture);

                    using (var pv = new ProgressView(this, GetString(Resource.String.processing)))
                    {
                        ProfilePictureResponse response = await PatientDetails.SaveProfilePicture(_patientIdEncrypted, profileUploadString, String.Format("IMG_{0}_profile_picture.png", _patientIdEncrypted));
                        if (response.Successful)
                        {
                            ImageService.Instance.InvalidateMemoryCache();
                            _profilePictureUrl = response.Path;
                            _checkForPicture = true;
                            LoadProfilePicture();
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
        /// Computes the same feet-and-inches sum as OnHeightChanged, but every read also writes the
        /// result into _patientContact.StatedHeight, so a loaded record is required. Example: 6 and
        /// an empty inches box gives 72.
        /// </summary>
        public int? Height
        {
            get
            {
                int? height = 0;
                if (!string.IsNullOrWhiteSpace(_txtHeight.Text))
                {
                    height += Convert.ToInt32(_txtHeight.Text) * 12;
                }
                if (!string.IsNullOrWhiteSpace(_txtHeightInches.Text))
                {
                    height += Convert.ToInt32(_txtHeightInches.Text);
                }
                return 
                _patientContact.StatedHeight = (height == 0 ? null : height);
            }
        }

        /// <summary>
        /// Parses the weight box, writes the value into _patientContact.StatedWeight and returns
        /// it. Like Height, it needs a loaded record.
        /// </summary>
        public int? Weight
        {
            get
            {
                var weight = _txtWeight.Text;
                if (!string.IsNullOrWhiteSpace(weight))
                {
                    _patientContact.StatedWeight = Convert.ToInt32(weight);
                }
                return _patientContact.StatedWeight = Convert.ToInt32(weight);
            }
        }

        /// <summary>
        /// Null and empty count as equal: (null, "") and ("", null) are true, while ("a", null) is
        /// false. Otherwise it uses ordinal, case-sensitive string equality.
        /// </summary>
        private bool AreEqual(string str1, string str2)
        {
            if (string.IsNullOrEmpty(str1))
            {
                return string.IsNullOrEmpty(str2);
            }
            return str1.Equals(str2);
        }

        /// <summary>
        /// Compares the loaded record with the form field by field and returns true at the first
        /// difference. Without a loaded record it returns false. Numbers, booleans and language ids
        /// are compared as their string forms.
        /// </summary>
        private bool ChangesPending()
        {
            if (_patientContact == null)
            {
                return false;
            }

            // Height and weight are compared only when the record holds a value for them.
            if (_patientContact.StatedHeight != null)
            {
                if(!AreEqual(_patientContact.StatedHeight.ToString(), Height.ToString()))
                {
                    return true;
                }
            }

            if (_patientContact.StatedWeight != null)
            {
                if (!AreEqual(_patientContact.StatedWeight.ToString(), _txtWeight.Text))
                {
                    return true;
                }
            }

            if (!AreEqual(_patientContact.Address1, _txtStreet1.Text))
            {
                return true;
            }

            if (!AreEqual(_patientContact.Address2, _txtStreet2.Text))
            {
                return true;
            }

            if (!AreEqual(_patientContact.City, _txtCity.Text))
            {
                return true;
            }

            if (!AreEqual(_patientContact.State, _spnState.SelectedItem.ToString()))
            {
                return true;
            }

            if (!AreEqual(_patientContact.ZipCode, _txtZip.Text))
            {
                return true;
            }

            if (!AreEqual(CommonFieldValidator.ParsePhoneNumber(_patientContact.MobilePhone), CommonFieldValidator.ParsePhoneNumber(_txtMobilePhone.Text)))
            {
                return true;
            }

            if (!AreEqual(CommonFieldValidator.ParsePhoneNumber(_patientContact.HomePhone), CommonFieldValidator.ParsePhoneNumber(_txtHomePhone.Text)))
            {
                return true;
            }

            if (!AreEqual(_patientContact.EmailAddress, _txtEmail.Text))
            {
                return true;
            }

            // Gender is mapped as in SaveChanges, so an unchecked group counts as O.
            string gender = string.Empty;
            if (_rbGenderMale.Checked)
            {
                gender = "M";
            }
            else if (_rbGenderFemale.Checked)
            {
                gender = "F";
            }
            else
            {
                gender = "O";
            }

            if (!AreEqual(_patientContact.Gender, gender))
            {
                return true;
            }

            if (!AreEqual(_patientContact.IsHearingImpaired.ToString(), _switchHearingImpaired.Checked.ToString()))
            {
                return true;
            }

            // Language is compared only after the list has loaded. ToString of a null id is empty,
            // so a null on each side compares equal.
            if (_languages != null)
            {
                if (!AreEqual(_patientContact.PatientLanguageId.ToString(), _selectedLanguageId.ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With pending edits, a dialog opens in which the positive button saves and then leaves,
        /// and the negative button leaves without saving. Without edits, a wizard caller receives
        /// the medical-info flag before the activity closes.
        /// </summary>
        protected override void GoBackRequested()
        {
            try
            {
                if (ChangesPending())
                {
                    var message = base.GetString(Resource.String.discard_change_message);
                    var buttonContinue = base.GetString(Resource.String.discard_change_continue);
                    var buttonCancel = base.GetString(Resource.String.cancel);

                    var alert = new Alert(this, message);
                    alert.SetPositiveButton(buttonContinue, OnSaveBeforeExitConfirmed);
                    alert.SetNegativeButton(buttonCancel, OnSaveBeforeExitCanceled);
                    alert.Show();
                }
                else
                {
                    if (_wizardMode)
                    {
                        Intent i = new Intent();
                        i.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, _didUpdateMedicalInfo);
                        SetResult(Result.Ok, i);
                    }
                    CloseActivity();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Go back request failed");
            }
        }

        /// <summary>
        /// Runs SaveChanges and leaves only when it reports true, so a validation or server failure
        /// keeps the screen open with its errors shown. SaveChanges catches its own exceptions and
        /// returns false, so task.Result yields false in those cases instead of throwing.
        /// </summary>
        private void OnSaveBeforeExitConfirmed()
        {
            try
            {
                SaveChanges().ContinueWith(task =>
                {
                    try
                    {
                        // close the activity if the validations were successful
                        if (task.Result)
                        {
                            // After an address check the caller receives the record; otherwise
                            // only a picture change is reported.
                            if (_checkForAddress)
                                ReturnAfterAddressUpdate();
                            else
                                CloseActivity();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Save before exit confirmed failed");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Save before exit confirm failed");
            }
        }

        private void OnSaveBeforeExitCanceled()
        {
            CloseActivity();
        }

        /// <summary>
        /// Saves first, then picks the next step. In wizard mode the next screen follows the
        /// condition used in OnCreate: demographics when custom demographics is on and the medical
        /// profile is not being updated, medical info otherwise. Outside the wizard, a save started
        /// from an address check returns the record to the caller; any other save leaves the screen
        /// open.
        /// </summary>
        private async Task OnActionButtonClicked()
        {
            try
            {
                Logger.Instance.Debug("PatientDetailsActivity::OnActionButtonClicked - wizardMode = " + _wizardMode.ToString());
                if (_wizardMode)
                {
                    // ConfigureAwait(true) resumes on the captured context, so the screen launches
                    // that follow run where the await began.
                    var success = await SaveChanges().ConfigureAwait(true);
                    if (success)
                    {
                        Logger.Instance.Debug("PatientDetailsActivity::OnActionButtonClicked - after SaveChanges");
                        if (Mobile.BLL.Common.BusinessObjects.User.Instance.PatientSettings.IsCustomPatientDemographicsEnabled && !_checkUpdateMedicalProfile)
                        {
                            Logger.Instance.Debug("PatientDetailsActivity::OnActionButtonClicked - OpenPatientDemographics");
                            OpenPatientDemographics();
                        }
                        else
                        {
                            Logger.Instance.Debug("PatientDetailsActivity::OnActionButtonClicked - OpenMedicalInfo");
                            OpenMedicalInfo();
                        }
                    }
                }
                else
                {
                    var success = await SaveChanges().ConfigureAwait(true);
                    if (!success)
                        return;

                    if (_checkForAddress)
                        ReturnAfterAddressUpdate();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Action button click failed");
            }
        }

        /// <summary>
        /// Returns the current record as JSON, with the continue-wizard flag passed through
        /// unchanged, and finishes the activity.
        /// </summary>
        private void ReturnAfterAddressUpdate()
        {
            Intent additionalInfo = new Intent();
            additionalInfo.PutExtra(ApplicationSession.EXTRA_PATIENT_DETAILS, JsonConvert.SerializeObject(_patientContact));
            additionalInfo.PutExtra(ApplicationSession.EXTRA_CONTINUE_WIZARD_AFTER_UPDATE, _continueAfterUpdate);
            SetResult(Result.Ok, additionalInfo);

            Finish();
        }

        /// <summary>
        /// Finishes in either case. A result is set only after a picture change, so the caller can
        /// refresh its copy of the picture.
        /// </summary>
        private void CloseActivity()
        {
            if (_checkForPicture)
            {
                Intent additionalInfo = new Intent();
                additionalInfo.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                additionalInfo.PutExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL, _profilePictureUrl);
                SetResult(Result.Ok, additionalInfo);
                Finish();
            }
            else
            {
                Finish();
            }
        }

        private void OpenPatientDemographics()
        {
            try
            {
                Logger.Instance.Info("Open demographics clicked");
                // Passes the wizard flag and the patient identity to the demographics screen and
                // leaves this screen open beneath it.
                Intent patientDemographicsActivity = new Intent(this.ApplicationContext, typeof(PatientDemographicsActivity));
                patientDemographicsActivity.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                patientDemographicsActivity.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                patientDemographicsActivity.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);
                patientDemographicsActivity.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, _isDependent);
                StartActivity(patientDemographicsActivity);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open demographics info failed");
            }
        }

        private void OpenMedicalInfo()
        {
            try
            {
                Logger.Instance.Info("Medical info clicked");
                Intent medicalInfoActivity = new Intent(this.ApplicationContext, typeof(MedicalInfoActivity));
                medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                // In medical-profile update mode, the medical info screen is started for a result
                // and OnActivityResult relays its return. Otherwise it is started plainly and this
                // screen closes at once.
                if (_checkUpdateMedicalProfile)
                {
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, _checkUpdateMedicalProfile);
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, _isDependent);
                    StartActivityForResult(medicalInfoActivity, WIZARD_MODE_UPDATE_PROFILE);
                }
                else
                {
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);
                    medicalInfoActivity.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, _isDependent);
                    StartActivity(medicalInfoActivity);
                    CloseActivity();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open medical info failed");
            }
        }

        /// <summary>
        /// Fetches the contact record behind a progress view that is disposed before the response
        /// is read. A failed response shows the error and leaves _patientContact null, so a later
        /// OnResume fetches again.
        /// </summary>
        private async Task GetPatientDetails()
        {
            try
            {
                var message = Resources.GetString(Resource.String.progress_checkStatusMessage);
                var title = Resources.GetString(Resource.String.progress_checkStatusTitle);

                PatientContactInfoResponse response = null;
                using (var pv = new ProgressView(this, message, title))
                {
                    response = (PatientContactInfoResponse)await new PatientDetails().ContactInfo(_patientIdEncrypted);
                }

                if (!response.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.E_3_PatientProfile_v3, response.Messages);
                    return;
                }

                _patientContact = response.PatientContact;
                AddPatientDetails();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open patient details failed");
            }
        }

        /// <summary>
        /// Loads the language list and reveals the language header and spinner. If the call fails,
        /// both stay as the layout left them and language is neither validated nor compared.
        /// </summary>
        private async Task GetPatientLanguages()
        {
            try
            {
                var message = Resources.GetString(Resource.String.progress_checkStatusMessage);
                var title = Resources.GetString(Resource.String.progress_checkStatusTitle);

                PatientLanguagesResponse response = null;
                using (var pv = new ProgressView(this, message, title))
                {
                    response = (await PatientDetails.GetLanguages());
                }

                if (response.Successful)
                {
                    _languages = response.Languages;

                    _txtLanguageHeader.Visibility = ViewStates.Visible;
                    _spnLanguage.Visibility = ViewStates.Visible;

                    // add empty item at the top of the list
                    _languages.Insert(0, new Language(-1, Resources.GetString(Resource.String.dont_specify), "", -1));

                    var adapter = new PreferredLanguageAdapter(this, _languages);
                    _spnLanguage.Adapter = adapter;

                    // Only positive ids are preselected. A record with no language keeps the
                    // spinner at the placeholder in position 0.
                    if (_patientContact.PatientLanguageId > 0)
                    {
                        _selectedLanguageId = _patientContact.PatientLanguageId;
                        var language = _languages.Find(x => x.PatientLanguageId == _selectedLanguageId);
                        int index = _languages.FindIndex(a => a.PatientLanguageId == language.PatientLanguageId);
                        _spnLanguage.SetSelection(index);
                    }

                    // The handler is attached after the initial selection is set. It maps the
                    // spinner position directly into _languages, placeholder included.
                    _spnLanguage.ItemSelected += (sender, e) => Language_ItemSelected(sender, e);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load languages failed");
            }
        }

        /// <summary>
        /// Returns true only when validation passes and the server accepts the update. The record
        /// is copied through a JSON round trip, and the form values go into that copy, which is
        /// kept in _contactInfoToSave for UpdateContactInfo. An email that differs from the loaded
        /// one is checked first: an address already taken needs the user's confirmation, and a
        /// failed check shows an error and returns false.
        /// </summary>
        private async Task<bool> SaveChanges()
        {
            try
            {
                if (ValidateFields())
                {
                    Logger.Instance.Debug("PatientDetailsActivity::SaveChanges - fields are validated");
                    RunOnUiThread(() => UIHelper.HideSoftKeyboard(this));
                    var contactInfoToSave = JsonConvert.DeserializeObject<PatientContact>(JsonConvert.SerializeObject(_patientContact));
                    contactInfoToSave.StatedHeight = Height;
                    contactInfoToSave.StatedWeight = Weight;
                    contactInfoToSave.Address1 = _txtStreet1.Text;
                    contactInfoToSave.Address2 = _txtStreet2.Text;
                    contactInfoToSave.City = _txtCity.Text;
                    contactInfoToSave.State = _spnState.SelectedItem.ToString();
                    contactInfoToSave.ZipCode = _txtZip.Text;
                    contactInfoToSave.EmailAddress = _txtEmail.Text;
                    // Phones are saved as the text in the boxes, including any formatting the
                    // watcher added.
                    contactInfoToSave.HomePhone = _txtHomePhone.Text;
                    contactInfoToSave.MobilePhone = _txtMobilePhone.Text;

                    if (_rbGenderMale.Checked)
                    {
                        contactInfoToSave.Gender = "M";
                    }
                    else if (_rbGenderFemale.Checked)
                    {
                        contactInfoToSave.Gender = "F";
                    }
                    else
                    {
                        contactInfoToSave.Gender = "O";
                    }

                    contactInfoToSave.IsHearingImpaired = _switchHearingImpaired.Checked;
                    contactInfoToSave.PatientLanguageId = _selectedLanguageId;

                    _contactInfoToSave = contactInfoToSave;

                    bool status = false;
                    using (var pv = new ProgressView(this, GetString(Resource.String.progress_updating_title), GetString(Resource.String.progress_checkStatusMessage)))
                    {
                        // The email lookup is skipped when the address is unchanged, including
                        // null against empty, by the AreEqual rule.
                        if (!AreEqual(_patientContact.EmailAddress, _txtEmail.Text))
                        {
                            var response = await Registration.CheckEmailAdressExists(_txtEmail.Text, _patientIdEncrypted);
                            if (response.Successful)
                            {
                                if (response.EmailExists)
                                {
                                    status = await ShowEmailAddressExistsDialog();
                                }
                                else
                                {
                                    Logger.Instance.Debug("PatientDetailsActivity::SaveChanges - Calling UpdateContactInfo (emails differ)");
                                    status = await UpdateContactInfo();
                                }
                            }
                            else
                            {
                                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.E_3_PatientProfile_v3, response.Messages);
                            }
                        }
                        else
                        {
                            Logger.Instance.Debug("PatientDetailsActivity::SaveChanges - Calling UpdateContactInfo");
                            status = await UpdateContactInfo();
                        }
                        return status;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("PatientDetailsActivity::SaveChanges - Exception");
                Logger.Instance.Error(ex, "Save changes failed");
                return false;
            }
        }

        /// <summary>
        /// Turns the dialog into an awaitable task. Yes runs the update and completes the task with
        /// its result, while Cancel completes it with false. The task stays pending until one of
        /// those two buttons is pressed.
        /// </summary>
        public Task<bool> ShowEmailAddressExistsDialog()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            var alert = new Alert(this, Localize.AlertTitleEmailAddressExisits.t(this), string.Format(Localize.TextEmailAddressAnotherAccount.t(this), _txtEmail.Text));
            alert.SetPositiveButton(GetString(Resource.String.yes), async () =>
            {
                bool success = await UpdateContactInfo();
                tcs.SetResult(success);
            });

            alert.SetNegativeButton(GetString(Resource.String.cancel), () =>
            {
                tcs.SetResult(false);
            });

            alert.Show();
            return tcs.Task;
        }

        /// <summary>
        /// Sends _contactInfoToSave, so SaveChanges must set it first. The result handling is
        /// posted to the UI thread, where the progress view is disposed and any error is shown. On
        /// success the server's record replaces _patientContact and the signed-in user's patient is
        /// marked as having an address. The method returns the response's success flag, read
        /// directly.
        /// </summary>
        private async Task<bool> UpdateContactInfo()
        {
            var pv = new ProgressView(this, Resources.GetString(Resource.String.progress_updating_title), Resources.GetString(Resource.String.progress_checkStatusMessage));
            PatientDetails pd = new PatientDetails();
            ServiceResponse sr = await pd.UpdateContactInfo(_contactInfoToSave, _isNewPatient);

            RunOnUiThread(() =>
            {
                // dispose of progress view
                if (pv != null)
                {
                    pv.Dispose();
                }

                // if error, display and exit
                if (!sr.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.E_3_PatientProfile_v3, sr.Messages);
                    return;
                }

                // else, update the data store
                _patientContact = pd.PatientContact;
                var user = User.Instance;
                if (user.UserPatient != null)
                {
                    user.UserPatient.HasAddress = true;
                }
            });

            return sr.Successful;
        }

        /// <summary>
        /// Runs each validator without stopping at the first failure, so every field shows its own
        /// message in one pass. Language is checked only after the list has loaded, and phones and
        /// email only for non-dependents. Any exception counts as invalid.
        /// </summary>
        private bool ValidateFields()
        {
            try
            {
                bool valid = true;

                if (!ValidateHeight())
                {
                    valid = false;
                }

                if (!ValidateWeight())
                {
                    valid = false;
                }

                if (!ValidateAddress1())
                {
                    valid = false;
                }

                if (!ValidateAddress2())
                {
                    valid = false;
                }

                if (!ValidateCity())
                {
                    valid = false;
                }

                if (!ValidateState())
                {
                    valid = false;
                }

                if (!ValidateZip())
                {
                    valid = false;
                }

                if (!ValidateGender())
                {
                    valid = false;
                }

                if (_languages != null)
                {
                    if (!ValidateLanguage())
                    {
                        valid = false;
                    }
                }

                if (!_isDependent)
                {
                    if (!ValidateHomePhoneNumber())
                    {
                        valid = false;
                    }

                    if (!ValidateMobilePhoneNumber())
                    {
                        valid = false;
                    }

                    if (!ValidateEmail())
                    {
                        valid = false;
                    }
                }
                return valid;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

        /// <summary>
        /// Validates the combined inch total together with the raw feet and inches text, and shows
        /// the result under the height field.
        /// </summary>
        private bool ValidateHeight()
        {
            try
            {
                var validationContainer = UIHelper.ValidateHeight(Height.ToString(), _txtHeight.Text, _txtHeightInches.Text);
                return _heightUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate height failed");
                return false;
            }
        }

        private bool ValidateWeight()
        {
            try
            {
                // The weight text goes to the shared visit validator, and the result appears under
                // the weight field.
                var validationContainer = Visit.ValidateWeight(_txtWeight.Text);
                return _weightUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate weight failed");
                return false;
            }
        }

        private bool ValidateHomePhoneNumber()
        {
            try
            {
                // Home and mobile numbers use the same phone validator, each showing its result
                // under its own field.
                var validationContainer = PatientDetails.ValidatePhoneNumber(_txtHomePhone.Text);
                return _txtHomePhoneUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate home phone failed");
                return false;
            }
        }

        private bool ValidateMobilePhoneNumber()
        {
            try
            {
                var validationContainer = PatientDetails.ValidatePhoneNumber(_txtMobilePhone.Text);
                return _txtMobilePhoneUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate mobile phone failed");
                return false;
            }
        }

        private bool ValidateAddress1()
        {
            try
            {
                var validationContainer = PatientDetails.ValidateAddress(_txtStreet1.Text);
                return _txtStreet1Util.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate address 1 failed");
                return false;
            }
        }

        private bool ValidateAddress2()
        {
            return true;
        }

        private bool ValidateCity()
        {
            try
            {
                var validationContainer = PatientDetails.ValidateCity(_txtCity.Text);
                return _txtCityUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate city failed");
                return false;
            }
        }

        private bool ValidateState()
        {
            try
            {
                // Validates the selected spinner text, which is one of the StateList.States
                // entries.
                var validationContainer = PatientDetails.ValidateState(_spnState.SelectedItem.ToString());
                return _spnStateUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate state failed");
                return false;
            }
        }

        private bool ValidateZip()
        {
            try
            {
                var validationContainer = PatientDetails.ValidatePostalCode(_txtZip.Text);
                return _txtZipUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate zip failed");
                return false;
            }
        }
        private bool ValidateEmail()
        {
            try
            {
                // Trims the email in the box itself before validating, so the trimmed text is what
                // SaveChanges later sends.
                _txtEmail.Text = _txtEmail.Text.Trim();
                var validationContainer = Registration.ValidateEmailAddress(_txtEmail.Text);
                return _txtEmailUtil.DisplayValidation(validationContainer);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate email failed");
                return false;
            }
        }
        private bool ValidateGender()
        {
            // A RadioGroup reports -1 when no button is checked, and the message appears only in
            // that case.
            var valid = _radioGroup.CheckedRadioButtonId > -1;

            if (!valid)
            {
                tvRadioGroupError.Text = GetString(Resource.String.E_2_Operations_162);
                tvRadioGroupError.Visibility = ViewStates.Visible;
                return valid;
            }

            tvRadioGroupError.Visibility = ViewStates.Gone;
            return valid;
        }


        private bool ValidateLanguage()
        {
            var txtLanguageError = FindViewById<TextView>(Resource.Id.txt_language_error);
            // Null counts as valid, since only -1, the placeholder id, is rejected.
            var valid = _selectedLanguageId != -1;
            if (!valid)
            {
                txtLanguageError.Visibility = ViewStates.Visible;
                return valid;
            }
            txtLanguageError.Visibility = ViewStates.Gone;
            return valid;
        }

        private void Language_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            try
            {
                // Spinner positions match _languages one to one, placeholder included, so position
                // 0 gives -1.
                _selectedLanguageId = _languages[e.Position].PatientLanguageId;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error selecting language");
            }
        }

        #endregion
    }
}
