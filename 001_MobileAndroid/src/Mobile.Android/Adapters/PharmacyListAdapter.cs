/*
 * Shows pharmacy rows with a radio mark, address, phone, and a warning line for pharmacies outside
 * the visit's state. The checked state lives on each PharmacyAdapterItem, not in the adapter.
 * SetSelectedItem clears every other item and redraws. GetView also stores the row view on the
 * item it shows, so a recycled row view is reassigned to its latest item.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Mobile.Android.Adapters.AdapterObjects;

namespace Mobile.Android.Adapters
{
    // Pharmacies with a selection mark; with a visit state, pharmacies elsewhere (not mail order) are marked as not usable.
    public class PharmacyListAdapter : BaseAdapter<PharmacyAdapterItem>
    {
        private readonly Context _context;
        private readonly List<PharmacyAdapterItem> _items;
        private readonly string _visitState;

        public PharmacyListAdapter(Context context, List<PharmacyAdapterItem> items, string visitState)
        {
            _context = context;
            _items = items ?? new List<PharmacyAdapterItem>();
            _visitState = visitState;
        }

        public override PharmacyAdapterItem this[int position] => _items[position];

        public override int Count => _items.Count;

        /// <summary>
        /// Items without a pharmacy fall back to their position as the id.
        /// </summary>
        public override long GetItemId(int position) => _items[position].Pharmacy?.PharmacyID ?? position;

        public bool IsInVisitState(PharmacyAdapterItem item)
        {
            // Any one of these counts as usable: no visit state given, no pharmacy on the item, a
            // mail-order pharmacy, or a state equal to the visit state by case-sensitive string
            // comparison.
            return string.IsNullOrEmpty(_visitState) || item.Pharmacy == null || item.Pharmacy.IsMailOrder || item.Pharmacy.State == _visitState;
        }

        // Checks the given item (none when null) and redraws the rows.
        public void SetSelectedItem(PharmacyAdapterItem selected)
        {
            foreach (var item in _items)
            {
                // Compared by reference, so only the exact item object passed in is checked.
                item.Checked = item == selected;
            }
            NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(_context).Inflate(Resource.Layout.infra_pharmacy_item, parent, false);
            var item = _items[position];
            var pharmacy = item.Pharmacy;
            item.RowView = view;
            view.FindViewById<RadioButton>(Resource.Id.infra_pharmacy_selected).Checked = item.Checked;
            view.FindViewById<TextView>(Resource.Id.infra_pharmacy_name).Text = pharmacy?.Name;
            // String.Join treats null as empty, and Trim drops leftover separators at the ends;
            // with no Address1, ", CITY" becomes "CITY".
            view.FindViewById<TextView>(Resource.Id.infra_pharmacy_address).Text = pharmacy == null ? null
                : string.Join(", ", new[] { pharmacy.Address1, pharmacy.CityStateZipFormatted }).Trim(' ', ',');
            view.FindViewById<TextView>(Resource.Id.infra_pharmacy_phone).Text = pharmacy?.Phone;
            view.FindViewById<TextView>(Resource.Id.infra_pharmacy_state_warning).Visibility = IsInVisitState(item) ? ViewStates.Gone : ViewStates.Visible;
            return view;
        }
    }
}
