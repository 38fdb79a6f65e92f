/*
 * Lists medical conditions by description in a RecyclerView and reports long presses through the
 * adapter's ItemLongClick event, passing the MedicalCondition the pressed row shows.
 * OnCreateViewHolder inflates a row into an ItemViewHolder. OnBindViewHolder stores the condition
 * on the holder, sets the text and links the holder's long-press event to the adapter's. Ordinary
 * taps are not handled.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Mobile.DOL.Common;
using Mobile.BLL.Common.BusinessObjects;
using AndroidX.AppCompat.App;

namespace Mobile.Android.Adapters
{
	public class MedicalConditionRecyclerViewAdapter : RecyclerView.Adapter
    {
        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Reassigned on each bind so a recycled row reports the condition it currently
            /// displays.
            /// </summary>
            public MedicalCondition _medicalCondition;

            public event EventHandler<MedicalCondition> ItemLongClick;

            public TextView _name { get; set; }

            public ItemViewHolder(View itemView) : base(itemView)
            {
                _name = itemView.FindViewById<TextView>(Resource.Id.txtMedConditionName);
            }

            /// <summary>
            /// Remove-then-add leaves one long-press handler per view however many times the holder
            /// is rebound.
            /// </summary>
            public void SetupClickHandlers()
            {
                ItemView.LongClick -= HandleItemLongClick;
                ItemView.LongClick += HandleItemLongClick;
            }

            void HandleItemLongClick(object sender, EventArgs e)
            {
                if(ItemLongClick != null)
                    ItemLongClick(sender, _medicalCondition);
            }
        }

        private Context _context;
        private List<MedicalCondition> _medicalConditions;

        public event EventHandler<MedicalCondition> ItemLongClick;

        public MedicalConditionRecyclerViewAdapter(Context context, List<MedicalCondition> medicalConditionsList) : base()
        {
            _context = context;
            _medicalConditions = medicalConditionsList;
        }

        /// <summary>
        /// Replaces the list reference without notifying the RecyclerView; the caller must notify
        /// for rows to refresh.
        /// </summary>
        public void SetItems(List<MedicalCondition> newItems)
        {
            _medicalConditions = newItems;
        }

        public override int ItemCount
        {
            get
            {
                return _medicalConditions.Count;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            MedicalCondition medicalCondition = _medicalConditions[position];
            var itemHolder = (ItemViewHolder)holder;
            itemHolder._medicalCondition = medicalCondition;
            itemHolder._name.Text = medicalCondition.Description;

            itemHolder.SetupClickHandlers();
            // Copies the adapter's current subscribers into the holder at bind time; removing
            // first keeps a rebound holder from holding them twice.
            itemHolder.ItemLongClick -= ItemLongClick;
            itemHolder.ItemLongClick += ItemLongClick;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.medical_condition_list_cell, parent, false);
            return new ItemViewHolder(itemView);
        }
	}
}
