/*
 * Spinner adapter for medication frequencies that puts a blank placeholder entry ahead of the
 * caller's list and styles it as a hint. GetCustomView draws both the closed spinner and its
 * drop-down rows, choosing the matching built-in layout and formatting the text.
 */
namespace Mobile.Android
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Mobile.Android.UIUtilities;
    using Mobile.BLL.Common.BusinessObjects;
	using Mobile.DOL.Common;
	using Mobile.SAL.Common;
	using Mobile.Util.Common;
	using Mobile.Util.Common.Logging;

	using global::Android.App;
    using global::Android.Content;
    using global::Android.Views;
    using global::Android.Widget;
    using global::Android.Content.Res;
    using global::Android.Util;
    using global::Android.Graphics;
    using AndroidX.Core.Content;

	public class MedicationFrequencyListAdapter : BaseAdapter<MedicationFrequency>
    {
        readonly Activity _context;
        readonly List<MedicationFrequency> _items;

        public MedicationFrequencyListAdapter(Activity context, List<MedicationFrequency> items)
        {
            this._context = context;

            // The placeholder has an empty Name and Id -1. The caller's items are copied into this
            // new list, so the caller's list is not changed, but every item shifts by one: caller
            // index 0 becomes adapter position 1.
            this._items = new List<MedicationFrequency>()
                {
                    new MedicationFrequency() {
                        Name = String.Empty, Id = -1
                    }
                };

            this._items.AddRange(items);
        }

        public override View GetDropDownView ( int position, View convertView, ViewGroup parent )
        {
            return GetCustomView ( position, convertView, parent, true );
        }

        public override View GetView ( int position, View convertView, ViewGroup parent )
        {
            return GetCustomView ( position, convertView, parent, false );
        }

        public override MedicationFrequency this[int position]
        {
            get
            {
                return this._items[position];
            }
        }

        public override int Count
        {
            get
            {
                return this._items.Count;
            }
        }

        /// <summary>
        /// Ids are simply positions, so the same item gets a different id if the list changes.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        private View GetCustomView(int position, View convertView, ViewGroup parent, bool dropDown)
        {
            var item = this._items[position];
            var inflater = LayoutInflater.From(this._context);

            // A recycled row is reused as it is; only a null convertView inflates the Android
            // spinner item layout or drop-down item layout.
            var itemView = convertView ?? inflater.Inflate(dropDown ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleSpinnerItem, parent, false);

            string text = item.Name;

            var tv = itemView.FindViewById<TextView>(global::Android.Resource.Id.Text1);

			// The hint styling applies only to the closed spinner. An item with an empty name
			// shows the placeholder text there in italics at 18 dip, while in the drop-down the
			// same item stays blank at 20 dip.
			if (!dropDown && string.IsNullOrWhiteSpace(text))
			{
				text = this._context.Resources.GetString(Resource.String.medicationDetails_select_spinnerPlaceholder);
				tv.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.medicationDetailsFrequencyPlaceholderColor)));
				tv.SetTypeface(null, TypefaceStyle.Italic);
				tv.SetTextSize(ComplexUnitType.Dip, 18);
			}
			else
			{
				tv.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.medicationDetailsFrequencyTextColor)));
				tv.SetTextSize(ComplexUnitType.Dip, 20);
			}

			tv.Text = text;

			return itemView;
        }
    }
}
