/*
 * Shows the discharge summary for one visit and sends the user on to the documents and screens
 * that belong to it. The visit is identified by an encrypted visit id taken from the launching
 * intent. The first OnResume loads the PatientDischarge from the Visit service and caches it in
 * _discharge; later resumes only redraw the header fields. The button handlers read that cached
 * object, so most of them assume a load has finished. PDFs arrive in two ways: bytes already held
 * in the discharge or receipt are written to a fixed file in the documents folder, while the chart
 * and diagnostic orders are downloaded from a URL on a thread-pool thread. Both ways end in
 * FileUtil.LaunchActivityToViewFile. The receipt is fetched on the first tap and cached in
 * _receipt, and when the screen is launched from the exam room, Up and Back go to HomeActivity
 * instead of the previous screen.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AndroidX.AppCompat.Widget;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using Newtonsoft.Json;

using Mobile.BLL.Common.BusinessObjects;
using Mobile.SAL.Common;
using Mobile.Util.Common.Logging;
using Mobile.Android.UIUtilities;
using Mobile.DAL.Common;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Android;
using Mobile.Util.Android.Cloned;
using static Mobile.Util.Common.Localization.Localize;
using Mobile.Android.CutomUI;
using Java.IO;
using File = Java.IO.File;

namespace Mobile.Android
{
    /// <summary>
    /// Portrait-only and not exported, so only intents from inside this app can start it.
    /// </summary>
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class DischargeActivity : BaseActivity
    {
        /// <summary>
        /// Encrypted visit id from the launching intent; the discharge, receipt and release-form
        /// calls are skipped when it is missing, and the chart URL is built from it.
        /// </summary>
        string _visitIdEncrypted = null;
        /// <summary>
        /// True when opened from the exam room; then both Up and Back go to HomeActivity rather
        /// than popping back.
        /// </summary>
        bool _shouldBackToHome = false;

        /// <summary>
        /// Cached discharge, null until GetDischarge succeeds; OnResume treats null as the cue to
        /// fetch, and because it is not saved in the instance state, a recreated activity fetches
        /// it again.
        /// </summary>
        Mobile.DOL.Common.PatientDischarge _discharge = null;

        /// <summary>
        /// Progress view for downloads, shared between the UI thread and the worker thread; each
        /// side checks for null before disposing it and clears the field afterwards.
        /// </summary>
        private ProgressView pv;

        /// <summary>
        /// Set on the first OnResume when the storage permission request is made; later resumes
        /// check access instead of asking again.
        /// </summary>
        bool _initialPermissionGranted = false;

        private RelativeLayout rlDiagnosticOrdrers;
        private Button btnDiagnosticOrdrers;
        private ImageView ivDiagnosticOrdersDivider;

        /// <summary>
        /// Receipt cached after the first successful GetReceipt, so later taps open it without
        /// another service call.
        /// </summary>
        Mobile.DOL.Common.Receipt _receipt;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _visitIdEncrypted = Intent.GetStringExtra(Mobile.Android.ApplicationSession.EXTRA_NOTIF_ENCRYPTED_VISIT_ID);
                // Defaults to false when the extra is absent.
                _shouldBackToHome = Intent.GetBooleanExtra(Mobile.Android.ApplicationSession.EXTRA_NOTIF_LAUNCHED_FROM_EXAM_ROOM, false);

                SetContentView(Resource.Layout.la_discharge);
                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.atoolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.discharge_label);
                
                // Only wires up the buttons here; the data is loaded in OnResume, which runs after
                // OnCreate.
                SetupNavigation();
            }
            catch (Exception e)
            {
                // Any failure during setup, including a missing view in the layout, sends the user
                // to the error page.
                Logger.Instance.Error(e, "Failed to load  discharge activity.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Up goes home only in the exam-room case; in every other case the base class handles
            // it as usual.
            if(item.ItemId.Equals(global::Android.Resource.Id.Home) && _shouldBackToHome)
            {
                GoToHome();
                return false; //we have handled
            }
            else
            {
                return base.OnOptionsItemSelected(item);  // Itms not handled here so let the base handle the event.
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (_discharge == null)
            {
                // RunOnUiThread keeps the async load and its view updates on the UI thread; the
                // task is not awaited, so OnResume goes straight on to the permission check.
                RunOnUiThread(async () => await GetDischarge());
            }
            else
            {
                // Returning to a screen that has already loaded only redraws the header fields.
                FillVisitFields();
            }

            //check a file permission before allowing download
            if (!_initialPermissionGranted)
            {
                // The flag is set before the request, so the next resume, such as the one after
                // the permission dialog closes, checks access instead of asking again.
                _initialPermissionGranted = true;
                PermissionManager.RequestExternalStorage(this);
            }
            else
            {
                // Check storage write permissions
                PermissionManager.CheckStoragePermissions storageAccess = PermissionManager.CheckStoragePermissionsAccess(this);

                // Only NoneAccess triggers the alert, which offers either the app settings or a
                // return home.
                if (storageAccess == PermissionManager.CheckStoragePermissions.NoneAccess)
                {

                    Alert alert = new Alert(this, LocalizationExtensions.t(Localize.AlertTitleStorageAccessDenied, this), LocalizationExtensions.t(Localize.TextStorageRequiredToAccessFiles, this));
                    alert.SetPositiveButton(GetString(Resource.String.text_Settings), GoToSettings);
                    alert.SetNegativeButton(GetString(Resource.String.cancel), GoToHome);
                    alert.Show();
                }
            }
        }

        public override void OnBackPressed()
        {
            if (_shouldBackToHome)
            {
                GoToHome();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Take user to app settings
        /// </summary>
        public void GoToSettings()
        {
            try
            {
                string packageName = global::Android.App.Application.Context.PackageName;
                Intent intent = new Intent();
                // The intent is started from the application context, so it needs NewTask;
                // NoHistory and ExcludeFromRecents keep the settings screen out of this app's back
                // stack and recents list.
                intent.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS")
                      .AddCategory("android.intent.category.DEFAULT")
                      .SetData(global::Android.Net.Uri.Parse("package:" + packageName))
                      .AddFlags(ActivityFlags.NewTask)
                      .AddFlags(ActivityFlags.NoHistory)
                      .AddFlags(ActivityFlags.ExcludeFromRecents);
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Go to settings");
            }
        }

        /// <summary>
        /// Take user back to homepage
        /// </summary>
        public void GoToHome()
        {
            try
            {
                Intent intent = new Intent(this, typeof(HomeActivity));
                // ClearTop with SingleTop reuses a running HomeActivity and finishes the
                // activities above it, instead of stacking a new home screen on top.
                intent.SetFlags( ActivityFlags.ClearTop | ActivityFlags.SingleTop );

                this.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "onDismiss");
            }
        }

        /// <summary>
        /// called when OS tells us we are about to be terminated
        /// </summary>
        /// <param name="outState"></param>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            // None of this activity's own fields are saved, so _discharge and _receipt start as
            // null after recreation and are fetched again.
            base.OnSaveInstanceState(outState);
        }
        /// <summary>
        /// called when the OS has been asked to restore the bundled values as it was closing this app
        /// </summary>
        /// <param name="savedInstanceState"></param>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);

        }

        private void FillVisitFields()
        {
            // The views are looked up on every call, because this runs after each load and after
            // each resume.
            TextView patientName = FindViewById<TextView>(Resource.Id.txvwVisitReasonPatientName);
            TextView diagnosis = FindViewById<TextView>(Resource.Id.txvwVisitReasonDiagnosis);
            TextView visitNumber = FindViewById<TextView>(Resource.Id.txvwVisitNumber);
            TextView serviceLine = FindViewById<TextView>(Resource.Id.txvwVisitServiceLine);
            TextView visitDate = FindViewById<TextView>(Resource.Id.txvwVisitDate);
            TextView provider = FindViewById<TextView>(Resource.Id.txvwVisitProvider);            

            // Without a loaded discharge, every field is blanked rather than left showing old
            // text.
            if (_discharge != null && _discharge.Discharge != null)
            {
                patientName.Text = _discharge.Discharge.PatientFullName;
                diagnosis.Text = _discharge.Discharge.Diagnosis;
                visitNumber.Text = _discharge.Discharge.VisitId.ToString();
                serviceLine.Text = _discharge.Discharge.ServiceLine;
                // {0:d} formats the visit date using the current culture's short date pattern.
                visitDate.Text = String.Format("{0:d}", _discharge.Discharge.VisitDate);

                // A null doctor name shows as empty text; a name that is present is trimmed of
                // surrounding spaces.
                if (_discharge.Discharge.DoctorFullName != null)
                {
                    provider.Text = _discharge.Discharge.DoctorFullName.Trim();
                }
                else
                {
                    provider.Text = "";
                }

                // For a null order list, ?. makes the count null and null > 0 is false, so the
                // section is hidden; a list with one order gives 1 > 0 and the section is shown.
                ShowDiagnosticOrders(_discharge.Discharge.DiagnosticOrders?.Count > 0);
            }
            else
            {
                patientName.Text = string.Empty;
                diagnosis.Text = string.Empty;
                visitNumber.Text = string.Empty;
                serviceLine.Text = string.Empty;
                visitDate.Text = string.Empty;
                provider.Text = string.Empty;
            }
        }
       
        //Event Handlers
        private void SetupNavigation()
        {
            FindViewById<Button>(Resource.Id.btnViewPatientInfo).Click += OnPatientInstructionsClicked;
            FindViewById<Button>(Resource.Id.btnOpenWorkSchoolNote).Click += OnWorkSchoolNoteClicked;
            FindViewById<Button>(Resource.Id.btnViewPrescriptions).Click += OnPrescriptionsClicked;
            FindViewById<Button>(Resource.Id.btnOpenEvisitRecord).Click += OnEvisitRecord;
            // The pharmacy handler takes no event arguments, so a lambda adapts it to the Click
            // signature.
            FindViewById<Button>(Resource.Id.btViewPharmacy).Click += (sender, e) => OnPharmacyClicked();
            FindViewById<Button>(Resource.Id.btOpenReceipt).Click += OnReceiptClicked;
            // The diagnostic order views are kept in fields so that ShowDiagnosticOrders can
            // toggle them after each load.
            rlDiagnosticOrdrers = FindViewById<RelativeLayout>(Resource.Id.rlDiagnosticOrders);
            ivDiagnosticOrdersDivider = FindViewById<ImageView>(Resource.Id.ivDiagnosticOrdersDivider);
            btnDiagnosticOrdrers = FindViewById<Button>(Resource.Id.btnDiagnosticOrders);
            btnDiagnosticOrdrers.Click += OnDiagnosticOrdrersClicked;
        }

        /// <summary>
        /// Sends the release-form request for the given email; an empty email does nothing, and a
        /// missing visit id only logs a warning.
        /// </summary>
        async private Task SendMedicalReleaseForm(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                if (_visitIdEncrypted == null)
                {
                    Logger.Instance.Warn("Cannot send medical release form because there is no visit id");
                    return;
                }

                string title = GetString(Resource.String.alert_title_request_medical_release_form);
                string msg = GetString(Resource.String.message_request_medical_release_form);

                ServiceResponse serviceResponse;
                // The progress view is disposed as soon as the await completes, before the result
                // alert is shown.
                using (new ProgressView(this, title, msg))  
                {
                    serviceResponse = await new Visit().RequestMedicalReleaseForm(_visitIdEncrypted, email);
                }
            
                if (serviceResponse.Successful)
                {
                    Logger.Instance.Info("Medical release request form successfully sent.");
                    MessageAlert.ShowAlertOk(this, Resource.String.thanks_title, Resource.String.discharge_medical_release_thanks);
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.find_pharmacy_failed, serviceResponse.Messages);
                }
            }            
        }

        private void OnEvisitRecord(Object sender, EventArgs e)
        {
            try
            {
                // The callback given to the progress view disposes pv and sets it to null, and the
                // worker's null check below then skips a second dispose.
                pv = new Mobile.Android.UIUtilities.ProgressView(this, this.Resources.GetString(Resource.String.alert_wait_download_title), this.Resources.GetString(Resource.String.text_PdfPleaseWait),
                            () =>
                            {
                                pv.Dispose();
                                pv = null;
                            });
                // The catch below covers only the code that runs on this thread up to queuing; the
                // download in the callback runs later on a pool thread.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(stateInfo =>
                {
                    // The chart is saved under a fixed file name in the documents folder.
                    File file = new File(FileUtil.GetDorvoraDocumentsDir(this), FileUtil.EVISIT_CHART_FILENAME);
                    FileUtil.DownloadFile(Mobile.SAL.Common.ServiceConfiguration.GetChartPdf(_visitIdEncrypted), file);
                    if (pv != null)
                    {
                        pv.Dispose();
                        pv = null;
                    }
                    // The viewer is launched from the worker thread once the download call has
                    // returned.
                    FileUtil.LaunchActivityToViewFile(this, file);
                })); //download file on a worker thread so we do not block the UI
            }
            catch (IOException ioe)
            {
                Logger.Instance.Error("Error creating file", ioe);
                if (pv != null)
                {
                    pv.Dispose();
                    pv = null;
                }
                string message = GetString(Resource.String.Unable_To_Open_File);
                Alert alert = new Alert(this, message);
                alert.Show();
            }
        }

        private void OnReceiptClicked(object sender, EventArgs e)
        {
            // The first tap fetches and caches the receipt and then opens it; later taps open the
            // cached copy.
            if(_receipt == null)
            {
                RunOnUiThread(async () => await GetReceipt());
            }
            else
            {
                OpenReceipt();
            }
        }

        private void OnDiagnosticOrdrersClicked(object sender, EventArgs e)
        {
            // A single order that has an order URL but no result yet is opened directly instead of
            // through a dialog with one row.
            if (_discharge.Discharge.DiagnosticOrders?.Count == 1
                && _discharge.Discharge.DiagnosticOrders[0].DiagnosticOrderUrl != null
                && !_discharge.Discharge.DiagnosticOrders[0].IsDiagnosticResultAvailable)
            {
                // Clearing the result URL makes CreateDiagnosticOrderTitleString word the title as
                // an order rather than a result; this changes the cached order itself.
                _discharge.Discharge.DiagnosticOrders[0].DiagnosticResultUrl = null;
                ShowDiagnosticOrderPdf(CreateDiagnosticOrderTitleString(_discharge.Discharge.DiagnosticOrders[0]), _discharge.Discharge.DiagnosticOrders[0].DiagnosticOrderUrl);
            }
            else
            {
                CreateDiagnosticOrdersDialog();
            }
        }

        private void CreateDiagnosticOrdersDialog()
        {
            // The dialog gets a flattened list in which each entry carries exactly one of the two
            // URLs.
            DiagnosticOrderDialogFragment diagnosticOrderDialogFragment = DiagnosticOrderDialogFragment.newInstance();
            diagnosticOrderDialogFragment._diagnosticOrders = CreateDiagnosticOrderListForDialog();
            diagnosticOrderDialogFragment._dialogTitle = GetString(Resource.String.DiagnosticOrderDialogTitle);
            diagnosticOrderDialogFragment.Show(this.SupportFragmentManager, "DiagnosticOrderDialogFragment");
            // A selected entry opens its order URL, or its result URL when the order URL is empty,
            // which matches the single URL each dialog entry holds.
            diagnosticOrderDialogFragment.orderSelected += (sender, e) =>
                ShowDiagnosticOrderPdf(CreateDiagnosticOrderTitleString(e), string.IsNullOrEmpty(e.DiagnosticOrderUrl) ? e.DiagnosticResultUrl : e.DiagnosticOrderUrl);
        }

        /// <summary>
        /// Each order adds a row for its order PDF when it has an order URL, and a row for its
        /// result PDF when it has a result URL and the result is marked available. For example, two
        /// orders, the first with both URLs and an available result and the second with only an
        /// order URL, give three rows.
        /// </summary>
        private List<DiagnosticOrder> CreateDiagnosticOrderListForDialog()
        {
            List<DiagnosticOrder> diagnosticOrderList = new List<DiagnosticOrder>();
            foreach (DiagnosticOrder diagnosticOrder in _discharge.Discharge.DiagnosticOrders)
            {
                if(!string.IsNullOrEmpty(diagnosticOrder.DiagnosticOrderUrl))
                {
                    // The copy keeps only the order URL, so its title reads as an order and a
                    // click opens this URL.
                    diagnosticOrderList.Add(new DiagnosticOrder {
                        OrderId = diagnosticOrder.OrderId,
                        SubmittedDate = diagnosticOrder.SubmittedDate,
                        Type = diagnosticOrder.Type,
                        DiagnosticOrderUrl = diagnosticOrder.DiagnosticOrderUrl
                    });
                }
                // A result URL is listed only when IsDiagnosticResultAvailable is true.
                if(!string.IsNullOrEmpty(diagnosticOrder.DiagnosticResultUrl) && diagnosticOrder.IsDiagnosticResultAvailable)
                {
                    diagnosticOrderList.Add(new DiagnosticOrder
                    {
                        OrderId = diagnosticOrder.OrderId,
                        SubmittedDate = diagnosticOrder.SubmittedDate,
                        Type = diagnosticOrder.Type,
                        DiagnosticResultUrl = diagnosticOrder.DiagnosticResultUrl
                    });
                }
            }

            return diagnosticOrderList;
        }

        private string CreateDiagnosticOrderTitleString(DiagnosticOrder diagnosticOrder)
        {
            // Any type other than Lab gets the radiology wording.
            string diagnosticOrderType = (diagnosticOrder.Type == DiagnosticOrderTypes.Lab) ? LocalizationExtensions.t(Localize.TextLab, this) : LocalizationExtensions.t(Localize.TextRadiology, this);
            string diagnosticOrderOrResult = LocalizationExtensions.t(Localize.TextOrder, this);

            // Whether a result URL is present, not the order URL, decides between the result and
            // order wording.
            if(!string.IsNullOrEmpty(diagnosticOrder.DiagnosticResultUrl))
            {
                diagnosticOrderOrResult = LocalizationExtensions.t(Localize.TextResult, this);
            }

            // Example: a lab entry holding only a result URL gives the localized lab text, the
            // result text and the submitted date converted to local time in short date form, all
            // joined by single spaces.
            return diagnosticOrderType + " " + diagnosticOrderOrResult + " " + diagnosticOrder.SubmittedDate.ToLocalTime().ToShortDateString();
        }

        /// <summary>
        /// Downloads the URL to the fixed diagnostic-order file on a worker thread and then opens
        /// it in a viewer, disposing any progress view still held in pv on the way.
        /// </summary>
        private void ShowDiagnosticOrderPdf(string title, string url)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((object stateInfo) =>
            {
                File file = new File(FileUtil.GetDorvoraDocumentsDir(this), FileUtil.EVISIT_DIAGNOSTIC_ORDER_FILENAME);
                FileUtil.DownloadFile(url, file);
                if (pv != null)
                {
                    pv.Dispose();
                    pv = null;
                }
                FileUtil.LaunchActivityToViewFile(this, file);
            })); //download file on a worker thread so we do not block the UI
        }

        private void OnPharmacyClicked()
        {
            try
            {
                // When there is no discharge or no pharmacy, the message text comes from
                // CodeMessageManager by key instead of from a resource string.
                if (_discharge == null || _discharge.Pharmacy == null)
                {
                    CodeMessageManager thisCM = new CodeMessageManager();
                    string message = thisCM.GetDisplayText("evisit_discharge_no_pharmacy_for_visit");

                    Alert alert = new Alert(this, message);
                    alert.Show();
                }
                else
                {
                    string title = GetString(Resource.String.alert_wait_pharmacy_title);
                    string msg = GetString(Resource.String.text_PharmacyPleaseWait);

                    // The progress view is disposed when StartActivity returns, and StartActivity
                    // does not wait for the new screen.
                    using (new ProgressView(this, title, msg))
                    {
                        GeoLocatedPharmacy p = new GeoLocatedPharmacy();
                        p.Pharmacy = _discharge.Pharmacy;
                        // The coordinates are parsed with the invariant culture, so a value such
                        // as 40.5 reads the same on devices whose locale uses a decimal comma; a
                        // value that is not a number throws and reaches the catch below, which
                        // only logs.
                        p.GeoLocation = new GeoLocation { Latitude = float.Parse(_discharge.Pharmacy.Latitude, System.Globalization.CultureInfo.InvariantCulture), Longitude = float.Parse(_discharge.Pharmacy.Longitude, System.Globalization.CultureInfo.InvariantCulture) };

                        Intent intent = new Intent(ApplicationContext, typeof(DischargePharmacyActivity));
                        // Both objects are passed as JSON strings in extras for
                        // DischargePharmacyActivity.
                        intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_GEOLOCATED_PHARMACY, JsonConvert.SerializeObject(p));
                        intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_PHARMACY_TRACKING_RECORDS, JsonConvert.SerializeObject(_discharge.VisitTracking.Pharmacy));
                        StartActivity(intent);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to open pharmacy");
            }
        }

        private void OnPrescriptionsClicked(Object sender, EventArgs e)
        {
            try
            {
                Intent intent = new Intent(ApplicationContext, typeof(DischargePrescriptionsActivity));
                // If the discharge has not loaded yet, dereferencing it throws here and the catch
                // only logs, so the tap shows nothing.
                intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_PATIENT_DISCHARGE_PRESCRIPTIONS, JsonConvert.SerializeObject(_discharge.Discharge.Prescriptions));
                intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_PRESCRIPTIONS_TRACKING_RECORDS, JsonConvert.SerializeObject(_discharge.VisitTracking.Prescriptions));
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to open discharge prescriptions activity");
            }
        }

        private void OnWorkSchoolNoteClicked(object sender, EventArgs e)
        {
            try
            {
                // Every link of the chain is checked, so a missing note shows the not-found alert
                // rather than throwing.
                if (_discharge == null || _discharge.DischargeReleaseNote == null || _discharge.DischargeReleaseNote.Pdf == null)
                {
                    MessageAlert.ShowAlertOk(this, GetString(Resource.String.DischargeReleaseNotFound_Title), GetString(Resource.String.DischargeReleaseNotFound_Description));
                    Logger.Instance.Warn("Unable to create pdf for excuse note.  Discharge information is missing.");
                    return;
                }

                // The note's PDF bytes are written under a fixed file name, replacing any earlier
                // copy, before the file is opened.
                File file = SavePdfDeviceFile(_discharge.DischargeReleaseNote.Pdf, FileUtil.EVISIT_DISCHARGE_NOTE_FILENAME);

                FileUtil.LaunchActivityToViewFile(this, file);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Unable to open pdf");
                string message = GetString(Resource.String.Unable_To_Open_PDF_File);
                Alert alert = new Alert(this, message);
                alert.Show();
            }
        }

        private void OnPatientInstructionsClicked(object sender, EventArgs e)
        {
            try
            {
                Intent intent = new Intent(ApplicationContext, typeof(DischargeInfoActivity));
                // The whole discharge is passed as JSON; a null discharge serializes to a JSON
                // null, which DischargeInfoActivity treats as nothing to show.
                intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_PATIENT_DISCHARGE, JsonConvert.SerializeObject(_discharge));
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to open discharge info");
            }
        }


        /// <summary>
        /// Fetches the discharge for the current visit id; on success it caches the discharge,
        /// redraws the fields and may prompt for a survey. An empty visit id or a null response
        /// does nothing visible, and exceptions are only logged.
        /// </summary>
        async public Task GetDischarge()
        {
            try
            {
                if (!string.IsNullOrEmpty(_visitIdEncrypted))
                {
                    string title = global::Android.App.Application.Context.ApplicationContext.GetString(Resource.String.Discharge);
                    string msg = global::Android.App.Application.Context.ApplicationContext.GetString(Resource.String.text_ExamRoomPleaseWait);

                    ServiceResponse serviceResponse = null;
                    Visit visit = new Visit();
                    using (new ProgressView(this, title, msg))
                    {
                        // The progress view closes when the await finishes, before the fields are
                        // filled.
                        serviceResponse = await visit.GetDischarge(_visitIdEncrypted);
                    }

                    if(serviceResponse != null)
                    {
                        if (serviceResponse.Successful)
                        {

                            // Caching the discharge here is what stops OnResume from fetching it
                            // again.
                            _discharge = visit.PatientDischarge;
                            FillVisitFields();

                            // OnShowSurvey is passed to the yes/no prompt as its callback, while
                            // SurveyIssued is reported right away on a worker thread, without
                            // waiting for the user's answer.
                            if (visit.PatientDischarge.Discharge.PromptForSurvey)
                            {
                                MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.doctor_would_like_your_feedback_title), string.Format(GetString(Resource.String.doctor_would_like_your_feedback_content), GetString(Resource.String.text_app_name)), OnShowSurvey);
                                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((object o) => {
                                    Visit.SurveyIssued(_visitIdEncrypted);
                                })); //call survey issued on a worker thread so we do not block the UI
                            }
                        }
                        else
                        {
                            Logger.Instance.Debug("Failed to retrieve discharge instructions");
                            MessageAlert.ShowAlertOKForErrorCode(this, Localize.GenericFailureCopy, serviceResponse.Messages);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to discharge activity");
            }
        }

        private void OnShowSurvey()
        {
            Intent intent = new Intent(ApplicationContext, typeof(WebViewActivity));
            intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_WEBVIEW_TITLE, GetString(Resource.String.survey));
            // Reads SurveyUrl from the cached discharge, which is set before the prompt appears.
            intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL, _discharge.Discharge.SurveyUrl);
            StartActivity(intent);
        }

        private void ShowDiagnosticOrders(bool shown)
        {
            // The divider is toggled together with the section, so no stray line remains when the
            // section is hidden.
            rlDiagnosticOrdrers.Visibility = shown ? ViewStates.Visible : ViewStates.Gone;
            ivDiagnosticOrdersDivider.Visibility = shown ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OpenReceipt()
        {
            try
            {
                // A missing receipt or PDF is only logged, so the user sees nothing.
                if (_receipt == null || _receipt.Pdf == null)
                {
                    Logger.Instance.Warn("There is no receipt to open.");
                }
                else
                {
                    // The receipt bytes are written under a fixed file name and replace any
                    // earlier copy.
                    File file = SavePdfDeviceFile(_receipt.Pdf, FileUtil.EVISIT_RECIEPT_FILENAME);
                    FileUtil.LaunchActivityToViewFile(this, file);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Unable to open receipt pdf");
                string message = GetString(Resource.String.Text_UnableToOpenReceipt);
                Alert alert = new Alert(this, message);
                alert.Show();
            }
        }

        async private Task GetReceipt()
        {
            try
            {
                // A null visit id stops the method before any service call.
                if (_visitIdEncrypted == null)
                {
                    Logger.Instance.Warn("Cannot open receipt because there is no visit id");
                    return;
                }

                string title = GetString(Resource.String.receipt);
                string msg = GetString(Resource.String.text_ExamRoomPleaseWait);

                ServiceResponse serviceResponse;
                Visit visit = new Visit();
                using (new ProgressView(this, title, msg))
                {
                    serviceResponse = await visit.GetReceipt(_visitIdEncrypted);
                }

                if (serviceResponse.Successful)
                {
                    // The receipt is stored before it is opened, so a failed open still leaves it
                    // cached for the next tap.
                    _receipt = visit.Receipt;
                    OpenReceipt();
                }
                else
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Localize.GenericFailureCopy, serviceResponse.Messages);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to open receipt");
            }
        }

        /// <summary>
        /// Writes the bytes to the named file in the documents folder and returns that file, or
        /// returns null when pdf is null or the write fails; a failed write is logged.
        /// </summary>
        private File SavePdfDeviceFile(byte[] pdf, string fileName)
        {
            try
            {
                if (pdf != null)
                {
                    File file = new File(FileUtil.GetDorvoraDocumentsDir(this), fileName);

                    // FileMode.Create truncates any existing file of that name, so the file holds
                    // only the new bytes; ReadWrite sharing lets others open the file while it is
                    // being written.
                    using (var fs = new System.IO.FileStream(file.Path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    {
                        fs.Write(pdf, 0, pdf.Length);
                    }
                    return file;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to save pdf to device.");
            }
            return null;
        }
    }
}
