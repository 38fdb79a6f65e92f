/*
 * Hosts the screen for adding or editing one payment option. OnCreate reads an optional JSON
 * payment option from the launching intent and hands it to the PaymentOptionFragment declared in
 * the layout. The toolbar's save item runs OnSaveClicked, which asks the fragment to validate its
 * fields. It then either adds a new option, when no option arrived in the intent, or updates the
 * received one through BLL.Common.BusinessObjects.UserAccount. On success the returned list of
 * payment options goes back to the caller as JSON with Result.Ok, while back navigation finishes
 * with Result.Canceled.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Mobile.BLL.Common.BusinessObjects;
using AndroidX.Fragment.App;
using Newtonsoft.Json;
using ApplicationSession = Mobile.Android.ApplicationSession;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DOL = Mobile.DOL;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
    public class PaymentOptionActivity : BaseActivity
    {
        #region Fields

        /// <summary>
        /// Found by id in the layout during OnCreate; every save path checks it for null and
        /// IsInLayout before reading fields from it.
        /// </summary>
        private PaymentOptionFragment _poFragment = null;
        /// <summary>
        /// Option being edited, deserialized from the intent. Null means the screen is adding a new
        /// option, and OnSaveClicked uses exactly this to choose between add and update.
        /// </summary>
        private DOL.Common.PaymentOption _paymentOption = null;

        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.payment_option_layout);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            SupportActionBar.SetTitle(Resource.String.title_payment_option);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            try
            {
                // A missing or empty extra leaves _paymentOption null, so the screen works in add
                // mode.
                var paymentOptionJson = Intent.GetStringExtra(ApplicationSession.EXTRA_PAYMENT_OPTION);
                if (!string.IsNullOrEmpty(paymentOptionJson))
                {
                    _paymentOption = JsonConvert.DeserializeObject<DOL.Common.PaymentOption>(paymentOptionJson);
                }

                // SetContentView has already inflated the layout, so the fragment declared there
                // can be looked up by id at this point.
                _poFragment = (PaymentOptionFragment) SupportFragmentManager.FindFragmentById(Resource.Id.paymentOptionFragment);
                if (_poFragment != null && _poFragment.IsInLayout)
                {
                    // Assigned here, before the fragment's OnResume runs, so its
                    // LoadPaymentOptionDetails sees the option and fills the form in edit mode.
                    _poFragment.PaymentOption = _paymentOption;
                }
            }
            catch (Exception ex)
            {
                // A malformed JSON extra ends up here and is only logged; the activity stays open
                // and acts on whatever state was set before the failure.
                Logger.Instance.Error(ex, "Failed getting payment option from intent");
            }
        }

        #region Lifecycle

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        #endregion


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.save_only_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Returning true marks the item as handled right away; the save runs asynchronously
            // and finishes the activity later, only on success.
            if (item.ItemId == Resource.Id.saveMenuItem)
            {
                // The async lambda is not awaited by anyone, which works because OnSaveClicked
                // wraps all of its work in its own try/catch.
                RunOnUiThread(async () =>
                {
                    await OnSaveClicked();
                });

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public async Task OnSaveClicked() {
            try
            {
                // PaymentOptionValid runs the fragment's validators, which also mark failed fields
                // on screen; when it is false nothing is sent and the user stays on the form.
                if (_poFragment != null && _poFragment.IsInLayout && _poFragment.PaymentOptionValid)
                {
                    if (_paymentOption == null)
                    {
                        await AddPaymentOption();
                    }
                    else
                    {
                        await UpdatePaymentOption();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Save failed");
            }
        }

        #region Overrides

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // Sends the hardware back key through GoBackRequested, so it cancels without saving.
            GoBackRequested();
        }

        protected override void GoBackRequested()
        {
            try
            {
                // Result.Canceled with no data tells the caller that nothing was saved.
                SetResult(Result.Canceled);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Go back request failed");
            }
        }


        #endregion

        private void CompleteActivity(List<DOL.Common.PaymentOption> paymentOptions)
        {
            // The whole list returned by the server is sent back under EXTRA_PAYMENT_OPTION_LIST,
            // not just the option that was saved.
            var poJson = JsonConvert.SerializeObject(paymentOptions);
            var intent = new Intent();
            intent.PutExtra(ApplicationSession.EXTRA_PAYMENT_OPTION_LIST, poJson);
            SetResult(Result.Ok, intent);

            Finish();
        }

        /// <summary>
        /// Builds a new PaymentOption entirely from the fragment's getters; IsActive and
        /// PaymentOptionTypeId come from getters that return fixed values.
        /// </summary>
        private async Task AddPaymentOption()
        {
            try
            {
                var title = GetString(Resource.String.address_submitting_title);
                var message = GetString(Resource.String.common_please_wait);

                Mobile.SAL.Common.DataTransferObjects.Response.GetPaymentOptionsResponse response = null;
                // The progress view is disposed when the using block ends, so it closes before the
                // finish or the error alert, and also when the call throws.
                using (new UIUtilities.ProgressView(this, title, message))
                {
                    response = await BLL.Common.BusinessObjects.UserAccount.AddPaymentOption(new DOL.Common.PaymentOption
                    {
                        CardNumber = _poFragment.CardNumber,
                        CVV2 = _poFragment.SecurityCode,
                        ExpirationDateMonth = _poFragment.ExpirationMonth,
                        ExpirationDateYear = _poFragment.ExpirationYear,
                        IsActive = _poFragment.IsActive,
                        IsDefault = _poFragment.IsDefault,
                        FullName = _poFragment.NameOnCard,
                        PostalCode = _poFragment.PostalCode,
                        PaymentOptionTypeId = _poFragment.PaymentOptionTypeId
                    });
                }

                if (response.Successful)
                {
                    CompleteActivity(response.PaymentOptions);
                }
                else
                {
                    // On failure the server's messages are shown in an alert and the activity
                    // stays open for another attempt.
                    UIUtilities.MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.payment_error_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Submit credit info failed");
            }
        }

        private async Task UpdatePaymentOption() {
            try {
                var title = GetString(Resource.String.update_payment_title);
                var message = GetString(Resource.String.common_please_wait);

                Mobile.SAL.Common.DataTransferObjects.Response.GetPaymentOptionsResponse response = null;
                using (new UIUtilities.ProgressView(this, title, message)) {
                    // Only the editable fields are copied onto the option received in the intent;
                    // the card number, type and active flag keep their incoming values.
                    _paymentOption.CVV2 = _poFragment.SecurityCode;
                    _paymentOption.ExpirationDateMonth = _poFragment.ExpirationMonth;
                    _paymentOption.ExpirationDateYear = _poFragment.ExpirationYear;
                    _paymentOption.FullName = _poFragment.NameOnCard;
                    _paymentOption.PostalCode = _poFragment.PostalCode;
                    _paymentOption.IsDefault = _poFragment.IsDefault;

                    response = await BLL.Common.BusinessObjects.UserAccount.UpdatePaymentOption(_paymentOption);
                }

                if (response.Successful) {
                    CompleteActivity(response.PaymentOptions);
                }
                else {
                    UIUtilities.MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.payment_error_title, response.Messages);
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error(ex, "Submit credit info failed");
            }
        }
    }
}
