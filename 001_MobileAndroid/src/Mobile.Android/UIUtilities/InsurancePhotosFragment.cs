/*
 * Holds the front and back insurance card photo views, lets the user fill either side from the
 * gallery or the camera, and checks that the photos present match whether photos are required.
 * TakePhoto records the side in _cardSideToAddImage and shows a choice dialog.
 * OnImageUploadTypeSelected starts a picker or camera activity, and OnActivityResult turns the
 * returned file into a Uri that SetImageUri loads into the recorded side. Initialize writes into
 * views created in OnCreateView, so it must run after them. ValidateInsurancePhotos sets the error
 * indicator, and clicking it shows the stored title and message.
 */
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Views;
using Mobile.Android.CutomUI;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using System;
using System.IO;
using AndroidX.Fragment.App;
using AndroidX.Core.App;
using Xamarin.Media;

namespace Mobile.Android
{
    public class InsurancePhotosFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Request codes that OnActivityResult uses to tell a gallery pick from a camera capture.
        /// </summary>
        private const int SELECT_PHOTO_FROM_GALLERY = 1;
        private const int TAKE_PHOTO_WITH_CAMERA = 2;

        private enum InsuranceCardSide
        {
            Front,
            Back
        }

        /// <summary>
        /// Photos count as required until Initialize sets this flag.
        /// </summary>
        private bool _insurancePhotosRequired = true;
        /// <summary>
        /// Side chosen in TakePhoto, kept while the external picker or camera runs and cleared once
        /// SetImageUri has loaded an image; null means no add is pending.
        /// </summary>
        private InsuranceCardSide? _cardSideToAddImage;

        private TextView _tvInsurancePhotos;
        private InsurancePhotoView _insuranceFrontPhotoView;
        private InsurancePhotoView _insuranceBackPhotoView;
        private ErrorView _evValidationError;

        /// <summary>
        /// File the camera writes to; OnActivityResult reads it back for TAKE_PHOTO_WITH_CAMERA.
        /// </summary>
        private Java.IO.File _addPhotoFile;

        private string _insuranceId;

        /// <summary>
        /// The outcome and alert text of the last validation, shown when the error indicator is
        /// clicked.
        /// </summary>
        private bool _isValid;
        private string _validationTitle;
        private string _validationMessage;

        /// <summary>
        /// True when either side's view reports a changed photo.
        /// </summary>
        public bool InsuranceImagesUpdated => _insuranceFrontPhotoView.PhotoUpdated || _insuranceBackPhotoView.PhotoUpdated;
        public bool FrontPhotoExists => _insuranceFrontPhotoView.PhotoExists;
        public bool BackPhotoExists => _insuranceBackPhotoView.PhotoExists;
        /// <summary>
        /// The null-conditional access returns null before OnCreateView has created the views.
        /// </summary>
        public string FrontImageData => _insuranceFrontPhotoView?.Base64Data;
        public string BackImageData => _insuranceBackPhotoView?.Base64Data;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Clears the image loader's in-memory cache when the fragment is created.
            ImageService.Instance.InvalidateMemoryCache();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The layout is inflated with no parent, so the container's layout params are not
            // applied; the returned view is attached by the fragment framework.
            View view = inflater.Inflate(Resource.Layout.AddInsuranceActivity, null, false);

            _insuranceFrontPhotoView = view.FindViewById<InsurancePhotoView>(Resource.Id.photoViewFrontSide);
            _insuranceBackPhotoView = view.FindViewById<InsurancePhotoView>(Resource.Id.photoViewBackSide);
            _tvInsurancePhotos = view.FindViewById<TextView>(Resource.Id.textViewInsurancePhotos);
            _evValidationError = view.FindViewById<ErrorView>(Resource.Id.validationError);

            _tvInsurancePhotos.Text = Localize.TextInsuranceCardPhotos.t(Context);
            _insuranceFrontPhotoView.Title = Localize.TitleInsurancePhotoFrontSide.t(Context);
            _insuranceBackPhotoView.Title = Localize.TitleInsurancePhotoBackSide.t(Context);

            _evValidationError.OnErrorClicked += OnValidationErrorClicked;
            // Each add button fixes its side in the lambda, so the shared TakePhoto knows which
            // view to fill.
            _insuranceFrontPhotoView.OnAddPhotoClicked += (sender, e) => TakePhoto(InsuranceCardSide.Front);
            _insuranceBackPhotoView.OnAddPhotoClicked += (sender, e) => TakePhoto(InsuranceCardSide.Back);
            // Both views share PhotoClicked, which finds the clicked view from sender.
            _insuranceFrontPhotoView.OnPhotoClicked += PhotoClicked;
            _insuranceBackPhotoView.OnPhotoClicked += PhotoClicked;

