using Android.Widget;

namespace Mobile.Android
{
    // The same helper as TextViewUtil (field, error text, watermark), under the name the edit-field screens use.
    public class EditTextUtil : TextViewUtil
    {
        public EditTextUtil(TextView editText) : base(editText) { }

        public EditTextUtil(TextView editText, TextView errorText) : base(editText, errorText) { }

        public EditTextUtil(TextView editText, TextView errorText, TextView watermark) : base(editText, errorText, watermark) { }
    }
}
