/*
 * Binds Provider objects to provider_item rows in the provider selection list. Recycled row views
 * are reused when offered. Profile pictures load asynchronously, cropped to a circle and cached in
 * memory. Each row's info button opens the provider details screen with that provider serialized
 * as JSON. SetList replaces the backing list, and the caller must call NotifyDataSetChanged
 * afterwards for the rows to redraw.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Transformations;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    //Adapter for the Doctor select page
    public class SelectProviderListAdapter : BaseAdapter<Provider>
    {
        private readonly Activity _context;
        /// <summary>
        /// Not readonly because SetList replaces it; the adapter keeps the caller's reference
        /// rather than a copy.
        /// </summary>
        private List<Provider> _items;

        public SelectProviderListAdapter(Activity context, List<Provider> items)
        {
            _context = context;
            _items = items;
        }

        public void SetList(List<Provider> items)
        {
            _items = items;
        }

        public override Provider this[int position]
        {
            get { return _items[position]; }
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the id, so ids refer to rows in the current list and change
            // when the list is filtered.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Provider item = _items[position];

            View view = convertView;

            // A recycled view is reused as is; only a missing one is inflated.
            if (view == null)
            {
                view = _context.LayoutInflater.Inflate(Resource.Layout.provider_item, null);
            }

            TextView tvProviderName = view.FindViewById<TextView>(Resource.Id.tvProvider);
            TextView tvSpecialties = view.FindViewById<TextView>(Resource.Id.tvSpecialties);
            FFImageLoading.Views.ImageViewAsync profilePicture = view.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.imageView1);
            ProgressBar pictureProgress = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            CutomUI.ProviderInfoButton btnInfo = view.FindViewById<CutomUI.ProviderInfoButton>(Resource.Id.btnInfo);
            // With the button not focusable, the row can still raise the list's ItemClick while
            // the button receives its own clicks.
            btnInfo.Focusable = false;
            btnInfo.FocusableInTouchMode = false;
            btnInfo.Clickable = true;

            tvProviderName.Text = item.DisplayNameLong;
            tvSpecialties.Text = item.SpecialtyNames;

            // The spinner shows while the image downloads; the success callback hides it on the UI
            // thread.
            if (!string.IsNullOrWhiteSpace(item.ProfilePictureUrl))
            {
                pictureProgress.Visibility = ViewStates.Visible;
                ImageService.Instance.LoadUrl(item.ProfilePictureUrl)
                .Success(() => {
                    _context.RunOnUiThread(() => pictureProgress.Visibility = ViewStates.Invisible);
                })
                .Transform(new CircleTransformation())
                .WithCache(FFImageLoading.Cache.CacheType.Memory)
                .Into(profilePicture);
            }
            else
            {
                // Clears the picture so a recycled row does not keep the previous provider's
                // image.
                profilePicture.SetImageDrawable(null);
                pictureProgress.Visibility = ViewStates.Invisible;
            }

            // Reassigned on every bind because a recycled button may have belonged to another row;
            // the click handler reads it only at click time.
            btnInfo.ProviderItem = item;
            // Removing before adding leaves a single handler on the button across repeated binds.
            btnInfo.Click -= InfoButtonClick;
            btnInfo.Click += InfoButtonClick;

            return view;
        }

        private void InfoButtonClick(object sender, System.EventArgs e)
        {
            // Only clicks from a provider info button are handled; the provider comes from the
            // button, not from a row position.
            if (sender is CutomUI.ProviderInfoButton btn)
            {
                Intent providerInfoActivity = new Intent(_context, typeof(DoctorOnCallActivity));
                providerInfoActivity.PutExtra(ApplicationSession.EXTRA_PROVIDER_INFO, Newtonsoft.Json.JsonConvert.SerializeObject(btn.ProviderItem));
                _context.StartActivity(providerInfoActivity);
            }
        }
    }
}
