using Android.Text;

namespace Mobile.Android.HelperUtilities
{
    // Formats a US phone number as it is typed: (555) 123-4567.
    public class PhoneNumberTextWatcher : Java.Lang.Object, ITextWatcher
    {
        public const int MaxDigits = 10;
        private bool _formatting;

        public void AfterTextChanged(IEditable s)
        {
            if (_formatting)
            {
                return;
            }
            string text = s.ToString();
            string formatted = Format(text);
            if (formatted != text)
            {
                _formatting = true;
                s.Replace(0, s.Length(), formatted);
                _formatting = false;
            }
        }

        public static string Format(string text)
        {
            var digits = new System.Text.StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                if (char.IsDigit(c) && digits.Length < MaxDigits)
                {
                    digits.Append(c);
                }
            }
            string d = digits.ToString();
            if (d.Length == 0)
            {
                return string.Empty;
            }
            if (d.Length <= 3)
            {
                return d;
            }
            if (d.Length <= 6)
            {
                return "(" + d.Substring(0, 3) + ") " + d.Substring(3);
            }
            return "(" + d.Substring(0, 3) + ") " + d.Substring(3, 3) + "-" + d.Substring(6);
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after) { }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count) { }
    }
}
