/*
 * Lists medications in a RecyclerView, each row showing the description and a detail line that
 * Medication.GetFormattedMedicationDetails builds from the frequency list given at construction.
 * OnCreateViewHolder inflates a row into an ItemViewHolder. OnBindViewHolder stores the bound
 * Medication on the holder, fills the text and links the holder's click and long-press events to
 * the adapter's. Subscribers therefore get the medication a row currently shows.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using AndroidX.AppCompat.App;

namespace Mobile.Android.Adapters
{
	public class MedicationRecyclerViewAdapter : RecyclerView.Adapter
    {
        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Refreshed on every bind so a recycled row reports the medication it now displays.
            /// </summary>
            public Medication _medication;

            public event EventHandler<Medication> ItemClick;
            public event EventHandler<Medication> ItemLongClick;

            public TextView _name { get; set; }
            public TextView _details { get; set; }
    
            public ItemViewHolder(View itemView) : base(itemView)
            {
                _name = itemView.FindViewById<TextView>(Resource.Id.txtMedName);
                _details = itemView.FindViewById<TextView>(Resource.Id.txtMedDetails);
            }

            /// <summary>
            /// Each handler is removed before being added so rebinding a recycled holder never
            /// leaves more than one subscription per view.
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
                    ItemClick(sender, _medication);
            }

            void HandleItemLongClick(object sender, EventArgs e)
            {
                if(ItemLongClick != null)
                    ItemLongClick(sender, _medication);
            }
        }

        private Context _context;
        private List<Medication> _medications;
        /// <summary>
        /// Kept for the adapter's life and passed to each row's detail formatting; SetItems does
        /// not replace it.
        /// </summary>
        private List<MedicationFrequency> _medFrequencies;

        public event EventHandler<Medication> ItemClick;
        public event EventHandler<Medication> ItemLongClick;

        public MedicationRecyclerViewAdapter(Context context, List<Medication> medicationsList, List<MedicationFrequency> medFrequencies) : base()
        {
            _context = context;
            _medications = medicationsList;
            _medFrequencies = medFrequencies;
        }

        /// <summary>
        /// Swaps only the medication list and does not notify the RecyclerView, so the caller has
        /// to trigger the redraw.
        /// </summary>
        public void SetItems(List<Medication> newItems)
        {
            _medications = newItems;
        }

        public override int ItemCount
        {
            get
            {
                return _medications.Count;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            Medication medication = _medications[position];
            var itemHolder = (ItemViewHolder)holder;
            itemHolder._medication = medication;
            itemHolder._name.Text = medication.Description;
            itemHolder._details.Text = medication.GetFormattedMedicationDetails(_medFrequencies);

            itemHolder.SetupClickHandlers();
            // Snapshot of the adapter's subscribers at bind time; the removal avoids doubling them
            // when the holder is bound again.
            itemHolder.ItemClick -= ItemClick;
            itemHolder.ItemClick += ItemClick;
            itemHolder.ItemLongClick -= ItemLongClick;
            itemHolder.ItemLongClick += ItemLongClick;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.medication_list_cell, parent, false);
            return new ItemViewHolder(itemView);
        }
	}
}
