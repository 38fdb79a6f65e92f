/*
 * Collects how a new patient qualifies for care and sends that, together with the registration
 * already held by the PatientRegistration singleton, to be saved as a new patient.
 * InitializeFields builds the eligibility radio buttons, account and gender spinners and optional
 * family-member fields from the registration options. Picking a radio button runs OnCheckedChange,
 * which shows only that type's inputs. The register button runs ValidateFields, which returns a
 * CreateRegistrationEligibility or null. A non-null result is stored with UpdateEligibilityData,
 * and then AddPatient saves off the UI thread and opens DependentsActivity on success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using Mobile.Android.HelperUtilities;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Google.Android.Material.TextField;
using Mobile.Util.Common.Localization;


namespace Mobile.Android
{
	[Activity (Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
	public class AddPatientEligibilityActivity : BaseActivity
	{
		/// <summary>
		/// Holds the view id of the checked eligibility radio button, or -1 until one is checked.
		/// ValidateFields looks the button up by this id to read the type code stored in its Tag.
		/// </summary>
		int _eligibilityTypeId = ELIGIBILITY_TYPE_NOT_SELECTED;

        /// <summary>
        /// Backing date for the date-of-birth field. It starts as today, seeds the date picker and
        /// becomes DateOfBirth in the family-member demographics.
        /// </summary>
        System.DateTime _fmDobCurrent;

		LinearLayout _layoutEligibility;
		TextView _txtEligibility;
		RadioGroup _rgAccessReasons;
		RadioButton _rbAccessReasonEmployerOrInsurance;
		RadioButton _rbAccessReasonPromoOrCompanyCode;
		RadioButton _rbAccessReasonReasonFamilyMember;
		RadioButton _rbAccessReasonOther;
		RadioButton _rbAccessReasonUnlistedDependentOfSelf;

		/// <summary>
		/// Sentinel that can't match a real view id, so ValidateFields can tell that no eligibility
		/// type has been picked.
		/// </summary>
		const int ELIGIBILITY_TYPE_NOT_SELECTED = -1;

		LinearLayout _layoutSelectAccount;
        Spinner _spinnerSelectAccount;
		TextInputLayout _layoutSubscriberId;
		TextInputEditText _txtSubscriberId;

		TextInputLayout _layoutCode;
		TextInputEditText _txtCode;

		LinearLayout _layoutFamilyMember;
		CheckBox _cbUseMyInfo;
		TextInputEditText _fmFirstName;
		TextInputLayout _layoutFmMiddleName;
		TextInputEditText _fmMiddleName;
		TextInputEditText _fmLastName;
		TextInputEditText _fmDob;
        Spinner _fmGender;
		CheckBox _cbPatientRelationshipToFMIsSpouse;
		TextInputLayout _layoutFmPhoneNumber;
		TextInputEditText _fmPhoneNumber;
		TextInputLayout _layoutFmZipCode;
		TextInputEditText _fmZipCode;
        TextInputLayout _layoutFmUniqueCode;
        TextInputEditText _fmUniqueCode;

		LinearLayout _layoutCareAuthorization;
		TextView _careAuthorizationTitle;
		CheckBox _chkAgreeToTerms;

		protected override void OnCreate (Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
			
				SetContentView(Resource.Layout.AddPatientEligibility);

				var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
				SetSupportActionBar(toolbar);
				SupportActionBar.SetDisplayShowHomeEnabled(true);
				SupportActionBar.SetDisplayHomeAsUpEnabled(true);
				SupportActionBar.SetTitle(Resource.String.addPatient);

				_fmDobCurrent = System.DateTime.Today;

				_layoutEligibility = FindViewById<LinearLayout>(Resource.Id.layout_eligibility_type);

				_txtEligibility = FindViewById<TextView>(Resource.Id.title_eligibility);
				_rgAccessReasons = FindViewById<RadioGroup>(Resource.Id.radio_group_eligibility_type);
				_rgAccessReasons.CheckedChange += OnCheckedChange;

				_rbAccessReasonEmployerOrInsurance = FindViewById<RadioButton>(Resource.Id.radio_employer_or_insurance);
				_rbAccessReasonPromoOrCompanyCode = FindViewById<RadioButton>(Resource.Id.radio_promotional_or_company_code);
				_rbAccessReasonReasonFamilyMember = FindViewById<RadioButton>(Resource.Id.radio_family_member);
				_rbAccessReasonOther = FindViewById<RadioButton>(Resource.Id.radio_other);
				_rbAccessReasonUnlistedDependentOfSelf = FindViewById<RadioButton>(Resource.Id.radio_unlistedDependentOfSelf);

                _layoutSelectAccount = FindViewById<LinearLayout>(Resource.Id.layout_register_eligibility_account_selection);
				_spinnerSelectAccount = FindViewById<Spinner>(Resource.Id.spinner_select_account);
				_layoutSubscriberId = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_subscriberId);
				_txtSubscriberId = FindViewById<TextInputEditText>(Resource.Id.et_subscriberId);
				
				_layoutCode = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_code);
				_txtCode = FindViewById<TextInputEditText>(Resource.Id.et_code);

				_layoutFamilyMember = FindViewById<LinearLayout>(Resource.Id.layout_register_eligibility_family_member);
                _cbUseMyInfo = FindViewById<CheckBox>(Resource.Id.checkbox_useMyInfo);
				_cbUseMyInfo.Text = Localize.TextFamilyMemberUseMyInfo.t(this);
				// This handler uses the name and date fields assigned further down. That works
				// because it only runs when the user toggles the box, after OnCreate has finished.
				_cbUseMyInfo.CheckedChange += (sender, e) => 
				{
					if (e.IsChecked)
					{
                        _fmFirstName.Text = User.Instance.UserInfo.FirstName;
                        _fmMiddleName.Text = User.Instance.UserInfo.MiddleName;
                        _fmLastName.Text = User.Instance.UserInfo.LastName;
                        // Reads DateOfBirth.Value with no null check. The box is only shown when
                        // UserInfo is set, but DateOfBirth itself must also have a value.
                        _fmDobCurrent = User.Instance.UserInfo.DateOfBirth.Value;
						_fmDob.Text = string.Format("{0:d}", _fmDobCurrent);
						return;
					}
					// Unchecking clears first name, last name and date of birth, and resets the
					// backing date to today so the picker opens on the current date.
					_fmFirstName.Text = "";
                    _fmLastName.Text = "";
                    _fmDobCurrent = System.DateTime.Today;
					_fmDob.Text = "";
				};
				// The copy-my-details option is offered only when user info is loaded and the
				// patient being registered is someone other than the user.
				_cbUseMyInfo.Visibility = (User.Instance.UserInfo != null && !PatientRegistration.Instance._registeringMyself ? ViewStates.Visible : ViewStates.Gone);

				_fmFirstName = FindViewById<TextInputEditText>(Resource.Id.et_register_user_first_name);
				_layoutFmMiddleName = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_middle_name);
				_fmMiddleName = FindViewById<TextInputEditText>(Resource.Id.et_register_user_middle_name);
                _fmLastName = FindViewById<TextInputEditText>(Resource.Id.et_register_user_last_name);
				_fmDob = FindViewById<TextInputEditText>(Resource.Id.et_register_user_dob);
				_fmDob.Touch += (s, e) =>
				{
					if (e.Event.Action == MotionEventActions.Up)
					{
						ShowDOBDialog();
					}
				};
				_fmGender = FindViewById<Spinner>(Resource.Id.spinner_register_user_gender);
				_cbPatientRelationshipToFMIsSpouse = FindViewById<CheckBox>(Resource.Id.checkbox_register_user_is_spouse);
				_cbPatientRelationshipToFMIsSpouse.Text = Localize.TextPatientRelationshipToFamilyMember.t(this);
				_layoutFmPhoneNumber = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_phone_number);
				_fmPhoneNumber = FindViewById<TextInputEditText>(Resource.Id.et_register_user_phone_number);
				_layoutFmZipCode = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_zip);
				_fmZipCode = FindViewById<TextInputEditText>(Resource.Id.et_register_user_zip);
                _layoutFmUniqueCode = FindViewById<TextInputLayout>(Resource.Id.layout_register_eligibility_uniqueCode);
                _fmUniqueCode = FindViewById<TextInputEditText>(Resource.Id.et_register_user_uniqueCode);

                _layoutCareAuthorization = FindViewById<LinearLayout>(Resource.Id.layout_register_eligibility_care_authorization);
				_careAuthorizationTitle = FindViewById<TextView>(Resource.Id.title_register_user_care_authorization);
				_chkAgreeToTerms = FindViewById<CheckBox>(Resource.Id.checkbox_register_user_agree_to_terms);
				_careAuthorizationTitle.Text = PatientRegistration.Instance._regOptions.CareAuthorization.Label;
				_chkAgreeToTerms.Text = PatientRegistration.Instance._regOptions.CareAuthorization.Text;
				// Passing a null error clears any error shown on the checkbox as soon as it is
				// toggled. Because isValid starts false, SetFieldError never moves focus here.
				_chkAgreeToTerms.CheckedChange += (a, b) => 
				{
					bool isValid = false;
					SetFieldError(_chkAgreeToTerms, null, ref isValid);
				};

				var btnRegister = FindViewById<Button>(Resource.Id.btn_reg_register);
				btnRegister.Click += (a, b) => 
				{
					try
					{
						var result = ValidateFields();
						if (result != null)
						{
							// Configurable field values are attached only when family-member
							// demographics exist, which happens only for a valid
							// "unlisteddependent" selection.
							if (PatientRegistration.Instance._regOptions.ConfigurableFields != null && PatientRegistration.Instance._regOptions.ConfigurableFields.Count > 0 && result.FamilyMemberDemographics != null)
							{
								result.FamilyMemberDemographics.ConfigurableFields = new List<CreateRegistrationConfigurableField>();
								foreach(RegistrationConfigurableField field in PatientRegistration.Instance._regOptions.ConfigurableFields)
								{
									// Each configured field is sent with its id and the current
									// text looked up by its code. Codes that
									// GetConfigurableFieldValue doesn't know send a null value.
									result.FamilyMemberDemographics.ConfigurableFields.Add(new CreateRegistrationConfigurableField { Id = field.Id, Value = GetConfigurableFieldValue(field.Code) });
								}
							}
                            // The second argument is true only when the patient is not an adult
                            // and the care-authorization box is checked.
                            PatientRegistration.Instance.UpdateEligibilityData(result, !PatientRegistration.Instance.IsAdult() && _chkAgreeToTerms.Checked);
                            AddPatient();
						}
					}
					catch (Exception ex)
					{
						Logger.Instance.Error (ex, "Error attempting to add patient");
					}
				};

                // Must run after every FindViewById above. Checking the only eligibility type
                // inside InitializeFields fires OnCheckedChange, which uses the layouts fetched
                // here.
                InitializeFields();

                // no eligibility, so add patient right away
                if(PatientRegistration.Instance.ShowEligibilityScreen() == PatientRegistration.EligibilityScreenOption.noDisplay)
                {
                    // With no eligibility screen the register button is hidden. The validation
                    // result is stored without a null check, and saving starts straight away.
                    btnRegister.Visibility = ViewStates.Gone;
                    PatientRegistration.Instance.UpdateEligibilityData(ValidateFields(), false);
                    AddPatient();
                }                
			}
			catch(Exception ex)
			{
				Logger.Instance.Error (ex, "Add Patient Activity failed");
				StartActivity (typeof(ErrorPageActivity));
			}
		}

        private void OnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            // CheckedId is the view id of the newly checked button. Every dependent layout is
            // hidden first, so only the fields for the current type remain visible.
            _eligibilityTypeId = e.CheckedId;
            HideEligibilityFields();
            SetEligibilityNotSelectedError(false);
            switch (_eligibilityTypeId)
            {
                case Resource.Id.radio_employer_or_insurance:
					// With one account there is no spinner, so the subscriber-id field is shown
					// directly if that account needs it. With several accounts only the spinner is
					// shown, and its ItemSelected handler reveals the subscriber-id field.
					if (PatientRegistration.Instance._regOptions.Accounts != null && PatientRegistration.Instance._regOptions.Accounts.Count > 0)
					{
						if (PatientRegistration.Instance._regOptions.Accounts.Count == 1)
						{
							if (PatientRegistration.Instance._regOptions.Accounts[0].IsSubscriberIdRequired)
							{
								_layoutSubscriberId.Visibility = ViewStates.Visible;
								_layoutSubscriberId.Hint = PatientRegistration.Instance._regOptions.Accounts[0].SubscriberIdLabel;
                                _txtSubscriberId.Parent.RequestChildFocus(_txtSubscriberId, _txtSubscriberId);
							}
						}
						else
						{
							_layoutSelectAccount.Visibility = ViewStates.Visible;
						}
					}
					break;
                case Resource.Id.radio_promotional_or_company_code:
					// The code is cleared each time this type is picked, so switching away and
					// back starts with an empty field.
					_txtCode.Text = null;
                    _layoutCode.Visibility = ViewStates.Visible;
                    break;
                case Resource.Id.radio_family_member:
                    _layoutFamilyMember.Visibility = ViewStates.Visible;
                    break;
            }
        }

		void AddPatient()
		{
			// The save runs on a thread-pool thread so the UI stays responsive. Views are touched
			// only inside RunOnUiThread, once the awaited response arrives.
			UIHelper.HideSoftKeyboard(this);
			//Show progress overlay
			var progress = new ProgressView(this, Localize.AlertTitleAddingPatient.t(this), Localize.TextPleaseWait.t(this));
			ThreadPool.QueueUserWorkItem(async (a) => {
				AddPatientResponse response = await PatientRegistration.Instance.AddPatient();
				RunOnUiThread(() =>
				{
					progress.Stop();
					if (response.Successful)
					{
						Intent intent = new Intent(this, typeof(DependentsActivity));
						// ClearTop with SingleTop returns to an existing DependentsActivity in the
						// back stack, finishing the activities above it, instead of stacking a new
						// copy.
						intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
						intent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, response.PatientIdEncryped);
						StartActivity(intent);
						return;
					}
					MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_MSG_Title_Error, response.Messages, () =>
					{
						// When the eligibility screen is skipped, the register button is hidden
						// and the user can't retry. Dismissing the error therefore closes this
						// activity.
						if (PatientRegistration.Instance.ShowEligibilityScreen() == PatientRegistration.EligibilityScreenOption.noDisplay)
						{ 
							Finish(); 
						}
					});
				});
			});
		}

		/// <summary>
		/// Maps a configurable-field code to the trimmed text of its input. The codes match those
		/// that InitializeFields makes visible.
		/// </summary>
		string GetConfigurableFieldValue(string code)
		{
			switch(code)
			{
				case "middleName":
					return _fmMiddleName.Text.Trim();
				case "phoneNumber":
					return _fmPhoneNumber.Text.Trim();
				case "zip":
					return _fmZipCode.Text.Trim();
                case "uniqueCode":
					return _fmUniqueCode.Text.Trim();
				default:
					return null;
			}
		}

        void InitializeFields()
        {
			PatientRegistration.EligibilityScreenOption showEligibility = PatientRegistration.Instance.ShowEligibilityScreen();
            // The eligibility section is hidden when the options say so or when there are fewer
            // than two types. With a single type, nothing is left to choose.
            _layoutEligibility.Visibility = showEligibility == PatientRegistration.EligibilityScreenOption.hideEligibility ||
											PatientRegistration.Instance._regOptions.Eligibility.Types.Count < 2 ? ViewStates.Gone : ViewStates.Visible;
			_txtEligibility.Text = PatientRegistration.Instance._regOptions.Eligibility.Label;
            if (PatientRegistration.Instance._regOptions.Eligibility.Types.Count > 1)
            {
                _rgAccessReasons.Visibility = ViewStates.Visible;
            }
            // With exactly one type, its radio button is checked here. This fires OnCheckedChange,
            // so that type's inputs appear without user action.
            bool checkOption = (PatientRegistration.Instance._regOptions.Eligibility.Types.Count == 1);
			foreach (RegistrationEligibilityType type in PatientRegistration.Instance._regOptions.Eligibility.Types)
			{
				switch (type.Code)
				{
					case "listed":
						_rbAccessReasonEmployerOrInsurance.Visibility = ViewStates.Visible;
						_rbAccessReasonEmployerOrInsurance.Text = type.Label;
						_rbAccessReasonEmployerOrInsurance.Tag = type.Code;
						_rbAccessReasonEmployerOrInsurance.Checked = checkOption;
						break;
					case "unlisted":
						_rbAccessReasonPromoOrCompanyCode.Visibility = ViewStates.Visible;
						_rbAccessReasonPromoOrCompanyCode.Text = type.Label;
						_rbAccessReasonPromoOrCompanyCode.Tag = type.Code;
						_rbAccessReasonPromoOrCompanyCode.Checked = checkOption;
						break;
					case "unlisteddependent":
						_rbAccessReasonReasonFamilyMember.Visibility = ViewStates.Visible;
						_rbAccessReasonReasonFamilyMember.Text = type.Label;
						_rbAccessReasonReasonFamilyMember.Tag = type.Code;
						_rbAccessReasonReasonFamilyMember.Checked = checkOption;
						break;
					// "default" here is a type code from the options, not the switch's default
					// branch.
					case "default":
						_rbAccessReasonOther.Visibility = ViewStates.Visible;
						_rbAccessReasonOther.Text = type.Label;
						_rbAccessReasonOther.Tag = type.Code;
						_rbAccessReasonOther.Checked = checkOption;
						break;
					// This type is only tagged and checked; its label and visibility are not set
					// here.
					case "unlisteddependentofself":
						_rbAccessReasonUnlistedDependentOfSelf.Tag = type.Code;
						_rbAccessReasonUnlistedDependentOfSelf.Checked = checkOption;
						break;
					default:
						break;
				}
			}

			if (PatientRegistration.Instance._regOptions.Accounts != null && PatientRegistration.Instance._regOptions.Accounts.Count > 0)
			{
                List<string> accountNames = new List<string>();
                foreach (RegistrationAccount account in PatientRegistration.Instance._regOptions.Accounts)
                {
                    accountNames.Add(account.Name);
                }
				// The adapter puts a placeholder ahead of the account names, so spinner position p
				// maps to Accounts[p - 1]. For example, with accounts [A, B], position 2 selects
				// B, and position 0 means nothing has been chosen.
				_spinnerSelectAccount.Adapter = new StringListWithDefaultAdapter(this, accountNames, Localize.TextSelectAccount.t(this));
				_spinnerSelectAccount.ItemSelected += (sender, e) =>
				{
					((TextView)_spinnerSelectAccount.SelectedView).SetError((string)null, null);
					if (e.Position > 0)
					{
						RegistrationAccount selected = PatientRegistration.Instance._regOptions.Accounts[e.Position - 1];
						_layoutSubscriberId.Visibility = (selected.IsSubscriberIdRequired ? ViewStates.Visible : ViewStates.Gone);
						_layoutSubscriberId.Hint = selected.SubscriberIdLabel;
					}
				};
			}

			List<string> genderNames = new List<string>();
			foreach (RegistrationGender gender in PatientRegistration.Instance._regOptions.Genders)
			{
				genderNames.Add(gender.Name);
			}
			// Same placeholder layout as the account spinner: gender position p maps to Genders[p
			// - 1].
			_fmGender.Adapter = new StringListWithDefaultAdapter(this, genderNames, Localize.TextSelectGender.t(this));
			_fmGender.ItemSelected += (a, b) => { ((TextView)_fmGender.SelectedView).SetError((string)null, null); };

			// All optional family-member fields start hidden and are shown only if the options
			// configure them. ValidateFields checks visibility to decide which ones to validate.
			_layoutFmMiddleName.Visibility = ViewStates.Gone;
			_layoutFmPhoneNumber.Visibility = ViewStates.Gone;
			_layoutFmZipCode.Visibility = ViewStates.Gone;
            _layoutFmUniqueCode.Visibility = ViewStates.Gone;

            if (PatientRegistration.Instance._regOptions.ConfigurableFields != null && PatientRegistration.Instance._regOptions.ConfigurableFields.Count > 0)
			{
				foreach(RegistrationConfigurableField configField in PatientRegistration.Instance._regOptions.ConfigurableFields)
				{
					switch (configField.Code)
					{
                        case "middleName":
							// The hint comes from GetDynamicLabel, given the localized "optional"
							// placeholder text.
							_layoutFmMiddleName.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, Localize.PlaceHolderOptional.t(this));
							_layoutFmMiddleName.Visibility = ViewStates.Visible;
							break;
						case "phoneNumber":
							_layoutFmPhoneNumber.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, Localize.PlaceHolderOptional.t(this));
							_layoutFmPhoneNumber.Visibility = ViewStates.Visible;
							// The text watchers format phone and zip input while the user types.
							_fmPhoneNumber.AddTextChangedListener(new PhoneNumberTextWatcher());
							break;
						case "zip":
							_layoutFmZipCode.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, Localize.PlaceHolderOptional.t(this));
							_layoutFmZipCode.Visibility = ViewStates.Visible;
							_fmZipCode.AddTextChangedListener(new ZipCodeTextWatcher());
							break;
                        case "uniqueCode":
							_layoutFmUniqueCode.Hint = PatientRegistration.Instance.GetDynamicLabel(configField, Localize.PlaceHolderOptional.t(this));
							_layoutFmUniqueCode.Visibility = ViewStates.Visible;
                            break;
					}
				}
			}

			// Care authorization is asked only when registering someone else who is not an adult.
			// ValidateFields checks it only while this layout is visible.
			_layoutCareAuthorization.Visibility = (PatientRegistration.Instance._registeringMyself || PatientRegistration.Instance.IsAdult() ? ViewStates.Gone : ViewStates.Visible);
        }

		void HideEligibilityFields()
		{
			// Resets every type-specific section, so OnCheckedChange can show only the current
			// type's sections.
			_layoutSelectAccount.Visibility = ViewStates.Gone;
			_layoutSubscriberId.Visibility = ViewStates.Gone;
			_layoutCode.Visibility = ViewStates.Gone;
			_layoutFamilyMember.Visibility = ViewStates.Gone;
		}

		void ShowDOBDialog()
        {
            UIHelper.HideSoftKeyboard(this);
            // Android 7.0 has a bug with the dialog not allowing you to change the selected year
            if (Build.VERSION.SdkInt == BuildVersionCodes.N)
                new DatePickerDialog(this, OnDateSet, _fmDobCurrent.Year, _fmDobCurrent.Month - 1, _fmDobCurrent.Day).Show();
            else
			    new DatePickerDialog(this, Resource.Style.DORVINIXThemeDateDialog, OnDateSet, _fmDobCurrent.Year, _fmDobCurrent.Month - 1, _fmDobCurrent.Day).Show();
        }

		void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			try
			{
				// "{0:d}" writes the date in the current culture's short date pattern. The date is
				// validated with a minimum age of 0 here, and the stricter minimum is applied in
				// ValidateFields.
				_fmDobCurrent = e.Date;
				_fmDob.Text = string.Format("{0:d}", _fmDobCurrent);
                // Starting true lets SetFieldError move focus to the date field if it is invalid.
                bool isValid = true;
                SetFieldError(_fmDob, PatientRegistration.Instance.ValidateDOB(_fmDob.Text.Trim(), 0), ref isValid);
			}
			catch(Exception ex)
			{
				Logger.Instance.Error (ex, "Date set failed");
			}
		}

        void SetEligibilityNotSelectedError(bool showError)
        {
            if (showError)
            { 
                // A non-null empty message shows the error mark on each radio button without any
                // popup text. Null removes it.
                _rbAccessReasonEmployerOrInsurance.Error = "";
                _rbAccessReasonReasonFamilyMember.Error = "";
                _rbAccessReasonPromoOrCompanyCode.Error = "";
                _rbAccessReasonOther.Error = "";
            }
            else
            {
                _rbAccessReasonEmployerOrInsurance.Error = null;
				_rbAccessReasonReasonFamilyMember.Error = null;
				_rbAccessReasonPromoOrCompanyCode.Error = null;
				_rbAccessReasonOther.Error = null;
			}
		}
        
		private CreateRegistrationEligibility ValidateFields()
		{
			// isValid is a running flag. Every check still runs after a failure so that each bad
			// field shows its error, and only the first failing field gets focus.
			bool isValid = true;
			var eligibility = new CreateRegistrationEligibility ();
            if (_eligibilityTypeId == ELIGIBILITY_TYPE_NOT_SELECTED)
            {
                SetEligibilityNotSelectedError(true);
                isValid = false;
            }
            else
            {
				// Reads the type code stored in the Tag of the checked button by InitializeFields.
				// That code, not the view id, decides which fields are read.
				RadioButton eligibilitySelection = FindViewById<RadioButton>(_eligibilityTypeId);
                eligibility.TypeCode = (string)eligibilitySelection.Tag;
                // get account info
                switch (eligibility.TypeCode)
                {
                    case "listed":
						var accounts = PatientRegistration.Instance._regOptions.Accounts;
						if (accounts != null && accounts.Count > 0)
						{
							// The break inside this branch leaves the whole switch, skipping the
							// spinner checks below.
							if (accounts.Count == 1)
							{
								// no select spinner; use first in list
								RegistrationAccount selected = accounts[0];
								if (selected.IsSubscriberIdRequired)
								{
									SetFieldError(_txtSubscriberId, PatientRegistration.Instance.ValidateSubscriberId(_txtSubscriberId.Text.Trim()), ref isValid);
									eligibility.SubscriberId = _txtSubscriberId.Text.Trim();
								}
								eligibility.AccountId = selected.Id;
								break;
							}

							// Position 0 is the spinner placeholder, so no account has been chosen
							// yet.
							if (_spinnerSelectAccount.SelectedItemPosition == 0)
							{
								((TextView)_spinnerSelectAccount.SelectedView).Error = Localize.ErrorTitleAccountEmpty.t(this);
								isValid = false;
								break;
							}

							// get selected account
							RegistrationAccount s = accounts[_spinnerSelectAccount.SelectedItemPosition - 1];
							if (s.IsSubscriberIdRequired)
							{
								SetFieldError(_txtSubscriberId, PatientRegistration.Instance.ValidateSubscriberId(_txtSubscriberId.Text.Trim()), ref isValid);
								eligibility.SubscriberId = _txtSubscriberId.Text.Trim();
							}
							eligibility.AccountId = s.Id;
						}
                        break;
                    case "unlisted":
						SetFieldError(_txtCode, PatientRegistration.Instance.ValidateAccountCode(_txtCode.Text.Trim()), ref isValid);
						eligibility.RegistrationCode = _txtCode.Text.Trim();
						break;
					case "unlisteddependent":
                        SetFieldError(_fmFirstName, PatientRegistration.Instance.ValidateFirstName(_fmFirstName.Text.Trim()), ref isValid);
                        SetFieldError(_fmLastName, PatientRegistration.Instance.ValidateLastName(_fmLastName.Text.Trim()), ref isValid);
						// The minimum age comes from the registration settings, or 18 when there
						// are no settings.
						SetFieldError(_fmDob, PatientRegistration.Instance.ValidateDOB(_fmDob.Text.Trim(), PatientRegistration.Instance._regOptions.Settings == null ? 18 : PatientRegistration.Instance._regOptions.Settings.MinAgeForSelfRegistration), ref isValid);
						if (_fmGender.SelectedItemPosition == 0)
						{
							((TextView)_fmGender.SelectedView).Error = Localize.ErrorTitleGenderEmpty.t(this);
							isValid = false;
						}
						if (_layoutFmMiddleName.Visibility == ViewStates.Visible)
						{
							SetFieldError(_fmMiddleName, PatientRegistration.Instance.ValidateOptionalField("middleName", _fmMiddleName.Text.Trim()), ref isValid);
						}
						if (_layoutFmPhoneNumber.Visibility == ViewStates.Visible)
						{
							// The phone number is parsed before validation, while the zip is
							// passed untrimmed.
							SetFieldError(_fmPhoneNumber, PatientRegistration.Instance.ValidateOptionalField("phoneNumber", CommonFieldValidator.ParsePhoneNumber(_fmPhoneNumber.Text)), ref isValid);
						}
						if (_layoutFmZipCode.Visibility == ViewStates.Visible)
						{
							SetFieldError(_fmZipCode, PatientRegistration.Instance.ValidateOptionalField("zip", _fmZipCode.Text), ref isValid);
						}
                        if (_layoutFmUniqueCode.Visibility == ViewStates.Visible)
                        {
                            SetFieldError(_fmUniqueCode, PatientRegistration.Instance.ValidateOptionalField("uniqueCode", _fmUniqueCode.Text.Trim()), ref isValid);
                        }
                        // Demographics are built only if every check so far passed. The gender
                        // index is safe because position 0 was rejected above.
                        if (isValid)
						{
							eligibility.FamilyMemberDemographics = new CreateRegistrationDemographics
							{
								FirstName = _fmFirstName.Text.Trim(),
                                LastName = _fmLastName.Text.Trim(),
                                DateOfBirth = _fmDobCurrent,
                                GenderId = PatientRegistration.Instance._regOptions.Genders[_fmGender.SelectedItemPosition - 1].Id,
                                IsPatientSpouse = _cbPatientRelationshipToFMIsSpouse.Checked
                            };
						}
                        break;
                }
            }

            // This check runs after the type-specific checks, so a failure here makes the method
            // return null even when demographics were built.
            if (_layoutCareAuthorization.Visibility == ViewStates.Visible)
			{
				SetFieldError(_chkAgreeToTerms, PatientRegistration.Instance.ValidateCareAuthorization(_chkAgreeToTerms.Checked), ref isValid);
			}

            if (!isValid)
				return null;
			return eligibility;
		}

		void SetFieldError(TextView field, string error, ref bool valid)
		{
			// A null or empty error clears the field's error. Any other message marks the field
			// and clears valid. Focus moves only while valid is still true, so only the first
			// failing field gets focus.
			if(!string.IsNullOrEmpty(error))
			{
				field.Error = error;
				if(valid)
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
