/*
 * Shows the final review step of a visit flow: it fills the screen from the inherited _visit
 * state, lets the user jump back to earlier steps, and confirms the visit before moving into the
 * waiting room. OnCreateView wires the step buttons and the start button, and Setup refills every
 * field each time the fragment becomes visible. The start button is gated on a consent checkbox,
 * and the terms and privacy URLs are snapshotted when it is checked. Pressing start confirms the
 * visit, may send an insurance card to the record system, enters the waiting room and opens the
 * waiting room screen. Visit photos load asynchronously into a three-column grid.
 */
namespace Mobile.Android
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using global::Android.Content;
    using global::Android.Graphics;
    using global::Android.Locations;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using AndroidX.RecyclerView.Widget;
    using Mobile.Android.Adapters;
    using Mobile.Android.Manager;
    using Mobile.Android.UIUtilities;
    using Mobile.BLL.Common.BusinessObjects;
    using Mobile.BLL.Common.GoogleCloud;
    using Mobile.DOL.Common;
    using Mobile.SAL.Common.DataTransferObjects.Response;
    using Mobile.Util.Common.Localization;
    using Mobile.Util.Common.Logging;
    using DORVINIX.Mobile.Core;

    /// <summary>
    /// Review step of the visit flow. It reads and writes the shared _visit object held by the base
    /// fragment and reports step changes to the hosting EVisitActivity.
    /// </summary>
    public class EVisitReviewFragment : EVisitBaseFragment, IHierarchicalElement, View.IOnClickListener
    {
        /// <summary>
        /// Pixels subtracted from the screen width, together with a button's width, before the
        /// remaining width is split into photo grid columns.
        /// </summary>
        private const int CONST_GRID_MARGINS = 140;
        private const int CONST_GRID_COLUMNS = 3;
        private CheckBox _chkConsentToTreatment;
        private TextView _txtConsentToTreatment;
        private Button btnStartVisit;

        /// <summary>
        /// Terms and privacy URLs captured when the consent box was last checked. TryEnableSubmit
        /// compares them with the current URLs so consent given to older documents does not enable
        /// the start button.
        /// </summary>
        private string _lastTermsUrl;
        private string _lastPrivacyUrl;
        #region IVisitFragment implementation

        private TextView _txtNoPhotos;
        private RecyclerView _rcvAddedPictures;
        private VisitAddPhotosAdapter _addedPhotosAdapter;
        private string _uriVisitImages;
        private List<PatientVisitImage> _patientVisitImages;
        /// <summary>
        /// Cached copy of the visit's nullable consent flag. It defaults to false and keeps its
        /// previous value when the visit's flag is null.
        /// </summary>
        private bool _serviceLineVisitConsentEnabled;

        public EVisitReviewFragment()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The base class inflates the layout chosen by LayoutId, and this method then wires
            // the buttons on the returned view.
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            ConfigureChangeButton(view, Resource.Id.btnChangePatient, (int)EVisitSteps.Patient);
            ConfigureChangeButton(view, Resource.Id.btnChangeProvider, (int)EVisitSteps.Medical);
            // Insurance and Billing both return to the Payment step, so these two buttons lead to
            // the same place.
            ConfigureChangeButton(view, Resource.Id.btnChangeInsurance, (int)EVisitSteps.Payment);
            ConfigureChangeButton(view, Resource.Id.btnChangeBilling, (int)EVisitSteps.Payment);

            btnStartVisit = view.FindViewById<Button>(Resource.Id.start_visit_button);
            btnStartVisit.Click += HandleStartButtonPressed;
            // Setup has not yet looked up the consent checkbox at this point. If the field is
            // still null, the exception is caught and logged inside TryEnableSubmit, and the
            // button keeps its state from the layout.
            TryEnableSubmit();

            return view;
        }

        /// <summary>
        /// Buttons missing from the current layout are skipped, because the two review layouts do
        /// not contain the same set of change buttons. A click asks the hosting EVisitActivity to
        /// move to the given step.
        /// </summary>
        private void ConfigureChangeButton(View view, int id, int stepNumber)
        {
            var btn = view.FindViewById<Button>(id);
            if (btn != null)
            {
                btn.Click += (sender, e) =>
                {
                    ((EVisitActivity)Activity).SetStepNumberChanged(this, new StepChangedEventArgs(stepNumber));
                };
            }
        }

        public int Number => (int)EVisitSteps.Review;

        public bool Added { get; set; }

        /// <summary>
        /// Setup runs each time the fragment is shown again, so the review reflects any edits made
        /// on earlier steps.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            if (!hidden)
            {
                Setup();
            }
        }

        /// <summary>
        /// The layout depends on the hosting activity type: VisitReviewActivity gets the mp review
        /// layout, and any other host gets the e-visit layout.
        /// </summary>
        protected override int LayoutId =>  Activity is VisitReviewActivity ? Resource.Layout.fragment_mp_visit_review : Resource.Layout.fragment_e_visit_review;

        public override string FragmentName => "Summary Info";

        public void OnClick(View v)
        {
            var id = v.Id;
        }

        #endregion

        /// <summary>
        /// Refills every review field from _visit. Because it can run many times, each event
        /// handler is removed before it is added, so handlers are never attached more than once.
        /// </summary>
        protected override void Setup()
        {
            if (_visit.ServiceLineVisitConsentEnabled != null)
            {
                _serviceLineVisitConsentEnabled = (bool)_visit.ServiceLineVisitConsentEnabled;
            }
            SetTextView(Resource.Id.patient_value, _visit.CurrentPatient.DisplayName);

            SetTextView(Resource.Id.dob_value, _visit.CurrentPatient.DateOfBirth.ToString("d"));

            SetTextView(Resource.Id.location_value, _visit.CurrentState.Name);

            // Reduced-flow visits show the service name stored for the optimized scheduled visit.
            // Other visits show the selected service line, or an empty string when none is
            // selected.
            if(_visit.PatientVisit.IsReducedFlow)
                SetTextView(Resource.Id.service_value, _visit.ServiceLineNameOptimizedScheduledVisit);
            else
                SetTextView(Resource.Id.service_value, _visit.CurrentServiceLine != null ? _visit.CurrentServiceLine.DisplayName : "");

            // For a numeric value, the custom format inserts digits from the left, so 5551234567
            // renders as (555) 123-4567.
            SetTextView(Resource.Id.phone_value, string.Format("{0:(###) ###-####}", _visit.CurrentContactNumber));

            SetTextView(Resource.Id.reason_value, _visit.CurrentReason.Reason);

            // Photos are fetched only when the layout contains the no-photos text. The fetch runs
            // as an async lambda on the UI thread, and Setup continues without waiting for it.
            if (_view.FindViewById<TextView>(Resource.Id.txt_no_photos) != null)
            {
                Activity.RunOnUiThread(async () =>
                {
                    await GetPhotoUrls();
                });
            }

            var providerName = _view.FindViewById<TextView>(Resource.Id.txt_provider_name);
            var providerAddress = _view.FindViewById<TextView>(Resource.Id.txt_provider_address);
            var providerCityStateZip = _view.FindViewById<TextView>(Resource.Id.txt_provider_city_state_zip);
            var providerPhone = _view.FindViewById<TextView>(Resource.Id.txt_provider_phone);

            // The pharmacy block is handled only when the layout has a provider name view. The
            // other three views are then assumed to exist as well.
            if (providerName != null)
            {

                if (_visit.CurrentPharmacy != null)
                {
                    providerName.Visibility = ViewStates.Visible;
                    providerAddress.Visibility = ViewStates.Visible;
                    providerCityStateZip.Visibility = ViewStates.Visible;
                    providerPhone.Visibility = ViewStates.Visible;

                    SetTextView(Resource.Id.txt_provider_name, _visit.CurrentPharmacy.Name);
                    SetTextView(Resource.Id.txt_provider_address, _visit.CurrentPharmacy.Address1);
                    SetTextView(Resource.Id.txt_provider_city_state_zip, _visit.CurrentPharmacy.CityStateZipFormatted);
                    SetTextView(Resource.Id.txt_provider_phone, string.Format("{0:(###) ###-####}", _visit.CurrentPharmacy.Phone));
                }
                else
                {
                    // With no pharmacy, the name view shows a localized no-pharmacy text and the
                    // address and phone lines collapse.
                    providerName.Text = Localize.TextNoPharmacy.t(Activity);
                    providerAddress.Visibility = ViewStates.Gone;
                    providerCityStateZip.Visibility = ViewStates.Gone;
                    providerPhone.Visibility = ViewStates.Gone;
                }
            }


            var serviceNoFeeLayout = _view.FindViewById<LinearLayout>(Resource.Id.visit_fee_no_fee_layout);
            var serviceLayout = _view.FindViewById<LinearLayout>(Resource.Id.visit_fee_fee_layout);
            // When billing authorization is required, the fee section is shown. Card details come
            // from the selected payment option first and fall back to the billing entry. If both
            // are null, the fee section is visible but left unfilled.
            if (_visit.UserRequiresBillingAuthorization)
            {
                serviceLayout.Visibility = ViewStates.Visible;
                serviceNoFeeLayout.Visibility = ViewStates.Gone;

                //Show the CC Payment Option Or the Card Selected from Billing.
                if (_visit.CurrentPaymentOption != null)
                {
                    SetCCImageView(Resource.Id.img_pay_cc, _visit.CurrentPaymentOption.PaymentOptionTypeId);
                    SetTextView(Resource.Id.txt_card_number, _visit.CurrentPaymentOption.CardNumberDisplayName);
                    SetTextView(Resource.Id.txt_card_first_name, _visit.CurrentPaymentOption.FirstName);
                    SetTextView(Resource.Id.txt_card_expiration, $"{_visit.CurrentPaymentOption.ExpirationDateMonth}/{_visit.CurrentPaymentOption.ExpirationDateYear}");
                    // C2 formats the fee as currency with two decimals in the current culture, for
                    // example 25 as $25.00 in en-US.
                    SetTextView(Resource.Id.txt_amount, string.Format("{0:C2}", _visit.CurrentVisitFee));
                }
                else if (_visit.CurrentBilling != null)
                {
                    //try to get the selected payment
                    SetCCImageView(Resource.Id.img_pay_cc, (long)PaymentOption.GetCreditCardTypeByNumber(_visit.CurrentBilling.CardNumber));
                    SetTextView(Resource.Id.txt_card_number, _visit.CurrentBilling.CardNumberDisplayName);
                    SetTextView(Resource.Id.txt_card_first_name, _visit.CurrentBilling.FirstName);
                    SetTextView(Resource.Id.txt_card_expiration, $"{_visit.CurrentBilling.ExpirationDateMonth}/{_visit.CurrentBilling.ExpirationDateYear}");
                    SetTextView(Resource.Id.txt_amount, string.Format("{0:C2}", _visit.CurrentVisitFee));
                }
            }
            else
            {
                serviceLayout.Visibility = ViewStates.Gone;
                serviceNoFeeLayout.Visibility = ViewStates.Visible;
            }

            var consentStatement = _view.FindViewById<TextView>(Resource.Id.txt_consent_statement);
            var consentLayout = _view.FindViewById<RelativeLayout>(Resource.Id.lyt_consent_layout);
            var consentStatementLayout = _view.FindViewById<RelativeLayout>(Resource.Id.lyt_consent_statement);
            var viewConsentLayout = _view.FindViewById<LinearLayout>(Resource.Id.view_consent_layout);
            var btnViewPolicies = _view.FindViewById<Button>(Resource.Id.btnViewPolicies);
            var btnViewTerms = _view.FindViewById<Button>(Resource.Id.btnViewTerms);
            _txtConsentToTreatment = _view.FindViewById<TextView>(Resource.Id.txt_consent_to_treatment);

            // The visit-level consent text takes priority over the service line's text. If both
            // are empty, the layout's default text stays.
            if (!string.IsNullOrEmpty(_visit.ServiceLineVisitConsentText))
            {
                consentStatement.Text = _visit.ServiceLineVisitConsentText;
            }
            else if (_visit.CurrentServiceLine != null && !string.IsNullOrEmpty(_visit.CurrentServiceLine.VisitConsentText))
            {
                consentStatement.Text = _visit.CurrentServiceLine.VisitConsentText;
            }

            // A reduced-flow visit with service-line consent disabled hides all consent UI and
            // enables start right away, with no checkbox required.
            if (_visit.PatientVisit.IsReducedFlow && !_serviceLineVisitConsentEnabled)
            {
                consentStatement.Visibility = ViewStates.Gone;
                consentLayout.Visibility = ViewStates.Gone;
                consentStatementLayout.Visibility = ViewStates.Gone;
                viewConsentLayout.Visibility = ViewStates.Gone;
                btnViewPolicies.Visibility = ViewStates.Gone;
                btnViewTerms.Visibility = ViewStates.Gone;
                _txtConsentToTreatment.Visibility = ViewStates.Gone;

                if (btnStartVisit != null)
                {
                    btnStartVisit.Enabled = true;
                }
            }
            else
            {
                consentStatement.Visibility = ViewStates.Visible;
                consentLayout.Visibility = ViewStates.Visible;
                consentStatementLayout.Visibility = ViewStates.Visible;
                viewConsentLayout.Visibility = ViewStates.Visible;
                btnViewPolicies.Visibility = ViewStates.Visible;
                btnViewTerms.Visibility = ViewStates.Visible;
                _txtConsentToTreatment.Visibility = ViewStates.Visible;

                // Handlers are removed first so repeated Setup calls leave exactly one
                // subscription per button.
                btnViewPolicies.Click -= OnViewPoliciesAndProceduresClicked;
                btnViewPolicies.Click += OnViewPoliciesAndProceduresClicked;

                btnViewTerms.Click -= OnViewTermsAndConditionsClicked;
                btnViewTerms.Click += OnViewTermsAndConditionsClicked;

                // Each consent string overrides the layout text only when it is non-empty.
                if (!string.IsNullOrEmpty(_visit.ConsentStatement))
                {
                    _txtConsentToTreatment.Text = _visit.ConsentStatement;
                }

                if (!string.IsNullOrEmpty(_visit.ConsentStringOne))
                {
                    btnViewTerms.Text = _visit.ConsentStringOne;
                }

                if (!string.IsNullOrEmpty(_visit.ConsentStringTwo))
                {
                    btnViewPolicies.Text = _visit.ConsentStringTwo;
                }
                _chkConsentToTreatment = _view.FindViewById<CheckBox>(Resource.Id.chk_consent_to_treatment);
                //Make sure we dont keep adding event listensers with this fragment loads.
                _chkConsentToTreatment.CheckedChange -= ConsentToggle;
                _chkConsentToTreatment.CheckedChange += ConsentToggle;
                // Re-evaluates the button against the current URLs. If they changed since the box
                // was checked, the box is cleared.
                TryEnableSubmit();
            }
        }

        /// <summary>
        /// On checking, records the URLs the user is consenting to. On unchecking, the snapshots
        /// are kept, and TryEnableSubmit disables the button.
        /// </summary>
        void ConsentToggle(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (e.IsChecked)
            {
                _lastPrivacyUrl = GetPoliciesAndProceduresUrl();
                _lastTermsUrl = GetTermsAndConditionsUrl();
            }

            TryEnableSubmit();
        }

        /// <summary>
        /// Silently skips ids that are not present in the current layout, so shared Setup code
        /// works for both layouts.
        /// </summary>
        private void SetTextView(int viewId, string data)
        {
            var textView = _view.FindViewById<TextView>(viewId);
            if (textView != null)
            {
                textView.Text = data;
            }
        }

        /// <summary>
        /// Maps a card provider id to its logo drawable. Unknown, None or any unmapped value leaves
        /// resImg at -1, so the image view keeps whatever it showed before.
        /// </summary>
        private void SetCCImageView(int viewId, long paymentTypeId)
        {
            var paymentType = (PaymentOption.CreditCardProvider)paymentTypeId;
                                
            var imgPayCC = _view.FindViewById<ImageView>(viewId);

            int resImg = -1;

            switch(paymentType)
            {
                case PaymentOption.CreditCardProvider.AmericanExpress:
                    resImg = Resource.Drawable.ic_amex;
                    break;
                case PaymentOption.CreditCardProvider.MasterCard:
                    resImg = Resource.Drawable.ic_mastercard;
                    break;
                case PaymentOption.CreditCardProvider.Visa:
                    resImg = Resource.Drawable.ic_visa;
                    break;
                case PaymentOption.CreditCardProvider.Discover:
                    resImg = Resource.Drawable.ic_discover;
                    break;
                case PaymentOption.CreditCardProvider.Unknown:
                    break;
                case PaymentOption.CreditCardProvider.None:
                    break;
            }

            if (resImg > -1)
            {
                imgPayCC.SetImageDrawable(AndroidX.Core.Content.ContextCompat.GetDrawable(Context, resImg));
            }

        }

        /// <summary>
        /// Fetches the visit's images while a progress view is displayed. The progress view closes
        /// when the using block ends. On a successful response it stores the image base URI and the
        /// list, then shows either the grid or the no-photos text. An unsuccessful response changes
        /// nothing, and exceptions are logged.
        /// </summary>
        private async Task GetPhotoUrls()
        {
            try
            {
                using (new ProgressView(Activity, GetString(Resource.String.text_getting_photos)))
                {
                    PatientVisitImageListResponse response = await _visit.GetPatientVisitImageList(_visit.PatientVisit.PatientVisitIdEncrypted);
                    if (response.Successful)
                    {
                        _patientVisitImages = new List<PatientVisitImage>();
                        _uriVisitImages = response.Uri;
                        _patientVisitImages = response.PatientVisitImages;

                        if (_patientVisitImages.Count > 0)
                        {
                            SetPhotosAdapter(true);
                        }
                        else
                        {
                            SetPhotosAdapter(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error while attempting to upload image");
            }
        }

        /// <summary>
        /// Switches between the photo grid and the no-photos text, and builds a new adapter each
        /// time the grid is shown.
        /// </summary>
        private void SetPhotosAdapter(bool isShown)
        {
            _txtNoPhotos = _view.FindViewById<TextView>(Resource.Id.txt_no_photos);
            _rcvAddedPictures = _view.FindViewById<RecyclerView>(Resource.Id.rcv_added_pictures);
            Button _btnAddPhotos = _view.FindViewById<Button>(Resource.Id.btnChangeProvider);

            if (isShown)
            {
                _rcvAddedPictures.Visibility = ViewStates.Visible;
                _txtNoPhotos.Visibility = ViewStates.Gone;

                // Tile size is the leftover screen width split into three. For example, a 1080 px
                // screen with a 200 px button gives (1080 - (200 + 140)) / 3 = 246 px.
                int imgSize = (Resources.DisplayMetrics.WidthPixels - (_btnAddPhotos.Width + CONST_GRID_MARGINS)) / CONST_GRID_COLUMNS;
                _addedPhotosAdapter = new VisitAddPhotosAdapter(Activity, _uriVisitImages, _patientVisitImages, imgSize, false);
                _rcvAddedPictures.SetAdapter(_addedPhotosAdapter);
                _rcvAddedPictures.SetLayoutManager(new GridLayoutManager(Context, CONST_GRID_COLUMNS));
            }
            else
            {
                _rcvAddedPictures.Visibility = ViewStates.Gone;
                _txtNoPhotos.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// The async void handler lets the click event await the confirmation flow.
        /// </summary>
        private async void HandleStartButtonPressed(object sender, EventArgs e)
        {
            await ConfirmAndEnterExamRoom();
        }

        /// <summary>
        /// Confirms the visit on the server. Then it either sends the user home, when a scheduled
        /// visit cannot be joined yet, or enters the waiting room. Failures are reported through
        /// alerts.
        /// </summary>
        private async Task ConfirmAndEnterExamRoom()
        {
            ServiceResponse response;

            // A zero fee gets the confirm-visit title. Any other fee gets the confirm-and-pay
            // title.
            string title = _visit.CurrentVisitFee == 0 ? GetString(Resource.String.text_confirm_visit) : GetString(Resource.String.text_confirm_pay);
            string message = GetString(Resource.String.text_confirm_pay_message);                
            
            var preferences = new UserPreferences();

            using (new ProgressView(Activity, title, message))
            {                
                response = await _visit.ConfirmVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);

                if (response.Successful)
                {
                    //Add the insurance card to the EHR
                    PatientRetailInsuranceInfo ins = _visit.CurrentInsurance;

                    // The insurance card is sent only when it was added with the AddedFromRAV flag
                    // set and has a patient insurance id. This happens inside the progress view,
                    // before the outcome is handled.
                    if (ins != null && ins.AddedFromRAV && !string.IsNullOrEmpty(ins.PatientInsuranceId))
                    { 
                        await new Mobile.BLL.Common.BusinessObjects.Registration().SendInsuranceCardToEhr(ins.PatientInsuranceId);
                    }
                }
            }
            
            // The result is handled after the progress view is disposed, so alerts do not appear
            // under it.
            if (response.Successful)
            {
                // A scheduled visit that cannot be joined within the user's configured connect
                // duration shows an alert. Confirming the alert returns to HomeActivity and clears
                // the activities above it.
                if(_visit.IsScheduledVisit && !_visit.PatientVisit.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
                {
                    MessageAlert.ShowAlertOk(Activity, Localize.AlertTitleVisitUpdated.t(Activity), Localize.TextVisitUpdated.t(Activity), () => {
                        var nextActivity = new Intent(Activity, typeof(Mobile.Android.HomeActivity));
                        nextActivity.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        StartActivity(nextActivity);
                    });
                }
                else
                {
                    Activity.RunOnUiThread(async () => {
                        using (new ProgressView(Activity, Localize.TextPaymentAccepted.t(Activity)))
                        {
                            //if the new flow allow camera and microphone.
                            if (_visit.PatientVisit.IsReducedFlow)
                            {
                                // Reduced-flow visits always report video and microphone as
                                // available to the waiting room request.
                                _visit.VideoCapable = true;
                                _visit.MicCapable = true;
                            }

                            if (response.Successful)
                            {
                                // Sends the device registration id, the video platform version and
                                // the capability flags along with the encrypted visit id.
                                ServiceResponse enterWaitingRoomResponse = await _visit.EnterWaitingRoom(_visit.PatientVisit.PatientVisitIdEncrypted,
                                                                                                        new GoogleCloudMessage().GetDeviceRegistrationId(),
                                                                                                        VideoManager.VideoPlatformVersion,
                                                                                                        _visit.VideoCapable,
                                                                                                        _visit.MicCapable,
                                                                                                        true);

                                // Active visits are refreshed and a fixed three-second wait
                                // follows before the waiting room result is acted on.
                                await Visit.GetActiveVisits();
                                await System.Threading.Tasks.Task.Delay(3000);
                                if (enterWaitingRoomResponse.Successful)
                                {
                                    // Finishes the review activity before launching the waiting
                                    // room screen. The Activity reference is still used for the
                                    // launch.
                                    Activity.Finish();
                                    UIHelper.LaunchWaitingRoomActivity(Activity, _visit, false);
                                }
                                else
                                {
                                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.alert_title_unable_to_complete, enterWaitingRoomResponse.Messages);
                                }
                            }
                        }
                    });
                }
            }
            else
            {
                // Looks for the no-longer-has-access code, ignoring case. Only if that message is
                // flagged as an error does it show the message's first localized text. Every other
                // failure gets the generic error alert.
                ResponseMessage noAccessMessage = response.Messages.Find(x => string.Equals(x.Code, "Visit_NoLongerHasAccess", StringComparison.OrdinalIgnoreCase));
                if (noAccessMessage != null && noAccessMessage.IsError)
                {
                    MessageAlert.ShowAlertOk(Activity, Localize.AlertTitleUnableToConnectToVisit.t(Activity), noAccessMessage.Messages[0].t(Activity), null);
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.alert_title_unable_to_complete, response.Messages);
                }
            }
        }

        /// <summary>
        /// Enables start only if the box is checked and both current URLs match the snapshots from
        /// ConsentToggle. On a mismatch it unchecks the box, which raises CheckedChange, reruns
        /// ConsentToggle and this method, and then disables the button. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        private void TryEnableSubmit()
        {
            try
            {
                if (_chkConsentToTreatment.Checked)
                {
                    if ((GetTermsAndConditionsUrl() == _lastTermsUrl) &&
                        (GetPoliciesAndProceduresUrl() == _lastPrivacyUrl))
                    {
                        btnStartVisit.Enabled = true;
                    }
                    else
                    {
                        _chkConsentToTreatment.Checked = false;
                    }
                }
                else
                {
                    btnStartVisit.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Try enable submit failed");
            }
        }

        #region Consent to upload data

        /// <summary>
        /// Prefers the service line's terms URL when a service line exists and its URL is not
        /// blank. Otherwise it uses the visit-level URL.
        /// </summary>
        string GetTermsAndConditionsUrl()
        {
            if (_visit.CurrentServiceLine == null || string.IsNullOrWhiteSpace(_visit.CurrentServiceLine.TermsAndConditionsUrl))
            {
                return _visit.TermsAndConditionsUrl;
            }
            else
            {
                return _visit.CurrentServiceLine.TermsAndConditionsUrl;
            }
        }

        /// <summary>
        /// A non-empty ConsentStringOne replaces the default title. URLs ending in .pdf, in any
        /// letter case, open in the PDF web view activity, and others open in the embedded web
        /// view. A null URL throws in EndsWith and is caught and logged.
        /// </summary>
        void OnViewTermsAndConditionsClicked(object sender, EventArgs e)
        {
            var url = GetTermsAndConditionsUrl();
            var title = GetString(Resource.String.text_terms_conditions);

            if (!string.IsNullOrEmpty(_visit.ConsentStringOne))
            {
                title = _visit.ConsentStringOne;
            }

            try
            {
                if (url.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    UIHelper.StartGoogleDocsWebViewActivity(Activity, url, title);
                }
                else
                {
                    //open in the webview.
                    UIHelper.EmbeddedWebViewActivity(Activity, url, title);
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load Terms and Conditions");
            }
        }

        /// <summary>
        /// Same fallback rule as the terms URL, applied to the privacy policy URL.
        /// </summary>
        string GetPoliciesAndProceduresUrl()
        {
            if (_visit.CurrentServiceLine == null || string.IsNullOrWhiteSpace(_visit.CurrentServiceLine.PrivacyPolicyUrl))
            {
                return _visit.PrivacyPolicyUrl;
            }
            else
            {
                return _visit.CurrentServiceLine.PrivacyPolicyUrl;
            }
        }

        /// <summary>
        /// Mirrors the terms handler, using ConsentStringTwo as the title override and the policy
        /// URL.
        /// </summary>
        void OnViewPoliciesAndProceduresClicked(object sender, EventArgs e)
        {
            var url = GetPoliciesAndProceduresUrl();
            var title = GetString(Resource.String.text_policies_and_procedures);

            if (!string.IsNullOrEmpty(_visit.ConsentStringTwo))
            {
                title = _visit.ConsentStringTwo;
            }
            try
            {
                if (url.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    UIHelper.StartGoogleDocsWebViewActivity(Activity, url, title);
                }
                else
                {
                    //open in the webview.
                    UIHelper.EmbeddedWebViewActivity(Activity, url, title);
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load Privacy Policy");
            }
        }

        #endregion

    }
}
