/*
 * Collects a new patient's demographic details, shaped by the registration options already loaded
 * into the PatientRegistration singleton. OnCreate binds the views, fills them from the user's own
 * profile when registering oneself, and then InitializeFields shows only the optional inputs
 * listed in the options and fills the gender and relationship spinners. The Next button runs
 * ValidateFields, builds a CreateRegistrationDemographics from the inputs, hands it to
 * PatientRegistration.UpdateDemographicData and opens the eligibility screen. _dobCurrent links
 * the date picker to the submitted value. The options (_regOptions) must be loaded before this
 * activity starts, as AddPatientActivity does.
 */
using AndroidX.AppCompat.Widget;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile.Android.HelperUtilities;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using System;
using System.Collections.Generic;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Google.Android.Material.TextField;

namespace Mobile.Android
{
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class AddPatientDemographicsActivity : BaseActivity
    {
        /// <summary>
        /// This is the date that is submitted, while _dob only shows it as text for display and
        /// validation. It starts as today and is replaced by the profile's date of birth or by the
        /// picker, and it also sets the picker's starting date.
        /// </summary>
        private DateTime _dobCurrent;
        private TextInputEditText _firstName;
        private TextInputLayout _layoutMiddleName;
        private TextInputEditText _middleName;
        private TextInputEditText _lastName;
        private TextInputEditText _dob;
        private TextInputEditText _email;
        private TextInputLayout _layoutMobilePhonenumber;
        private TextInputEditText _mobilePhoneNumber;
        private TextInputLayout _layoutZipCode;
        private TextInputEditText _zipCode;
        private TextInputLayout _layoutUniqueCode;
        private TextInputEditText _uniqueCode;
        private Spinner _gender;
        private LinearLayout _layoutRelationship;
        private Spinner _relationship;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                SetContentView(Resource.Layout.AddPatientDemographicsActivity);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // The extra only changes the toolbar title. The rest of the flow still depends on
                // PatientRegistration.Instance._registeringMyself.
                bool forceAddPatient = Intent.GetBooleanExtra(ApplicationSession.EXTRA_FORCE_ADD_PATIENT, false);
                SupportActionBar.SetTitle(forceAddPatient ? Resource.String.self_registration : Resource.String.add_patient);

                _dobCurrent = DateTime.Today;

                FindViewById<TextView>(Resource.Id.txtInfoSection).Text = LocalizationExtensions.t(Localize.TitleAddPatientDemographicsPatientSection, this);

                _firstName = FindViewById<TextInputEditText>(Resource.Id.txtFirstName);

                FindViewById<TextInputLayout>(Resource.Id.layoutFirstName).Hint = LocalizationExtensions.t(Localize.PlaceHolderLegalFirstName, this);

                _layoutMiddleName = FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.layoutMiddleName);
                _middleName = FindViewById<TextInputEditText>(Resource.Id.txtMiddleName);

                FindViewById<TextInputLayout>(Resource.Id.layoutLastName).Hint = LocalizationExtensions.t(Localize.PlaceHolderLegalLastName, this);

                _lastName = FindViewById<TextInputEditText>(Resource.Id.txtLastName);

                FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.layoutDob).Hint = LocalizationExtensions.t(Localize.PlaceHolderDateOfBirth, this);
                _dob = FindViewById<TextInputEditText>(Resource.Id.txtDob);
                // Touch fires for down, move and up events. Reacting only to Up opens one dialog
                // per tap.
                _dob.Touch += (s, e) =>
                {
                    if (e.Event.Action == MotionEventActions.Up)
                    {
                        ShowDOBDialog();
                    }
                };

                FindViewById<TextView>(Resource.Id.txtOtherSection).Text = LocalizationExtensions.t(Localize.TitleAddPatientDemographicsInfoSection, this);

                FindViewById<TextInputLayout>(Resource.Id.layoutEmail).Hint = LocalizationExtensions.t(Localize.TitleEmailAddressHint, this);

                _email = FindViewById<TextInputEditText>(Resource.Id.txtEmail);

                _layoutMobilePhonenumber = FindViewById<TextInputLayout>(Resource.Id.layoutMobilePhonenumber);
                _mobilePhoneNumber = FindViewById<TextInputEditText>(Resource.Id.txtMobilePhonenumber);

                _layoutZipCode = FindViewById<TextInputLayout>(Resource.Id.layoutZipCode);
                _zipCode = FindViewById<TextInputEditText>(Resource.Id.txtZipCode);

                _layoutUniqueCode = FindViewById<TextInputLayout>(Resource.Id.layoutUserCode);
                _uniqueCode = FindViewById<TextInputEditText>(Resource.Id.txtUserCode);

                FindViewById<TextView>(Resource.Id.txtGender).Text = LocalizationExtensions.t(Localize.TitleGender, this);
                _gender = FindViewById<Spinner>(Resource.Id.spinnerGender);

                FindViewById<TextView>(Resource.Id.txtRelationship).Text = LocalizationExtensions.t(Localize.TitleRelationshipToPatient, this);
                _layoutRelationship = FindViewById<LinearLayout>(Resource.Id.layoutRelationship);
                _relationship = FindViewById<Spinner>(Resource.Id.spinnerRelationship);

                FindViewById<Button>(Resource.Id.btnNext).Click += delegate
                {
                    if (ValidateFields())
                    {
                        // The gender spinner's position 0 is the placeholder text, so position n
                        // maps to Genders[n - 1]. For example, position 2 gives Genders[1].
                        // ValidateFields has already rejected position 0.
                        CreateRegistrationDemographics data = new CreateRegistrationDemographics
                        {
                            FirstName = _firstName.Text.Trim(),
                            LastName = _lastName.Text.Trim(),
                            DateOfBirth = _dobCurrent,
                            EmailAddress = _email.Text.Trim(),
                            GenderId = PatientRegistration.Instance._regOptions.Genders[_gender.SelectedItemPosition - 1].Id
                        };

                        // Each configurable field from the options is sent with its Id and the
                        // value of the matching input, found by code. A code with no matching
                        // input is sent with a null value.
                        if (PatientRegistration.Instance._regOptions.ConfigurableFields != null && PatientRegistration.Instance._regOptions.ConfigurableFields.Count > 0)
                        {
                            data.ConfigurableFields = new List<CreateRegistrationConfigurableField>();
                            foreach (RegistrationConfigurableField configField in PatientRegistration.Instance._regOptions.ConfigurableFields)
                            {
                                data.ConfigurableFields.Add(new CreateRegistrationConfigurableField
                                {
                                    Id = configField.Id,
                                    Value = GetConfigurableFieldValue(configField.Code)
                                });
                            }
                        }

                        // The relationship position is shifted by one to skip the placeholder, as
                        // with gender.
                        PatientRegistration.Instance.UpdateDemographicData(data, PatientRegistration.Instance.GetSelectedRelationshipId(_relationship.SelectedItemPosition - 1));

                        // The data is already stored on the singleton, so the next screen reads it
                        // from there rather than from the intent.
                        StartActivity(typeof(AddPatientEligibilityActivity));
                    }
                };

                // Prefilling only happens when registering oneself. The date is copied only when
                // the profile has one, and it goes into both _dobCurrent and the short-date text
                // that validation reads.
                if (PatientRegistration.Instance._registeringMyself)
                {
                    UserInfo userInfo = User.Instance.UserInfo;
                    if (userInfo != null)
                    {
                        _firstName.Text = userInfo.FirstName;
                        _middleName.Text = userInfo.MiddleName;
                        _lastName.Text = userInfo.LastName;
                        if (userInfo.DateOfBirth != null)
                        {
                            _dobCurrent = (DateTime)userInfo.DateOfBirth;
                            _dob.Text = string.Format("{0:d}", _dobCurrent);
                        }
                        _email.Text = userInfo.Email;
                    }
                }

                // InitializeFields sets which optional layouts are visible. ValidateFields relies
                // on that visibility to decide which optional fields to check.
                InitializeFields();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, "Add Patient Activity failed");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        /// <summary>
        /// The codes here must match the ones in InitializeFields. For example, "zip" returns the
        /// trimmed zip text, and any other unknown code returns null.
        /// </summary>
        private string GetConfigurableFieldValue(string code)
        {
            switch (code)
            {
                case "middleName":
                    return _middleName.Text.Trim();
                case "phoneNumber":
                    return _mobilePhoneNumber.Text.Trim();
                case "zip":
                    return _zipCode.Text.Trim();
                case "uniqueCode":
                    return _uniqueCode.Text.Trim();
                default:
                    return null;
            }
        }

        private void ShowDOBDialog()
        {
            UIHelper.HideSoftKeyboard(this);

            // On API level 24 (N) the dialog is created without the spinner theme. Every other
            // version uses spinnerDatePickerDialogTheme.
            if (Build.VERSION.SdkInt == BuildVersionCodes.N)
            {
                // Android date pickers count months from zero, so 15 March 2000 is passed as 2000,
                // 2, 15.
                new DatePickerDialog(this, OnDateSet, _dobCurrent.Year, _dobCurrent.Month - 1, _dobCurrent.Day).Show();
            }
            else
            {
                new DatePickerDialog(this, Resource.Style.spinnerDatePickerDialogTheme, OnDateSet, _dobCurrent.Year, _dobCurrent.Month - 1, _dobCurrent.Day).Show();
            }
        }

        private void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            try
            {
                _dobCurrent = e.Date;
                _dob.Text = string.Format("{0:d}", _dobCurrent);

                bool valid = true;
                // The date is checked as soon as it is picked so the error shows or clears at
                // once. The local valid flag is thrown away and only affects focus. If the options
                // carry no Settings, the minimum age falls back to 18.
                SetFieldError(_dob, PatientRegistration.Instance.ValidateDOB(_dob.Text.Trim(), PatientRegistration.Instance._regOptions.Settings != null ? PatientRegistration.Instance._regOptions.Settings.MinAgeForSelfRegistration : 18), ref valid);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error(ex, "Date set failed");
            }
        }

        private void InitializeFields()
        {
            // All four optional inputs start hidden. Each one is shown only if its code appears in
            // the options, so an options list with no configurable fields leaves none of them
            // visible.
            _layoutMiddleName.Visibility = ViewStates.Gone;
            _layoutMobilePhonenumber.Visibility = ViewStates.Gone;
            _layoutZipCode.Visibility = ViewStates.Gone;
            _layoutUniqueCode.Visibility = ViewStates.Gone;

            if (PatientRegistration.Instance._regOptions.ConfigurableFields != null && PatientRegistration.Instance._regOptions.ConfigurableFields.Count > 0)
            {
                foreach (RegistrationConfigurableField configField in PatientRegistration.Instance._regOptions.ConfigurableFields)
                {
                    switch (configField.Code)
                    {
                        case "middleName":
                            _layoutMiddleName.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, LocalizationExtensions.t(Localize.PlaceHolderOptional, this));
                            _layoutMiddleName.Visibility = ViewStates.Visible;
                            break;
                        case "phoneNumber":
                            _layoutMobilePhonenumber.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, LocalizationExtensions.t(Localize.PlaceHolderOptional, this));
                            _layoutMobilePhonenumber.Visibility = ViewStates.Visible;
                            // A formatting watcher is attached only to inputs that are actually
                            // shown.
                            _mobilePhoneNumber.AddTextChangedListener(new PhoneNumberTextWatcher());
                            break;
                        case "zip":
                            _layoutZipCode.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, LocalizationExtensions.t(Localize.PlaceHolderOptional, this));
                            _layoutZipCode.Visibility = ViewStates.Visible;
                            _zipCode.AddTextChangedListener(new ZipCodeTextWatcher());
                            break;
                        case "uniqueCode":
                            _layoutUniqueCode.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, LocalizationExtensions.t(Localize.PlaceHolderOptional, this));
                            _layoutUniqueCode.Visibility = ViewStates.Visible;
                            break;
                        default:
                            break;
                    }
                }
            }

            List<string> genders = new List<string>();
            foreach (RegistrationGender gender in PatientRegistration.Instance._regOptions.Genders)
            {
                genders.Add(gender.Name);
            }
            // The adapter puts a "select gender" placeholder at position 0. That is why validation
            // treats position 0 as empty and submission subtracts one.
            _gender.Adapter = new StringListWithDefaultAdapter(this, genders, LocalizationExtensions.t(Localize.TextSelectGender, this));
            // Picking any item clears an error left on the spinner by an earlier failed
            // validation.
            _gender.ItemSelected += (a, b) =>
            {
                ((TextView)_gender.SelectedView).SetError((string)null, null);
            };

            List<string> languages = new List<string>();
            foreach (RegistrationLanguage language in PatientRegistration.Instance._regOptions.Languages)
            {
                languages.Add(language.Name);
            }

            // The relationship spinner is only given items and made visible when registering
            // someone else. In that case ValidateFields requires a choice.
            if (!PatientRegistration.Instance._registeringMyself)
            {
                List<string> relationships = new List<string>();
                foreach (RegistrationRelationship relationship in PatientRegistration.Instance.GetRelationships())
                {
                    relationships.Add(relationship.Name);
                }

                _relationship.Adapter = new StringListWithDefaultAdapter(this, relationships, LocalizationExtensions.t(Localize.TextSelectRelationship, this));
                _relationship.ItemSelected += (a, b) =>
                {
                    ((TextView)_relationship.SelectedView).SetError((string)null, null);
                };

                _layoutRelationship.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Every check runs, rather than stopping at the first failure, so all errors appear at
        /// once. The method returns false if any check fails. Optional fields are checked only
        /// while their layout is visible.
        /// </summary>
        private bool ValidateFields()
        {
            bool valid = true;

            SetFieldError(_firstName, PatientRegistration.Instance.ValidateFirstName(_firstName.Text.Trim()), ref valid);
            SetFieldError(_lastName, PatientRegistration.Instance.ValidateLastName(_lastName.Text.Trim()), ref valid);
            SetFieldError(_dob, PatientRegistration.Instance.ValidateDOB(_dob.Text.Trim(), PatientRegistration.Instance._regOptions.Settings != null ? PatientRegistration.Instance._regOptions.Settings.MinAgeForSelfRegistration : 18), ref valid);
            SetFieldError(_email, PatientRegistration.Instance.ValidateEmail(_email.Text.Trim()), ref valid);

            // Position 0 is the placeholder, so it means no gender was chosen. The error is set on
            // the spinner's selected TextView because a Spinner has no error property of its own.
            if (_gender.SelectedItemPosition == 0)
            {
                ((TextView)_gender.SelectedView).Error = LocalizationExtensions.t(Localize.ErrorTitleGenderEmpty, this);
                valid = false;
            }
            if (!PatientRegistration.Instance._registeringMyself && _relationship.SelectedItemPosition == 0)
            {
                ((TextView)_relationship.SelectedView).Error = LocalizationExtensions.t(Localize.ErrorTitleRelationshipEmpty, this);
                valid = false;
            }

            if (_layoutMiddleName.Visibility == ViewStates.Visible)
            {
                SetFieldError(_middleName, PatientRegistration.Instance.ValidateMiddleName(_middleName.Text.Trim()), ref valid);
            }
            if (_layoutMobilePhonenumber.Visibility == ViewStates.Visible)
            {
                // The phone number is reduced by ParsePhoneNumber before validation. The zip code
                // is passed as typed, untrimmed.
                SetFieldError(_mobilePhoneNumber, PatientRegistration.Instance.ValidateOptionalField("phoneNumber", CommonFieldValidator.ParsePhoneNumber(_mobilePhoneNumber.Text)), ref valid);
            }
            if (_layoutZipCode.Visibility == ViewStates.Visible)
            {
                SetFieldError(_zipCode, PatientRegistration.Instance.ValidateOptionalField("zip", _zipCode.Text), ref valid);
            }
            if (_layoutUniqueCode.Visibility == ViewStates.Visible)
            {
                SetFieldError(_uniqueCode, PatientRegistration.Instance.ValidateOptionalField("uniqueCode", _uniqueCode.Text.Trim()), ref valid);
            }

            return valid;
        }

        /// <summary>
        /// Shows the error message on the field, or clears it when the message is null or empty.
        /// Focus goes only to the first failing field because valid is still true at that point.
        /// For example, if both last name and date of birth fail, only last name gets focus. Every
        /// failure sets valid to false.
        /// </summary>
        private void SetFieldError(EditText field, string error, ref bool valid)
        {
            if (!string.IsNullOrEmpty(error))
            {
                field.Error = error;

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
    }
}
