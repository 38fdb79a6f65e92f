using Android.Text;

namespace Mobile.Android.HelperUtilities
{
    // Rewrites a field's text as it is typed into the form Format gives it (phone number, ZIP code).
    public abstract class FormattingTextWatcher : Java.Lang.Object, ITextWatcher
    {
        private bool _formatting;

        protected abstract string Format(string text);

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

        // The text's digits, at most max of them.
        protected static string Digits(string text, int max)
        {
            var digits = new System.Text.StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                if (char.IsDigit(c) && digits.Length < max)
                {
                    digits.Append(c);
                }
            }
            return digits.ToString();
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after) { }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count) { }
    }
}
