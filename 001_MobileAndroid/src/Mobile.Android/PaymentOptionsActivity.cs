/*
 * Lists the user's payment options and lets them be added, edited or removed. On the first resume
 * the list is fetched from UserAccount behind a progress view. Every refresh goes through
 * InitializePaymentOptions, which swaps both _paymentOptions and the list adapter. A tap opens
 * PaymentOptionActivity with that option as JSON for editing, and the toolbar plus opens it empty
 * for adding. Both kinds of request read the whole updated list back as JSON from the result
 * intent. A long tap asks for confirmation, then deactivates the option through an update call
 * whose response carries the new list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;
using Mobile.Android.UIUtilities;
using Mobile.SAL.Common.DataTransferObjects.Response;

using Newtonsoft.Json;

namespace Mobile.Android
{
    #region PaymentOptionsActivity

    /// <summary>
    ///  Displays payment option list.  
    /// </summary>
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PaymentOptionsActivity : BaseActivity, AdapterView.IOnItemLongClickListener, AdapterView.IOnItemClickListener
    {
        #region Private Members

        /// <summary>
        /// Distinct request codes let OnActivityResult recognise results from this activity's own
        /// requests. Add and update results are then handled identically.
        /// </summary>
        private readonly int PAYMENT_OPTION_ADD_REQUEST_CODE = 100;
        private readonly int PAYMENT_OPTION_UPDATE_REQUEST_CODE = 200;

        private TextView _lblNoPaymentOptions = null;
        private ListView _lvPaymentOptions = null;

        /// <summary>
        /// Stays null until a list has been received, and OnResume uses that to decide whether to
        /// fetch. Row positions index straight into it because the adapter is built from this same
        /// list.
        /// </summary>
        private List<PaymentOption> _paymentOptions = null;

        #endregion

        #region Protected Methods

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Initialize the XML layout for this activity.
            SetContentView(Resource.Layout.activity_payment_options);

            // Enable the Toolbar which replaces our previous ActionBar class.
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetTitle(Resource.String.title_activity_payment_options);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Grab references to the UI elements
            _lblNoPaymentOptions = FindViewById<TextView>(Resource.Id.lblNoPaymentOptions);
            // Hidden until InitializePaymentOptions knows whether the list is empty, so it does
            // not flash before loading finishes.
            _lblNoPaymentOptions.Visibility = ViewStates.Gone;

            _lvPaymentOptions = FindViewById<ListView>(Resource.Id.lstPaymentOptions);
            // We will treat a long item click as a remove request.
            _lvPaymentOptions.OnItemLongClickListener = this;
            // The activity serves as both listeners. OnItemLongClick returning true keeps a long
            // press from also firing OnItemClick.
            _lvPaymentOptions.OnItemClickListener = this;
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            Logger.Instance.Debug("Item click detected: pos={0}", position);

            try
            {
                // Position maps directly to the list because the adapter is built from
                // _paymentOptions. The JSON string is the form the edit activity receives under
                // EXTRA_PAYMENT_OPTION.
                PaymentOption po = _paymentOptions[position];
                string poString = JsonConvert.SerializeObject(po);

                global::Android.Content.Intent poIntent = new global::Android.Content.Intent(ApplicationContext, typeof(PaymentOptionActivity));
                poIntent.PutExtra(ApplicationSession.EXTRA_PAYMENT_OPTION, poString);

                // The result comes back to OnActivityResult with
                // PAYMENT_OPTION_UPDATE_REQUEST_CODE.
                this.StartActivityForResult(poIntent, PAYMENT_OPTION_UPDATE_REQUEST_CODE);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting payment option");
            }
        }

        public bool OnItemLongClick(AdapterView parent, View view, int position, long id)
        {
            Logger.Instance.Debug("Item long click detected: pos={0}", position);

            try
            {
                PaymentOption po = _paymentOptions[position];

                string title = GetString(Resource.String.payment_option_delete_title);
                // The delete message is a format string whose placeholder is filled with the
                // card's display name.
                string message = String.Format(GetString(Resource.String.payment_option_delete_message), po.CardNumberDisplayName);
                Mobile.Android.UIUtilities.Alert alert = new Alert(this, title, message);
                // The delegate captures po, so a confirmed dialog deletes the row that was pressed
                // even if the list changes meanwhile.
                alert.SetPositiveButton(GetString(Resource.String.Delete), async delegate
                {
                    await DeletePaymentOption(po);
                });
                alert.SetNegativeButton(GetString(Resource.String.Cancel), delegate
                {
                    // This just allows the alert to cancel itself.
                });
                alert.Show();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error deleting payment option");
            }

            return true;    // If we say false it will treat this as a click
        }

        // Invoked when the Activity loads.
        protected override void OnResume()
        {
            try
            {
                base.OnResume();        // Do not remove

                // The first time through we load them.
                if (_paymentOptions == null)
                {
                    // Runs only while nothing has been loaded. If retrieval fails or returns null,
                    // _paymentOptions stays null and the next resume tries again. After a
                    // successful load, later resumes do not refetch, and changes arrive through
                    // OnActivityResult instead.
                    RunOnUiThread(async delegate { await GetPaymentOptions(); } );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume payment options activity failed");
            }
        }
        
        protected override void OnPause()
        {
            base.OnPause();     // Do not remove
        }

        protected override void OnStart()
        {
            base.OnStart();     // Do not remove
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// The Add and Update screens hand back the full refreshed list rather than a single
        /// changed option. It is used only when resultCode is Ok.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, global::Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            Logger.Instance.Debug("PaymentOptionsActivity-OnActivityResult: {0} - {1}", requestCode, resultCode);
            if ((requestCode == PAYMENT_OPTION_ADD_REQUEST_CODE) || (requestCode == PAYMENT_OPTION_UPDATE_REQUEST_CODE))
            {
                if (resultCode == Result.Ok)
                {
                    // Refresh the rows
                    try
                    {
                        // If data is null or lacks the list extra, the resulting exception is
                        // caught and logged, and the current rows stay as they are.
                        List<PaymentOption> pol = JsonConvert.DeserializeObject<List<PaymentOption>>(data.GetStringExtra(ApplicationSession.EXTRA_PAYMENT_OPTION_LIST));
                        InitializePaymentOptions(pol);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Failed getting updated payment option list from intent");
                    }
                }
                // else the user did something like pressing back on the Add/Update activity so this
                // activity will already be in the correct initial state.
            }
        }

        public void OnAddClicked()
        {
            try
            {
                var intent = new global::Android.Content.Intent(ApplicationContext, typeof(PaymentOptionActivity));
                // No extra is attached, which is what distinguishes an add from an update opened
                // by OnItemClick.
                StartActivityForResult(intent, PAYMENT_OPTION_ADD_REQUEST_CODE);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Add payment option click failed");
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menuplus, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // See if the add button was clicked if so have it open a new payment option form
            if (item.ItemId == Resource.Id.menu_action_plus)
            {
                OnAddClicked();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // Back is routed to GoBackRequested instead of the default activity handling.
            GoBackRequested();
        }

        #endregion

        #region Private Methods

        private async Task GetPaymentOptions()
        {
            try
            {
                string title = GetString(Resource.String.progress_dialog_default_title);
                string message = GetString(Resource.String.payment_option_retrieve_message);
                GetPaymentOptionsResponse response;

                // The using block keeps the progress view up only for the duration of the awaited
                // call. It is disposed before the response is examined.
                using (ProgressView progress = new ProgressView(this, title, message))
                {
                    response = await UserAccount.GetPaymentOptions();
                }

                if (response.Successful)
                {
                    Logger.Instance.Info("Retrieved payment options");
                    InitializePaymentOptions(response.PaymentOptions);
                }
                else
                {
                    // A failed response shows its messages in an alert and leaves the current list
                    // unchanged.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.retrieve_payment_option_failed_error_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Retrieve payment options failed");
            }

            return;
        }

        /// <summary>
        /// Deletion is a soft removal: IsActive is cleared and the option is sent through
        /// UpdatePaymentOption. The response's PaymentOptions then replaces the whole list. The
        /// flag is cleared on the object held in _paymentOptions before the call is made.
        /// </summary>
        private async Task DeletePaymentOption(PaymentOption po)
        {
            try
            {
                string title = GetString(Resource.String.progress_dialog_default_title);
                string message = GetString(Resource.String.payment_option_retrieve_message);
                GetPaymentOptionsResponse response = null;

                using (ProgressView progress = new ProgressView(this, title, message))
                {
                    po.IsActive = false;
                    response = await UserAccount.UpdatePaymentOption(po);
                }

                if (response.Successful)
                {
                    Logger.Instance.Info("Payment option successfully removed.");
                    InitializePaymentOptions(response.PaymentOptions);
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.retrieve_payment_option_failed_error_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Delete payment option failed");
            }
        }

        /// <summary>
        /// Single point where the list data and its adapter are replaced; load, delete and
        /// activity-result refreshes all pass through here. A null list is accepted and shown the
        /// same way as an empty one.
        /// </summary>
        private void InitializePaymentOptions(List<PaymentOption> paymentOptions)
        {
            _paymentOptions = paymentOptions;

            // Initialize the view. No Selection
            _lvPaymentOptions.Adapter = new PaymentOptionListAdapter(this, _paymentOptions, false);

            // Handle initial data not being defined yet: server error as well
            if (_paymentOptions == null || paymentOptions.Count == 0)
            {
                // Shown when the list is null (for example, a server returning none) or has zero
                // entries.
                _lblNoPaymentOptions.Visibility = ViewStates.Visible;
            }
            else
            {
                _lblNoPaymentOptions.Visibility = ViewStates.Gone;
            }
        }

        #endregion
    }

    #endregion
}
