/*
 * Keeps the app's documents folder under the private files directory and handles the files in it.
 * PDFs are downloaded into it, opened in an external viewer through a FileProvider URI, and
 * deleted in bulk. Camera capture intents write photos there too. Both URI helpers use the package
 * name plus ".fileprovider" as the authority, which must match a FileProvider registered for the
 * app. One HttpClient with a 60-second timeout serves all downloads.
 */
using System;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Widget;
using AndroidX.Core.Content;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // The app's documents folder: photos taken with the camera and the visit PDFs (chart, orders, notes, receipts).
    public static class FileUtil
    {
        public const string EVISIT_CHART_FILENAME = "EVisitChart.pdf";
        public const string EVISIT_DIAGNOSTIC_ORDER_FILENAME = "EVisitDiagnosticOrder.pdf";
        public const string EVISIT_DISCHARGE_NOTE_FILENAME = "EVisitDischargeNote.pdf";
        public const string EVISIT_RECIEPT_FILENAME = "EVisitReceipt.pdf";
        private const string DOCUMENTS_FOLDER = "DorvoraDocuments";

        /// <summary>
        /// Shared across calls; the timeout bounds each whole request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public static Java.IO.File GetDorvoraDocumentsDir(Context context)
        {
            var dir = new Java.IO.File(context.FilesDir, DOCUMENTS_FOLDER);
            // Created on first use, so callers can write into the returned folder directly; a
            // failed Mkdirs is not reported here.
            if (!dir.Exists())
            {
                dir.Mkdirs();
            }
            return dir;
        }

        // PDFs hold patient information: removed when the user signs in or out.
        public static void DeleteDorvoraPDFs(Context context)
        {
            try
            {
                var files = GetDorvoraDocumentsDir(context).ListFiles();
                // ListFiles gives null when the folder can't be listed.
                if (files == null)
                {
                    return;
                }
                foreach (var file in files)
                {
                    // Only PDFs are removed; camera photos in the same folder stay.
                    if (file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to delete the downloaded PDFs");
            }
        }

        public static Intent CreateImageCaptureIntent(Context context, Java.IO.File file)
        {
            // The content URI lets the camera app write into a private file, and the write and
            // read grants on the intent extend to that URI.
            var uri = FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);
            var intent = new Intent(MediaStore.ActionImageCapture);
            intent.PutExtra(MediaStore.ExtraOutput, uri);
            intent.AddFlags(ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
            return intent;
        }

        // Runs on a worker thread: fetches the URL with the signed-in user's credentials into the file.
        public static void DownloadFile(string url, Java.IO.File file)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The signed-in user's name and password are attached through ServiceBase.Authorize
            // before the request is sent.
            Mobile.SAL.Common.ServiceAccess.ServiceBase.Authorize(request, User.Instance.UserName, User.Instance.Password);
            // Send blocks until the response arrives, and a non-success status throws before any
            // file is created.
            using (var response = _http.Send(request))
            {
                response.EnsureSuccessStatusCode();
                using (var input = response.Content.ReadAsStream())
                using (var output = System.IO.File.Create(file.AbsolutePath))
                {
                    input.CopyTo(output);
                }
            }
        }

        public static void LaunchActivityToViewFile(Activity activity, Java.IO.File file)
        {
            // A missing file is logged and ignored instead of opening an empty viewer.
            if (file == null || !file.Exists())
            {
                Logger.Instance.Warn("No file to view");
                return;
            }
            var uri = FileProvider.GetUriForFile(activity, activity.PackageName + ".fileprovider", file);
            var intent = new Intent(Intent.ActionView);
            // Anything not ending in .pdf is offered to viewers as an image.
            intent.SetDataAndType(uri, file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "image/*");
            // NoHistory keeps the viewer out of the back stack once the user leaves it.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NoHistory);
            // The intent is built on the caller's thread but started on the UI thread, so this can
            // be called from a download worker.
            activity.RunOnUiThread(() =>
            {
                try
                {
                    // When no installed app can open the type, starting the activity throws; the
                    // user gets a toast instead of a crash.
                    activity.StartActivity(intent);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e, "No viewer for " + file.Name);
                    Toast.MakeText(activity, Resource.String.infra_no_pdf_viewer, ToastLength.Long).Show();
                }
            });
        }
    }
}
