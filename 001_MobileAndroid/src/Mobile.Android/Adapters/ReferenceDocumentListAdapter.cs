/*
 * Shows reference documents in plain single-line list rows, one title per row, with the position
 * as the row id.
 */
using System.Collections.Generic;
using Android.Content;
using Mobile.Android.Adapters;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // The reference materials of a discharge, by title.
    public class ReferenceDocumentListAdapter : TextItemAdapter<ReferenceDocument>
    {
        public ReferenceDocumentListAdapter(Context context, List<ReferenceDocument> items) : base(context, items, false) { }

        protected override string GetText(ReferenceDocument item) => item.Title;
    }
}
