/*
 * Backs a list widget of service lines in a two line layout. Unavailable lines appear greyed out
 * with their reason underneath, and available ones show only their name in black.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;

namespace Mobile.Android.Adapters
{
    public class ServiceLineListAdapter : BaseAdapter<ServiceLine>
    {
        readonly Activity _context;
        readonly List<ServiceLine> _items;

        public ServiceLineListAdapter(Activity context, List<ServiceLine> items) : base()
        {
            this._context = context;
            this._items = items;
        }

        public override ServiceLine this[int position]
        {
            get { return _items[position]; }
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = _items[position];
            View view = convertView;
            if (view == null)
            {
                // Inflated against parent without attaching to it, and skipped when a recycled
                // view is passed in.
                view = _context.LayoutInflater.Inflate(Resource.Layout.spinner_dropdown_item_two_line, parent, false);
            }
            var tvTitle = view.FindViewById<TextView>(Resource.Id.spinner_title);
            var tvReason = view.FindViewById<TextView>(Resource.Id.spinner_subtitle);

            // Both branches set the text color and the subtitle's visibility, because a recycled
            // view may still show the other state; for example, an unavailable item shows "Name
            // (<unavailable text>)" in grey with its reason below.
            if (!item.Available)
            {
                tvTitle.Text = string.Format("{0} ({1})", item.DisplayName, Localize.TextServiceLineUnavailable.t(_context));
                tvTitle.SetTextColor(Color.ParseColor("#878787"));
                tvReason.Text = item.UnavailableReason;
                tvReason.SetTextColor(Color.ParseColor("#878787"));
                tvReason.Visibility = ViewStates.Visible;
            }
            else
            {
                tvTitle.Text = item.DisplayName;
                tvTitle.SetTextColor(Color.Black);
                tvReason.Visibility = ViewStates.Gone;
            }

            return view;
        }
    }
}
