/*
 * Holds one list answer: a text value fixed at construction and a selection flag that callers may
 * change later.
 */
using Android.Views;
using Android.Widget;
using Mobile.BLL.Common;

namespace Mobile.Android.Adapters.AdapterObjects
{
    public class ListAnswer
    {
        public string Value { get; private set; }
        public bool Selected { get; set; }
        public ListAnswer(string value, bool selected)
        {
           Value = value;
           Selected = selected;
        }
    }                
}
