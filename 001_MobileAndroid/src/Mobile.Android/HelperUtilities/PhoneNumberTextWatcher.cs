/*
 * Turns typed text into a US phone number of at most 10 digits, formatted progressively.
 */
namespace Mobile.Android.HelperUtilities
{
    // Formats a US phone number as it is typed: (555) 123-4567.
    public class PhoneNumberTextWatcher : FormattingTextWatcher
    {
        protected override string Format(string text)
        {
            // Non-digits are dropped and digits past the tenth are ignored, so pasting "+1 555 123
            // 4567" keeps "1555123456".
            string d = Digits(text, 10);
            if (d.Length <= 3)
            {
                return d;
            }
            if (d.Length <= 6)
            {
                // 4 to 6 digits: "55512" becomes "(555) 12".
                return "(" + d.Substring(0, 3) + ") " + d.Substring(3);
            }
            // 7 to 10 digits: "5551234567" becomes "(555) 123-4567".
            return "(" + d.Substring(0, 3) + ") " + d.Substring(3, 3) + "-" + d.Substring(6);
        }
    }
}
