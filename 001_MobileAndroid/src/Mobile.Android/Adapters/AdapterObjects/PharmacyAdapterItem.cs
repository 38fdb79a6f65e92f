using Android.Views;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters.AdapterObjects
{
    /// <summary>
    /// Pairs a pharmacy with its selection flag and the row view currently showing it.
    /// </summary>
    public class PharmacyAdapterItem
    {
        public Pharmacy Pharmacy { get; set; }
        /// <summary>
        /// Selection state lives on the item rather than on the row view.
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        /// The view that displays this item on the UI. This field is to give the item
        /// the ability to change/update its own UI element as needed.
        /// </summary>
        public View RowView { get; set; }
    }
}
