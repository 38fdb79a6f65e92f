/*
 * Shows visit photos in a RecyclerView as square tiles, optionally headed by an add photo tile,
 * and raises ItemClick with the tapped tile's image file name. When addPhoto is set, an empty
 * PatientVisitImage is inserted at index 0 of the given list, and OnBindViewHolder treats position
 * 0 as the add tile. Other tiles load their image from the base URI joined with the file name,
 * with a spinner shown until the load succeeds. Taps go from the row view to ItemViewHolder, which
 * passes the file name stored at bind time to the adapter's ItemClick handlers.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Transformations;
using FFImageLoading.Views;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    public class VisitAddPhotosAdapter : RecyclerView.Adapter
    {
        Activity _context;
        List<PatientVisitImage> _photoFileNames;
        string _uri;
        /// <summary>
        /// Edge length in pixels, used for both the width and the height of every tile.
        /// </summary>
        int _imageParams;
        bool _addPhoto;

        public event EventHandler<string> ItemClick;

        public VisitAddPhotosAdapter(Activity context, string uri, List<PatientVisitImage> photoFileNames, int imageParams, bool addPhoto)
            : base()
        {
            _context = context;
            _uri = uri;
            _photoFileNames = photoFileNames;
            _imageParams = imageParams;
            _addPhoto = addPhoto;
            // The placeholder is inserted into the caller's list itself, so that list grows by one
            // and every real photo moves up one index.
            if (addPhoto)
            {
                _photoFileNames.Insert(0, new PatientVisitImage());
            }
        }

        /// <summary>
        /// Replaces the source the same way the constructor does, again inserting a placeholder
        /// into the passed list when addPhoto is true; the caller then issues a notify call.
        /// </summary>
        public void SetItems(string uri, List<PatientVisitImage> photoFileNames, bool addPhoto)
        {
            _uri = uri;
            _photoFileNames = photoFileNames;
            _addPhoto = addPhoto;
            if (addPhoto) {
                _photoFileNames.Insert(0, new PatientVisitImage());
            }
        }

        public override int ItemCount
        {
            get { return _photoFileNames.Count; }
        }

        void LoadPicture(string fileName, ProgressBar progressBar, ImageViewAsync imageView)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                progressBar.Visibility = ViewStates.Visible;
                // The file name is appended to the base URI after a slash, so a base of "base" and
                // a file name of "a.jpg" give "base/a.jpg".
                var imageUrl = _uri + "/" + fileName;
                ImageService.Instance.LoadUrl(imageUrl)
                    .Success(() => {
                        // The success callback is posted to the UI thread before the spinner is
                        // touched.
                        _context.RunOnUiThread(() => {
                            progressBar.Visibility = ViewStates.Invisible;
                        });
                    })
                    .DownSample(width: imageView.Width)
                    .WithCache(CacheType.None)
                    .Into(imageView);
            }
            else
            {
                progressBar.Visibility = ViewStates.Invisible;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ItemViewHolder viewHolder = holder as ItemViewHolder;

            // Every tile is forced square at _imageParams on each bind.
            viewHolder._rlImage.LayoutParameters.Width = _imageParams;
            viewHolder._rlImage.LayoutParameters.Height = _imageParams;


            // Position 0 is the add tile only while addPhoto is set; otherwise position 0 is an
            // ordinary photo.
            if (_addPhoto && position == 0)
            {
                viewHolder._rlImage.SetBackgroundColor(_context, Resource.Color.grey_button_theme);
                viewHolder._buttonAddPhoto.Visibility = ViewStates.Visible;
                viewHolder._imgPhoto.Visibility = ViewStates.Invisible;
                // A tap on the add tile reports whatever file name the placeholder carries.
                viewHolder._imageFileName = this._photoFileNames[position].ImageFileName;
            }
            else
            {
                // The add button is hidden and the photo shown, undoing the add tile state a
                // reused holder may carry.
                viewHolder._buttonAddPhoto.Visibility = ViewStates.Invisible;
                viewHolder._imgPhoto.LayoutParameters.Width = _imageParams;
                viewHolder._imgPhoto.LayoutParameters.Height = _imageParams;
                var fileName = this._photoFileNames[position].ImageFileName;
                viewHolder._imageFileName = fileName;
                viewHolder._imgPhoto.Visibility = ViewStates.Visible;
                this.LoadPicture(fileName, viewHolder._spinner, viewHolder._imgPhoto);
            }

            viewHolder.SetupClickHandlers();

            // This attaches the adapter's current ItemClick handlers to the holder, so the row
            // view is the sender, and handlers added after a bind reach that row only on its next
            // bind.
            viewHolder.ItemClick -= this.ItemClick;
            viewHolder.ItemClick += this.ItemClick;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.layout_visit_add_photo, parent, false);

            return new ItemViewHolder(itemView);
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<string> ItemClick;
            public RelativeLayout _rlImage { get; set; }
            public ImageViewAsync _imgPhoto { get; set; }
            public ProgressBar _spinner { get; set; }

            public ImageView _buttonAddPhoto { get; set; }            

            /// <summary>
            /// Set on every bind so that a tap reports the file of the tile the reused holder now
            /// shows.
            /// </summary>
            public string _imageFileName;

            public ItemViewHolder(View itemView)
                : base(itemView)
            {
                // Locate and cache view references:
                this._rlImage = itemView.FindViewById<RelativeLayout>(Resource.Id.rlVisitPhoto);
                this._imgPhoto = itemView.FindViewById<ImageViewAsync>(Resource.Id.imgVisitPhoto);
                this._spinner = itemView.FindViewById<ProgressBar>(Resource.Id.spinnerVisitPhoto);
                this._buttonAddPhoto = itemView.FindViewById<ImageView>(Resource.Id.imgAddPhoto);
            }

            public void SetupClickHandlers()
            {
                this.ItemView.Click -= this.HandleItemClick;
                this.ItemView.Click += this.HandleItemClick;
            }

            private void HandleItemClick(object sender, EventArgs e)
            {
                if (ItemClick != null)
                {
                    ItemClick(sender, this._imageFileName);
                }
            }
        }
    }
}
