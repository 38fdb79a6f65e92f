/*
 * Lists a patient's insurance entries in a RecyclerView, with each row showing either a radio
 * button for picking one insurance or a navigation arrow, and it also supports a special add row.
 * OnBindViewHolder chooses the name, the subscriber ID text and which of the radio button or arrow
 * to show, and checks the row whose InsuranceId matches SelectedInsurance. A tap goes from the row
 * view to ItemViewHolder, which sends its stored insurance to the adapter. The adapter records
 * that insurance as the selection and raises ItemClick. Long taps go straight to the adapter's
 * ItemLongClick subscribers.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;

namespace Mobile.Android.Adapters
{
    public class InsuranceRecyclerViewAdapter : RecyclerView.Adapter
    {
        Context _context;
        List<PatientRetailInsuranceInfo> _insurances;
        /// <summary>
        /// Fixed at construction; when false, ordinary rows show the arrow and no radio button.
        /// </summary>
        private bool _showSelection;
        private PatientRetailInsuranceInfo _selectedInsurance;

        public event EventHandler<PatientRetailInsuranceInfo> ItemClick;
        public event EventHandler<PatientRetailInsuranceInfo> ItemLongClick;

        public event EventHandler ItemSelected;

        /// <summary>
        /// Set by a row tap as well as by callers, and compared by InsuranceId rather than by
        /// reference when rows are bound.
        /// </summary>
        public PatientRetailInsuranceInfo SelectedInsurance
        {
            get { return _selectedInsurance; }
            set { _selectedInsurance = value; }
        }

        public int _selectedItem = -1;

        public InsuranceRecyclerViewAdapter(Context context, List<PatientRetailInsuranceInfo> insuranceList, bool showSelection) : base()
        {
            _context = context;
            _insurances = insuranceList;
            _showSelection = showSelection;
        }

        /// <summary>
        /// Replaces the backing list only; the RecyclerView shows the change after the caller
        /// issues a notify call.
        /// </summary>
        public void SetItems(List<PatientRetailInsuranceInfo> newItems)
        {
            _insurances = newItems;
        }

        public override int ItemCount
        {
            get { return _insurances.Count; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            PatientRetailInsuranceInfo insurance = _insurances[position];
            ItemViewHolder viewHolder = holder as ItemViewHolder;

			viewHolder._insurance = insurance;


			// A non-empty alternate name takes precedence over InsuranceName.
			if (String.IsNullOrEmpty(insurance.AlternateInsuranceName)) {
				viewHolder._insuranceName.Text = insurance.InsuranceName;
			} else {
				viewHolder._insuranceName.Text = insurance.AlternateInsuranceName;
			}
	    
            viewHolder._subscriberId.Text = insurance.SubscriberId;
            // The typeface is reset on each bind because a reused holder may still carry the bold
            // style from the ID required case.
            viewHolder._subscriberId.SetTypeface(null, TypefaceStyle.Normal);
            // There are three cases: a subscriber ID is shown as is; with no ID and isRTE set, a
            // bold ID required prompt is shown instead; with no ID otherwise, the line is removed
            // from the layout.
            if (!string.IsNullOrEmpty(insurance.SubscriberId)) 
            {
                viewHolder._subscriberId.Visibility = ViewStates.Visible;
            }
            else if (insurance.isRTE)
            {
                viewHolder._subscriberId.Visibility = ViewStates.Visible;
                viewHolder._subscriberId.Text = Localize.TitleIdIsRequired.t(_context);
                viewHolder._subscriberId.SetTypeface(null, TypefaceStyle.Bold);
            }
            else
            {
                viewHolder._subscriberId.Visibility = ViewStates.Gone;
            }

            // An add row never shows a radio button, even when selection is enabled, and it is
            // unchecked so that a reused holder does not carry over a checked state.
            if (insurance.IsAddRow)
            {
                viewHolder._radioButton.Visibility = ViewStates.Gone;
                viewHolder._arrow.Visibility = ViewStates.Visible;
                viewHolder._radioButton.Checked = false;
            }
            else if (!_showSelection)
            {
                viewHolder._radioButton.Visibility = ViewStates.Gone;
                viewHolder._arrow.Visibility = ViewStates.Visible;
            }
            else
            {
                viewHolder._radioButton.Visibility = ViewStates.Visible;
                viewHolder._arrow.Visibility = ViewStates.Gone;

                if (_selectedInsurance != null)
                {
                    // Finds the first position whose InsuranceId matches the selection; with the
                    // selection at index 2, the row at position 2 is checked and every other bound
                    // row is unchecked.
                    int index = _insurances.FindIndex(x => x.InsuranceId == _selectedInsurance.InsuranceId);
                    if (index >= 0)
                    {
                        viewHolder._radioButton.Checked = index == position;
                    }
                }
                else
                {
                    viewHolder._radioButton.Checked = false;
                }
            }


            viewHolder.SetupClickHandlers();

			// Removing before adding keeps one subscription per holder across repeated binds of a
			// reused holder.
			viewHolder.ItemClick -= this.ItemViewHolder_ItemClick;
			viewHolder.ItemClick += this.ItemViewHolder_ItemClick;
            // This attaches the adapter's current ItemLongClick handlers directly to the holder,
            // so the row view is the sender, and handlers added to the adapter after a row is
            // bound reach that row only after it is bound again.
            viewHolder.ItemLongClick -= ItemLongClick;
            viewHolder.ItemLongClick += ItemLongClick;
        }

        private void ItemViewHolder_ItemClick(object sender, PatientRetailInsuranceInfo e)
        {
            // The selection is stored before ItemClick runs, so subscribers already see the new
            // SelectedInsurance; checked radio buttons change only when rows are bound again.
            _selectedInsurance = e;
            // Raised with the adapter as sender, unlike the long click path, where the row view is
            // the sender.
            ItemClick?.Invoke(this, e);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.listview_insurance, parent, false);

            return new ItemViewHolder(itemView);
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<PatientRetailInsuranceInfo> ItemClick;
            public event EventHandler<PatientRetailInsuranceInfo> ItemLongClick;

            public TextView _insuranceName { get; set; }
            public TextView _subscriberId { get; set; }
            public RadioButton _radioButton { get; set; }
            public ImageView _arrow { get; set; }

			/// <summary>
			/// Set on every bind so that both click handlers report the insurance the reused row
			/// shows now.
			/// </summary>
			public PatientRetailInsuranceInfo _insurance;


            public ItemViewHolder(View itemView): base(itemView)
            {
                // Locate and cache view references:
                _insuranceName = itemView.FindViewById<TextView>(Resource.Id.insurance_name);
                _subscriberId = itemView.FindViewById<TextView>(Resource.Id.subscriber_id);
                _radioButton = itemView.FindViewById<RadioButton>(Resource.Id.rbInsurance);
                _arrow = itemView.FindViewById<ImageView>(Resource.Id.arrow);
            }

            public void SetupClickHandlers()
            {
                this.ItemView.Click -= this.HandleItemClick;
                this.ItemView.Click += this.HandleItemClick;
                this.ItemView.LongClick -= this.HandleItemLongClick;
                this.ItemView.LongClick += this.HandleItemLongClick;
            }

            private void HandleItemClick(object sender, EventArgs e)
            {
                if (ItemClick != null)
                {
                    ItemClick(sender, _insurance); //Send insurance for selection for radiobutton while still keeping arrow navigation to edit
                }
            }

            private void HandleItemLongClick(object sender, EventArgs e)
            {
                if (ItemLongClick != null)
                {
                    ItemLongClick(sender, _insurance);
                }
            }
        }
    }
}
