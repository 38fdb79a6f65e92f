using System.Collections.Generic;
using Android.Content;

namespace Mobile.Android.Adapters
{
    // Spinner of long texts (security questions) that wrap instead of being cut off.
    public class SpinnerMultilineAdapter : TextItemAdapter<string>
    {
        public SpinnerMultilineAdapter(Context context, List<string> items) : base(context, items, true) { }

        protected override string GetText(string item) => item;

        protected override bool Multiline => true;
    }
}