            return view;
        }

        public void Initialize(string insuranceId, string frontPhotoUrl, string backPhotoUrl, bool photosRequired)
        {
            // Only a different insurance id reloads. Calling again with the same id keeps the
            // current photos, required flag and validation state, even if the URLs differ.
            if (_insuranceId != insuranceId)
            {
                _insuranceId = insuranceId;
                _insurancePhotosRequired = photosRequired;
                SetImageUrl(frontPhotoUrl, InsuranceCardSide.Front);
                SetImageUrl(backPhotoUrl, InsuranceCardSide.Back);
                ResetValidation();
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            try
            {
                base.OnActivityResult(requestCode, resultCode, data);

                // A cancelled result changes nothing and leaves _cardSideToAddImage set.
                if (resultCode == (int)Result.Ok)
                {
                    switch (requestCode)
                    {
                        case SELECT_PHOTO_FROM_GALLERY:
                            // The gallery result is resolved by waiting on the task, and its file
                            // path is wrapped into a file Uri.
                            var pickTask = data.GetMediaFileExtraAsync(base.Activity);
                            pickTask.Wait();
                            SetImageUri(global::Android.Net.Uri.FromFile(new Java.IO.File(pickTask.Result.Path)));
                            break;

                        case TAKE_PHOTO_WITH_CAMERA:
                            // The camera result is read from the file chosen in
                            // OnImageUploadTypeSelected; without that file reference nothing is
                            // loaded.
                            if (_addPhotoFile != null)
                            {
                                SetImageUri(global::Android.Net.Uri.FromFile(_addPhotoFile));
                            }
                            break;

                        default:
                            Logger.Instance.Warn($"AddInsuranceActivity::OnActivityResult - Unhandled requestCode = {requestCode}");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Crop image activity result failed");
            }
        }

        public bool ValidateInsurancePhotos()
        {
            if (_insurancePhotosRequired)
            {
                _isValid = FrontPhotoExists && BackPhotoExists;

                if (!_isValid)
                {
                    // When exactly one side is missing, the title names that side; when both are
                    // missing there is no title, only the message.
                    if (!FrontPhotoExists && BackPhotoExists)
                        _validationTitle = Localize.ErrorTitleInsuranceFrontPhotoIsMissing.t(Context);
                    else if (FrontPhotoExists && !BackPhotoExists)
                        _validationTitle = Localize.ErrorTitleInsuranceBackPhotoIsMissing.t(Context);
                    else
                        _validationTitle = null;

                    _validationMessage = Localize.ErrorMessageInsuranceRequiredPhotosEmpty.t(Context);
                }
            }
            else
            {
                // Optional photos are valid when both sides or neither are present. For example,
                // front only is invalid, and the title below reports the back as missing.
                _isValid = (FrontPhotoExists && BackPhotoExists) || (!FrontPhotoExists && !BackPhotoExists);

                if (!_isValid)
                {
                    if (!FrontPhotoExists)
                        _validationTitle = Localize.ErrorTitleInsuranceFrontPhotoIsMissing.t(Context);
                    else
                        _validationTitle = Localize.ErrorTitleInsuranceBackPhotoIsMissing.t(Context);

                    _validationMessage = Localize.ErrorMessageInsuranceOptionaPhotosPartiallyAdded.t(Context);
                }
            }

            // The indicator is updated after every validation, whether it passed or failed.
            UpdateValidationButtonVisibility();
            return _isValid;
        }

        public void ResetValidation()
        {
            // Marking valid hides the error indicator until the next validation.
            _isValid = true;
            _validationTitle = null;
            _validationMessage = null;
            UpdateValidationButtonVisibility();
        }

        private void OnValidationErrorClicked(object sender, EventArgs e)
        {
            // The title may be null when both required photos are missing; the message is always
            // set in that case.
            UIUtilities.MessageAlert.ShowAlertOk(base.Activity, _validationTitle, _validationMessage);
        }

        private void UpdateValidationButtonVisibility()
        {
            _evValidationError.IsError = !_isValid;
        }

        private void SetImageUrl(string imageUrl, InsuranceCardSide side)
        {
            var photoView = GetPhotoViewForSide(side);
            photoView.SetImageUrl(imageUrl);
        }

        private async void SetImageUri(global::Android.Net.Uri uri)
        {
            // With no recorded side, no add is pending and the Uri is ignored.
            if (_cardSideToAddImage.HasValue)
            {
                var photoView = GetPhotoViewForSide(_cardSideToAddImage.Value);

                try
                {
                    // The progress view is disposed when the using block ends, including when
                    // loading throws.
                    using (new UIUtilities.ProgressView(Activity, "Processing image"))
                    {
                        await photoView.SetImageUri(uri);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Set insurance image failed");
                    // On failure the side stays recorded and validation is not reset.
                    return;
                }

                _cardSideToAddImage = null;
                ResetValidation();
            }
        }

        private void RemoveInsurancePhoto(InsurancePhotoView photoView)
        {
            photoView.RemoveImage();
            // Removing a photo also clears any validation error on show.
            ResetValidation();
        }

        private InsurancePhotoView GetPhotoViewForSide(InsuranceCardSide side)
        {
            // Any side other than Front maps to the back view.
            return side == InsuranceCardSide.Front ? _insuranceFrontPhotoView : _insuranceBackPhotoView;
        }

        private void TakePhoto(InsuranceCardSide side)
        {
            // The side is recorded before the dialog, so the result handlers know which view to
            // fill.
            _cardSideToAddImage = side;

            try
            {
                string[] items = new string[] { Resources.GetString(Resource.String.TextSelectPhotofromGallery), Resources.GetString(Resource.String.TextTakePhotoWithCamera) };
                var alert = new UIUtilities.Alert(Activity, GetString(Resource.String.ActionSheetUploadPhotoTitle));
                // The OK button only closes the dialog; a choice is made by tapping an item.
                alert.SetPositiveButton(GetString(Resource.String.Ok), (Action)null);
                alert.SetItems(items, OnImageUploadTypeSelected);
                alert.Show();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Upload photo click failed");
            }
        }

        private void OnImageUploadTypeSelected(object sender, DialogClickEventArgs e)
        {
            try
            {
                var mediaPicker = new MediaPicker(Activity);

                // Which is the item index: 0 is the gallery and 1 the camera, matching the array
                // order in TakePhoto.
                if (e.Which == 0)
                {
                    var chooserIntent = mediaPicker.GetPickPhotoUI();
                    StartActivityForResult(chooserIntent, SELECT_PHOTO_FROM_GALLERY);
                }
                else if (e.Which == 1)
                {
                    // Without a camera only a warning is logged and the side stays recorded.
                    if (!mediaPicker.IsCameraAvailable)
                    {
                        Logger.Instance.Warn("No camera available");
                    }
                    else
                    {
                        // The file name includes the side, e.g. IMG_Front_insurance_card.jpg, so
                        // front and back captures use separate files.
                        _addPhotoFile = new Java.IO.File(FileUtil.GetDorvoraDocumentsDir(Activity), string.Format("IMG_{0}_insurance_card.jpg", _cardSideToAddImage.ToString()));
                        var cameraIntent = FileUtil.CreateImageCaptureIntent(Activity, _addPhotoFile);
                        StartActivityForResult(cameraIntent, TAKE_PHOTO_WITH_CAMERA);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Image upload type selected");
            }
        }

        private void PhotoClicked(object sender, EventArgs e)
        {
            var photoView = sender as InsurancePhotoView;

            if (photoView != null)
                OpenImageDialog(photoView);
        }

        /// <summary>
        /// Open a dialog for the image, with an option to delete the image.
        /// </summary>
        /// <param name="photoView">The insurance photo view that should be displayed</param>
        private void OpenImageDialog(InsurancePhotoView photoView)
        {
            var builder = new AlertDialog.Builder(new ContextThemeWrapper(Activity, Resource.Style.AlertDialogTheme));
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.TakePhoto, null);
            var dialogImage = dialogView.FindViewById<ImageViewAsync>(Resource.Id.takePhoto);
            var dialogSpinner = dialogView.FindViewById<ProgressBar>(Resource.Id.dialogSpinner);
            builder.SetView(dialogView);

            // A remote URL wins over a local Uri; the spinner stays visible until the loader
            // reports success.
            if (!String.IsNullOrWhiteSpace(photoView.PhotoUrl))
            {
                // Load URL into the photo
                dialogSpinner.Visibility = ViewStates.Visible;

                ImageService.Instance.LoadUrl(photoView.PhotoUrl)
                    .Success(() => Activity.RunOnUiThread(() =>
                    {
                        dialogSpinner.Visibility = ViewStates.Invisible;
                    }))
                    .WithCache(CacheType.Memory)
                    .Into(dialogImage);
            }
            // Set local image if available
            else if (photoView.PhotoUri != null)
            {
                // A local image is set directly, so the spinner is hidden at once.
                dialogImage.SetImageURI(photoView.PhotoUri);
                dialogSpinner.Visibility = ViewStates.Invisible;
            }
            else
            {
                dialogSpinner.Visibility = ViewStates.Invisible;
            }

            // Delete removes the image from that view and resets validation; OK only closes the
            // dialog.
            builder.SetNegativeButton(Resource.String.button_label_delete_photo, (a, b) => RemoveInsurancePhoto(photoView));
            builder.SetPositiveButton(Resource.String.ok, (sender, e) => { });
            builder.Create().Show();
        }
    }
}
