using Android.Text;

namespace Mobile.Android.HelperUtilities
{
    // Keeps a US ZIP code as typed to digits: 12345 or ZIP+4 as 12345-6789.
    public class ZipCodeTextWatcher : Java.Lang.Object, ITextWatcher
    {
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
                if (char.IsDigit(c) && digits.Length < 9)
                {
                    digits.Append(c);
                }
            }
            string d = digits.ToString();
            return d.Length > 5 ? d.Substring(0, 5) + "-" + d.Substring(5) : d;
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after) { }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count) { }
    }
}
