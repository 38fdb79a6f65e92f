/*
 * Drives the payment step of a visit wizard: it shows the visit fee and any accepted coupon, and
 * lets the user pick or add an insurance and choose a saved or new payment method before saving
 * the visit. Setup finds the views, wires the buttons, starts the insurance lookup when retail
 * insurance capture is on, and places the payment child fragment. Every change (coupon applied,
 * insurance chosen, insurance added or edited in AddInsuranceActivity) writes into the shared
 * _visit object, refreshes the copay label and rebuilds the child fragments. Save and continue
 * checks payment and insurance rules first; SaveData then copies the chosen card or saved option
 * into _visit and sends the update request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Newtonsoft.Json;
using Mobile.Util.Common.Logging;
using Mobile.Android.UIUtilities;

namespace Mobile.Android
{
    /// <summary>
    /// Hosts up to two child fragments in one container: a list of saved payment options or a
    /// single card-entry form. _poListFragment and _poFragment record which one is active, and the
    /// swap handlers null out the other.
    /// </summary>
    public class EVisitPaymentFragment : EVisitBaseFragment, IHierarchicalElement, View.IOnClickListener
    {
        private PaymentOptionFragment _poFragment;
        private PaymentOptionsFragment _poListFragment;
        /// <summary>
        /// Created on the first ConfigureInsuranceOptionsFragments call; code that touches its
        /// _adapter expects that call to have run already, which only happens when retail insurance
        /// capture is on.
        /// </summary>
        private InsuranceOptionsFragment _insuranceOptionsFragment;

        private TextView _copayTxt;
        private TextView _couponTxt;
        private EditText _txtCouponCode;
        private Button btnApplyCouponCode;
        private Button btnSaveAndContinueWithCoupon;
        /// <summary>
        /// Chosen once in Setup, from the visit in the reduced flow or from the service line
        /// otherwise. It decides whether insurance is loaded, and whether the selected insurance is
        /// copied into the visit when saving.
        /// </summary>
        private bool _retailInsuranceCaptureEnabled;

        /// <summary>
        /// Request codes passed to StartActivityForResult so OnActivityResult can tell a newly
        /// added insurance from an edited one.
        /// </summary>
        readonly int ADD_INSURANCE_REQUEST_CODE = 1;
        readonly int UPDATE_INSURANCE_REQUEST_CODE = 2;

        PatientRetailInsuranceInfo EmptyRow = new PatientRetailInsuranceInfo();

        public EVisitPaymentFragment() { }

        /// <summary>
        /// Position of this step in the wizard, taken from the EVisitSteps enum value.
        /// </summary>
        public int Number { get { return (int)EVisitSteps.Payment; } }
        public bool Added { get; set; }

        public void OnClick(View v)
        {
            int id = v.Id;
        }

        #region Override
        protected override int LayoutId { get { return Resource.Layout.FragmentEVisitPayment; } }
        public override string FragmentName { get { return "Payment Info"; } }

        #endregion
        /// <summary>
        /// Refreshes the fee and coupon labels each time the fragment is shown or hidden, because
        /// other wizard steps may have changed _visit in between.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            UpdateVisitFeeAndCouponData();
        }

        /// <summary>
        /// The null checks allow this to run before Setup has found the views.
        /// </summary>
        void UpdateVisitFeeAndCouponData()
        {
            if (_copayTxt != null)
            {
                _copayTxt.Text = LabelCopayText();
            }
            if (_couponTxt != null)
            {
                _couponTxt.Text = string.Format(LocalizationExtensions.t(Localize.TextCouponForVisitFormat, this.Activity), _visit.CurrentCouponCode);
            }
            // When a coupon is present, InitAndShowCouponLabel overwrites the localized text set
            // just above with its own format and makes the label visible.
            if (!string.IsNullOrWhiteSpace(_visit.CurrentCouponCode))
            {
                InitAndShowCouponLabel();
            }
            else
            {
                _couponTxt.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Builds the copay line. A zero fee with a ZeroPaymentAlternateMessage on the service line
        /// shows that message instead of an amount. Any other fee goes through the localized format
        /// with the amount in "{0:C2}" currency form; for example, 25 in an en-US culture gives
        /// "$25.00". A zero fee without an alternate message is formatted the same way, as "$0.00".
        /// </summary>
        public string LabelCopayText()
        {
            string copayText = "";
            if (_visit.CurrentVisitFee == 0)
            {
                if (!string.IsNullOrEmpty(_visit.CurrentServiceLine.ZeroPaymentAlternateMessage))
                {
                    copayText = _visit.CurrentServiceLine.ZeroPaymentAlternateMessage;
                }
                else
                {
                    copayText = string.Format(LocalizationExtensions.t(Localize.TextCopayForVisitFormat, this.Activity), String.Format("{0:C2}", _visit.CurrentVisitFee));
                }
            }
            else
            {
                copayText = string.Format(LocalizationExtensions.t(Localize.TextCopayForVisitFormat, this.Activity), String.Format("{0:C2}", _visit.CurrentVisitFee));
            }
            return copayText;
        }

        #region Override
        /// <summary>
        /// Runs after the layout is inflated into _view. The click handlers must be attached before
        /// any fragment raises OnSaveClicked, because the child payment fragments reuse the same
        /// OnSaveClickedHandler.
        /// </summary>
        protected override void Setup()
        {
            _copayTxt = _view.FindViewById<TextView>(Resource.Id.copayText);
            _couponTxt = _view.FindViewById<TextView>(Resource.Id.couponTxt);
            _txtCouponCode = _view.FindViewById<EditText>(Resource.Id.txt_couponCode);
            btnApplyCouponCode = _view.FindViewById<Button>(Resource.Id.btn_applyCoupon);
            btnApplyCouponCode.Click += (sender, e) =>
            {
                // Hides the keyboard before the coupon request so the progress view and the result
                // alert are not covered.
                UIHelper.HideSoftKeyboard(Activity);
                ApplyCouponCode(sender, e);                    
            };
            btnSaveAndContinueWithCoupon = _view.FindViewById<Button>(Resource.Id.btnSaveAndContinue);
            btnSaveAndContinueWithCoupon.Click += OnSaveClickedHandler;

            UpdateVisitFeeAndCouponData();

            if(_visit.PatientVisit.IsReducedFlow)
            {
                _retailInsuranceCaptureEnabled = _visit.RetailInsuranceCaptureEnabled;
            } else {
                _retailInsuranceCaptureEnabled = _visit.CurrentServiceLine.RetailInsuranceCaptureEnabled;
            }

            // The insurance lookup runs asynchronously and is not awaited.
            // ConfigurePaymentFragments below therefore runs at once with whatever is in _visit,
            // and GetPatientInsuranceInfo calls it again after the insurances arrive.
            if (_retailInsuranceCaptureEnabled) 
            { 
                Activity.RunOnUiThread(async () => { await GetPatientInsuranceInfo(); });
            }

            ConfigurePaymentFragments();
        }
        #endregion

        /// <summary>
        /// Handles results from AddInsuranceActivity. Both request codes act only on Result.Ok, so
        /// a cancelled screen changes nothing. Each successful path puts the insurance at index 0,
        /// selects it, takes the new copay from the result extras, and rebuilds both the insurance
        /// list and the payment fragments.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            Logger.Instance.Debug("OnActivityResult: {0} - {1}", requestCode, resultCode);

            if (requestCode == ADD_INSURANCE_REQUEST_CODE && resultCode == (int)Result.Ok)
            {
              
                try
                {
                    // The new insurance goes to the front of the list, ahead of the trailing
                    // "continue without" and "add" rows built in GetPatientInsuranceInfo, so index
                    // 0 is always the one just added.
                    _visit.PatientRetailInsurances.Insert(0, JsonConvert.DeserializeObject<PatientRetailInsuranceInfo>(data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_RETAIL_INSURANCE)));
                    _visit.CurrentInsurance = _visit.PatientRetailInsurances[0];
                    _insuranceOptionsFragment._adapter.SelectedInsurance = _visit.CurrentInsurance;
                    // The copay arrives as a JSON string in the extras and is parsed as a decimal.
                    // Any parse or null failure in this block is caught and logged, and the labels
                    // stay unchanged.
                    _visit.CurrentVisitFee = JsonConvert.DeserializeObject<decimal>(data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE_COPAY));
                    _copayTxt.Text = LabelCopayText();
                    ConfigureInsuranceOptionsFragments();
                    ConfigurePaymentFragments();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Updating insurance list after adding insurance failed");
                }

            }
            else if (requestCode == UPDATE_INSURANCE_REQUEST_CODE && resultCode == (int)Result.Ok)
            {
                // The extra reports whether the edit screen actually saved a change. Without it
                // the incomplete row stays unusable, so the selection is cleared.
                if (data.GetBooleanExtra(ApplicationSession.EXTRA_DID_UPDATE_INSURANCE_FROM_EVISIT_PATIENT_WIZARD, false))
                {
                    try
                    {
                        PatientRetailInsuranceInfo _updatedInsurance = JsonConvert.DeserializeObject<PatientRetailInsuranceInfo>(data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_RETAIL_INSURANCE));
                        // Matches the edited insurance by InsuranceId and moves it to the front.
                        // If no entry matches, FindIndex returns -1 and RemoveAt throws; the catch
                        // below logs that and leaves the list as it was.
                        int index = _visit.PatientRetailInsurances.FindIndex(p => p.InsuranceId.Equals(_updatedInsurance.InsuranceId));
                        _visit.PatientRetailInsurances.RemoveAt(index);
                        _visit.PatientRetailInsurances.Insert(0, _updatedInsurance);
                        _visit.CurrentInsurance = _visit.PatientRetailInsurances[0];
                        _insuranceOptionsFragment._adapter.SelectedInsurance = _visit.CurrentInsurance;
                        _visit.CurrentVisitFee = JsonConvert.DeserializeObject<decimal>(data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE_COPAY)); ;
                        _copayTxt.Text = LabelCopayText();
                        ConfigureInsuranceOptionsFragments();
                        ConfigurePaymentFragments();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Updating insurance list after insurance update failed");
                    }
                }
                else
                {
                    _insuranceOptionsFragment.ClearSelection();
                }
            }
        }

        /// <summary>
        /// Raised by the insurance list when the user taps its add row. The catch keeps a failure
        /// to open the add screen from escaping into the event source.
        /// </summary>
        private void OnPatientRetailListUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                OnAddInsurance();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On Add insurnace failed");
            }

        }

        /// <summary>
        /// Reacts to a row picked in the insurance list. If nothing is selected yet and the row
        /// carries no saved PatientInsuranceId, it does nothing. Rows with incomplete data are sent
        /// to MustUpdateInsurance first. A saved row is sent to the server by its id only. Any
        /// other row sends its full subscriber details so the server can treat it as a new
        /// insurance.
        /// </summary>
        private void OnInsuranceSelectedEventHandler(object sender, PatientRetailInsuranceInfo e)
        {
            if(_visit.CurrentInsurance == null && e.PatientInsuranceId == null)
            {
                return;
            }

            if(MustUpdateInsurance(e))
            {
                return;
            }
            
            try
            {
                if (e.PatientInsuranceId != null)
                {
                    // Runs as an async lambda on the UI thread, so this handler returns before the
                    // server call finishes. UseSavedOrNewInsurance updates the fee and selection
                    // when the response arrives.
                    Activity.RunOnUiThread(async () =>
                    {
                        await UseSavedOrNewInsurance(
                            e.PatientInsuranceId, null, null, null, null,
                            null, null, null, null
                        );
                    });
                }
                else
                {
                    Activity.RunOnUiThread(async () =>
                    {
                        await UseSavedOrNewInsurance(
                            null, e.InsuranceId, e.SubscriberId, e.SubscriberFirstName, e.SubscriberLastName,
                            e.SubscriberDob, e.SubscriberGroupNumber, e.AlternateInsuranceName, e.RelationshipToSubscriberId
                        );
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On Add insurnace failed");
            }
        }

        /// <summary>
        /// Returns true when the insurance lacks required information and an alert has been shown.
        /// The caller must stop there, because the selection goes on through the alert's buttons
        /// rather than through the normal save path.
        /// </summary>
        private bool MustUpdateInsurance(PatientRetailInsuranceInfo insurance)
        {
            if(insurance != null && insurance.IsMissingRequiredInformation)
            {
                Mobile.Android.UIUtilities.Alert alert = new Mobile.Android.UIUtilities.Alert(Activity, 
                    LocalizationExtensions.t(Localize.TitleIncompleteInsurance,Activity), 
                    LocalizationExtensions.t(Localize.TextUpdateInsurance, Activity));
                
                // Yes opens AddInsuranceActivity in update mode with the insurance and the whole
                // visit as JSON. The reply comes back in OnActivityResult under
                // UPDATE_INSURANCE_REQUEST_CODE.
                alert.SetPositiveButton(GetString(Resource.String.btn_yes), () => 
                { 
                    try
                    {
                        Intent intentInsuranceUpdate = new Intent(Activity, typeof(AddInsuranceActivity));
                        intentInsuranceUpdate.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _visit.CurrentPatient.PatientIdEncrypted);
                        intentInsuranceUpdate.PutExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE, true);
                        intentInsuranceUpdate.PutExtra(ApplicationSession.EXTRA_UPDATE_INSURANCE_FROM_EVISIT_PATIENT_WIZARD, true);
                        intentInsuranceUpdate.PutExtra(ApplicationSession.EXTRA_PATIENT_INSURANCE, JsonConvert.SerializeObject(insurance));
                        intentInsuranceUpdate.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(_visit));
                        StartActivityForResult(intentInsuranceUpdate, UPDATE_INSURANCE_REQUEST_CODE);
                    }
                    catch(Exception ex)
                    {
                        Logger.Instance.Error(ex, "Open insurance edit from visit wizard failed");
                    }
                }); 
                
                // No drops the selection so the incomplete row does not stay highlighted.
                alert.SetNegativeButton(GetString(Resource.String.btn_no), () => { _insuranceOptionsFragment.ClearSelection(); }); 
                
                alert.Show();
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates and adds the insurance list fragment on the first call, and only refreshes its
        /// list on later calls.
        /// </summary>
        private void ConfigureInsuranceOptionsFragments()
        {
            FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();
            bool replaceInsurances = _insuranceOptionsFragment != null;
            if (_insuranceOptionsFragment == null)
            {
                _insuranceOptionsFragment = new InsuranceOptionsFragment();
            }
            // Each subscription is removed before it is added, because this method runs many times
            // on the same fragment. Delegates for the same instance method on the same target
            // compare equal, so the -= finds and removes the earlier one and the handler never
            // fires twice.
            _insuranceOptionsFragment.OnPatientRetailListUpdated -= new EventHandler(OnPatientRetailListUpdatedHandler);
            _insuranceOptionsFragment.OnPatientRetailListUpdated += new EventHandler(OnPatientRetailListUpdatedHandler);
            _insuranceOptionsFragment.OnInsuranceSelectedEvent -= new EventHandler<PatientRetailInsuranceInfo>(OnInsuranceSelectedEventHandler);
            _insuranceOptionsFragment.OnInsuranceSelectedEvent += new EventHandler<PatientRetailInsuranceInfo>(OnInsuranceSelectedEventHandler);

            if (replaceInsurances)
            {
                _insuranceOptionsFragment.UpdateInsurnaceList();
            }
            else
            {
                // The child shares the same _visit object, so its list reads the
                // PatientRetailInsurances that this fragment fills and reorders.
                _insuranceOptionsFragment._visit = _visit;
                transaction.Add(Resource.Id.frag_InsuranceOptionsFragment, _insuranceOptionsFragment);
                transaction.Commit();
            }

        }

        /// <summary>
        /// Starts add insurance activity when the user requests to add an insurance
        /// </summary>
        private void OnAddInsurance()
        {
            try
            {
                // Opens the add screen only after the insurance list has been loaded.
                if (_visit.PatientRetailInsurances != null)
                {
                    Intent intent = new Intent(Activity, typeof(AddInsuranceActivity)); ;
                    intent.PutExtra(ApplicationSession.EXTRA_PAYMENT_SCREEN_ADD_INSURANCE, true);
                    intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(_visit));
                    StartActivityForResult(intent, ADD_INSURANCE_REQUEST_CODE);
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "InsurnaceOptionsFragment::OnAddInsurance - failed");
            }
        }

        /// <summary>
        /// Chooses what fills the payment container. When billing authorization is required, the
        /// saved-options list is shown if the visit has any saved options and the card form is not
        /// already in use; otherwise the card form is shown. Example: with 2 saved options and
        /// _poFragment null, the list is added. After the user taps "use different", _poFragment is
        /// set, so later calls keep the card form. When authorization is not required, both
        /// fragments are removed and their fields cleared.
        /// </summary>
        private void ConfigurePaymentFragments()
        {
            if (_visit.UserRequiresBillingAuthorization)
            {
                FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();
                bool replacePaymentOptions = _poListFragment != null;
                bool replacePaymentOption = _poFragment != null;
                if (_visit.PaymentOptions != null && _visit.PaymentOptions.Count > 0 && !replacePaymentOption)
                {
                    CreatePaymentOptionsListFragment();
                    // Replace is used when this fragment already existed, so a repeat call swaps
                    // content in the container instead of stacking a second fragment there.
                    if (replacePaymentOptions)
                    {
                        transaction.Replace(Resource.Id.frag_PaymentOptionsListFragment, _poListFragment);
                    }
                    else
                    {
                        transaction.Add(Resource.Id.frag_PaymentOptionsListFragment, _poListFragment);
                    }
                }
                else
                {
                    CreatePaymentOptionFragment();
                    if (replacePaymentOption)
                    {
                        transaction.Replace(Resource.Id.frag_PaymentOptionsListFragment, _poFragment);
                    }
                    else
                    {
                        transaction.Add(Resource.Id.frag_PaymentOptionsListFragment, _poFragment);
                    }
                }

                transaction.Commit();
            }
            else
            {
                FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();

                if (_poFragment != null)
                {
                    transaction.Remove(_poFragment);
                }
                if (_poListFragment != null)
                {
                    transaction.Remove(_poListFragment);
                }
                transaction.Commit();
                // Clearing both fields makes a later call, for example after a coupon changes the
                // visit, start fresh with Add.
                _poFragment = null;
                _poListFragment = null;
            }
        }

        /// <summary>
        /// Always reports valid. The payment and insurance checks are done in OnSaveClickedHandler
        /// before a save is started.
        /// </summary>
        protected override bool ValidateFields()
        {
            return true;
        }

        /// <summary>
        /// Shows the accepted coupon using its own fixed English format instead of the localized
        /// string.
        /// </summary>
        private void InitAndShowCouponLabel()
        {
            _couponTxt.Text = string.Format("Coupon accepted: {0}", _visit.CurrentCouponCode);
            _couponTxt.Visibility = ViewStates.Visible;
        }


        /// <summary>
        /// Takes the fee as a float from the coupon response and converts it to the visit's decimal
        /// fee. An empty or whitespace coupon hides the coupon label and clears its text.
        /// </summary>
        public void UpdateVisitFeeForCouponCode(float visitFee, string couponCode)
        {
            _visit.CurrentVisitFee = (decimal?)visitFee;
            _visit.CurrentCouponCode = couponCode;
            _copayTxt.Text = LabelCopayText();
            if (!string.IsNullOrWhiteSpace(_visit.CurrentCouponCode))
            {
                InitAndShowCouponLabel();
            }
            else
            {
                _couponTxt.Text = string.Empty;
                _couponTxt.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Sends the typed coupon for this visit and shows a progress view while waiting. The using
        /// block disposes the progress view as soon as the await completes, before any alert is
        /// shown. Blank input is ignored without a message.
        /// </summary>
        private void ApplyCouponCode(object sender, EventArgs e)
        {
            Activity.RunOnUiThread(async () =>
            {
                if (!string.IsNullOrWhiteSpace(_txtCouponCode.Text))
                {
                    String title = GetString(Resource.String.progress_saving_visit_information);
                    String message = GetString(Resource.String.progress_saving_visit_information_message);
                    ApplyCouponResponse response = null;
                    using (new ProgressView(Activity, title, message))
                    {
                        response = await Mobile.BLL.Common.BusinessObjects.Visit.ApplyCoupon(_visit.PatientVisit.PatientVisitIdEncrypted, _txtCouponCode.Text);
                    }
                    // A successful coupon changes the fee, so the chosen saved option and any
                    // entered billing are cleared. The user must pick a payment again, and
                    // SaveData builds billing from the new amount.
                    if (response.Successful)
                    {
                        UpdateVisitFeeForCouponCode(response.Copay, _txtCouponCode.Text);
                        _visit.CurrentPaymentOption = null;
                        _visit.CurrentBilling = null;
                        _txtCouponCode.Text = string.Empty;

                        // When the service line has a zero-payment message, a fully covered visit
                        // (copay 0) gets an alert with only the title, because the copay label
                        // already shows that message. Every other case states the new fee, for
                        // example "$10.00".
                        if(!string.IsNullOrEmpty(_visit.CurrentServiceLine.ZeroPaymentAlternateMessage))
                        {
                            if (response.Copay == 0)
                            {
                                MessageAlert.ShowAlertOk(Activity,
                                    LocalizationExtensions.t(Localize.AlertTitleCouponCodeAccepted, Activity),
                                    "");
                            }
                            else
                            {
                                MessageAlert.ShowAlertOk(Activity,
                                    LocalizationExtensions.t(Localize.AlertTitleCouponCodeAccepted, Activity),
                                    string.Format(LocalizationExtensions.t(Localize.TextVisitFeeAfterCoupon, Activity), String.Format("{0:C2}", response.Copay))
                                );
                            }
                        }
                        else
                        {
                            MessageAlert.ShowAlertOk(Activity, 
                                LocalizationExtensions.t(Localize.AlertTitleCouponCodeAccepted, Activity),
                                string.Format(LocalizationExtensions.t(Localize.TextVisitFeeAfterCoupon, Activity), String.Format("{0:C2}", response.Copay))
                            );
                        }

                        // Rebuilt after the fee change so the payment area and insurance list
                        // reflect the updated visit.
                        ConfigurePaymentFragments();

                        if(_retailInsuranceCaptureEnabled) 
                        {
                            ConfigureInsuranceOptionsFragments();
                        }
                    }
                    else
                    {
                        MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.title_activity_coupon, response.Messages);
                    }
                }
            });
        }

        /// <summary>
        /// Loads the patient's saved insurances and then appends extra rows, so the final list is:
        /// saved entries, an optional "continue without insurance" row, and always an "add
        /// insurance" row last. Example: 2 saved entries with continue-without allowed give 4 rows.
        /// On failure, only an error alert is shown and neither fragment is configured here.
        /// </summary>
        private async Task GetPatientInsuranceInfo()
        {
            Registration registration = new Registration();

            GetPatientInsuranceInfoResponse response;
            using (new ProgressView(Activity, LocalizationExtensions.t(Localize.AlertTitleGettingInsuranceInfo, this.Activity)))
            {
                response = await registration.GetPatientInsuranceInfo(_visit.CurrentPatient.PatientIdEncrypted, false);
            }

            if (response.Successful)
            {
                _visit.PatientRetailInsurances = response.PatientRetailInsuranceInfo;
                // Preselects an insurance only when exactly one comes back and it is complete.
                // Incomplete or multiple entries leave the choice to the user.
                if (_visit.PatientRetailInsurances.Count == 1 && _visit.PatientRetailInsurances[0].IsMissingRequiredInformation == false)
                {
                    _visit.CurrentInsurance = _visit.PatientRetailInsurances[0];
                }
                if (_visit.CurrentServiceLine.AllowContinueWithoutInsuranceValue)
                {
                    // Uses the service line's own label when it has one, and the default resource
                    // string otherwise.
                    string continueWithoutInsuranceButtonText = !string.IsNullOrEmpty(_visit.CurrentServiceLine.ContinueWithoutInsuranceButtonName) ? _visit.CurrentServiceLine.ContinueWithoutInsuranceButtonName : GetString(Resource.String.btn_continue_without_insurance);
                    // This row has null InsuranceId and PatientInsuranceId, which is the same
                    // shape that OnSaveClickedHandler treats as "no insurance"; that check only
                    // runs when continuing without insurance is not allowed.
                    _visit.PatientRetailInsurances.Insert(_visit.PatientRetailInsurances.Count, new PatientRetailInsuranceInfo()
                    {
                        InsuranceId = null,
                        InsuranceName = continueWithoutInsuranceButtonText,
                        SubscriberId = null,
                        PatientInsuranceId = null
                    });
                }
                // IsAddRow marks this row so the list can treat a tap on it as a request to add,
                // which leads to OnPatientRetailListUpdatedHandler.
                _visit.PatientRetailInsurances.Insert(_visit.PatientRetailInsurances.Count, new PatientRetailInsuranceInfo()
                {
                    InsuranceId = null,
                    InsuranceName = GetString(Resource.String.txt_add_insurance),
                    SubscriberId = null,
                    PatientInsuranceId = null,
                    IsAddRow = true
                });
                ConfigureInsuranceOptionsFragments();
                ConfigurePaymentFragments();
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(Activity, LocalizationExtensions.t(Localize.AlertTitleError, this.Activity), response.Messages);
            }
        }

        /// <summary>
        /// Attaches either a saved insurance (by patientInsuranceId) or a new one (by its
        /// subscriber details) to this visit, and reads back the resulting copay. The other
        /// arguments are always passed as null.
        /// </summary>
        private async Task UseSavedOrNewInsurance(
            string patientInsuranceId,
            string insuranceId,
            string subscriberId,
            string subscriberFirstName,
            string subscriberLastName,
            DateTime? subscriberDateOfBirth,
            string subscriberGroupNumber,
            string alternateInsuranceName,
            string relationshipId
        )
        {
            Registration registration = new Registration();
            UseSavedOrNewInsuranceInfoResponse response;
            using (new ProgressView(Activity, LocalizationExtensions.t(Localize.AlertTitleGettingInsuranceInfo, this.Activity)))
            {
                response = await registration.UseSavedOrNewInsurance(
                     _visit.PatientVisit.PatientVisitIdEncrypted,
                     patientInsuranceId, insuranceId, subscriberId, null, subscriberFirstName, subscriberLastName,
                     subscriberDateOfBirth, subscriberGroupNumber, alternateInsuranceName, relationshipId, null, null
                );

            }
            // On success the returned insurance, which may be fuller than the row that was tapped,
            // becomes both the visit's insurance and the list selection.
            if (response.Successful)
            {
                _visit.CurrentInsurance = response.PatientRetailInsuranceInfo;
                _insuranceOptionsFragment._adapter.SelectedInsurance = response.PatientRetailInsuranceInfo;
                _visit.CurrentVisitFee = response.Copay;
                _copayTxt.Text = LabelCopayText();
                ConfigurePaymentFragments();

            }
            else
            {
                // On failure the selection is cleared but the fee still comes from the response
                // copay. The list is rebuilt so it no longer shows the rejected row as chosen.
                MessageAlert.ShowAlertOKForErrorCode(Activity, LocalizationExtensions.t(Localize.AlertTitleError, this.Activity), response.Messages);
                _insuranceOptionsFragment._adapter.SelectedInsurance = null;
                _visit.CurrentVisitFee = response.Copay;
                _copayTxt.Text = LabelCopayText();
                ConfigureInsuranceOptionsFragments();
                ConfigurePaymentFragments();
            }
        }

        /// <summary>
        /// Runs the save on a thread-pool thread through Task.Run. It returns the update request's
        /// success flag, or false when billing is required but neither payment fragment is visible
        /// and valid, or when anything throws, in which case the error is logged.
        /// </summary>
        protected override async Task<bool> SaveData()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_visit.UserRequiresBillingAuthorization)
                    {
                        // Card form path: a new Billing is built from the typed card and charged
                        // at the current visit fee. CurrentPaymentOption is cleared so only one
                        // payment source goes with the update.
                        if (_poFragment != null && _poFragment.IsVisible && _poFragment.PaymentOptionValid)
                        {
                            _visit.CurrentBilling = new Billing
                            {
                                FirstName = _poFragment.NameOnCard,
                                PostalCode = _poFragment.PostalCode,
                                CardNumber = _poFragment.CardNumber,
                                CVV2 = _poFragment.SecurityCode,
                                ExpirationDateMonth = _poFragment.ExpirationMonth,
                                ExpirationDateYear = _poFragment.ExpirationYear,
                                PatientVisitIdEncrypted = _visit.PatientVisit.PatientVisitIdEncrypted,
                                Amount = _visit.CurrentVisitFee,
                                SavePaymentOption = _poFragment.IsSavePaymentOption,
                            };
   
                            if (_retailInsuranceCaptureEnabled)
                            {
                                _visit.CurrentInsurance = this._insuranceOptionsFragment._adapter.SelectedInsurance;
                            }
                            
                            _visit.CurrentPaymentOption = null;
                            return (await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted)).Successful;
                        }
                        else if (_poListFragment != null && _poListFragment.IsVisible && _poListFragment.PaymentOptionValid)
                        {

                            _visit.CurrentPaymentOption = _poListFragment.SelectedPaymentOption;

                            if(_retailInsuranceCaptureEnabled)
                            {
                                _visit.CurrentInsurance = _insuranceOptionsFragment._adapter.SelectedInsurance;
                            }
                            
                            _visit.CurrentBilling = null;
                            return (await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted)).Successful;
                        }
                    }
                    else
                    {
                        // Without billing authorization, the visit is updated as it is, with no
                        // payment data taken from the fragments.
                        return (await _visit.UpdateVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted)).Successful;
                    }
                    return false;
                }
                catch(Exception ex)
                {
                    Logger.Instance.Error(ex, "Save failed");
                    return false;
                }
            });
        }

        /// <summary>
        /// Reuses the existing list fragment when there is one and refreshes its options from the
        /// visit. Handlers are removed before they are added so repeat calls leave exactly one
        /// subscription each.
        /// </summary>
        private void CreatePaymentOptionsListFragment()
        {
            if (_poListFragment == null)
            {
                _poListFragment = new PaymentOptionsFragment();
            }

            _poListFragment.PaymentOptions = _visit.PaymentOptions;
            _poListFragment.OnUseDifferentPaymentOption -= new EventHandler(UseDifferentPaymentOptionHandler);
            _poListFragment.OnUseDifferentPaymentOption += new EventHandler(UseDifferentPaymentOptionHandler);
            _poListFragment.OnSaveClicked -= new EventHandler(OnSaveClickedHandler);
            _poListFragment.OnSaveClicked += new EventHandler(OnSaveClickedHandler);
        }
        /// <summary>
        /// Same reuse and single-subscription pattern as the list fragment. The form receives the
        /// whole visit rather than only the options.
        /// </summary>
        private void CreatePaymentOptionFragment()
        {
            if (_poFragment == null)
            {
                _poFragment = new PaymentOptionFragment();
            }
            _poFragment.Visit = _visit;

            _poFragment.OnUseSavedPaymentOption -= new EventHandler(UseSavedPaymentOptionHandler);
            _poFragment.OnUseSavedPaymentOption += new EventHandler(UseSavedPaymentOptionHandler);
            _poFragment.OnSaveClicked -= new EventHandler(OnSaveClickedHandler);
            _poFragment.OnSaveClicked += new EventHandler(OnSaveClickedHandler);
        }

        /// <summary>
        /// Checks the rules before moving on. Payment counts as ready when the visible list or card
        /// form reports a valid option. Insurance counts as present when CurrentInsurance is
        /// non-null and has a PatientInsuranceId or an InsuranceId. Insurance is only required when
        /// the service line does not allow continuing without it. Example: billing required, a
        /// valid card, continuing without insurance not allowed and no insurance chosen gives the
        /// "insurance required" alert and no save.
        /// </summary>
        private void OnSaveClickedHandler(object sender, EventArgs e)
        {
            try
            {
                if (_visit.UserRequiresBillingAuthorization)
                {
                    if ((_poListFragment != null && _poListFragment.IsVisible && _poListFragment.PaymentOptionValid) || (_poFragment != null && _poFragment.IsVisible && _poFragment.PaymentOptionValid))
                    {
                        if(!_visit.CurrentServiceLine.AllowContinueWithoutInsuranceValue)
                        {
                            if(_visit.CurrentInsurance != null)
                            {
                                if (_visit.CurrentInsurance.PatientInsuranceId == null && _visit.CurrentInsurance.InsuranceId == null)
                                {
                                    MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceIsRequired, Activity));
                                }
                                else
                                {
                                    MoveToTheNextStep(sender, e);
                                }
                            }
                            else
                            {
                                MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceIsRequired, Activity));

                            }
                        }
                        else
                        {
                            MoveToTheNextStep(sender, e);
                        }
                    }
                    else
                    {
                        // Payment is missing here. The message names payment alone when insurance
                        // is present or not required, and names both when both are missing.
                        if(!_visit.CurrentServiceLine.AllowContinueWithoutInsuranceValue)
                        {
                            if(_visit.CurrentInsurance != null)
                            {
                                if (_visit.CurrentInsurance.PatientInsuranceId == null && _visit.CurrentInsurance.InsuranceId == null)
                                {
                                    MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceAndPaymentAreIsRequired, Activity));
                                }
                                else
                                {
                                    MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextPaymentMethodIsRequired, Activity));
                                }
                            }
                            else
                            {
                                MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceAndPaymentAreIsRequired, Activity));
                            }
                            
                        }
                        else 
                        {
                            MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextPaymentMethodIsRequired, Activity));
                        }
                    }
                }
                else
                {
                    // Without billing authorization only the insurance rule applies.
                    if(!_visit.CurrentServiceLine.AllowContinueWithoutInsuranceValue)
                    {
                        if(_visit.CurrentInsurance != null)
                        {
                            if (_visit.CurrentInsurance.PatientInsuranceId == null && _visit.CurrentInsurance.InsuranceId == null)
                            {
                                MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceIsRequired, Activity));
                            }
                            else
                            {
                                MoveToTheNextStep(sender, e);
                            }
                        }
                        else
                        {
                            MessageAlert.ShowAlertOk(Activity, LocalizationExtensions.t(Localize.AlertTitleMissingInfo, Activity), LocalizationExtensions.t(Localize.TextInsuranceIsRequired, Activity));
                        }
                    }
                    else
                    {
                        MoveToTheNextStep(sender, e);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Save and continue failed");
            }   
        }

        /// <summary>
        /// When the service line has both a payment collection title and message, the save waits
        /// until the user taps OK on that alert. The save button is disabled while it runs so a
        /// second tap cannot start another save. Otherwise OnSaveClick is queued on the thread pool
        /// without a prompt.
        /// </summary>
        private void MoveToTheNextStep(object sender, EventArgs e) 
        {
            try 
            {
                if (!string.IsNullOrEmpty(_visit.CurrentServiceLine.PaymentCollectionMessage) && !string.IsNullOrEmpty(_visit.CurrentServiceLine.PaymentCollectionTitle))
                {
                    Activity.RunOnUiThread(() => {
                        MessageAlert.ShowAlertOk(Activity,
                            _visit.CurrentServiceLine.PaymentCollectionTitle,
                            _visit.CurrentServiceLine.PaymentCollectionMessage,
                            async () => {
                                btnSaveAndContinueWithCoupon.Enabled = false;
                                await OnSaveClick(sender, e);
                                btnSaveAndContinueWithCoupon.Enabled = true;
                            }
                        );
                    });
                } else 
                {
                    ThreadPool.QueueUserWorkItem(async o => await OnSaveClick(sender, e));
                }
            }
            catch (Exception ex) 
            {
                Logger.Instance.Error(ex, "update visit request failed");
            }
        }

        /// <summary>
        /// Switches from the card form back to the saved-options list. Clearing _poFragment matters
        /// because ConfigurePaymentFragments shows the list only while _poFragment is null.
        /// </summary>
        private void UseSavedPaymentOptionHandler(object sender, EventArgs e)
        {
            try
            {
                CreatePaymentOptionsListFragment();
                FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();
                transaction.Replace(Resource.Id.frag_PaymentOptionsListFragment, _poListFragment);
                transaction.Commit();
                _poFragment = null;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Replace payment option fragement failed");
            }
        }

        /// <summary>
        /// Switches from the saved-options list to the card form. Once _poFragment is set, later
        /// ConfigurePaymentFragments calls keep showing the form even though saved options exist.
        /// </summary>
        private void UseDifferentPaymentOptionHandler(object sender, EventArgs e)
        {
            try
            {
                CreatePaymentOptionFragment();
                FragmentTransaction transaction = Activity.SupportFragmentManager.BeginTransaction();
                transaction.Replace(Resource.Id.frag_PaymentOptionsListFragment, _poFragment);
                transaction.Commit();
                _poListFragment = null;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Replace payment option list fragement failed");
            }
        }
        

    }
}
