using System.Collections.Generic;
using Android.Content;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    // Pregnancy answers; the item id is the answer id, so the empty first row (id 0) reads as "no answer".
    public class PregnancyAdapter : TextItemAdapter<PregnancyAnswer>
    {
        public PregnancyAdapter(Context context, List<PregnancyAnswer> items) : base(context, items, true) { }

        public override long GetItemId(int position) => _items[position].PregnancyAnswerId;

        protected override string GetText(PregnancyAnswer item) => item.PregnancyAnswerText;

        protected override string Hint => _context.GetString(Resource.String.infra_select_answer);
    }
}
