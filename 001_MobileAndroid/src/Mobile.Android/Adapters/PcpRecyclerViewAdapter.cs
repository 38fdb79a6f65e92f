/*
 * Binds a list of primary care physicians to RecyclerView rows and forwards row taps to the
 * adapter's ItemClick subscribers with the tapped physician. Each row shows the name and detail
 * strings that the physician object formats itself. View holders are created once per inflated row
 * and rebound as the list scrolls, and each bind reattaches handlers so a recycled row reports its
 * current physician.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile.DOL.Common;
using System;
using System.Collections.Generic;

namespace Mobile.Android.Adapters
{
    public class PcpRecyclerViewAdapter : RecyclerView.Adapter
    {
        private Context _context;
        private List<PrimaryCarePhysician> _pcpList;
        public event EventHandler<PrimaryCarePhysician> ItemClick;


        public PcpRecyclerViewAdapter(Context context, List<PrimaryCarePhysician> pcpList)
        {
            _context = context;
            _pcpList = pcpList;
        }


        /// <summary>
        /// Swaps the list reference in place, and ItemCount and later binds read the new list.
        /// </summary>
        public void SetItems(List<PrimaryCarePhysician> newItems)
        {
            _pcpList = newItems;
        }
        public override int ItemCount
        {
            get
            {
                return _pcpList.Count;
            }

        }

        /// <summary>
        /// Binding copies the adapter's current ItemClick subscribers onto the holder, removing
        /// them first so rebinding the same holder does not add them twice. Handlers subscribed to
        /// the adapter later reach a row only after that row is bound again.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var item = _pcpList[position];
            (holder as ItemViewHolder)._pcp = item;
            var vh = holder as ItemViewHolder;
            vh._name.Text = item.GenerateNameFormat();
            vh._details.Text = item.GenerateDetailsFormat();
            vh.SetupClickHandlers();
            vh.ItemClick -= this.ItemClick;
            vh.ItemClick += this.ItemClick;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).
                            Inflate(Resource.Layout.item_recyclerview_pcp, parent, false);
            return new ItemViewHolder(itemView);
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public PrimaryCarePhysician _pcp;
            public TextView _name { get; set; }
            public TextView _details { get; set; }
            public ItemViewHolder(View itemView) : base(itemView)
            {
                _name = itemView.FindViewById<TextView>(Resource.Id.lblName);
                _details = itemView.FindViewById<TextView>(Resource.Id.lblDetails);
            }

            public event EventHandler<PrimaryCarePhysician> ItemClick;

            public void SetupClickHandlers()
            {
                ItemView.Click -= HandleItemClick;
                ItemView.Click += HandleItemClick;
            }

            /// <summary>
            /// Reports the physician from the most recent bind.
            /// </summary>
            private void HandleItemClick(object sender, EventArgs e)
            {
                ItemClick?.Invoke(sender, _pcp);
            }

        }

    }
}
