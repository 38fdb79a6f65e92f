/*
 * Static helpers that move the user between screens and drive the visit flows behind them. Most
 * launch helpers build an Intent for a target activity, attach extras under ApplicationSession
 * keys, and start it; Visit or PatientVisit objects travel as JSON strings.
 * StartScheduledVisitWizard and StartEvisit chain service calls, each awaited inside a
 * ProgressView using block, so the indicator is disposed before any result alert appears, and then
 * pick the next screen from the responses. The validation helpers build ValidationContainer
 * objects whose messages are resource names. The display helpers turn the first such name back
 * into text through GetStringResourceByName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using static AndroidX.Core.Content.ContextCompat;
using Android.Views.InputMethods;
using Android.Views;
using Mobile.BLL.Common.Validation;
using DORVINIX.Mobile.Core;
using Mobile.Android.UIUtilities;
using Newtonsoft.Json;
using Android.App;
using AndroidX.Core.App;
using Mobile.Util.Common.Localization;
using Android.Widget;
using Android.Graphics;
using Mobile.SAL.Common;
using Mobile.BLL.Common.GoogleCloud;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.Android
{
    /// <summary>
    /// Every member is static, so callers reach it as UIHelper.Member and never need an instance.
    /// </summary>
    public class UIHelper
    {
        /// <summary>
        /// Builds the same ExamRoomActivity intent as LaunchExamRoomActivity, with the visit
        /// serialized to JSON under EXTRA_PATIENT_VISIT. Pass newTask true when context is not an
        /// Activity, because Android requires FLAG_ACTIVITY_NEW_TASK to start an activity from such
        /// a context. StartScheduledVisitWizard calls this after the waiting room has been entered.
        /// </summary>
        public static void LaunchWaitingRoomActivity(Context context, Visit visit, bool newTask = false)
        {
            Intent intent = new Intent(context, typeof(ExamRoomActivity));
            intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(visit));
            if (newTask)
            {
                intent.AddFlags(ActivityFlags.NewTask);
            }
            context.StartActivity(intent);
        }

        /// <summary>
        /// StartEvisit calls this after it marks the visit as in the waiting room.
        /// StartParticipantEvisit calls it with the application context, which is why that caller
        /// passes newTask true.
        /// </summary>
        public static void LaunchExamRoomActivity(Context context, Visit visit, bool newTask = false)
        {
            Intent intent = new Intent(context, typeof(ExamRoomActivity));
            intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(visit));
            if (newTask)
            {
                intent.AddFlags(ActivityFlags.NewTask);
            }
            context.StartActivity(intent);
        }

        /// <summary>
        /// A null or empty id starts nothing and logs nothing. Any exception from building or
        /// starting the intent is caught and logged, so the caller never sees a failure.
        /// </summary>
        public static void LaunchDischargeActivity(Context context, string patientVisitIdEncrypted, bool fromExamRoom)
        {
            try
            {
                if (!string.IsNullOrEmpty(patientVisitIdEncrypted))
                {
                    Intent intent = new Intent(context, typeof(DischargeActivity));
                    // NewTask is always added, so any Context, not only an Activity, can be
                    // passed.
                    intent.AddFlags(ActivityFlags.NewTask);
                    intent.PutExtra(ApplicationSession.EXTRA_NOTIF_ENCRYPTED_VISIT_ID, patientVisitIdEncrypted);
                    intent.PutExtra(ApplicationSession.EXTRA_NOTIF_LAUNCHED_FROM_EXAM_ROOM, fromExamRoom);
                    context.StartActivity(intent);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to launch discharge activity");
            }
        }

        public static void LaunchNotificationDialogActivity(Context context, NotificationType notifType, PatientVisit patientVisit, string msg, bool fromExamRoom)
        {
            // The application-wide flag is raised before the intent is built. Nothing in this
            // class clears it.
            ZenraTiaApplication.RemoteNotificationIsPreparing = true;

            Intent intent = new Intent(context, typeof(AppDialogActivity));
            intent.AddFlags(ActivityFlags.NewTask);
            // The enum is stored as its int value, so the receiving side has to cast it back to
            // NotificationType.
            intent.PutExtra(ApplicationSession.EXTRA_NOTIF_TYPE, (int)notifType);
            intent.PutExtra(ApplicationSession.EXTRA_NOTIF_MSG, msg);
            intent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(patientVisit));
            intent.PutExtra(ApplicationSession.EXTRA_NOTIF_LAUNCHED_FROM_EXAM_ROOM, fromExamRoom);

            context.StartActivity(intent);
        }

        public static void LaunchHomeActivity(Context context)
        {
            Intent intent = new Intent(context, typeof(HomeActivity));
            // ClearTop with SingleTop finishes the activities above an existing HomeActivity and
            // hands this intent to that instance, rather than stacking a second copy.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            context.StartActivity(intent);
        }

        public static void LaunchLoginActivity(Context context)
        {
            Intent intent = new Intent(context, typeof(LoginActivity));
            // Same flag combination as LaunchHomeActivity, applied to the login screen.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            context.StartActivity(intent);
        }

        public static void LaunchExamEndedActivity(Context context, string participantToken)
        {
            Intent intent = new Intent(context, typeof(ExamCompleteActivity));
            // The token is stored as received, with no null or empty check.
            intent.PutExtra(ApplicationSession.EXTRA_NOTIF_PARTICIPANT_TOKEN, participantToken);
            context.StartActivity(intent);
        }

        /// <summary>
        /// Returns true without any alert when ignoreStateLicense is set. Otherwise it returns
        /// false as soon as it shows an alert. The alert buttons run onReschedule or onDismiss
        /// later, after this method has returned, so callers act on the result and the callbacks
        /// separately.
        /// </summary>
        public static bool VerifyProviderIsLicensedForStates(Activity activity, Visit visit, State state, bool ignoreStateLicense, Action onReschedule, Action onDismiss = null)
        {
            bool isValid = true;

            if (ignoreStateLicense == false)
            {
                // A missing or empty licence list is handled as "provider unavailable", and only a
                // continue button wired to onReschedule is offered.
                if (visit.ProviderLicensedStates == null || visit.ProviderLicensedStates.Count == 0)
                {
                    isValid = false;

                    // Give them the option to re-schedule/cancel the visit
                    string title = Localize.AlertTitleProviderUnavailable.t(activity);
                    string message = Localize.TextProviderUnavailable.t(activity);
                    string btnOne = activity.GetString(Resource.String.button_continue);

                    Alert alert = new Alert(activity, title, message);
                    alert.SetPositiveButton(btnOne, onReschedule);
                    alert.Show();
                }
                else if (visit.ProviderLicensedStates.Find(x => x.Id == state.Id) == null)
                {
                    isValid = false;

                    // Give them the option to re-schedule/cancel the visit
                    List<string> supportedStates = visit.ProviderLicensedStates.Select(x => x.Name).ToList();
                    string title = Localize.AlertTitleInvalidState.t(activity);
                    string message = string.Format(Localize.TextInvalidState.t(activity), string.Join(",", supportedStates));
                    string btnOne = activity.GetString(Resource.String.button_continue);
                    string btnTwo = activity.GetString(Resource.String.button_cancel);

                    Alert alert = new Alert(activity, title, message);
                    alert.SetPositiveButton(btnOne, onReschedule);
                    // onDismiss defaults to null when the caller omits it.
                    alert.SetNegativeButton(btnTwo, onDismiss);
                    alert.Show();
                }
            }

            return isValid;
        }

        public static async Task<ConnectToScheduledVisitResponse> ConnectToScheduledVisit(Activity activity, string visitIdEncrypted)
        {
            ConnectToScheduledVisitResponse response = null;
            // The ProgressView is disposed when the using block ends, so the indicator is gone
            // before any error alert is shown.
            using (ProgressView progressView = new ProgressView(activity, Localize.AlertTitleConnectingToVisit.t(activity)))
            {
                response = await Visit.ConnectToScheduledVisit(visitIdEncrypted);
            }
            if(!response.Successful)
            {
                MessageAlert.ShowAlertOKForErrorCode(activity, Resource.String.dialog_error_title_no_func_connecting_to_scheduled_visit, response.Messages);
            }

            // The response is returned whether or not it succeeded, so callers can still read
            // Successful and Messages.
            return response;
        }

        public static bool VideoCapable(PatientVisit pv, Activity activity)
        {
            // Reduced-flow visits skip the device check and always count as capable. Otherwise the
            // answer comes from VideoManager's camera access check.
            if (pv.IsReducedFlow)
            {
                return true;
            }
            return VideoManager.Instance.CheckCameraAccess(activity);
        }

        public static bool MicCapable(PatientVisit pv, Activity activity)
        {
            // Same rule as VideoCapable, using the microphone access check.
            if (pv.IsReducedFlow)
            {
                return true;
            }
            return VideoManager.Instance.CheckMicrophoneAccess(activity);
        }

        /// <summary>
        /// Initializes a Visit from the PatientVisit, fills its current selections from pv and
        /// updateVisitRequest, and starts the next screen. Non-reduced flows always go to
        /// EVisitActivity. Reduced flows go to the payment screen, else to consent review, else the
        /// visit is confirmed and the waiting room is entered here.
        /// </summary>
        public static async Task StartScheduledVisitWizard(Activity activity, PatientVisit pv, UpdateVisitRequest updateVisitRequest)
        {
            Visit visit = Visit.MakeVisit(pv);

            //Initialize the visit
            ServiceResponse resp;
            VisitParticipantsGetResponse respParticipants;
            // Both calls run under one progress indicator. Only the Initialize result decides
            // whether the flow continues; a failed participant lookup just leaves
            // CurrentInvitedParticipant unset.
            using (ProgressView progressView = new ProgressView(activity, Localize.TextPleaseWait.t(activity)))
            {
                resp = await visit.Initialize(pv.PatientVisitIdEncrypted);
                respParticipants = await visit.GetVisitParticipants(pv.PatientVisitIdEncrypted);
            }
            
            if (resp.Successful)
            {
                visit.PatientVisit = pv;
                visit.Doctor = pv.Doctor;
                visit.VideoProvider = pv.VideoProvider;
                // Patients are matched on the encrypted patient id; when none matches,
                // CurrentPatient is null.
                visit.CurrentPatient = visit.Patients.Find(delegate (Patient p) { return p.PatientIdEncrypted.Equals(pv.PatientIdEncrypted); });

                //Set the current state
                State state = visit.StateByAbbreviation(pv.VisitState);
                // An unsupported state abbreviation leaves CurrentState null rather than holding
                // an unsupported value.
                if (state.IsSupportedState)
                {
                    visit.CurrentState = state;
                }
                else {
                    visit.CurrentState = null;
                }

                //Set the current reason
                visit.CurrentReason = new VisitReason() { Reason = pv.VisitReason } ;

                //Try to set the current Phone Number
                if (string.IsNullOrEmpty(pv.VisitPhoneNumber))
                {
                    pv.VisitPhoneNumber = updateVisitRequest.PhoneNumber;
                }
                visit.CurrentContactNumber = pv.VisitPhoneNumber;

                if (pv.Doctor != null)
                {
                    visit.CurrentProvider = new Provider(pv.Doctor);
                }

                if (respParticipants.Successful && respParticipants.AllParticipants != null)
                {
                    // Picks the first participant flagged as an invited family member, or null if
                    // there is none.
                    visit.CurrentInvitedParticipant = respParticipants.AllParticipants.Find(p => p.IsInvitedFamilyMember == true);
                }

                visit.IgnoreStateLicense = updateVisitRequest.IgnoreStateLicense;
                visit.CreatedFromExternalSource = updateVisitRequest.CreatedFromExternalSource;
                visit.ServiceLineVisitConsentText = updateVisitRequest.ServiceLineVisitConsentText;
                visit.SetVisitData(updateVisitRequest);

                Intent nextIntent = null;
                if (pv.IsReducedFlow)
                {
                    visit.RetailInsuranceCaptureEnabled = updateVisitRequest.RetailInsuranceCaptureEnabled;

                    if (updateVisitRequest.ServiceLineOptimizedScheduledVisit != null)
                    {
                        visit.CurrentServiceLine = updateVisitRequest.ServiceLineOptimizedScheduledVisit;
                    }

                    if (!string.IsNullOrEmpty(updateVisitRequest.ServiceLineNameOptimizedScheduledVisit))
                    {
                        visit.ServiceLineNameOptimizedScheduledVisit = updateVisitRequest.ServiceLineNameOptimizedScheduledVisit;
                    }

                    if (!string.IsNullOrEmpty(updateVisitRequest.CommunicationMethod))
                    {
                        visit.CurrentCommunicationMethod = updateVisitRequest.CommunicationMethod;
                        // The communication method is written to both the visit and pv.
                        pv.CommunicationMethod = updateVisitRequest.CommunicationMethod;
                    }

                    if (!string.IsNullOrEmpty(updateVisitRequest.ServiceLineId))
                    {
                        visit.CurrentServiceLineId = updateVisitRequest.ServiceLineId;
                    }

                    visit.ServiceLineVisitConsentEnabled = updateVisitRequest.ServiceLineVisitConsentEnabled;

                    // The payment screen opens when any of these holds: a positive copay, retail
                    // insurance capture enabled, or a service line with both a payment collection
                    // message and a title. Example: copay 0, insurance capture off, message set
                    // but title empty, so the flow falls through to the consent check.
                    if (updateVisitRequest.Copay > 0 || visit.RetailInsuranceCaptureEnabled || (!String.IsNullOrEmpty(visit.CurrentServiceLine.PaymentCollectionMessage) && !String.IsNullOrEmpty(visit.CurrentServiceLine.PaymentCollectionTitle)))
                    {
                        GetPaymentOptionsResponse paymentOptions;
                        using (ProgressView progressView = new ProgressView(activity, Localize.TextPleaseWait.t(activity)))
                        {
                            paymentOptions = await UserAccount.GetPaymentOptions();
                        }
                        // A failed payment-options call is not reported; the payment screen still
                        // opens with PaymentOptions left unchanged.
                        if (paymentOptions.Successful)
                        {
                            visit.PaymentOptions = paymentOptions.PaymentOptions;
                        }

                        nextIntent = new Intent(activity, typeof(VisitPaymentActivity));
                        nextIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(visit));
                        activity.StartActivity(nextIntent);
                    }
                    else if (visit.ServiceLineVisitConsentEnabled.HasValue && visit.ServiceLineVisitConsentEnabled.Value)
                    {
                        nextIntent = new Intent(activity, typeof(VisitReviewActivity));
                        nextIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(visit));
                        activity.StartActivity(nextIntent);
                    }
                    else
                    {
                        // With no payment or consent step, the visit is confirmed and entered
                        // directly from here.
                        ServiceResponse response = null;
                        using (ProgressView progressView = new ProgressView(activity, null, Localize.TextPleaseWait.t(activity)))
                        {
                            response = await visit.ConfirmVisitRequest(visit.PatientVisit.PatientVisitIdEncrypted);
                        }
                        using (ProgressView paymentProgressView = new ProgressView(activity, Localize.TextPaymentAccepted.t(activity)))
                        {
                            // Capabilities are set to true without a device check. This branch
                            // runs only for reduced-flow visits, where VideoCapable and MicCapable
                            // would return true anyway.
                            visit.VideoCapable = true;
                            visit.MicCapable = true;
                            if (response.Successful)
                            {
                                ServiceResponse respEnter = await visit.EnterWaitingRoom(visit.PatientVisit.PatientVisitIdEncrypted,
                                                                                         new GoogleCloudMessage().GetDeviceRegistrationId(),
                                                                                         VideoManager.VideoPlatformVersion,
                                                                                         true,
                                                                                         true,
                                                                                         true,
                                                                                         null);

                                // The active visits are refreshed and a fixed 3000 ms wait elapses
                                // before the next screen opens, all still under the
                                // payment-accepted indicator.
                                await Visit.GetActiveVisits();
                                await Task.Delay(millisecondsDelay: 3000);


                                if (respEnter.Successful)
                                {
                                    UIHelper.LaunchWaitingRoomActivity(activity, visit);
                                }
                                else
                                {
                                    MessageAlert.ShowAlertOKForErrorCode(activity, Resource.String.dialog_error_title_no_network_failed_join_waiting_room, respEnter.Messages);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Non-reduced visits skip every branch above and hand the whole visit to
                    // EVisitActivity.
                    nextIntent = new Intent(activity, typeof(EVisitActivity));
                    nextIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT, JsonConvert.SerializeObject(visit));
                    activity.StartActivity(nextIntent);
                }
            }
            else
            {
                // Shown only when Initialize fails; the participant response is not consulted on
                // this path.
                MessageAlert.ShowAlertOKForErrorCode(activity, Resource.String.dialog_error_title_no_func_connecting_to_scheduled_visit, resp.Messages);
            }
        }

        public static async Task<bool> StartEvisit(Activity activity, PatientVisit patientVisit)
        {
            try
            {
                // A null patientVisit only logs an info message, and exceptions are caught and
                // logged, so no error alert is shown on those paths.
                if (patientVisit != null)
                {
                    Visit visit = Visit.MakeVisit(patientVisit);

                    string title = activity.GetString(Resource.String.async_progress_dialog_title_doctor_ready);
                    string message = activity.GetString(Resource.String.dialog_info_doctor_ready);
                    ServiceResponse response = null;
                    using (UIUtilities.ProgressView progress = new UIUtilities.ProgressView(activity, title, message))
                    {
                        GoogleCloudMessage cloudMessage = new GoogleCloudMessage();
                        // Unlike the scheduled-visit path, the video and mic flags come from
                        // VideoCapable and MicCapable, so non-reduced visits report real camera
                        // and microphone access.
                        response = await visit.EnterWaitingRoom(patientVisit.PatientVisitIdEncrypted, cloudMessage.GetDeviceRegistrationId(), VideoManager.VideoPlatformVersion, UIHelper.VideoCapable(patientVisit, activity), UIHelper.MicCapable(patientVisit, activity));
                    }
                    if (response.Successful == false)
                    {
                        MessageAlert.ShowAlertOKForErrorCode(activity, Resource.String.dialog_error_title_no_network_failed_join_waiting_room, response.Messages);
                    }
                    else
                    {
                        // The status is set on the local visit before it is serialized into the
                        // exam-room intent, so the receiving screen gets the waiting-room status.
                        visit.PatientVisit.VisitStatus = PatientVisit.VISIT_STATUS_WAITING_ROOM;
                        UIHelper.LaunchExamRoomActivity(activity, visit);
                    }
                }
                else
                {
                    Logger.Instance.Info("Unable to find the requested visit processing doctor ready notification");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to start evisit");
            }
            return false;
        }

        /// <summary>
        /// Returns true once the exam-room launch has been requested, and false for a null visit or
        /// a caught exception.
        /// </summary>
        public static bool StartParticipantEvisit(Visit visit)
        {
            try
            {
                if (visit != null)
                {
                    // A missing PatientVisit is replaced with an empty PatientVisit. Doctor is
                    // replaced with an empty Doctor only in that same case.
                    if (visit.PatientVisit == null)
                    {
                        visit.PatientVisit = new PatientVisit();
                        visit.Doctor = new Doctor();
                    }

                    // The application context is not an Activity, so newTask true is needed for
                    // the launch to succeed.
                    UIHelper.LaunchExamRoomActivity(global::Android.App.Application.Context.ApplicationContext, visit, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to start evisit");
            }
            return false;
        }

        public static string GetStringResourceByName(Activity activity, string name)
        {
            // GetIdentifier returns 0 when no string resource has that name, and GetString(0) then
            // throws. The empty catch leaves the name itself as the result. Example:
            // "validation_patient_weight_required" resolves to its text if that resource exists,
            // otherwise the key is shown unchanged.
            int resourcesId = activity.Resources.GetIdentifier(name, "string", activity.PackageName);
            string resultString = name;
            try
            {
                resultString = activity.GetString(resourcesId);
            }
            catch (Exception)
            {
            }

            return resultString;
        }

        /// <summary>
        /// Returns false only when an alert was shown. It returns true when there are no errors,
        /// and also when HasErrors is true but the message list is null or empty. Every message
        /// goes into the alert.
        /// </summary>
        public static bool DisplayValidationError(Activity activity, ValidationContainer vc, int alertTitleId)
        {
            if (vc.HasErrors())
            {
                List<ValidationMessage> errorMessages = vc.GetErrorMessages();
                if (errorMessages != null && errorMessages.Count > 0)
                {
                    MessageAlert.ShowAlertOKForValidationError(activity, alertTitleId, errorMessages);

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the first message is shown as the field error. Error is cleared only when HasErrors
        /// is false, so a container flagged with errors but with an empty list returns true and
        /// leaves any earlier Error text in place.
        /// </summary>
        public static bool DisplayValidationErrorForEditText(Activity activity, EditText editText, ValidationContainer vc)
        {
            if (vc.HasErrors())
            {
                List<ValidationMessage> errorMessages = vc.GetErrorMessages();
                if (errorMessages != null && errorMessages.Count > 0)
                {
                    // Display first one
                    editText.Error = GetStringResourceByName(activity, errorMessages[0].Message);

                    return false;
                }
            }
            else
            {
                editText.Error = null;
            }
            return true;
        }

        /// <summary>
        /// Same rules as DisplayValidationErrorForEditText, applied to a TextView's Error.
        /// </summary>
        public static bool DisplayValidationError(Activity activity, TextView textView, ValidationContainer vc)
        {
            if (vc.HasErrors())
            {
                List<ValidationMessage> errorMessages = vc.GetErrorMessages();
                if (errorMessages != null && errorMessages.Count > 0)
                {
                    textView.Error = GetStringResourceByName(activity, errorMessages[0].Message);

                    return false;
                }
            }
            else
            {
                textView.Error = null;
            }
            return true;
        }

        public static void NavigateToHome(Activity activity, string scheduledVisitIdEncrypted, string intentFlagName = null)
        {
            try
            {
                Intent navHome = new Intent(activity.ApplicationContext, typeof(HomeActivity));
                navHome.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

                // Pass scheduledVisitId to open popup in HomeActivity
                if (!string.IsNullOrWhiteSpace(scheduledVisitIdEncrypted))
                {
                    navHome.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, scheduledVisitIdEncrypted);
                }

                // pass intent flag to specific actions
                if (!string.IsNullOrWhiteSpace(intentFlagName))
                {
                    // intentFlagName is used as the extra key, with the value true.
                    navHome.PutExtra(intentFlagName, true);
                }

                activity.StartActivity(navHome);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Navigate to home failed");
            }
        }

        //Hide Soft Keyboard
        public static void HideSoftKeyboard(Activity activity)
        {
            try
            {
                // The window token comes from the focused view, so nothing is hidden when no view
                // has focus. Passing 0 requests no special hide flags. Focus is cleared after
                // hiding, and any exception is logged.
                InputMethodManager inputMethodManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                if (inputMethodManager != null && activity != null && activity.CurrentFocus != null && activity.CurrentFocus.ApplicationWindowToken != null)
                {
                    inputMethodManager.HideSoftInputFromWindow(activity.CurrentFocus.ApplicationWindowToken, 0);
                    activity.CurrentFocus.ClearFocus();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Exception hiding soft keyboard.");
            }

        }

        public static void SetMenuColorFilter(Context context, IMenu menu)
        {
            // Only the first menu item is tinted, so the menu needs at least one item with an
            // icon. Multiply mode scales the icon's pixels by colorPrimary.
            menu.GetItem(0).Icon.SetColorFilter(new Color(GetColor(context, Resource.Color.colorPrimary)), PorterDuff.Mode.Multiply);
        }

        /// <summary>
        /// The intent is started from the activity; the application context only names the target
        /// class. allowHttpLinks defaults to false.
        /// </summary>
        public static void EmbeddedWebViewActivity(Activity activity, string URL, string title, bool allowHttpLinks = false)
        {
            Intent intent = new Intent(activity.ApplicationContext, typeof(WebViewActivity));
            intent.PutExtra(ApplicationSession.EXTRA_WEBVIEW_TITLE, title);
            intent.PutExtra(ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL, URL);
            intent.PutExtra(ApplicationSession.EXTRA_WEBVIEW_ALLOW_HTTP_LINKS, allowHttpLinks);

            activity.StartActivity(intent);
        }

        public static void StartGoogleDocsWebViewActivity(Activity activity, string URL, string title)
        {
            // Carries the same title and URL extras as EmbeddedWebViewActivity but not the
            // HTTP-links flag, and targets PoliciesAndProceduresActivity.
            Intent intent = new Intent(activity.ApplicationContext, typeof(PoliciesAndProceduresActivity));
            intent.PutExtra(ApplicationSession.EXTRA_WEBVIEW_TITLE, title);
            intent.PutExtra(ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL, URL);

            activity.StartActivity(intent);
        }

        public static void ShowHelpWebViewActivity(Activity activity)
        {
            // The URL is the environment's base URL with "/login/support" appended, and HTTP links
            // are allowed for this page.
            UIHelper.EmbeddedWebViewActivity(activity, ServiceConfiguration.GetBaseEnvironmentUrl() + "/login/support", activity.GetString(Resource.String.WebURLHelp), true);
        }

        private static bool _isValid = true;
        public static bool IsValid { get { return _isValid; } }

        /// <summary>
        /// Splits total inches into feet and inches. Example: 70 gives 70 / 12 = 5 and 70 % 12 =
        /// 10. C# integer division truncates toward zero, so -13 would show -1 and -1. A null
        /// height clears both fields.
        /// </summary>
        public static void UpdateHeight(int? height, EditText _txtHeightFeet, EditText _txtHeightInches)
        {
            if (height != null)
            {
                int? feet = height / 12;
                int? inches = height % 12;
                _txtHeightFeet.Text = feet.Value.ToString();
                _txtHeightInches.Text = inches.Value.ToString();
            }
            else
            {
                _txtHeightFeet.Text = string.Empty;
                _txtHeightInches.Text = string.Empty;
            }
        }

        /// <summary>
        /// A null weight clears the field; otherwise the whole-number value is shown.
        /// </summary>
        public static void UpdateWeight(int? weight, EditText _txtWeightPounds)
        {
            if (weight != null)
            {
                _txtWeightPounds.Text = weight.Value.ToString();
            }
            else
            {
                _txtWeightPounds.Text = string.Empty;
            }
        }

        /// <summary>
        /// totalHeightInInches is checked only for being blank; its value is not used otherwise.
        /// Feet are validated first, and inches errors are reported only when feet produced none.
        /// Messages are resource names that GetStringResourceByName resolves.
        /// </summary>
        public static ValidationContainer ValidateHeight(string totalHeightInInches, string heightInFeet, string heightInInches)
        {
            ValidationContainer vc = new ValidationContainer();
            if (string.IsNullOrWhiteSpace(totalHeightInInches))
            {
                vc.Add(ValidationMessageType.Error, "validation_patient_height_required");
            }
            else
            {
                // Validate feet
                vc.Merge(BLL.Common.BusinessObjects.Visit.ValidateHeightFeet(heightInFeet));
                if (!vc.HasErrors())
                {
                    vc.Merge(BLL.Common.BusinessObjects.Visit.ValidateHeightInches(heightInInches));
                }
            }

            return vc;
        }

        public static ValidationContainer ValidateWeight(string weight)
        {
            ValidationContainer vc = new ValidationContainer();

            // A blank weight reports only the required message, because the integer check below
            // runs only when no error has been recorded yet.
            vc.Merge(Mobile.BLL.Common.Validation.CommonFieldValidator.StringRequired(weight, "validation_patient_weight_required"));
            if (!vc.HasErrors())
            {
                // The integer check receives 1 and 999 as its bounds and a resource-name key for
                // its message.
                vc.Merge(Mobile.BLL.Common.Validation.CommonFieldValidator.StringIsInteger(weight, 1, 999, "validation_patient_weight"));
            }   

            return vc;
        }

        public static bool CheckPushNotificationsEnabled(Activity context, string messageString, Action cancelAction = null)
        {
            // Returns the enabled state immediately. The alert is posted to the UI thread, so this
            // method can be called off the main thread, and it returns before the alert appears.
            bool enabled = NotificationManagerCompat.From(context).AreNotificationsEnabled();

            if (enabled == false)
            {
                Logger.Instance.Warn("UIHelper:CheckPushNotificationsEnabled - Push Notifications are not enabled!");

                context.RunOnUiThread(() =>
                {
                    Alert alert = new Alert(context, Localize.AlertTitleNotificationsDisabled.t(context), messageString);
                    // The settings button opens this app's system details page through
                    // GoToSettings. cancelAction may be null.
                    alert.SetPositiveButton(LocalizationExtensions.t(Localize.ButtonGoToSettings, context), new Action(GoToSettings));
                    alert.SetNegativeButton(LocalizationExtensions.t(Localize.ButtonDismiss, context), cancelAction);
                    alert.Show();
                });
            }
            
            return enabled;
        }

        public static void GoToSettings()
        {
            try
            {
                // Uses the application context, so NewTask is required. The "package:" URI selects
                // this app's details page. NoHistory and ExcludeFromRecents keep the settings
                // screen out of the back stack and the recent-apps list. Any failure is logged.
                string packageName = global::Android.App.Application.Context.PackageName;

                Intent intent = new Intent();
                intent.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS");
                intent.AddCategory(Intent.CategoryDefault);
                intent.SetData(global::Android.Net.Uri.Parse("package:" + packageName));
                intent.AddFlags(ActivityFlags.NewTask);
                intent.AddFlags(ActivityFlags.NoHistory);
                intent.AddFlags(ActivityFlags.ExcludeFromRecents);
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Go to settings");
            }
        }
    }
}
