/*
 * Renders saved payment cards with the card's display name, expiry and a default tag. In
 * selectable mode each row also has a radio mark that reflects SelectedIndex. Nothing in the
 * adapter changes SelectedIndex after construction; the caller sets it and redraws the list.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // Saved cards; in selection mode each row has a mark and SelectedIndex is the chosen card (-1 for none).
    public class PaymentOptionListAdapter : BaseAdapter<PaymentOption>
    {
        private readonly Context _context;
        private readonly List<PaymentOption> _items;
        private readonly bool _selectable;

        public int SelectedIndex { get; set; } = -1;

        public PaymentOptionListAdapter(Context context, List<PaymentOption> items, bool selectable)
        {
            _context = context;
            _items = items ?? new List<PaymentOption>();
            _selectable = selectable;
            // A single card is preselected so the user need not tap it; with zero or several
            // cards, nothing is selected.
            if (_selectable && _items.Count == 1)
            {
                SelectedIndex = 0;
            }
        }

        public override PaymentOption this[int position] => _items[position];

        public override int Count => _items.Count;

        public override long GetItemId(int position) => _items[position].UserPaymentOptionId;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(_context).Inflate(Resource.Layout.infra_payment_option_item, parent, false);
            var option = _items[position];
            var mark = view.FindViewById<RadioButton>(Resource.Id.infra_payment_option_selected);
            mark.Visibility = _selectable ? ViewStates.Visible : ViewStates.Gone;
            // When not selectable, no row is checked even if SelectedIndex was set.
            mark.Checked = _selectable && position == SelectedIndex;
            view.FindViewById<TextView>(Resource.Id.infra_payment_option_card).Text = option.CardNumberDisplayName;
            // The month is zero-padded before formatting, so month 3 becomes "03"; the year is
            // shown in full as stored.
            string details = _context.GetString(Resource.String.infra_card_expires, option.ExpirationDateMonth.ToString("00"), option.ExpirationDateYear.ToString());
            if (option.IsDefault)
            {
                details += " · " + _context.GetString(Resource.String.infra_card_default);
            }
            view.FindViewById<TextView>(Resource.Id.infra_payment_option_details).Text = details;
            return view;
        }
    }
}
