/*
 * Reads a notification's type, message, exam-room flag and serialized visit from the intent
 * extras, asks open screens to drop their alerts, and shows the message in an alert. Doctor-ready,
 * discharge and diagnostic-result notifications get OK and Cancel buttons, and OK runs OnAccepted;
 * every other type gets a single OK that closes the activity. OnAccepted starts the video visit
 * for doctor-ready, or opens the discharge screen for the other accepted types when a visit is
 * present.
 */
using System;
using Android.App;
using Android.OS;
using Mobile.Android.UIUtilities;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Shows a push notification over whatever screen is open, then acts on it (doctor ready, discharge ...).
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", Exported = false)]
    public class AppDialogActivity : BaseActivity
    {
        // Raised before a notification is shown so that open screens close their own alerts.
        public static event Action OnDismissDialogsRequested;

        private NotificationType _notifType;
        private PatientVisit _patientVisit;
        private bool _fromExamRoom;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            try
            {
                // With no extras at all, the cast receives 0.
                _notifType = (NotificationType)(Intent.Extras?.GetInt(ApplicationSession.EXTRA_NOTIF_TYPE) ?? 0);
                _fromExamRoom = Intent.GetBooleanExtra(ApplicationSession.EXTRA_NOTIF_LAUNCHED_FROM_EXAM_ROOM, false);
                string visitJson = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT);
                // An absent or empty visit extra leaves _patientVisit null, and OnAccepted checks
                // for that before using it.
                _patientVisit = string.IsNullOrEmpty(visitJson) ? null : JsonConvert.DeserializeObject<PatientVisit>(visitJson);

                // Subscribers run synchronously here, before this activity's own alert is built.
                OnDismissDialogsRequested?.Invoke();
                ZenraTiaApplication.RemoteNotificationIsPreparing = false;

                string msg = Intent.GetStringExtra(ApplicationSession.EXTRA_NOTIF_MSG);
                Alert alert = new Alert(this, GetString(Resource.String.AppName), msg);
                if (_notifType == NotificationType.DoctoryIsReady || _notifType == NotificationType.ViewDischarge || _notifType == NotificationType.DiagnosticResultReady)
                {
                    alert.SetPositiveButton(GetString(Resource.String.ok), OnAccepted);
                    alert.SetNegativeButton(GetString(Resource.String.button_cancel), Finish);
                }
                else
                {
                    alert.SetPositiveButton(GetString(Resource.String.ok), Finish);
                }
                alert.Show();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to show notification dialog.");
                Finish();
            }
        }

        private void OnAccepted()
        {
            // Doctor-ready with no visit skips both branches and just finishes below.
            if (_notifType == NotificationType.DoctoryIsReady && _patientVisit != null)
            {
                _patientVisit.ShowProviderReadyPrompt = true;
                // Finish waits until StartEvisit completes, so this activity stays alive as the
                // context for launching the visit; the return keeps the Finish further down from
                // running first.
                RunOnUiThread(async () =>
                {
                    await UIHelper.StartEvisit(this, _patientVisit);
                    Finish();
                });
                return;
            }
            // ViewDischarge and DiagnosticResultReady both open the discharge screen, and
            // _fromExamRoom is passed along unchanged.
            if (_patientVisit != null)
            {
                UIHelper.LaunchDischargeActivity(this, _patientVisit.PatientVisitIdEncrypted, _fromExamRoom);
            }
            Finish();
        }
    }
}
