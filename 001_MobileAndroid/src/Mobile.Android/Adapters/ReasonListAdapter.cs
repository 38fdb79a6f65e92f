using System.Collections.Generic;
using Android.Content;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    // Reasons for the visit of the chosen service line, headed by an empty "select a reason" row.
    public class ReasonListAdapter : TextItemAdapter<VisitReason>
    {
        public ReasonListAdapter(Context context, List<VisitReason> items) : base(context, items, true) { }

        protected override string GetText(VisitReason item) => item.Reason;

        protected override string Hint => _context.GetString(Resource.String.infra_select_reason);
    }
}
