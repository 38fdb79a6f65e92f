using System.Collections.Generic;
using Android.Content;

namespace Mobile.Android.Adapters
{
    // Plain list of strings (dialog choices, wifi networks).
    public class StringListAdapter : TextItemAdapter<string>
    {
        public StringListAdapter(Context context, List<string> items) : base(context, items, false) { }

        protected override string GetText(string item) => item;
    }
}
