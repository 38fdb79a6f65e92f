/*
 * Shows medications as plain single-line list rows, with the description as text and MedicationId
 * as the row id.
 */
using System.Collections.Generic;
using Android.Content;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    // Medication search results, by description.
    public class MedicationAdapter : TextItemAdapter<Medication>
    {
        public MedicationAdapter(Context context, List<Medication> items) : base(context, items, false) { }

        public override long GetItemId(int position) => _items[position].MedicationId;

        protected override string GetText(Medication item) => item.Description;
    }
}
