namespace Mobile.Android.HelperUtilities
{
    // Keeps a US ZIP code as typed to digits: 12345 or ZIP+4 as 12345-6789.
    public class ZipCodeTextWatcher : FormattingTextWatcher
    {
        protected override string Format(string text)
        {
            string d = Digits(text, 9);
            return d.Length > 5 ? d.Substring(0, 5) + "-" + d.Substring(5) : d;
        }
    }
}
