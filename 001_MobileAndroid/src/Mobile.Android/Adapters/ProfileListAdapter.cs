/*
 * Shows a list of option strings in a RecyclerView and raises ItemClick with the tapped string.
 * OnBindViewHolder puts the string on the row and on its holder, and the holder sends that stored
 * string when its row view is clicked.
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
    public class ProfileListAdapter : RecyclerView.Adapter
    {
        Context _context;
        List<string> _options;

        public event EventHandler<string> ItemClick;

        public ProfileListAdapter(Context context, List<string> optionList) : base()
        {
            _context = context;
            _options = optionList;
        }

        /// <summary>
        /// Replaces the list only; the caller issues a notify call for the rows to change.
        /// </summary>
        public void SetItems(List<string> newItems)
        {
            _options = newItems;
        }

        public override int ItemCount
        {
            get { return _options.Count; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            string option = _options[position];

            ItemViewHolder viewHolder = holder as ItemViewHolder;
            // Stored so that a tap on a reused holder reports the option the row currently shows.
            viewHolder._option = option;

            viewHolder._name.Text = option;


            viewHolder.SetupClickHandlers();

            // This attaches the adapter's current ItemClick handlers straight to the holder, so
            // the sender is the row view, and handlers added after a bind reach that row only
            // after it is bound again; removing first stops repeated binds from adding them twice.
            viewHolder.ItemClick -= this.ItemClick;
            viewHolder.ItemClick += this.ItemClick;       
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.listitem_manage_profile_option, parent, false);

            return new ItemViewHolder(itemView);
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<string> ItemClick;
            public TextView _name { get; set; }
            public string _option;

            public ItemViewHolder(View itemView) : base(itemView)
            {
                // Locate and cache view references:
                _name = itemView.FindViewById<TextView>(Resource.Id.txtName);
            }

            public void SetupClickHandlers()
            {
                // Removing before adding keeps a single click handler on a row view whose holder
                // is bound many times.
                this.ItemView.Click -= this.HandleItemClick;
                this.ItemView.Click += this.HandleItemClick;
            }

            private void HandleItemClick(object sender, EventArgs e)
            {
                if (ItemClick != null)
                {
                    ItemClick(sender, _option);
                }
            }
        }
    }
}
