/*
 * Shows and validates the card form that PaymentOptionActivity reads when saving.
 * OnActivityCreated binds the views to validation helpers. OnResume then fills them either from
 * PaymentOption, which puts the form in edit mode with the card number locked and only its last
 * four digits shown, or from User.Instance.DisplayName and the zip code of the Visit contact.
 * Typing a card number, or scanning one with CardIOActivity, updates which card brand icons are
 * dimmed. The host reads the entered values through the read-only properties after calling
 * PaymentOptionValid, which runs the validators and marks failed fields.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Card.IO;
using Mobile.Android;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android {
    public class PaymentOptionFragment : Fragment  {
        #region Fields

        private EditText _txtNameOnCard = null;
        private EditTextUtil _nameOnCardUtil = null;

        private EditText _txtBillingZip = null;
        private EditTextUtil _billingZipUtil = null;

        private EditText _txtCardNumber = null;
        private EditTextUtil _cardNumberUtil = null;

        private EditText _txtSecurityCode = null;
        private EditTextUtil _securityCodeUtil = null;

        private Spinner _spnExpirationMonth = null;
        private SpinnerUtil _expirationMonthUtil = null;

        private Spinner _spnExpirationYear = null;
        private SpinnerUtil _expirationYearUtil = null;

        private CheckBox _checkboxUseAsDefault = null;

        /// <summary>
        /// Whether the current card number text already matched a known brand.
        /// OnCreditCardTextChanged redraws the icons only when this flips, and the scan button
        /// clears it so the next detection redraws.
        /// </summary>
        private Boolean _cardTypeDetected = false;
        #endregion

        #region Events

        /// <summary>
        /// Raised by the use-saved-payment-method button, which is wired only when Visit holds
        /// saved options.
        /// </summary>
        public event EventHandler OnUseSavedPaymentOption;
        public event EventHandler OnSaveClicked;

        #endregion

        #region Properties

        /// <summary>
        /// Set by the host before OnResume. A non-null value switches the form to edit mode and
        /// makes ValidateCardNumberAndCVV skip the card number check.
        /// </summary>
        public PaymentOption PaymentOption { get; set; }

        /// <summary>
        /// When null, BuildTextFields hides the saved-payment-option container and
        /// LoadPaymentOptionDetails does not prefill the name and zip.
        /// </summary>
        public Visit Visit { get; set; }

        public Boolean PaymentOptionValid {
            get {
                // All four validators are placed in the list before the check, so each one runs
                // and marks its own field even when an earlier one has failed. A single false
                // makes the whole form invalid.
                List<Boolean> PaymentOptionDetails = new List<bool> {
                    ValidateNameOnCard(),
                    ValidateZip(),
                    ValidateCardNumberAndCVV(),
                    ValidateCardMonthAndYear()
                };

                if(PaymentOptionDetails.Contains(false)) {
                    return false;
                }

                return true;
            }
        }

        public String CardNumber {
            get { return _txtCardNumber.Text; }
        }

        public String SecurityCode {
            get { return _txtSecurityCode.Text; }
        }

        /// <summary>
        /// Parses the selected spinner text, so a null selection or a non-numeric item throws here;
        /// the activity's save catch then logs it.
        /// </summary>
        public int ExpirationMonth {
            get { return int.Parse(_spnExpirationMonth.SelectedItem.ToString()); }
        }

        public int ExpirationYear {
            get { return int.Parse(_spnExpirationYear.SelectedItem.ToString()); }
        }

        /// <summary>
        /// Always true, so every added option is sent as active.
        /// </summary>
        public Boolean IsActive {
            get { return true; }
        }

        public Boolean IsDefault {
            get { return _checkboxUseAsDefault.Checked; }
        }

        public Boolean IsSavePaymentOption {
            // Reads the same checkbox as IsDefault.
            get { return _checkboxUseAsDefault.Checked; }
        }

        public String NameOnCard {
            get { return _txtNameOnCard.Text; }
        }

        public String PostalCode {
            get { return _txtBillingZip.Text; }
        }

        public int PaymentOptionTypeId {
            // Fixed type id sent with every added option.
            get { return 1; }
        }

        public SpinnerUtil ExpirationYearUtil {
            get { return _expirationYearUtil; }
            set { _expirationYearUtil = value; }
        }

        #endregion

        #region Lifecycle

        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            base.OnCreateView(inflater, container, savedInstanceState);

            // attachToRoot is false because the fragment manager attaches the returned view
            // itself.
            return inflater.Inflate(Resource.Layout.credit_card_fragment, container, false);
        }

        public override void OnActivityCreated(Bundle savedInstanceState) {
            base.OnActivityCreated(savedInstanceState);
            // Views are looked up here because View exists by this point; OnResume and the
            // validators later depend on these fields being assigned.
            BuildTextFields();
        }

        public override void OnStart() {
            base.OnStart();
        }

        public override void OnResume() {
            base.OnResume();
            // Runs on every resume, including the return from the scanner, so the prefilled fields
            // are written again each time.
            LoadPaymentOptionDetails();
        }

        public override void OnPause() {
            base.OnPause();
        }

        public override void OnStop() {
            base.OnStop();
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);

            // A null data intent is ignored. Otherwise the scan result extra decides between
            // filling the form and logging a cancel.
            if(data != null) {
                CreditCard scanResult = data.GetParcelableExtra(CardIOActivity.ExtraScanResult).JavaCast<CreditCard>();

                if(scanResult != null) {
                    // Resets all brand icons to full opacity first. Setting Text next raises
                    // TextChanged, and because the scan button cleared _cardTypeDetected, a
                    // recognised brand dims the other icons again.
                    HighlightCardImage(PaymentOption.CreditCardProvider.Undefined);
                    _txtCardNumber.Text = scanResult.CardNumber;
                    _txtSecurityCode.Text = scanResult.Cvv;

                    try {
                        int expirationMonthIndex = scanResult.ExpiryMonth;
                        // The scanner's month number is used directly as the spinner position; for
                        // example, month 3 selects position 3 of Visit.Months.
                        _spnExpirationMonth.SetSelection(expirationMonthIndex);

                        // The year is found by its text through Visit.FindYearIndex. If that
                        // throws, the error is logged and the year spinner keeps its selection,
                        // while the number, CVV and month already set stay as they are.
                        int expirationYearIndex = Visit.FindYearIndex(scanResult.ExpiryYear.ToString());

                        _spnExpirationYear.SetSelection(expirationYearIndex);
                    }
                    catch (Exception ex) {
                        Logger.Instance.Error(ex, "Error initializing expiration date");
                    }
                }
                else {
                    Logger.Instance.Info("Card scanning cancelled.");
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Pairs each input with an EditTextUtil or SpinnerUtil, along with its label and underline
        /// view; the Validate methods show their results through these helpers. Any exception is
        /// logged and leaves the later fields null.
        /// </summary>
        void BuildTextFields() {
            try {
                var lblCardNumber = View.FindViewById<TextView>(Resource.Id.labelCardNumber);
                _txtCardNumber = View.FindViewById<EditText>(Resource.Id.editCardNumber);
                var viewLineCardNumber = View.FindViewById<TextView>(Resource.Id.viewLineCardNumber);
                _cardNumberUtil = new EditTextUtil(_txtCardNumber, lblCardNumber, viewLineCardNumber);

                // Subscribing here means every change to the text, including text set from a scan,
                // goes through brand detection.
                _txtCardNumber.TextChanged += OnCreditCardTextChanged;

                var btnScanCardButton = View.FindViewById<ImageView>(Resource.Id.btnScanCardButton);
                btnScanCardButton.Click += (sender, e) => {
                    Intent scanIntent = new Intent(Activity, typeof(CardIOActivity));

                    // The scanner must return expiry and CVV, which OnActivityResult copies into
                    // the form; the postal code is left for manual entry.
                    scanIntent.PutExtra(CardIOActivity.ExtraRequireExpiry, true);
                    scanIntent.PutExtra(CardIOActivity.ExtraRequireCvv, true);
                    scanIntent.PutExtra(CardIOActivity.ExtraRequirePostalCode, false);
                    scanIntent.PutExtra(CardIOActivity.ExtraUseCardioLogo, false);
                    // Cleared so that the scanned number's brand always triggers a fresh
                    // HighlightCardImage call.
                    _cardTypeDetected = false;
                    // Started from the fragment so the result is delivered to this fragment's
                    // OnActivityResult.
                    StartActivityForResult(scanIntent, 101);
                };

                var lblSecurityCode = View.FindViewById<TextView>(Resource.Id.labelSecurityCode);
                _txtSecurityCode = View.FindViewById<EditText>(Resource.Id.editSecurityCode);
                var viewSecurityCode = View.FindViewById<TextView>(Resource.Id.viewLineSecurityCode);
                _securityCodeUtil = new EditTextUtil(_txtSecurityCode, lblSecurityCode, viewSecurityCode);

                //The Expiration month 
                var lblExpirationMonth = View.FindViewById<TextView>(Resource.Id.labelExpirationMonth);
                _spnExpirationMonth = View.FindViewById<Spinner>(Resource.Id.spinnerMonth);
                var viewMonth = View.FindViewById<TextView>(Resource.Id.viewLineExpirationMonth);
                _expirationMonthUtil = new SpinnerUtil(_spnExpirationMonth, lblExpirationMonth, viewMonth);

                // Both spinners show string lists, Visit.Months and Visit.Years, and the
                // ExpirationMonth and ExpirationYear properties parse the chosen strings back to
                // ints.
                var expirationMonthAdapter = new ArrayAdapter<string>(View.Context,
                                                                      global::Android.Resource.Layout.SimpleSpinnerDropDownItem,
                                                                      Visit.Months);
                _spnExpirationMonth.Adapter = expirationMonthAdapter;

                //The Expiration year
                _spnExpirationYear = View.FindViewById<Spinner>(Resource.Id.spinnerYear);
                var viewYear = View.FindViewById<TextView>(Resource.Id.viewLineExpirationYear);
                _expirationYearUtil = new SpinnerUtil(_spnExpirationYear, lblExpirationMonth, viewYear);

                var expirationYearAdapter = new ArrayAdapter<string>(View.Context,
                                                                     global::Android.Resource.Layout.SimpleSpinnerDropDownItem,
                                                                     Visit.Years);
                _spnExpirationYear.Adapter = expirationYearAdapter;

                var lblNameOnCard = View.FindViewById<TextView>(Resource.Id.labelNameOnCard);
                _txtNameOnCard = View.FindViewById<EditText>(Resource.Id.editNameOnCard);
                var viewLineNameOnCard = View.FindViewById<TextView>(Resource.Id.viewLineNameOnCard);
                _nameOnCardUtil = new EditTextUtil(_txtNameOnCard, lblNameOnCard, viewLineNameOnCard);

                var lblPostalCode = View.FindViewById<TextView>(Resource.Id.labelBillingZip);
                _txtBillingZip = View.FindViewById<EditText>(Resource.Id.editBillingZip);
                var viewLinePostalCode = View.FindViewById<TextView>(Resource.Id.viewLineBillingZip);
                _billingZipUtil = new EditTextUtil(_txtBillingZip, lblPostalCode, viewLinePostalCode);

                _checkboxUseAsDefault = View.FindViewById<CheckBox>(Resource.Id.checkboxIsDefault);

                var savedPaymentOptionLayout = View.FindViewById<LinearLayout>(Resource.Id.paymentOptionSavingContainer);
                var savedPaymentOptionContainerStatus = ViewStates.Visible;

                // With a Visit, the container is shown and the checkbox gets the
                // payment_option_default_set text. The saved-options row inside it appears only
                // when Visit.PaymentOptions has at least one entry.
                if (Visit != null) {
                    savedPaymentOptionContainerStatus = ViewStates.Visible;
                    _checkboxUseAsDefault.Text = GetString(Resource.String.payment_option_default_set);

                    var savedPaymentOptionRelativeLayout = savedPaymentOptionLayout.FindViewById<RelativeLayout>(Resource.Id.layoutSavedPaymentOptions);

                    if (Visit.PaymentOptions != null && Visit.PaymentOptions.Count > 0) {
                        savedPaymentOptionRelativeLayout.Visibility = ViewStates.Visible;

                        Button btnUsePaymentMethod = View.FindViewById<Button>(Resource.Id.btnUsePaymentMethod);
                        // Clicks are forwarded to subscribers of OnUseSavedPaymentOption through
                        // UseSavedPaymentOptionHandler.
                        btnUsePaymentMethod.Click += UseSavedPaymentOptionHandler;
                        btnUsePaymentMethod.Text = GetString(Resource.String.my_payment_method_use);
                    }
                    else {
                        savedPaymentOptionRelativeLayout.Visibility = ViewStates.Gone;
                    }
                }
                else {
                    // Without a Visit, the whole saving container is hidden.
                    savedPaymentOptionContainerStatus = ViewStates.Gone;
                }

                savedPaymentOptionLayout.Visibility = savedPaymentOptionContainerStatus;

            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Build text fields failed");
            }
        }

        private void UseSavedPaymentOptionHandler(Object sender, EventArgs e) {
            Logger.Instance.Info("Use saved payment method row clicked.");

            if (OnUseSavedPaymentOption != null) {
                OnUseSavedPaymentOption(this, EventArgs.Empty);
            }
        }

        private void OnSaveClickedHandler(Object sender, EventArgs e) {
            Logger.Instance.Info("On save and continue button clicked.");

            if (OnSaveClicked != null) {
                OnSaveClicked(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// In edit mode the full card number is never shown: only CardNumberLastFour appears as a
        /// hint, the field is disabled, and both the scan button and the card number underline are
        /// hidden. The CVV field is not prefilled.
        /// </summary>
        private void LoadPaymentOptionDetails() {
            try {
                if (PaymentOption != null) {
                    _txtCardNumber.Hint = PaymentOption.CardNumberLastFour;

                    View cardNumberFocusArea = View.FindViewById<TextView>(Resource.Id.viewLineCardNumber);
                    cardNumberFocusArea.Visibility = ViewStates.Invisible;
                    View btnScanCardButton = View.FindViewById<ImageView>(Resource.Id.btnScanCardButton);
                    btnScanCardButton.Visibility = ViewStates.Gone;

                    // PaymentOptionTypeId is cast directly to CreditCardProvider to choose the
                    // brand icon that stays bright.
                    HighlightCardImage((PaymentOption.CreditCardProvider) PaymentOption.PaymentOptionTypeId);

                    _txtCardNumber.Enabled = false;
                    _txtCardNumber.Clickable = false;

                    _txtNameOnCard.Text = PaymentOption.FullName;
                    _txtBillingZip.Text = PaymentOption.PostalCode;

                    try {
                        int expirationMonthIndex = PaymentOption.ExpirationDateMonth;
                        // Uses the same month-as-position rule as the scan result.
                        _spnExpirationMonth.SetSelection(expirationMonthIndex);

                        int expirationYearIndex = Visit.FindYearIndex(PaymentOption.ExpirationDateYear.ToString());

                        _spnExpirationYear.SetSelection(expirationYearIndex);
                    }
                    catch (Exception ex) {
                        Logger.Instance.Error(ex, "Error initializing expiration date");
                    }

                    _checkboxUseAsDefault.Checked = PaymentOption.IsDefault;
                }
                else if (Visit != null && Visit.UserContact != null) {
                    _txtNameOnCard.Text = User.Instance.DisplayName;
                    _txtBillingZip.Text = Visit.UserContact.ZipCode;
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Loading payment option details failed");
            }
        }

        /// <summary>
        /// Dims every brand icon except the one for ccp to 0.2 alpha. For example, with Visa the
        /// Discover, MasterCard and Amex icons fade while Visa keeps its current alpha; with
        /// Undefined nothing is excluded and all four are animated back to 1.
        /// </summary>
        private void HighlightCardImage(PaymentOption.CreditCardProvider ccp) {
            List<ImageView> cardsToGray = new List<ImageView>();

            if (ccp != PaymentOption.CreditCardProvider.Visa) {
                cardsToGray.Add(View.FindViewById<ImageView>(Resource.Id.imgCardTypeVisa));
            }

            if (ccp != PaymentOption.CreditCardProvider.Discover) {
                cardsToGray.Add(View.FindViewById<ImageView>(Resource.Id.imgCardTypeDiscover));
            }

            if (ccp != PaymentOption.CreditCardProvider.MasterCard) {
                cardsToGray.Add(View.FindViewById<ImageView>(Resource.Id.imgCardTypeMasterCard));
            }

            if (ccp != PaymentOption.CreditCardProvider.AmericanExpress) {
                cardsToGray.Add(View.FindViewById<ImageView>(Resource.Id.imgCardTypeAmex));
            }

            float desiredOpacity = ccp == PaymentOption.CreditCardProvider.Undefined ? 1f : .2f;
            foreach (var card in cardsToGray) {
                card.Animate().Alpha(desiredOpacity);
            }
        }

        private void OnCreditCardTextChanged(Object sender, TextChangedEventArgs e) {
            try {
                // The brand is recomputed from the full text on every change.
                PaymentOption.CreditCardProvider ccp = PaymentOption.GetCreditCardTypeByNumber(_txtCardNumber.Text);
                // Icons are redrawn only when detection switches on or off, not on every
                // keystroke.
                if(ccp == PaymentOption.CreditCardProvider.Undefined) {
                    if(_cardTypeDetected) {
                        //Reset the flag and restore the card icon color
                        _cardTypeDetected = false;
                        HighlightCardImage(ccp);
                    }
                }
                else {
                    if (!_cardTypeDetected) {
                        _cardTypeDetected = true;
                        HighlightCardImage(ccp);
                    }
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Error on credit card text changed");
            }
        }

        /// <summary>
        /// Month and year are checked together as strings by Visit.ValidateExpireDate; the month
        /// helper's DisplayValidation marks the result and returns the bool used here.
        /// </summary>
        private Boolean ValidateCardMonthAndYear() {
            try {
                return _expirationMonthUtil.DisplayValidation(Visit.ValidateExpireDate(_spnExpirationMonth.SelectedItem.ToString(), _spnExpirationYear.SelectedItem.ToString()));
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate card month and year failed");
                return false;
            }
        }

        /// <summary>
        /// In add mode the number is checked first, and the CVV is checked only when the number
        /// passes, so an invalid number leaves the CVV field unmarked. In edit mode the locked
        /// number is skipped and only the CVV is checked.
        /// </summary>
        private Boolean ValidateCardNumberAndCVV() {
            try {
                Boolean validCard = false;

                if (PaymentOption == null) {
                    validCard = ValidateCardNumber();
                }
                else {
                    //this is with a stored payment option so let it pass through
                    validCard = true;
                }

                if (validCard) {
                    return ValidateCVV2();
                }

                return false;
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate card number and cvv failed");
                return false;
            }
        }

        private Boolean ValidateCVV2() {
            try {
                // As in each validator here, any exception, for example from a helper left null
                // when BuildTextFields failed, is logged and counts as invalid.
                return _securityCodeUtil.DisplayValidation(Visit.ValidateCVV(_txtSecurityCode.Text));
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate cvv failed");
                return false;
            }
        }

        private Boolean ValidateCardNumber() {
            try {
                return _cardNumberUtil.DisplayValidation(Visit.ValidateCardNumber(_txtCardNumber.Text));
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate card number failed");
                return false;
            }
        }

        private Boolean ValidateZip() {
            try {
                return _billingZipUtil.DisplayValidation(Visit.ValidatePostalCode(_txtBillingZip.Text));
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate zip failed");
                return false;
            }
        }

        private Boolean ValidateNameOnCard() {
            try {
                // The name on the card is checked with Visit.ValidateFirstName.
                return _nameOnCardUtil.DisplayValidation(Visit.ValidateFirstName(_txtNameOnCard.Text));
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Validate first name failed");
                return false;
            }
        }

        #endregion
    }
}
