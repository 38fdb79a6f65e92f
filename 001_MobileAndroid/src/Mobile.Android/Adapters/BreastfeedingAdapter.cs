using System.Collections.Generic;
using Android.Content;

namespace Mobile.Android.Adapters
{
    // Breastfeeding answers (empty, yes, no); the item id is the position, 0 meaning "no answer".
    public class BreastfeedingAdapter : TextItemAdapter<string>
    {
        public BreastfeedingAdapter(Context context, List<string> items) : base(context, items, true) { }

        /// <summary>
        /// Items are already display strings, so each one is shown as it is.
        /// </summary>
        protected override string GetText(string item) => item;

        protected override string Hint => _context.GetString(Resource.String.infra_select_answer);
    }
}
