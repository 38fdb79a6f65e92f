using System.Collections.Generic;
using Android.Content;
using Mobile.Android.Adapters;

namespace Mobile.Android
{
    // Spinner of strings headed by a "select ..." row: position 0 is the prompt, position i is items[i - 1].
    public class StringListWithDefaultAdapter : TextItemAdapter<string>
    {
        public StringListWithDefaultAdapter(Context context, List<string> items, string defaultText)
            : base(context, WithDefault(items, defaultText), true) { }

        private static List<string> WithDefault(List<string> items, string defaultText)
        {
            var all = new List<string> { defaultText };
            if (items != null)
            {
                all.AddRange(items);
            }
            return all;
        }

        protected override string GetText(string item) => item;
    }
}
