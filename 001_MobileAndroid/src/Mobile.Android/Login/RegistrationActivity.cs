/*
 * Android registration screen where a user enters their own name and date of birth and, unless a
 * contact id came in the intent, picks an access reason whose extra fields are then shown and
 * validated. OnCreate reads intent extras and binds the views. OnResume either uses registration
 * start data passed as JSON or fetches it, then SetupFields fills the spinners and the radio
 * buttons. Radio and spinner handlers write shared fields (_accessReasonSelectedId,
 * _selectedRelation, _employerAccountId, _employerSubscriberIdRequired), and ValidateFields and
 * OnVerifyClicked read them. Verify sends everything to Registration.VerifyEligibility and on
 * success opens RegistrationCreateAccountActivity; saved-state keys carry the selections across
 * recreation.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Orientation = Android.Content.PM.ScreenOrientation;

namespace Mobile.Android
{
	/// <summary>
	/// Portrait only, and not exported, so other apps cannot launch this screen.
	/// </summary>
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = Orientation.Portrait, Exported = false)]
	public class RegistrationActivity : BaseActivity, View.IOnTouchListener
	{
		/// <summary>
		/// The user's own date of birth; OnCreate seeds it with today, the picker updates it, and
		/// it is always sent to VerifyEligibility.
		/// </summary>
		private DateTime _dob;
		private EditText _txtFirstName;
		private EditText _txtMiddleName;
		private EditText _txtLastName;
		private EditText _txtDOB;

		/// <summary>
		/// The second person's date of birth; it is sent only when _txtOptDOB holds text, otherwise
		/// null goes to VerifyEligibility.
		/// </summary>
		private DateTime _optDob;

		private EditText _txtOptFirstName;
		private EditText _txtOptMiddleName;
		private EditText _txtOptLastName;
		private EditText _txtOptDOB;
		private TextView _txtAccessReasonError;
		
		private Spinner _spnOptRelationship;
		private SpinnerUtil _spnOptRelationshipUtil;
		private Spinner _spnAccessReasonEmployerOrInsurance;
		private SpinnerUtil _spnAccessReasonEmployerOrInsuranceUtil;
		/// <summary>
		/// Chosen relationship; a RelationshipTypeId of InvalidAccessReason (-1) means nothing is
		/// chosen.
		/// </summary>
		private Relationship _selectedRelation;
		/// <summary>
		/// Spinner position 0 means no choice; position n maps to RelationshipTypes[n - 1].
		/// </summary>
		private int _selectedRelationPosition;
		/// <summary>
		/// Chosen employer account; position 0 stores a placeholder account with Guid.Empty instead
		/// of null, and ValidateFields reads its DisplayName.
		/// </summary>
		private EmployerAccounts _selectedEmployeeAccount;
		private int _selectedEmployerAccountPosition;

		private TextView _textAccessReasonTitle;
		private RadioGroup _rgAccessReasons;
		private RadioButton _rbAccessReasonEmployerOrInsurance;
		private RadioButton _rbAccessReasonPromoOrCompanyCode;
		private RadioButton _rbAccessReasonReasonFamilyMember;
		private RadioButton _rbAccessReasonOther;
		private EditText _txtAccessReasonEmployerOrInsurance;
		private EditText _txtMemberOrSubscriberId;
		private EditText _txtAccessReasonPromoOrCompanyCode;
		
		private RelativeLayout _rlAccessReasonEmployerOrInsurance;
		private RelativeLayout _rlEmployeeRelationship;

		/// <summary>
		/// Resource id of the checked access-reason radio button, or -1 until one is checked;
		/// ValidateFields reports an error while it is -1.
		/// </summary>
		private int _accessReasonSelectedId = InvalidAccessReason;
		/// <summary>
		/// Account sent to VerifyEligibility: set directly when only one account exists, from the
		/// spinner when there are several, and null when none is chosen.
		/// </summary>
		private Guid? _employerAccountId;
		/// <summary>
		/// Decides whether the member/subscriber id field is shown and validated; it comes from the
		/// single account or from the chosen spinner account.
		/// </summary>
		private bool _employerSubscriberIdRequired;
		/// <summary>
		/// True when the "Other" button is checked; this switches OnVerifyClicked to its
		/// registration-code retry path on failure.
		/// </summary>
		private bool _signUpWithRegistrationCode;

		/// <summary>
		/// Also used as the "no relationship" id and as the fallback relationship passed to
		/// VerifyEligibility.
		/// </summary>
		private const int InvalidAccessReason = -1;
		
		/// <summary>
		/// Server-provided setup: relationship types, accounts, prompts, support flags and an
		/// optional registration code. It comes from the intent JSON or from GetRelationshipTypes.
		/// </summary>
		private RegistrationStart _registrationStart;
		/// <summary>
		/// When non-blank, the access-reason UI stays hidden, SetupFields is never run and
		/// ValidateFields skips every access-reason check.
		/// </summary>
		private string _contactId;
		private string _scheduledVisitId;

		/// <summary>
		/// Raised after a successful verification, before this activity starts the next screen and
		/// finishes.
		/// </summary>
		public event EventHandler OnVerifyEligibilitySucceeded;

		private const int DobDialogID = 0;
		private const int OptDobDialogID = 1;
		/// <summary>
		/// Binds every view and handler. Any exception is logged and the error page is started, but
		/// this activity is not finished.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);

				// When this extra is missing, _registrationStart stays null and OnResume fetches
				// it from the server instead.
				var strRegistrationStart = Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION_START);

				if (!string.IsNullOrWhiteSpace(strRegistrationStart))
				{
					_registrationStart = JsonConvert.DeserializeObject<RegistrationStart>(strRegistrationStart);
				}
				_contactId = Intent.GetStringExtra(ApplicationSession.EXTRA_CONTACT_ID);
				_scheduledVisitId = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);

                SetContentView(Resource.Layout.RegistrationPage);
				var tbToolbar = FindViewById<Toolbar>(Resource.Id.View_Toolbar);
				SetSupportActionBar(tbToolbar);
				//////Add back/close button to toolbar
				SupportActionBar.SetTitle(Resource.String.title_registration);
				SupportActionBar.SetDisplayShowHomeEnabled(true);
				SupportActionBar.SetDisplayHomeAsUpEnabled(true);
				//////
				FindViewById<Button>(Resource.Id.btnVerify).Click += async (Object sender, EventArgs e) =>
																	 {
																		 await this.OnVerifyClicked().ConfigureAwait(true);
																	 };
				// Both dates start at today, so the first picker opens on today's date.
				_dob = DateTime.Today;
				_optDob = DateTime.Today;

                var tvHelp = FindViewById<TextView>(Resource.Id.tvHelp);
				// A contact id means the user is registering to join a visit, which gets its own
				// help text.
				if (!string.IsNullOrWhiteSpace(_contactId))
				{
					tvHelp.Text = Localize.TextRegisterToConnectToVisit.t(this);
				}
				else
				{
                    tvHelp.Text = Localize.TextRegistrationHelp.t(this);
				}

				_txtFirstName = FindViewById<EditText>(Resource.Id.edtFirstName);
				_txtMiddleName = FindViewById<EditText>(Resource.Id.edtMiddleName);
				_txtLastName = FindViewById<EditText>(Resource.Id.edtLastName);
				// The keyboard's Next action on the last name opens the date picker and marks the
				// event handled; any other action is left for the default handling.
				_txtLastName.EditorAction += (sender, e) =>
				{
					e.Handled = false;
					if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Next)
					{
						this.ShowDOBDialog();
						e.Handled = true;
					}
				};
				_txtDOB = FindViewById<EditText>(Resource.Id.edtDOB);
				// The DOB fields take touches through OnTouch, which consumes every event, so the
				// date can only be set through the picker.
				_txtDOB.SetOnTouchListener(this);
				_txtOptFirstName = FindViewById<EditText>(Resource.Id.edtOptFirstName);
				_txtOptMiddleName = FindViewById<EditText>(Resource.Id.edtOptMiddleName);
				_txtOptLastName = FindViewById<EditText>(Resource.Id.edtOptLastName);
				_txtOptLastName.EditorAction += (sender, e) =>
				{
					e.Handled = false;
					if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Next)
					{
						this.ShowOptionalDOBDialog();
						e.Handled = true;
					}
				};
				_txtOptDOB = FindViewById<EditText>(Resource.Id.edtOptDOB);
				_txtOptDOB.SetOnTouchListener(this);
				_txtAccessReasonError = FindViewById<TextView>(Resource.Id.tvAccessReasonError);
				var tvOptRelationship = FindViewById<TextView>(Resource.Id.tvOptRelationLabel);
				_spnOptRelationship = FindViewById<Spinner>(Resource.Id.spnOptRelation);
				// SpinnerUtil pairs the spinner with its label so that DisplayValidation can show
				// errors there later.
				_spnOptRelationshipUtil = new SpinnerUtil(_spnOptRelationship, tvOptRelationship);
				_spnOptRelationship.ItemSelected += OnOptRelationshipItemSelected;
				_rgAccessReasons = FindViewById<RadioGroup>(Resource.Id.rgAccessReasons);
				_rgAccessReasons.CheckedChange += OnCheckedChange;
				_rbAccessReasonEmployerOrInsurance = FindViewById<RadioButton>(Resource.Id.rbAccessReasonEmployerOrInsurance);
				_rbAccessReasonPromoOrCompanyCode = FindViewById<RadioButton>(Resource.Id.rbAccessReasonPromoOrCompanyCode);
				_rbAccessReasonReasonFamilyMember = FindViewById<RadioButton>(Resource.Id.rbAccessReasonFamilyMember);
				_rbAccessReasonOther = FindViewById<RadioButton>(Resource.Id.rbAccessReasonOther);
				// _textAccessReasonTitle is only looked up here, so it stays null when a contact
				// id is present; SetupFields, which writes to it, only runs in that same
				// no-contact case.
				if (string.IsNullOrWhiteSpace(_contactId))
				{
					_rgAccessReasons.Visibility = ViewStates.Visible;
					_textAccessReasonTitle = FindViewById<TextView>(Resource.Id.textAccessReasonTitle);
					_textAccessReasonTitle.Visibility = ViewStates.Visible;
				}
				_txtAccessReasonEmployerOrInsurance = FindViewById<EditText>(Resource.Id.edtAccessReasonEmployerOrInsurance);
				_txtMemberOrSubscriberId = FindViewById<EditText>(Resource.Id.edtMemberOrSubscriberId);
				TextView tvAccessReasonEmployerOrInsurance = FindViewById<TextView>(Resource.Id.tvAccessReasonEmployerOrInsuranceLabel);
				_spnAccessReasonEmployerOrInsurance = FindViewById<Spinner>(Resource.Id.spnAccessReasonEmployerOrInsurance);
				_spnAccessReasonEmployerOrInsuranceUtil = new SpinnerUtil(_spnAccessReasonEmployerOrInsurance, tvAccessReasonEmployerOrInsurance);
				_spnAccessReasonEmployerOrInsurance.ItemSelected += OnOptEmployerAccountItemSelected;
				_txtAccessReasonPromoOrCompanyCode = FindViewById<EditText>(Resource.Id.edtAccessReasonPromoOrCompanyCode);
				_rlEmployeeRelationship = FindViewById<RelativeLayout>(Resource.Id.RL_Employee_Relationship);
				_rlAccessReasonEmployerOrInsurance = FindViewById<RelativeLayout>(Resource.Id.RL_Access_Reason_EmployerOrInsurance);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Failed to load registration page.");
				StartActivity(typeof(ErrorPageActivity));
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		/// <summary>
		/// Runs on every resume, so SetupFields rebuilds the adapters and reapplies the saved
		/// spinner positions each time. With a contact id nothing is loaded.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();
			if (string.IsNullOrWhiteSpace(_contactId))
			{
				if (_registrationStart == null)
				{
					// The fetch runs asynchronously and calls SetupFields itself. Returning here
					// avoids calling SetupFields while _registrationStart is still null.
					RunOnUiThread(async () => { await this.GetRelationshipTypes().ConfigureAwait(true); });
					return;
				}
				this.SetupFields();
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

		/// <summary>
		/// Bundle keys for the instance state; each of the seven must stay distinct, because save
		/// and restore match values by these strings.
		/// </summary>
		private const string Key_ContactId = "1";
		private const string Key_ScheduledVisitId = "2";
		private const string Key_AccessReasonSelectedId = "3";
		private const string Key_SelectedRelation = "4";
		private const string Key_SelectedRelationPosition = "5";
		private const string Key_SelectedEmployeeAccount = "6";
		private const string Key_EmployeeAccountPosition = "7";

		/// <summary>
		/// Objects are written as JSON only when non-null, which is why restore checks for null.
		/// _registrationStart is not saved; after recreation OnCreate reads it from the intent
		/// again or OnResume fetches it.
		/// </summary>
		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			try
			{
				outState.PutString(Key_ContactId, _contactId);
				outState.PutString(Key_ScheduledVisitId, _scheduledVisitId);
				outState.PutInt(Key_AccessReasonSelectedId, _accessReasonSelectedId);
				if (_selectedRelation != null)
				{
					outState.PutString(Key_SelectedRelation, JsonConvert.SerializeObject(_selectedRelation));
				}
				outState.PutInt(Key_SelectedRelationPosition, _selectedRelationPosition);
				if (_selectedEmployeeAccount != null)
				{
					outState.PutString(Key_SelectedEmployeeAccount, JsonConvert.SerializeObject(_selectedEmployeeAccount));
				}
				outState.PutInt(Key_EmployeeAccountPosition, _selectedEmployerAccountPosition);
			}
			catch (Exception ex) { Logger.Instance.Error(ex, "RegistrationActivity:OnSaveInstanceState - Error saving data."); }
		}

		/// <summary>
		/// Android calls this after OnCreate and before OnResume, so the positions restored here
		/// are applied to the spinners by the SetupFields call that follows in OnResume or after
		/// the fetch.
		/// </summary>
		protected override void OnRestoreInstanceState(Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState(savedInstanceState);
			try
			{
				_contactId = savedInstanceState.GetString(Key_ContactId);
				_scheduledVisitId = savedInstanceState.GetString(Key_ScheduledVisitId);
				_accessReasonSelectedId = savedInstanceState.GetInt(Key_AccessReasonSelectedId);
				var relation = savedInstanceState.GetString(Key_SelectedRelation);
				if (relation != null)
				{
					_selectedRelation = JsonConvert.DeserializeObject<Relationship>(relation);
				}
				_selectedRelationPosition = savedInstanceState.GetInt(Key_SelectedRelationPosition);
				var account = savedInstanceState.GetString(Key_SelectedEmployeeAccount);
				if (account != null)
				{
					_selectedEmployeeAccount = JsonConvert.DeserializeObject<EmployerAccounts>(account);
				}
				_selectedEmployerAccountPosition = savedInstanceState.GetInt(Key_EmployeeAccountPosition);
				// Shows the field set for the restored reason. The employer branch needs
				// _registrationStart, so GetRelationshipTypes repeats this call once data that had
				// to be fetched arrives.
				this.UpdateRelationshipViews();
			}
			catch (Exception ex) { Logger.Instance.Error(ex, "RegistrationActivity:OnRestoreInstanceState - Error restoring data."); }
		}
		
        /// <summary>
        /// Builds the relationship adapter from the start data and resets the choice to "none";
        /// SetupFields then reapplies the saved position.
        /// </summary>
        private void AddDependentTypes()
		{
			try
			{
				_spnOptRelationship.Adapter = new RelationshipListAdapter(this, _registrationStart.RelationshipTypes, false);
				_selectedRelation = new Relationship { RelationshipTypeId = InvalidAccessReason };
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Add dependent types");
			}
		}

		/// <summary>
		/// Fills the employer/insurance spinner from the start data's account list; a failure is
		/// logged and the spinner keeps its previous adapter.
		/// </summary>
		private void AddEmployerAccountTypes()
		{
			try
			{
				_spnAccessReasonEmployerOrInsurance.Adapter = new EmployerAccountListAdapter(this, _registrationStart.Accounts);
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Add employer account types");
			}
		}

		/// <summary>
		/// Hides the keyboard and opens the picker on the current _dob. The month is reduced by one
		/// because the Android picker counts months from 0, so 5 March is passed as (year, 2, 5).
		/// On API level N exactly, the default dialog theme is used; on every other level the
		/// DatePickerTheme style is used.
		/// </summary>
		private void ShowDOBDialog()
		{
			UIHelper.HideSoftKeyboard(this);
			if (Build.VERSION.SdkInt == BuildVersionCodes.N)
			{
				new DatePickerDialog(this, OnDateSet, _dob.Year, _dob.Month - 1, _dob.Day).Show();
			}
			else
			{
				new global::Android.App.DatePickerDialog(this, Resource.Style.DatePickerTheme, OnDateSet, _dob.Year, _dob.Month - 1, _dob.Day).Show();
			}
		}

		/// <summary>
		/// Same as ShowDOBDialog, but for the second person's date and with OnOptionalDateSet as
		/// the callback.
		/// </summary>
		private void ShowOptionalDOBDialog()
		{
			UIHelper.HideSoftKeyboard(this);
			if (Build.VERSION.SdkInt == BuildVersionCodes.N)
			{
				new DatePickerDialog(this, OnOptionalDateSet, _optDob.Year, _optDob.Month - 1, _optDob.Day).Show();
			}
			else
			{
				new global::Android.App.DatePickerDialog(this, Resource.Style.DatePickerTheme, OnOptionalDateSet, _optDob.Year, _optDob.Month - 1, _optDob.Day).Show();
			}
		}

		/// <summary>
		/// Stores the picked date, writes it in the current culture's short date format, and checks
		/// it with the self-DOB rule. DisplayValidationErrorForEditText returns false on failure,
		/// and focus then moves to the field so the error is seen.
		/// </summary>
		private void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			try
			{
				_dob = e.Date;
				_txtDOB.Text = $"{_dob:d}";
				var validation = Registration.ValidateSelfDob(_txtDOB.Text);

                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtDOB, validation))
                {
					_txtDOB.RequestFocus();
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Date set failed");
			}
		}

		private void OnOptionalDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
		{
			try
			{
				_optDob = e.Date;
				_txtOptDOB.Text = $"{_optDob:d}";
				// The second person's date uses the general DOB rule, not the self rule used for
				// the user's own date.
				var validation = Registration.ValidateDob(_txtOptDOB.Text);

                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtOptDOB, validation))
                {
					_txtOptDOB.RequestFocus();
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Set optional date failed");
			}
		}

		/// <summary>
		/// Handles OnTouch events.
		/// </summary>
		/// <param name="v">The View the event has been dispatched to.</param>
		/// <param name="e">The MotionEvent object containing full information about the event.</param>
		/// <returns>True if the listener has consumed the event, false otherwise.</returns>
		public bool OnTouch(View v, MotionEvent e)
		{
			// Only the finger-up action opens a dialog, so one tap gives one picker. True is
			// returned for every action, so the field never gains focus or shows the keyboard.
			if (e.Action == MotionEventActions.Up)
			{
				if (v == _txtDOB)
				{
					ShowDOBDialog();
				}
				else if (v == _txtOptDOB)
				{
					ShowOptionalDOBDialog();
				}
			}
			return true;  //Consume return
		}

		/// <summary>
		/// Runs only after _registrationStart is set. Each radio button's visibility follows a
		/// support flag and its label follows a prompt, and the ids and prompts cross over: the
		/// PromoOrCompanyCode button carries the family-member prompt, and the FamilyMember button
		/// carries the registration-code prompt.
		/// </summary>
		private void SetupFields()
		{
			try
			{
				this.AddDependentTypes();
				this.AddEmployerAccountTypes();

				_textAccessReasonTitle.Text = _registrationStart.RegistrationLabel;
				_rbAccessReasonEmployerOrInsurance.Visibility = _registrationStart.IsListedRegistrationSupported
																? ViewStates.Visible
																: ViewStates.Gone;
				_rbAccessReasonEmployerOrInsurance.Text = _registrationStart.RegistrationCompanyPrompt;
				_txtMemberOrSubscriberId.Hint = _registrationStart.RegistrationSubscriberIdPrompt;
				_rbAccessReasonPromoOrCompanyCode.Visibility = _registrationStart.IsUnlistedDependentRegistrationSupported
															   ? ViewStates.Visible
															   : ViewStates.Gone;
				_rbAccessReasonPromoOrCompanyCode.Text = _registrationStart.RegistrationFamilyMemberPrompt;
				_rbAccessReasonReasonFamilyMember.Visibility = _registrationStart.IsUnlistedRegistrationSupported
															   ? ViewStates.Visible
															   : ViewStates.Gone;
				_rbAccessReasonReasonFamilyMember.Text = _registrationStart.RegistrationCodePrompt;
				_rbAccessReasonOther.Visibility = _registrationStart.IsUnlistedDefaultRegistrationSupported
															   ? ViewStates.Visible
															   : ViewStates.Gone;
				_rbAccessReasonOther.Text = _registrationStart.RegistrationOtherPrompt;

                // Each reselection has its own try, so a failure on one spinner still lets the
                // other be restored and lets the setup finish.
                try
				{
					_spnOptRelationship.SetSelection(this._selectedRelationPosition, animate: true);
				}
				catch (Exception e)
				{
					Logger.Instance.Error(e, "Relationship list changed, defaulting to 0 option.");
				}
				try
				{
					_spnAccessReasonEmployerOrInsurance.SetSelection(this._selectedEmployerAccountPosition, animate: true);
				}
				catch (Exception e)
				{
					Logger.Instance.Error(e, "Employer Account list changed, defaulting to 0 option.");
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Setup fields failed");
			}
		}

		/// <summary>
		/// Switching reasons clears every reason-specific input and selection, so values typed for
		/// an earlier reason are not sent with the new one. Both spinners go back to item 0 and the
		/// relationship to "none".
		/// </summary>
		private void OnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
		{
			_txtAccessReasonError.Visibility = ViewStates.Gone;
			_accessReasonSelectedId = e.CheckedId;

			_txtAccessReasonEmployerOrInsurance.Text = string.Empty;
			_txtMemberOrSubscriberId.Text = string.Empty;
			_txtAccessReasonPromoOrCompanyCode.Text = string.Empty;

            _txtOptFirstName.Text = string.Empty;
			_txtOptMiddleName.Text = string.Empty;
			_txtOptLastName.Text = string.Empty;
			_txtOptDOB.Text = string.Empty;

            _spnOptRelationship.SetSelection(Constants.ZeroIndex, animate: true);

            _selectedRelation = new Relationship { RelationshipTypeId = InvalidAccessReason };
			_employerAccountId = null;
			_spnAccessReasonEmployerOrInsurance.SetSelection(Constants.ZeroIndex, animate: true);

            // Only the "Other" button enables the retry with the server registration code in
            // OnVerifyClicked.
            _signUpWithRegistrationCode = _rbAccessReasonOther.Checked;

			UpdateRelationshipViews();
        }

		/// <summary>
		/// Hides every optional control first and then reveals the set for the current reason, so
		/// calling it repeatedly from restore, checked change and the fetch gives the same result.
		/// The "Other" id matches no case and leaves only the name and DOB fields.
		/// </summary>
		private void UpdateRelationshipViews()
		{
			_txtAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
			_rlAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
			_spnAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
			_txtMemberOrSubscriberId.Visibility = ViewStates.Gone;
			_txtAccessReasonPromoOrCompanyCode.Visibility = ViewStates.Gone;
			_txtOptFirstName.Visibility = ViewStates.Gone;
			_txtOptMiddleName.Visibility = ViewStates.Gone;
			_txtOptLastName.Visibility = ViewStates.Gone;
			_txtOptDOB.Visibility = ViewStates.Gone;
			_rlEmployeeRelationship.Visibility = ViewStates.Gone;
			_spnOptRelationship.Visibility = ViewStates.Gone;

			switch (_accessReasonSelectedId)
			{
				case Resource.Id.rbAccessReasonEmployerOrInsurance:
					// With no accounts, nothing is shown for the employer reason and
					// ValidateFields adds no check for it.
					if (_registrationStart?.Accounts != null && _registrationStart.Accounts.Count > 0)
					{
						// With one account there is nothing to pick: its AccountId is used
						// directly, and the subscriber field appears only if that account requires
						// it.
						if (_registrationStart.Accounts.Count == 1)
						{
							_rlAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
							_spnAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
							_txtAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
							if (_registrationStart.Accounts[0].SubscriberIdRequired)
							{
								_txtMemberOrSubscriberId.Visibility = ViewStates.Visible;
								_employerSubscriberIdRequired = true;
                                // RequestChildFocus asks the parent to bring the newly shown
                                // control into focus.
                                _txtMemberOrSubscriberId.Parent.RequestChildFocus(_txtMemberOrSubscriberId, _txtMemberOrSubscriberId);
							}
							else
							{
								_txtMemberOrSubscriberId.Visibility = ViewStates.Gone;
								_txtMemberOrSubscriberId.Text = null;
								_employerSubscriberIdRequired = false;
							}

							_employerAccountId = _registrationStart.Accounts[0].AccountId;
						}
						else if (_registrationStart.Accounts.Count > 1)
						{
							_rlAccessReasonEmployerOrInsurance.Visibility = ViewStates.Visible;
							_spnAccessReasonEmployerOrInsurance.Visibility = ViewStates.Visible;
							_txtAccessReasonEmployerOrInsurance.Visibility = ViewStates.Gone;
                            _spnAccessReasonEmployerOrInsurance.Parent.RequestChildFocus(_spnAccessReasonEmployerOrInsurance, _spnAccessReasonEmployerOrInsurance);
                            if (_employerSubscriberIdRequired)
							{
								_txtMemberOrSubscriberId.Visibility = ViewStates.Visible;
							}
							else
							{
								_txtMemberOrSubscriberId.Visibility = ViewStates.Gone;
								_txtMemberOrSubscriberId.Text = null;
							}
						}
					}
					break;
				// The FamilyMember id reveals the single code field, which ValidateCode checks and
				// which is sent as the promo/company code.
				case Resource.Id.rbAccessReasonFamilyMember:
					_txtAccessReasonPromoOrCompanyCode.Visibility = ViewStates.Visible;
                    _txtAccessReasonPromoOrCompanyCode.Parent.RequestChildFocus(_txtAccessReasonPromoOrCompanyCode, _txtAccessReasonPromoOrCompanyCode);
					break;
				// The PromoOrCompanyCode id reveals the second person's names, DOB and
				// relationship spinner, which ValidatePrimaryResistrationFields checks.
				case Resource.Id.rbAccessReasonPromoOrCompanyCode:
					_txtOptFirstName.Visibility = ViewStates.Visible;
					_txtOptMiddleName.Visibility = ViewStates.Visible;
					_txtOptLastName.Visibility = ViewStates.Visible;
					_txtOptDOB.Visibility = ViewStates.Visible;
					_rlEmployeeRelationship.Visibility = ViewStates.Visible;
					_spnOptRelationship.Visibility = ViewStates.Visible;
                    _spnOptRelationship.Parent.RequestChildFocus(_spnOptRelationship, _spnOptRelationship);
					break;
			}
		}

		private void OnOptRelationshipItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			try
			{
				// The position is kept for saved state even when it maps to no relationship.
				_selectedRelationPosition = e.Position;
				if (e.Position > Constants.ZeroIndex)
				{
					// Skips the placeholder row: position 2, for example, selects
					// RelationshipTypes[1].
					_selectedRelation = _registrationStart.RelationshipTypes[e.Position - 1];
				}
				else
				{
					_selectedRelation = new Relationship { RelationshipTypeId = InvalidAccessReason };
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Select optional relationship item failed");
			}
		}

		/// <summary>
		/// Position 1 selects Accounts[0]: its AccountId goes to _employerAccountId and its
		/// SubscriberIdRequired shows or hides the member id field. Position 0 clears both and
		/// hides the field.
		/// </summary>
		private void OnOptEmployerAccountItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			try
			{
				_selectedEmployerAccountPosition = e.Position;
				if (e.Position > Constants.ZeroIndex)
				{
					_selectedEmployeeAccount = _registrationStart.Accounts[e.Position - 1];
					_employerAccountId = _selectedEmployeeAccount.AccountId;
					_employerSubscriberIdRequired = _selectedEmployeeAccount.SubscriberIdRequired;
				}
				else
				{
					_selectedEmployeeAccount = new EmployerAccounts {AccountId = Guid.Empty};
					_employerSubscriberIdRequired = false;
					_employerAccountId = null;
				}
				if (_employerSubscriberIdRequired)
				{
					_txtMemberOrSubscriberId.Visibility = ViewStates.Visible;
				}
				else
				{
					_txtMemberOrSubscriberId.Visibility = ViewStates.Gone;
					// Clearing the text keeps a hidden subscriber id from being sent to
					// VerifyEligibility.
					_txtMemberOrSubscriberId.Text = null;
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Select optional employer account item failed");
			}
		}

		/// <summary>
		/// Stops if validation fails, because the errors are already shown. Otherwise it verifies
		/// eligibility behind a progress view; on success it serializes the same Registration
		/// instance into the create-account intent and finishes, and on failure it alerts the user
		/// or, for "Other", may retry.
		/// </summary>
		private async Task OnVerifyClicked()
		{
			try
			{
				if (!ValidateFields())
				{
					return;
				}

				var title = GetString(Resource.String.alert_dialog_title_please_wait);
				var progressDesc = GetString(Resource.String.alert_verify_info);

				Registration registrationObject = new Registration();

                // The second person's DOB is only sent when its field has text, because _optDob
                // keeps today's date as its default.
                DateTime? primaryDob = null;
				if (!string.IsNullOrEmpty(_txtOptDOB.Text))
				{
					primaryDob = _optDob;
				}

				ServiceResponse serviceResponse;

                // The using block disposes the progress view as soon as the call returns, before
                // any alert is shown.
                using (new ProgressView(this, title, progressDesc))
                {
                    serviceResponse = await registrationObject.VerifyEligibility(_txtFirstName.Text, 
                                                                                _txtMiddleName.Text, 
                                                                                _txtLastName.Text,
							                                                    _dob, 
                                                                                _employerAccountId, 
                                                                                _txtMemberOrSubscriberId.Text,
											                                    _txtAccessReasonPromoOrCompanyCode.Text, 
                                                                                _selectedRelation?.RelationshipTypeId ?? InvalidAccessReason,
							                                                    _txtOptFirstName.Text, 
                                                                                _txtOptMiddleName.Text, 
                                                                                _txtOptLastName.Text, 
                                                                                primaryDob);
                }

				if (serviceResponse.Successful)
				{
					Logger.Instance.Info("Eligibility verified.");
					OnVerifyEligibilitySucceeded?.Invoke(this, EventArgs.Empty);
					var activityIntent = new global::Android.Content.Intent(this.ApplicationContext, typeof(RegistrationCreateAccountActivity));
					activityIntent.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(registrationObject));
					// The visit id passes through so the create-account screen can link the new
					// account to the scheduled visit.
					activityIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, this._scheduledVisitId);
					this.StartActivity(activityIntent);
					this.Finish();
				}
				else
				{
					// The first message's code is used when the response has one; otherwise the
					// generic unknown error is used.
					var errorMsg = Localize.ErrorUnknown;
					if (serviceResponse.Messages != null && serviceResponse.Messages.Count > 0)
					{
						errorMsg = serviceResponse.Messages[0].Code;
					}
					Logger.Instance.Error("Eligibility verification failed with error code: {0}", errorMsg);
					// For every reason except "Other", the failure is shown straight from the
					// response messages.
					if (!_signUpWithRegistrationCode)
					{
						MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_title_could_not_verify, serviceResponse.Messages);
					}
					else
					{
						// Only an undetermined result with a server-supplied registration code
						// gets the retry; any other failure for "Other" shows the
						// registration-failed alert.
						if (errorMsg.Equals("elig_undetermined") && !string.IsNullOrWhiteSpace(_registrationStart.RegistrationCode))
						{
							var message = string.Format(GetString(Resource.String.alert_register_verify_other_message), GetString(Resource.String.register_verify_generic_code_prompt));
							// After the user acknowledges the prompt, the call is repeated with
							// the server's RegistrationCode in place of the typed code, and every
							// other value is the same as in the first attempt.
							MessageAlert.ShowAlertOk(this, message, GetString(Resource.String.alert_title_register_verify_more_info), async () =>
							{
								using (new ProgressView(this, "", progressDesc))
								{
									serviceResponse = await registrationObject.VerifyEligibility(_txtFirstName.Text, _txtMiddleName.Text, _txtLastName.Text,
																						   _dob, _employerAccountId, _txtMemberOrSubscriberId.Text,
																						   _registrationStart.RegistrationCode,
																						   _selectedRelation?.RelationshipTypeId ??
																						   InvalidAccessReason,
																						   _txtOptFirstName.Text, _txtOptMiddleName.Text, _txtOptLastName.Text, primaryDob)
																				.ConfigureAwait(true);
								}
								if (serviceResponse.Successful)
								{
									OnVerifyEligibilitySucceeded?.Invoke(this, EventArgs.Empty);
									var activityIntent = new global::Android.Content.Intent(this.ApplicationContext, typeof(RegistrationCreateAccountActivity));
									activityIntent.PutExtra(ApplicationSession.EXTRA_REGISTRATION, JsonConvert.SerializeObject(registrationObject));
									this.StartActivity(activityIntent);
									this.Finish();
								}
								else
								{
									// A failed retry is reported with the family-member title.
									MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_title_could_not_verify_family_member, serviceResponse.Messages);
								}
							});
						}
						else
						{
							MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_title_registration_failed, serviceResponse.Messages);
						}
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Verify click failed");
			}
		}

		/// <summary>
		/// Runs every check instead of stopping at the first one, so all field errors show at once;
		/// the result is true only if each check passed. The middle names are never validated, and
		/// any exception gives false.
		/// </summary>
		private bool ValidateFields()
		{
			try
			{
				bool valid = true;
				// Self
                ValidationContainer firstNameValidation = Registration.ValidateSelfFirstName(_txtFirstName.Text);
                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtFirstName, firstNameValidation))
                {
					valid = false;
				}

				ValidationContainer lastNameValidation = Registration.ValidateSelfLastName(_txtLastName.Text);
                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtLastName, lastNameValidation))
                {
					valid = false;
				}

				ValidationContainer dobValidation = Registration.ValidateSelfDob(_txtDOB.Text);
                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtDOB, dobValidation))
                {
					valid = false;
				}
				// Access-reason checks apply only without a contact id, which matches the radio
				// group being hidden in that case.
				if (string.IsNullOrWhiteSpace(_contactId))
				{
					if (_accessReasonSelectedId == InvalidAccessReason)
					{
						_txtAccessReasonError.Visibility = ViewStates.Visible;
						valid = false;
					}
					else
					{
						switch (_accessReasonSelectedId)
						{
							// For several accounts, both the chosen account's name and, if
							// required, the subscriber id are checked; for one account, only the
							// subscriber id is checked. Null or empty account lists add no check.
							case Resource.Id.rbAccessReasonEmployerOrInsurance:
								if (_registrationStart.Accounts != null)
								{
									if (_registrationStart.Accounts.Count > 1)
									{
										ValidationContainer employerValidation = Registration.ValidateEmployerOrInsuranceProvider(_selectedEmployeeAccount.DisplayName);
										if (!_spnAccessReasonEmployerOrInsuranceUtil.DisplayValidation(employerValidation))
										{
										    _spnAccessReasonEmployerOrInsuranceUtil.DisplayValidation(employerValidation);
											valid = false;
										}
                                        
										if (_employerSubscriberIdRequired)
										{
											ValidationContainer memberIdValidation = Registration.ValidateMemberOrSubscriberId(_txtMemberOrSubscriberId.Text);
                                            if (!UIHelper.DisplayValidationErrorForEditText(this, _txtMemberOrSubscriberId, memberIdValidation))
                                            {
												valid = false;
											}
										}
									}
									else if (_registrationStart.Accounts.Count == 1)
									{
										if (_employerSubscriberIdRequired)
										{
											ValidationContainer memberIdValidation = Registration.ValidateMemberOrSubscriberId(_txtMemberOrSubscriberId.Text);
                                            if (!UIHelper.DisplayValidationErrorForEditText(this, _txtMemberOrSubscriberId, memberIdValidation))
                                            {
												valid = false;
											}
										}
									}
								}
								
								break;
							case Resource.Id.rbAccessReasonFamilyMember:
								ValidationContainer codeValidation = Registration.ValidateCode(_txtAccessReasonPromoOrCompanyCode.Text);
                                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtAccessReasonPromoOrCompanyCode, codeValidation))
                                {
									valid = false;
								}
								break;
							case Resource.Id.rbAccessReasonPromoOrCompanyCode:
								// One call returns four separate results, for first name, last
								// name, DOB and relationship, and each one is shown on its own
								// control.
								Registration.ValidatePrimaryResistrationFields(_txtOptFirstName.Text, _txtOptLastName.Text, _txtOptDOB.Text, _selectedRelation.RelationshipType,
																					out ValidationContainer firstNameValidate,
																					out ValidationContainer lastNameValidate,
																					out ValidationContainer optDobValidate,
																					out ValidationContainer relationshipValidation);
                                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtOptFirstName, firstNameValidate))
                                {
									valid = false;
								}
                                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtOptLastName, lastNameValidate))
                                {
									valid = false;
								}
                                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtOptDOB, optDobValidate))
                                {
									valid = false;
								}
								// Relationship Validations
								if (!_spnOptRelationshipUtil.DisplayValidation(relationshipValidation))
								{
								    _spnOptRelationshipUtil.DisplayValidation(relationshipValidation);
									valid = false;
								}
								break;
						}
					}
				}
				return valid;
			}

			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "Validate fields failed");
			}

			return false;
		}

		/// <summary>
		/// The back key goes through the same path as the toolbar's up button.
		/// </summary>
		public override void OnBackPressed()
		{
			GoBackRequested();
		}

		/// <summary>
		/// ClearTop with SingleTop returns to an existing LoginActivity in the task, removing the
		/// activities above it, and this activity is finished as well.
		/// </summary>
		protected override void GoBackRequested()
		{
			try
			{
				var activityIntent = new global::Android.Content.Intent(this, typeof(LoginActivity));
				activityIntent.AddFlags(global::Android.Content.ActivityFlags.ClearTop | global::Android.Content.ActivityFlags.SingleTop);
				this.StartActivity(activityIntent);
				this.Finish();
			}
			catch (Exception exception)
			{
				Logger.Instance.Error(exception, "On back pressed failed");
			}
		}

		protected override void OnRestart()
		{
			base.OnRestart();
		}

		/// <summary>
		/// Fetches the start data behind a progress view and then runs SetupFields. On failure an
		/// alert is shown, and closing it returns to login.
		/// </summary>
		private async Task GetRelationshipTypes()
		{
			try
			{
				var title = GetString(Resource.String.alert_dialog_title_please_wait);
				var progressDesc = GetString(Resource.String.alert_loading);
				RegistrationStartResponse registrationStartResponse;
				using (new ProgressView(this, title, progressDesc))
				{
					registrationStartResponse = await Registration.StartRegistration(null);
				}

				if (registrationStartResponse.Successful)
				{
					Logger.Instance.Info("Retrieved relationship types: ");
					
                    _registrationStart = registrationStartResponse.RegistrationStart;

                    SetupFields();
					// UpdateRelationshipViews may already have run during restore with no data, so
					// it is repeated here for the employer reason, whose views depend on the
					// account list.
					if (_accessReasonSelectedId == Resource.Id.rbAccessReasonEmployerOrInsurance)
					{
						UpdateRelationshipViews();
					}
					return;
				}

				// The callback runs when the alert is dismissed, so the user sees the error before
				// leaving.
				MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_title_registration_failed, registrationStartResponse.Messages,
													 () =>
													 {
														 GoBackRequested();
													 });
			}
			catch  (Exception exception)
			{
				Logger.Instance.Error(exception, "Add click failed");
			}
		}
	}
}
