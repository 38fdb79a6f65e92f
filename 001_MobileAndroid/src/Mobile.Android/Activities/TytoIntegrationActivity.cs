/*
 * Walks the user through pairing an exam device in three steps on one screen. The terms load
 * asynchronously after OnCreate, and only then is the accept button enabled. Accepting the terms,
 * or tapping the network name, opens a wifi picker for a result. A returned network replaces the
 * accept button with the wifi section. OnPairClicked then sends the patient id, network name and
 * password to the service and shows the pairing code it returns. A failure to load the terms
 * closes the page after the alert, while a pairing failure leaves it open to retry.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // Pairs a Tyto exam device: accept its terms, pick the wifi network, give its password, show the pairing code.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class TytoIntegrationActivity : BaseActivity
    {
        /// <summary>
        /// Identifies the wifi picker's result in OnActivityResult; results with any other request
        /// code are ignored.
        /// </summary>
        private const int SELECT_WIFI_REQUEST_CODE = 100;

        private TextView _txtTerms;
        private Button _btnAcceptTerms;
        private LinearLayout _llWifi;
        private TextView _txtSsid;
        private EditText _txtWifiPassword;
        private TextView _txtPairingCode;
        /// <summary>
        /// Set only from the picker's result and sent unchanged by OnPairClicked.
        /// </summary>
        private string _ssid;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentViewWithToolbar(Resource.Layout.activity_tyto_integration, Resource.Id.tyToolbar, Resource.String.tyto_title);

                _txtTerms = FindViewById<TextView>(Resource.Id.txtTytoTerms);
                _btnAcceptTerms = FindViewById<Button>(Resource.Id.btnTytoAcceptTerms);
                _llWifi = FindViewById<LinearLayout>(Resource.Id.llTytoWifi);
                _txtSsid = FindViewById<TextView>(Resource.Id.txtTytoSsid);
                _txtWifiPassword = FindViewById<EditText>(Resource.Id.txtTytoWifiPassword);
                _txtPairingCode = FindViewById<TextView>(Resource.Id.txtTytoPairingCode);
                // The wifi section is hidden and accept is disabled until the terms load, so the
                // terms step cannot be skipped.
                _llWifi.Visibility = ViewStates.Gone;
                _btnAcceptTerms.Enabled = false;
                _btnAcceptTerms.Click += (sender, e) => SelectWifiNetwork();
                _txtSsid.Click += (sender, e) => SelectWifiNetwork();
                FindViewById<Button>(Resource.Id.btnTytoPair).Click += async (sender, e) => await OnPairClicked();

                // The async lambda runs until its first await and then returns, so OnCreate
                // finishes before the terms arrive.
                RunOnUiThread(async () => await LoadTerms());
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load tyto integration page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private async Task LoadTerms()
        {
            TytoTermsResponse response;
            using (new ProgressView(this, GetString(Resource.String.tyto_title), GetString(Resource.String.progress_please_wait)))
            {
                response = await new PatientDetails().GetTytoTermsInfo();
            }
            if (response.Successful)
            {
                // Prefers the terms text; when it is empty, the URL is shown as plain text
                // instead.
                _txtTerms.Text = string.IsNullOrEmpty(response.TermsText) ? response.TermsUrl : response.TermsText;
                _btnAcceptTerms.Enabled = true;
            }
            else
            {
                // Finish is passed as the alert's callback, so the page closes after the error is
                // dismissed.
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.tyto_error_title, response.Messages, Finish);
            }
        }

        private void SelectWifiNetwork()
        {
            StartActivityForResult(new Intent(this, typeof(SelectWifiNetworkActivity)), SELECT_WIFI_REQUEST_CODE);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A cancelled picker leaves the screen as it was, with the accept button still
            // showing.
            if (requestCode == SELECT_WIFI_REQUEST_CODE && resultCode == Result.Ok)
            {
                _ssid = data.GetStringExtra(ApplicationSession.EXTRA_SELECTED_WIFI_SSID);
                _txtSsid.Text = _ssid;
                // The accept button disappears once a network is chosen; to choose again, the user
                // taps the network name, which has the same click handler.
                _btnAcceptTerms.Visibility = ViewStates.Gone;
                _llWifi.Visibility = ViewStates.Visible;
                _txtWifiPassword.RequestFocus();
            }
        }

        private async Task OnPairClicked()
        {
            try
            {
                UIHelper.HideSoftKeyboard(this);
                // Only emptiness is checked; a password of spaces is sent as typed, without
                // trimming.
                if (string.IsNullOrEmpty(_txtWifiPassword.Text))
                {
                    _txtWifiPassword.Error = GetString(Resource.String.tyto_wifi_password_required);
                    return;
                }

                TytoPairingResponse response;
                using (new ProgressView(this, GetString(Resource.String.tyto_title), GetString(Resource.String.tyto_pairing_progress)))
                {
                    // The patient id is null when no patient is set on the user.
                    response = await new PatientDetails().GetTytoPairingInfo(User.Instance.UserPatient?.PatientIdEncrypted, _ssid, _txtWifiPassword.Text);
                }
                if (response.Successful)
                {
                    // The returned code is formatted into the pairing-code string; pairing again
                    // overwrites it.
                    _txtPairingCode.Text = string.Format(GetString(Resource.String.tyto_pairing_code), response.PairingCode);
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.tyto_error_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; no alert is shown.
                Logger.Instance.Error(ex, "Tyto pairing failed");
            }
        }
    }
}
