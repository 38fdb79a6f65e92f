/*
 * Shows one side of an insurance card in three child views built in code: a title, an
 * asynchronously loaded photo and an "add photo" button. Exactly one of the photo and the button
 * is visible, depending on PhotoExists. The photo comes from one of two sources. SetImageUrl shows
 * one already on the server and clears any local data. SetImageUri reads a local file and keeps
 * its bytes as base64 for upload. Both setters, and RemoveImage, leave exactly one source set, or
 * none. PhotoUpdated tells the screen whether anything changed since the server's photo was shown.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Views;

namespace Mobile.Android.CutomUI
{
    // One side of an insurance card: a title, the photo (from the server's URL or a new local file) and an "add photo" button.
    public class InsurancePhotoView : LinearLayout
    {
        private TextView _title;
        private ImageViewAsync _photo;
        private Button _addPhoto;

        public event EventHandler OnAddPhotoClicked;
        public event EventHandler OnPhotoClicked;

        public string PhotoUrl { get; private set; }
        public global::Android.Net.Uri PhotoUri { get; private set; }
        public string Base64Data { get; private set; }
        public bool PhotoUpdated { get; private set; }
        /// <summary>
        /// A photo counts as present when either source is set. Base64Data alone does not count.
        /// </summary>
        public bool PhotoExists => !string.IsNullOrWhiteSpace(PhotoUrl) || PhotoUri != null;

        public string Title
        {
            get => _title.Text;
            set => _title.Text = value;
        }

        protected InsurancePhotoView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public InsurancePhotoView(Context context, IAttributeSet attrs) : base(context, attrs) { Init(context); }

        private void Init(Context context)
        {
            Orientation = Orientation.Vertical;
            _title = new TextView(context);
            _photo = new ImageViewAsync(context) { Visibility = ViewStates.Gone };
            _addPhoto = new Button(context) { Text = context.GetString(Resource.String.infra_add_photo) };
            AddView(_title);
            AddView(_photo);
            AddView(_addPhoto);
            _addPhoto.Click += (sender, e) => OnAddPhotoClicked?.Invoke(this, EventArgs.Empty);
            _photo.Click += (sender, e) => OnPhotoClicked?.Invoke(this, EventArgs.Empty);
        }

        // The photo already on file for the insurance (none when the URL is empty).
        public void SetImageUrl(string imageUrl)
        {
            // A blank URL is stored as null, so PhotoExists stays false for whitespace-only
            // values.
            PhotoUrl = string.IsNullOrWhiteSpace(imageUrl) ? null : imageUrl;
            PhotoUri = null;
            Base64Data = null;
            // The server's own photo is not a change, so the flag resets each time a URL is shown.
            PhotoUpdated = false;
            if (PhotoUrl != null)
            {
                // FFImageLoading downloads and sets the image asynchronously. The view switches to
                // the photo state before the image arrives.
                ImageService.Instance.LoadUrl(PhotoUrl).Into(_photo);
            }
            else
            {
                _photo.SetImageDrawable(null);
            }
            ShowState();
        }

        // A new photo taken or picked on the device; its bytes are kept for the upload.
        public async Task SetImageUri(global::Android.Net.Uri uri)
        {
            string path = uri.Path;
            // The file is read on a worker thread. Nothing is changed until the bytes are in hand,
            // so a failed read leaves the previous photo and state untouched.
            byte[] bytes = await Task.Run(() => System.IO.File.ReadAllBytes(path));
            PhotoUri = uri;
            PhotoUrl = null;
            // Keeps the whole file as base64 for the upload, so a 300 KB photo becomes a string of
            // about 400 K characters.
            Base64Data = Convert.ToBase64String(bytes);
            PhotoUpdated = true;
            _photo.SetImageURI(uri);
            ShowState();
        }

        public void RemoveImage()
        {
            // Removing marks a change only if there was a photo, or an earlier change. Removing
            // from an empty view that had no change leaves the flag false.
            PhotoUpdated = PhotoExists || PhotoUpdated;
            PhotoUrl = null;
            PhotoUri = null;
            Base64Data = null;
            _photo.SetImageDrawable(null);
            ShowState();
        }

        private void ShowState()
        {
            // The photo and the button swap visibility, so the user sees either the picture or the
            // way to add one.
            _photo.Visibility = PhotoExists ? ViewStates.Visible : ViewStates.Gone;
            _addPhoto.Visibility = PhotoExists ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
