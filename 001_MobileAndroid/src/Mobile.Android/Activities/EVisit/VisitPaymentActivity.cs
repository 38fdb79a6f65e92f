/*
 * Shows only the payment step for a visit read from the intent, and decides what follows when that
 * step completes. If the visit has service-line consent enabled, the visit goes on to
 * VisitReviewActivity and this screen closes. Otherwise the visit request is confirmed and the
 * patient enters the waiting room, with a progress view around each call. ShowFragment is empty
 * because there is only one step here.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.GoogleCloud;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using DORVINIX.Mobile.Core;

namespace Mobile.Android
{
    // Scheduled short flow: the payment step alone; then the review step, or straight to the waiting room.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class VisitPaymentActivity : BaseActivity, IFragmentFriendlyActivity
    {
        public Visit _visit;

        public event Manager.StepChanged OnStepNumberChanged;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _visit = JsonConvert.DeserializeObject<Visit>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT));
                VisitReviewActivity.ShowSingleFragment(this, new EVisitPaymentFragment(), Resource.String.evisit_step_payment);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load visit payment page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        public void ShowFragment(int fragmentNumber)
        {
        }

        public void SetFragmentComplete(EVisitBaseFragment fragment)
        {
            // Raised first in both branches, with the review step number; with no subscriber,
            // nothing happens.
            OnStepNumberChanged?.Invoke(this, new Manager.StepChangedEventArgs((int)EVisitSteps.Review));
            // A null consent flag counts as disabled and leads to the waiting room.
            if (_visit.ServiceLineVisitConsentEnabled.HasValue && _visit.ServiceLineVisitConsentEnabled.Value)
            {
                Intent intent = new Intent(this, typeof(VisitReviewActivity));
                // The visit as it stands now is serialized for the review screen.
                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(_visit));
                StartActivity(intent);
                Finish();
            }
            else
            {
                // Runs on the UI thread because the method shows progress views and alerts.
                RunOnUiThread(async () => await ConfirmAndEnterWaitingRoom());
            }
        }

        private async Task ConfirmAndEnterWaitingRoom()
        {
            ServiceResponse response;
            using (new ProgressView(this, null, Localize.TextPleaseWait.t(this)))
            {
                response = await _visit.ConfirmVisitRequest(_visit.PatientVisit.PatientVisitIdEncrypted);
            }
            // A failed confirmation stops the flow before the waiting room is entered.
            if (!response.Successful)
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_title_unable_to_complete, response.Messages);
                return;
            }

            ServiceResponse respEnter;
            using (new ProgressView(this, Localize.TextPaymentAccepted.t(this)))
            {
                _visit.VideoCapable = true;
                _visit.MicCapable = true;
                respEnter = await _visit.EnterWaitingRoom(_visit.PatientVisit.PatientVisitIdEncrypted, new GoogleCloudMessage().GetDeviceRegistrationId(),
                    VideoManager.VideoPlatformVersion, true, true, true, null);
                // Active visits are refreshed inside the same progress view and before the result
                // is checked, so the refresh runs even when entering the waiting room failed.
                await Visit.GetActiveVisits();
            }
            if (respEnter.Successful)
            {
                // Finish is called before the waiting-room launch, which still uses this activity
                // as its context.
                Finish();
                UIHelper.LaunchWaitingRoomActivity(this, _visit);
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.dialog_error_title_no_network_failed_join_waiting_room, respEnter.Messages);
            }
        }
    }
}
