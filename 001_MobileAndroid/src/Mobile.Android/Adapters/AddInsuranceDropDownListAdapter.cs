using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Android.App;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    /// <summary>
    /// Spinner adapter. GetView draws the closed spinner and GetDropDownView draws the open list.
    /// Both go through GetCustomView, so the two stay consistent.
    /// </summary>
    public class AddInsuranceDropDownListAdapter : BaseAdapter<RetailInsuranceInfo>
    {
        private readonly Activity _context;
        private readonly List<RetailInsuranceInfo> _items;

        public AddInsuranceDropDownListAdapter(Activity context, List<RetailInsuranceInfo> items)
        {
            _context = context;
            // The list is kept by reference, not copied, so Count and the indexer always read the
            // caller's current list.
            _items = items;
        }
        
        public override RetailInsuranceInfo this[int position]  // Indexer declaration
        {
            get { return _items[position]; }
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the id, so ids follow list order rather than the insurance.
            return position;
        }
        public override View GetDropDownView(int position, View convertView,
        ViewGroup parent)
        {

            return GetCustomView(position, convertView, parent, true);

        }

        // Override this method to display each row that will show on the Activity window
        public override View GetView(int position, View convertView, ViewGroup parent)
        {

            return GetCustomView(position, convertView, parent, false);
        }

        // Common method to inflate and to populate information
        private View GetCustomView(int position, View convertView, ViewGroup parent, bool dropdown)
        {
            // Set the data for the current row from the list
            RetailInsuranceInfo retailInsurance = _items[position];

            // Get and inflate the xml layout for a row
            LayoutInflater inflater = LayoutInflater.From(_context);
            // A recycled convertView is reused as is. A new row is inflated only when none is
            // given, using the framework drop-down layout or the closed-spinner layout.
            View customRow = convertView ?? inflater.Inflate(
            dropdown ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleSpinnerItem, parent, false);
            string insuranceName = retailInsurance.InsuranceName;

            //Set the alignment of the text
            TextView text = customRow.FindViewById<TextView>(global::Android.Resource.Id.Text1);

            // if the insurance name is empty and we are not in the drop down list,
            // display the value: "Do not add insurance"
            if (!dropdown && string.IsNullOrWhiteSpace(insuranceName))
            {
                // A blank name shows the placeholder only in the closed spinner. In the open list
                // the same entry shows its blank name.
                insuranceName = _context.Resources.GetString(Resource.String.do_not_add_insurance);
                text.SetTextColor(new global::Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(_context, Resource.Color.dark_grey_1)));
                text.SetTypeface(null, global::Android.Graphics.TypefaceStyle.Italic);
                text.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 18);
            }
            else
            {
                text.SetTextSize(global::Android.Util.ComplexUnitType.Sp, 20);
            }

            // Update the text view to display the data for the row
            text.Text = insuranceName;
            return customRow;
        }
    }
}
