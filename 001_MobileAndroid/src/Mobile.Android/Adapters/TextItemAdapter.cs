/*
 * Base for adapters that show one text per item. Subclasses supply GetText and may override Hint
 * and Multiline. The closed view and the dropdown view both go through one Bind method. The
 * spinner flag picks the framework's spinner layouts for those two views, or the plain list row
 * for both.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Mobile.Android.Adapters
{
    // Shared base of the one-line-per-item adapters (spinners, dialogs, plain lists): a framework text row per item.
    public abstract class TextItemAdapter<T> : BaseAdapter<T>
    {
        protected readonly Context _context;
        protected readonly IList<T> _items;
        private readonly int _itemLayout;
        private readonly int _dropDownLayout;

        protected TextItemAdapter(Context context, IList<T> items, bool spinner)
        {
            _context = context;
            // A null list is treated as empty.
            _items = items ?? new List<T>();
            _itemLayout = spinner ? global::Android.Resource.Layout.SimpleSpinnerItem : global::Android.Resource.Layout.SimpleListItem1;
            _dropDownLayout = spinner ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleListItem1;
        }

        public override T this[int position] => _items[position];

        public override int Count => _items.Count;

        public override long GetItemId(int position) => position;

        // The text shown for the item; a null or empty text shows the hint (the "select ..." row).
        protected abstract string GetText(T item);

        protected virtual string Hint => null;

        protected virtual bool Multiline => false;

        public override View GetView(int position, View convertView, ViewGroup parent) => Bind(position, convertView, parent, _itemLayout);

        public override View GetDropDownView(int position, View convertView, ViewGroup parent) => Bind(position, convertView, parent, _dropDownLayout);

        private View Bind(int position, View convertView, ViewGroup parent, int layout)
        {
            var view = convertView ?? LayoutInflater.From(_context).Inflate(layout, parent, false);
            // The framework layouts are a TextView themselves; the Text1 lookup covers a layout
            // that wraps one.
            var textView = view as TextView ?? view.FindViewById<TextView>(global::Android.Resource.Id.Text1);
            string text = GetText(_items[position]);
            // The hint replaces only null or empty text, and only when a subclass defines one;
            // otherwise the empty text is shown as it is.
            textView.Text = string.IsNullOrEmpty(text) && Hint != null ? Hint : text;
            if (Multiline)
            {
                // Set on each bind, so recycled views wrap as well.
                textView.SetSingleLine(false);
            }
            return view;
        }
    }
}
