using Android.Widget;

namespace Mobile.Android
{
    // TextViewUtil for edit fields: the same validation display, watermark and password strength. The edit screens
    // pass (field, title, error text): the title stays as it is and messages go to the error text.
    public class EditTextUtil : TextViewUtil
    {
        public EditTextUtil(TextView editText) : base(editText) { }

        public EditTextUtil(TextView editText, TextView errorText) : base(editText, errorText) { }

        public EditTextUtil(TextView editText, TextView titleText, TextView errorText) : base(editText, errorText) { }
    }
}
