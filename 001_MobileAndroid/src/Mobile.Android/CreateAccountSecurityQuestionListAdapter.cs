/*
 * Supplies security question rows to an Android list view from a list given by the caller. Each
 * row shows the question's Text in a ListItemSecurityQuestion layout, and a row's id is simply its
 * position. Views handed back for recycling are reused instead of inflated again.
 */
using System.Collections.Generic;
using Mobile.DOL.Common;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Mobile.Android
{
    public class CreateAccountSecurityQuestionListAdapter : BaseAdapter<CreateAccountSecurityQuestion>
    {
        private readonly Activity _context;
        private readonly List<CreateAccountSecurityQuestion> _items;

        public CreateAccountSecurityQuestionListAdapter(Activity context, List<CreateAccountSecurityQuestion> items)
        {
            _context = context;
            _items = items;
        }

        /// <summary>
        /// Indexing goes straight to the list, so a position outside 0..Count-1 throws.
        /// </summary>
        public override CreateAccountSecurityQuestion this[int position]
        {
            get
            {
                return _items[position];
            }
        }

        public override int Count
        {
            get
            { return _items.Count; }
        }

        /// <summary>
        /// The id is the position, so it changes if the list is reordered or items are removed.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var v = _items[position];
            View view = convertView;

            // A row is inflated only when there is no recycled view. Recycled rows only have their
            // text overwritten.
            if (view == null)
            {
                // Inflating with a null parent means layout parameters set on the row's root
                // element are not applied.
                view = _context.LayoutInflater.Inflate(Resource.Layout.ListItemSecurityQuestion, null);
            }

            view.FindViewById<TextView>(Resource.Id.txtSecurityQuestion).Text = v.Text;

            return view;
        }
    }
}
