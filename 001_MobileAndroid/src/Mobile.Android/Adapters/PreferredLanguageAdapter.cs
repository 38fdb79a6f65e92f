using System.Collections.Generic;
using Android.Content;
using Mobile.Android.Adapters;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // Preferred language spinner (the callers put their "don't specify" row first).
    public class PreferredLanguageAdapter : TextItemAdapter<Language>
    {
        public PreferredLanguageAdapter(Context context, List<Language> items) : base(context, items, true) { }

        protected override string GetText(Language item) => item.ToString();
    }
}
