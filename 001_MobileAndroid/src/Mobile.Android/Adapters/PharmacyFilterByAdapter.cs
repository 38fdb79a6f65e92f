/*
 * Backs a list widget from a fixed list of PharmacyFilterByType values, each shown as its
 * _description text in a single line layout.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using static Mobile.SAL.Common.ServiceAccess.PharmacyService;

namespace Mobile.Android.Adapters
{
    public class PharmacyFilterByAdapter : BaseAdapter<PharmacyFilterByType>
    {
        readonly Activity _context;
        readonly List<PharmacyFilterByType> _items;

        public PharmacyFilterByAdapter(Activity context, List<PharmacyFilterByType> items) : base()
        {
            this._context = context;
            this._items = items;
        }

        public override PharmacyFilterByType this[int position]
        {
            get { return _items[position]; }
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// The position doubles as the item ID.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = _items[position];
            View view = convertView;
            // A recycled view is reused, and a new one is inflated without a parent only when none
            // is passed in.
            if (view == null)
            {
                view = _context.LayoutInflater.Inflate(Resource.Layout.spinner_dropdown_item, null);
            }
            // The title is set on every call, since a recycled view still holds the text of its
            // previous item.
            var textView = view.FindViewById<TextView>(Resource.Id.spinner_title);

            textView.Text = item._description;

            return view;
        }
    }
}
