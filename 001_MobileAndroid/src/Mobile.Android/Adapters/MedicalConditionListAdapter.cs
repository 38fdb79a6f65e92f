/*
 * Shows medical conditions as plain single-line list rows, with the description as text and
 * MedicalConditionId as the row id.
 */
using System.Collections.Generic;
using Android.Content;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    // The medical conditions a patient can add, by description.
    public class MedicalConditionListAdapter : TextItemAdapter<MedicalCondition>
    {
        public MedicalConditionListAdapter(Context context, List<MedicalCondition> items) : base(context, items, false) { }

        public override long GetItemId(int position) => _items[position].MedicalConditionId;

        protected override string GetText(MedicalCondition item) => item.Description;
    }
}
