/*
 * Binds allergy lists to Android views in two ways: a RecyclerView adapter whose rows show an
 * allergy's description and reaction and forward taps and long presses, and a spinner-style
 * BaseAdapter that shows descriptions in the platform's simple spinner layouts. In the
 * RecyclerView path, OnCreateViewHolder inflates a row and wraps it in ItemViewHolder.
 * OnBindViewHolder then fills that row, stores the bound Allergy on the holder and wires the
 * holder's events to the adapter's own. A click on a row therefore reaches adapter subscribers
 * with the allergy that row currently shows. Both adapters keep the list reference they are given
 * rather than a copy of it.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using AndroidX.AppCompat.App;

namespace Mobile.Android.Adapters
{
	public class AllergyRecyclerViewAdapter : RecyclerView.Adapter
	{
        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Set on every bind, so the click handlers report whichever allergy the recycled row
            /// shows now, not the one it was created for.
            /// </summary>
            public Allergy _allergy;

            public event EventHandler<Allergy> ItemClick;
            public event EventHandler<Allergy> ItemLongClick;

            public TextView _name { get; set; }
            public TextView _reaction { get; set; }

            public ItemViewHolder(View itemView) : base(itemView)
            {
                _name = itemView.FindViewById<TextView>(Resource.Id.txtAllergyName);
                _reaction = itemView.FindViewById<TextView>(Resource.Id.txtAllergyReaction);
            }

            /// <summary>
            /// Removing each handler before adding it keeps exactly one subscription per view when
            /// a recycled holder is bound again; without the removal every rebind would add another
            /// handler and one tap would raise the event several times.
            /// </summary>
            public void SetupClickHandlers()
            {
                ItemView.Click -= HandleItemClick;
                ItemView.Click += HandleItemClick;

                ItemView.LongClick -= HandleItemLongClick;
                ItemView.LongClick += HandleItemLongClick;
            }

            void HandleItemClick(object sender, EventArgs e)
            {
                if(ItemClick != null)
                    ItemClick(sender, _allergy);
            }

            void HandleItemLongClick(object sender, EventArgs e)
            {
                if(ItemLongClick != null)
                    ItemLongClick(sender, _allergy);
            }
        }

        private Context _context;
        private List<Allergy> _allergies;

        public event EventHandler<Allergy> ItemClick;
        public event EventHandler<Allergy> ItemLongClick;

        public AllergyRecyclerViewAdapter(Context context, List<Allergy> allergiesList) : base()
        {
            _context = context;
            _allergies = allergiesList;
        }

        /// <summary>
        /// Only swaps the list reference; the RecyclerView is not told about the change, so the
        /// caller has to raise a notify call for rows to redraw.
        /// </summary>
        public void SetItems(List<Allergy> newItems)
        {
            _allergies = newItems;
        }

        public override int ItemCount
        {
            get
            {
                return _allergies.Count;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            Allergy allergy = _allergies[position];
            var itemHolder = (ItemViewHolder)holder;
            itemHolder._allergy = allergy;
            itemHolder._name.Text = allergy.Description;
            itemHolder._reaction.Text = allergy.Reaction;

            itemHolder.SetupClickHandlers();
            // The adapter's event delegate is copied into the holder as it stands at bind time, so
            // handlers added to the adapter later reach a row only after it is bound again;
            // removing first avoids stacking the same handlers on rebind.
            itemHolder.ItemClick -= ItemClick;
            itemHolder.ItemClick += ItemClick;
            itemHolder.ItemLongClick -= ItemLongClick;
            itemHolder.ItemLongClick += ItemLongClick;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.allergy_list_cell, parent, false);
            return new ItemViewHolder(itemView);
        }
	}

    /// <summary>
    /// Spinner adapter over the same Allergy type: the closed spinner and its drop-down list both
    /// go through GetCustomView and differ only in layout and in the empty-description styling.
    /// </summary>
    public class NonMedicationAllergyListAdapter : BaseAdapter<Allergy>
    {
        readonly Activity _context;
        readonly List<Allergy> _items;

        public NonMedicationAllergyListAdapter(Activity context, List<Allergy> items)
        {
            _context = context;
            _items = items;
        }

        public override Allergy this[int position]
        {
            get { return _items[position]; }
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Item ids are the positions themselves, so an id does not follow an allergy when the list
        /// changes.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetDropDownView(int position, View convertView, ViewGroup parent)
        {
            return GetCustomView(position, convertView, parent, true);
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            return GetCustomView(position, convertView, parent, false);
        }

        private View GetCustomView(int position, View convertView, ViewGroup parent, bool dropdown)
        {
            var item = _items[position];

            var inflater = LayoutInflater.From(_context);

            // A recycled convertView is reused as is; only a missing one is inflated, from the
            // drop-down layout or the closed-spinner layout depending on the flag.
            var view = convertView ?? inflater.Inflate(dropdown ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleSpinnerItem, parent, false);

            var description = item.Description;
            var text = view.FindViewById<TextView>(global::Android.Resource.Id.Text1);

            // In the closed spinner a blank or null description is replaced by the localized
            // none-found text drawn in the app's primary color, italic, at 18 dip; every other
            // case keeps the description and uses 20 dip.
            if (!dropdown && string.IsNullOrWhiteSpace(description))
            {
                description = _context.Resources.GetString(Resource.String.member_med_allergies_med_none_found);
                text.SetTextColor(new global::Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(_context, Resource.Color.app_primary_color)));
                text.SetTypeface(null, TypefaceStyle.Italic);
                text.SetTextSize (ComplexUnitType.Dip, 18);
            }
            else
                text.SetTextSize(ComplexUnitType.Dip, 20);

            text.Text = description;

            return view;
        }
    }
}
