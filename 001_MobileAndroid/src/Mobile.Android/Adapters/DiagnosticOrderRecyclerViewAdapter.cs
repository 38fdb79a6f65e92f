/*
 * Shows diagnostic orders in a RecyclerView, one row per order with an order line and a submitted
 * date and time, and raises ItemClick with the tapped order. OnCreateViewHolder inflates a row and
 * caches its text views, and OnBindViewHolder fills that row from the list, stores the order on
 * the holder and wires the holder's click chain. A tap goes from the row view to ItemViewHolder,
 * which wraps its stored order in DiagnosticOrderClickEventArgs. The adapter then unwraps that
 * order and raises its own ItemClick.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;

namespace Mobile.Android.Adapters
{
    public class DiagnosticOrderRecyclerViewAdapter : RecyclerView.Adapter
    {
        Context _context;
        List<DiagnosticOrder> _diagnosticOrders;
        private DiagnosticOrder _selectedOrder;

        public event EventHandler<DiagnosticOrder> ItemClick;

        public DiagnosticOrderRecyclerViewAdapter(Context context, List<DiagnosticOrder> orders) : base()
        {
            _context = context;
            _diagnosticOrders = orders;
        }

        /// <summary>
        /// Replaces the backing list only; the RecyclerView shows the new items once the caller
        /// issues a notify call on the adapter.
        /// </summary>
        public void SetItems(List<DiagnosticOrder> newItems)
        {
            _diagnosticOrders = newItems;
        }

        public override int ItemCount
        {
            get { return _diagnosticOrders.Count; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            DiagnosticOrder order = _diagnosticOrders[position];

            ItemViewHolder viewHolder = holder as ItemViewHolder;

            // Any type other than Lab is labelled as radiology.
            var orderType = order.Type == DiagnosticOrderTypes.Lab
                ? Localize.TextLab.t(this._context)
                : Localize.TextRadiology.t(this._context);

            // The row reads as a result once a result URL is present, otherwise as an order; for
            // example, order 42 of type Lab with a URL gives "42 <lab text> <result text>".
            var description = Localize.TextOrder.t(this._context);
            if (!String.IsNullOrEmpty(order.DiagnosticResultUrl))
                description = Localize.TextResult.t(this._context);

            viewHolder._type.Text = order.OrderId + " " + orderType + " " + description;
            // The submitted time is converted to device local time for both the short date part
            // and the long time part.
            viewHolder._date.Text = order.SubmittedDate.ToLocalTime().ToShortDateString() + " " + order.SubmittedDate.ToLocalTime().ToLongTimeString();
            // The holder keeps the order so that its click handler reports whichever order the
            // reused row currently shows.
            viewHolder._diagnosticOrder = order;

            viewHolder.SetupClickHandlers();

            // Holders are reused across positions, so removing before adding keeps exactly one
            // adapter handler per holder instead of one per bind.
            viewHolder.ItemClick -= this.HandleItemClick;
            viewHolder.ItemClick += this.HandleItemClick;       
        }

        void HandleItemClick(object sender, DiagnosticOrderClickEventArgs e) 
        {
            // Passes on the row view as sender and only the order taken from the event args.
            ItemClick?.Invoke(sender, e.diagnosticOrder);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.layout_diagnostic_order, parent, false);

            return new ItemViewHolder(itemView);
        }

        public class DiagnosticOrderClickEventArgs : EventArgs
        {
            public DiagnosticOrder diagnosticOrder;
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<DiagnosticOrderClickEventArgs> ItemClick;

            public TextView _type { get; set; }
            public TextView _date { get; set; }
            /// <summary>
            /// Set on every bind and read when the row is tapped.
            /// </summary>
            public DiagnosticOrder _diagnosticOrder;

            public ItemViewHolder(View itemView) : base(itemView)
            {
                // Locate and cache view references:
                _type = itemView.FindViewById<TextView>(Resource.Id.txtOrderType);
                _date = itemView.FindViewById<TextView>(Resource.Id.txtDateOrdered);
            }

            public void SetupClickHandlers()
            {
                // Removing first stops repeated binds of a reused holder from stacking click
                // handlers on the row view.
                this.ItemView.Click -= this.HandleItemClick;
                this.ItemView.Click += this.HandleItemClick;
            }

            private void HandleItemClick(object sender, EventArgs e)
            {
                if (ItemClick != null)
                {
                    ItemClick(sender, new DiagnosticOrderClickEventArgs
                        {
                            diagnosticOrder = _diagnosticOrder
                        });
                }
            }
        }
    }
}
