/*
 * Asks whether a patient has a primary care physician (PCP), with three answers: none, yes but not
 * shared, or yes with a specific physician. On first resume it loads the patient's stored answer
 * from the server into the radio group. Choosing a specific physician opens a picker activity
 * whose JSON result fills _selectedPcp. Saving sends the answer and sets the flags _changesPending
 * and _questionAnswered, which the back handling and wizard routing read. In wizard or
 * medical-profile mode, the next step is the insurance screen, the dependents screen, or a result
 * returned to the caller that carries the selected PCP as JSON.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
	[Activity (Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
	public class PcpActivity : BaseActivity
	{
		/// <summary>
		/// Request codes that OnActivityResult uses to tell the picker result apart from the
		/// insurance-screen result.
		/// </summary>
		private const int CHANGE_PCP = 1;
        private const int RTE_INSURANCE_SUBSCRIBER_ID = 2;

		/// <summary>
		/// When set, the activity returns a result to its caller instead of moving on to the next
		/// screen.
		/// </summary>
		private bool _checkUpdateMedicalProfile;
		private string _patientIdEncrypted;
		private Patient _selectedPatient;
		private bool _wizardMode;
		private RadioGroup _pcpOption;
		private RadioButton _rbNoPcp;
		private RadioButton _rbYesDoNotShare;
		private RadioButton _rbYesPcp;
		private LinearLayout _layoutSelectedPcp;
		private TextView _txtPcp;
		/// <summary>
		/// Stays null until GetPcp finishes, and OnResume uses that null to decide whether to
		/// fetch. An unsuccessful response is still stored, so it is not fetched again.
		/// </summary>
		private PatientPcpResponse _pcpResponse;
		/// <summary>
		/// Set from the server response or from the picker, and serialized into the picker request
		/// and every result this activity returns.
		/// </summary>
		private PrimaryCarePhysician _selectedPcp;

		/// <summary>
		/// Set by any radio change or picker pick and cleared only by a successful save; it decides
		/// whether going back asks to save.
		/// </summary>
		private bool _changesPending;
        /// <summary>
        /// True once the server reports an answer or a save succeeds; reported to the caller as
        /// EXTRA_UPDATED_MEDICAL_INFO.
        /// </summary>
        private bool _questionAnswered;

        protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Pull information from the Intent
			_checkUpdateMedicalProfile = this.Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, false);
			// May be null, in which case _selectedPatient stays null.
			_patientIdEncrypted = this.Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
			_wizardMode = this.Intent.GetBooleanExtra(ApplicationSession.EXTRA_SETUP_WIZARD, false);
			bool isChild = this.Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_CHILD, false);

			SetContentView(Resource.Layout.activity_pcp);

			var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayShowHomeEnabled(display: true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(display: true);
			SupportActionBar.SetTitle(isChild ? Resource.String.TitlePcpChild : Resource.String.TitlePcp);

			_pcpOption = FindViewById<RadioGroup>(Resource.Id.pcpOption);
			_pcpOption.CheckedChange += OnCheckedChange;
			_rbNoPcp = FindViewById<RadioButton>(Resource.Id.rbNoPcp);
			_rbYesDoNotShare = FindViewById<RadioButton>(Resource.Id.rbYesDoNotShare);
			_rbYesPcp = FindViewById<RadioButton>(Resource.Id.rbYesPcp);
			_layoutSelectedPcp = FindViewById<LinearLayout>(Resource.Id.layoutSelectedPcp);
			_txtPcp = FindViewById<TextView>(Resource.Id.txtPcp);

			if (!string.IsNullOrEmpty(_patientIdEncrypted))
			{
				_selectedPatient = User.Instance.Patients.Find(x => x.PatientIdEncrypted.Equals(_patientIdEncrypted));
			}

			// Set up the Change PCP button
			var changePcp = FindViewById<Button>(Resource.Id.btnChangePCP);
			changePcp.Click += OnChangePcp;

			// Set up the save button for PCP
			var btnSavePCP = FindViewById<Button>(Resource.Id.btnSavePCP);
			// The same button reads Continue in the setup wizard and Save otherwise.
			btnSavePCP.Text = _wizardMode ? Localize.ButtonContinue.t(this) : Localize.ButtonSave.t(this);
			btnSavePCP.Click += OnSave;
		}

		private void OnSave(object sender, EventArgs e)
		{
			// -1 means no answer is checked. In wizard mode the user may continue without saving;
			// outside it, the tap does nothing.
			if (_pcpOption.CheckedRadioButtonId != -1)
			{
				RunOnUiThread(async () => await SavePcp());
			}
			else if (_wizardMode)
			{
				HandleWizardMode();
			}
			
		}
			
		private void OnChangePcp(object sender, EventArgs e)
		{
			LaunchSelectPcp();
		}

		protected override void OnResume()
		{
			base.OnResume();
			// Fetching only once keeps a return from the picker, which resumes this activity
			// again, from overwriting the user's choice with the server's answer.
			if (_pcpResponse == null)
			{
				RunOnUiThread(async () => await GetPcp());
			}
		}

		public override void OnBackPressed()
		{
			GoBackRequested();
		}

		protected override void GoBackRequested()
		{
			try
			{
				// Yes saves, and in wizard mode that save also moves the wizard on; No leaves
				// without saving.
				if (_changesPending)
				{
					Alert alert = new Alert(this, Localize.AlertTitleSaveChangesPcpTitle.t(this));
					alert.SetPositiveButton(GetString(Resource.String.ButtonYes), async () => await SavePcp());
					alert.SetNegativeButton(GetString(Resource.String.ButtonNo), () => HandleBackPressNuances());
					alert.Show();
				}
				else
				{
					HandleBackPressNuances();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Go back request failed");
			}
		}
		/// <summary>
		/// The last answer the user settled on, used to restore the radio group when the picker is
		/// cancelled.
		/// </summary>
		private int _previousCheckedId = -1;

		private void HandleBackPressNuances()
		{
			if (_checkUpdateMedicalProfile)
			{
				Intent returnIntent = new Intent();
                // A patient missing an RTE subscriber ID is always reported as not updated,
                // whatever was answered.
                if (_selectedPatient != null && _selectedPatient.HasMissingRteSubscriberId)
                {
                    returnIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, false);
                }
                else
                {
                    returnIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, _questionAnswered);
                }
				returnIntent.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, JsonConvert.SerializeObject(_selectedPcp));
				SetResult(Result.Ok, returnIntent);
			}
			Finish();
		}

		private void LaunchSelectPcp()
		{
			Intent pcpSelect = new Intent(this, typeof(PcpChangeActivity));
			// The current PCP goes to the picker as JSON; a null PCP serializes to the text
			// "null".
			pcpSelect.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, JsonConvert.SerializeObject(_selectedPcp));
			StartActivityForResult(pcpSelect, CHANGE_PCP);
		}

		/// <summary>
		/// Setting Checked on a button in GetPcp also reaches this handler, so loading an answer
		/// from the server sets _changesPending as well.
		/// </summary>
		private void OnCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
		{
			if(e.CheckedId != -1)
			{
				switch (e.CheckedId)
				{
					case Resource.Id.rbNoPcp:
						{
							_layoutSelectedPcp.Visibility = ViewStates.Gone;
							_previousCheckedId = e.CheckedId; 
							break;
						}
					case Resource.Id.rbYesDoNotShare:
						{
							_layoutSelectedPcp.Visibility = ViewStates.Gone;
							_previousCheckedId = e.CheckedId;
							break;
						}
					case Resource.Id.rbYesPcp:
						{
							// If the server reported no physician and none has been picked yet,
							// the picker opens right away and _previousCheckedId is left alone.
							// For example, with No selected before, cancelling the picker restores
							// No. Before the server response arrives, the details layout is shown
							// instead.
							if (_pcpResponse != null && _pcpResponse.Pcp == null && _selectedPcp == null)
							{
								LaunchSelectPcp();
							}
							else
							{
								_layoutSelectedPcp.Visibility = ViewStates.Visible;
								_previousCheckedId = e.CheckedId;
							}
							break;
						}
				}
				// Any real selection marks changes pending, including one that only opens the
				// picker.
				_changesPending = true;
			}
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			switch (requestCode)
			{
				case CHANGE_PCP:
					if (resultCode == Result.Ok)
					{
						try
						{
							// The picker returns the chosen physician as JSON in the same extra it
							// was given.
							_selectedPcp = JsonConvert.DeserializeObject<PrimaryCarePhysician>(data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_PCP));
							PopulatePcp(_selectedPcp);
							_layoutSelectedPcp.Visibility = ViewStates.Visible;
							_changesPending = true;
						}
						catch (Exception e)
						{
							Logger.Instance.Error(e, "Unable to deserialize selected PCP");
						}
					}
					else if(resultCode == Result.Canceled && _selectedPcp == null)
                    {
						_pcpOption.CheckedChange -= OnCheckedChange;
						_pcpOption.ClearCheck();
						if(_previousCheckedId != -1)
                        {
							_pcpOption.Check(_previousCheckedId);
                        }
						_pcpOption.CheckedChange += OnCheckedChange;
					}
					break;
                // The insurance screen's OK result is passed on to this activity's caller with the
                // selected PCP added, and then this activity finishes.
                case RTE_INSURANCE_SUBSCRIBER_ID:
                    if (resultCode == Result.Ok)
                    {
                        try
                        {
                            data.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, JsonConvert.SerializeObject(_selectedPcp));
                            SetResult(Result.Ok, data);
                            Finish();
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error(e, "Unable to deserialize selected PCP");
                        }
                    }
                    break;
			}
		}

		private async Task SavePcp()
		{
			try
			{
				ServiceResponse response;
				using (new ProgressView(this, Localize.AlertTitleSavePcp.t(this), Localize.TextPleaseWait.t(this)))
				{
					// The yes flag is true for either yes answer, and a physician is sent only for
					// rbYesPcp. For example, rbYesDoNotShare sends (true, null), rbNoPcp sends
					// (false, null), and rbYesPcp sends (true, _selectedPcp).
					response = await PatientDetails.SavePcp(_patientIdEncrypted, _rbYesDoNotShare.Checked || _rbYesPcp.Checked, _rbNoPcp.Checked || _rbYesDoNotShare.Checked ? null : _selectedPcp);
				}

				// On failure the flags stay as they were, so going back still asks to save.
				if (!response.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_app_system_error_title, response.Messages);
					return;
                }

                _questionAnswered = true;
                _changesPending = false;
				if (_wizardMode)
				{
					HandleWizardMode();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Failed to retrieve PCP");
			}
		}

		/// <summary>
		/// In medical-profile mode, a patient missing an RTE subscriber ID must have an answer
		/// before going on to insurance, and otherwise the result goes straight back to the caller.
		/// Outside that mode the patient is looked up again, and the insurance screen is shown only
		/// when retail insurance capture is enabled; otherwise the dependents screen is reached
		/// through ClearTop.
		/// </summary>
		private void HandleWizardMode()
		{
			if (_checkUpdateMedicalProfile)
			{
                if (_selectedPatient != null && _selectedPatient.HasMissingRteSubscriberId)
                {
                    if (_pcpOption.CheckedRadioButtonId != -1)
                    {
                        DisplayInsurance();
                    }
                    else
                    {
                        MessageAlert.ShowAlertOk(this, Localize.AlertTitleMissingPCP.t(this), Localize.TextSelectPCP.t(this));
                    }
                }
                else
                {
                    Intent returnIntent = new Intent();
                    returnIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, _questionAnswered);
                    returnIntent.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, JsonConvert.SerializeObject(_selectedPcp));
                    SetResult(Result.Ok, returnIntent);
                    Finish();
                }
			}
			else
            {
                if (!string.IsNullOrEmpty(_patientIdEncrypted))
                {
                    _selectedPatient = User.Instance.Patients.Find(x => x.PatientIdEncrypted.Equals(_patientIdEncrypted));
                    if (_selectedPatient != null && _selectedPatient.RetailInsuranceCaptureEnabled)
                    {
                        DisplayInsurance();
                    }
                    else
                    {
                        Intent dependentIntent = new Intent(this, typeof(DependentsActivity));
                        dependentIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        StartActivity(dependentIntent);
                    }
                }
                else
                {
                    Intent dependentIntent = new Intent(this, typeof(DependentsActivity));
                    dependentIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                    StartActivity(dependentIntent);
                }
			}
		}

        private void DisplayInsurance()
        {
            try
            {
                Intent intent = new Intent(this, typeof(InsuranceActivity));
                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                intent.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                intent.PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, _checkUpdateMedicalProfile);
                // Only in medical-profile mode is a result expected back, handled under
                // RTE_INSURANCE_SUBSCRIBER_ID.
                if (_checkUpdateMedicalProfile)
                {
                    StartActivityForResult(intent, RTE_INSURANCE_SUBSCRIBER_ID);
                }
                else
                {
                    StartActivity(intent);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Load insurance activity failed");
            }
        }

        private async Task GetPcp()
		{
			try
			{
				using (new ProgressView(this, Localize.AlertTitleRetrievingPcp.t(this), Localize.TextPleaseWait.t(this)))
				{
					_pcpResponse = await PatientDetails.GetPcp(_patientIdEncrypted);
				}

				if (_pcpResponse.Successful)
				{
					// A null HasPrimaryCarePhysician means the question was never answered, so no
					// button is checked. Otherwise: true with a physician selects yes and shows
					// that physician, true without one selects yes but not shared, and false
					// selects no.
					if (_pcpResponse.HasPrimaryCarePhysician.HasValue)
						{
                            _questionAnswered = true;
							if (_pcpResponse.HasPrimaryCarePhysician.Value)
							{
								if (_pcpResponse.Pcp != null)
								{
									_rbYesPcp.Checked = true;
									_layoutSelectedPcp.Visibility = ViewStates.Visible;
									PopulatePcp(_pcpResponse.Pcp);
									_selectedPcp = _pcpResponse.Pcp;
								}
								else
								{
									_rbYesDoNotShare.Checked = true;
								}
							}
							else
							{
								_rbNoPcp.Checked = true;
							}
						}
				}
				else
				{
					MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_app_system_error_title, _pcpResponse.Messages);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Failed to retrieve PCP");
			}
		}

		/// <summary>
		/// A null physician leaves the current text and its visibility unchanged.
		/// </summary>
		private void PopulatePcp(PrimaryCarePhysician pcp)
		{
			if (pcp != null)
			{
				_txtPcp.Text = PatientDetails.BuildPcp(pcp, Localize.TitlePcpPhone.t(this), Localize.TitlePcpFax.t(this));
                _txtPcp.Visibility = ViewStates.Visible;
            }
		}
	}
}
