/*
 * Payment data objects: saved cards (PaymentOption), a one-off card payment for a visit (Billing),
 * the authorization result, and a pharmacy record. PaymentOption also supplies helpers that strip
 * non-digits from a card number and then take its last four or infer its brand from the leading
 * digits; Billing reuses LastFour for its masked display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Mobile.DOL.Common
{
    public class PaymentOption
    {
        /// <summary>
        /// Values 1 to 4 are named brands; None, Unknown and Undefined get no brand prefix in
        /// CardNumberDisplayName.
        /// </summary>
        public enum CreditCardProvider
        {
            None = 0,
            Visa = 1,
            MasterCard = 2,
            AmericanExpress = 3,
            Discover = 4,
            Unknown = 5,
            Undefined = 6
        }

        public long UserPaymentOptionId { get; set; }
        public int PaymentOptionTypeId { get; set; }
        public string FirstName { get; set; }
        public string FullName { get; set; }
        public string CardNumber { get; set; }
        public string CardNumberLastFour { get; set; }
        public string CVV2 { get; set; }
        public int ExpirationDateMonth { get; set; }
        public int ExpirationDateYear { get; set; }
        public string PostalCode { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;

        public string CardNumberDisplayName
        {
            get
            {
                // Uses the stored last four when present, otherwise derives them from the full
                // number.
                string last4 = !string.IsNullOrEmpty(CardNumberLastFour) ? CardNumberLastFour : LastFour(CardNumber);
                string name = ((CreditCardProvider)PaymentOptionTypeId).ToString();
                // Only type IDs 1 to 4 add the enum name: type 2 with last four 1234 gives
                // "MasterCard **** 1234", while type 0 or 5 gives "**** 1234".
                return (PaymentOptionTypeId > 0 && PaymentOptionTypeId < (int)CreditCardProvider.Unknown ? name + " " : string.Empty) + "**** " + last4;
            }
        }

        public static string LastFour(string cardNumber)
        {
            // Drops non-digits first: "4111-1111-1111-1234" gives "1234", null gives "", and fewer
            // than four digits are returned whole.
            string digits = new string((cardNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            return digits.Length <= 4 ? digits : digits.Substring(digits.Length - 4);
        }

        // Card brand from the number's leading digits (IIN ranges).
        public static CreditCardProvider GetCreditCardTypeByNumber(string cardNumber)
        {
            // Spaces and dashes are removed before matching; an input with no digits is Undefined.
            string n = new string((cardNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            if (n.Length == 0) return CreditCardProvider.Undefined;
            // Prefixes are tested in order and the first match wins, so any number starting with 4
            // is Visa whatever follows.
            if (n.StartsWith("4")) return CreditCardProvider.Visa;
            if (n.StartsWith("34") || n.StartsWith("37")) return CreditCardProvider.AmericanExpress;
            if (n.StartsWith("6011") || n.StartsWith("65") || n.StartsWith("644") || n.StartsWith("645") || n.StartsWith("646")
                || n.StartsWith("647") || n.StartsWith("648") || n.StartsWith("649")) return CreditCardProvider.Discover;
            if (n.Length >= 2)
            {
                // Parsing cannot fail because n holds only digits. "5412…" gives 54, which is
                // MasterCard; "2223…" gives 22, then 2223, which lies in 2221–2720 and is also
                // MasterCard.
                int two = int.Parse(n.Substring(0, 2));
                if (two >= 51 && two <= 55) return CreditCardProvider.MasterCard;
                if (n.Length >= 4)
                {
                    int four = int.Parse(n.Substring(0, 4));
                    if (four >= 2221 && four <= 2720) return CreditCardProvider.MasterCard;
                }
            }
            return CreditCardProvider.Undefined;
        }
    }

    // A card payment for one visit (card entered on the payment step).
    public class Billing
    {
        public string PatientVisitIdEncrypted { get; set; }
        public decimal? Amount { get; set; }
        public string FirstName { get; set; }
        public string CardNumber { get; set; }
        public string CVV2 { get; set; }
        public int ExpirationDateMonth { get; set; }
        public int ExpirationDateYear { get; set; }
        public string PostalCode { get; set; }
        public bool SavePaymentOption { get; set; }

        public string CardNumberDisplayName
        {
            // Masks all but the last four digits and, unlike PaymentOption, adds no brand prefix.
            get { return "**** " + PaymentOption.LastFour(CardNumber); }
        }
    }

    public class PaymentAuthorization
    {
        public string AuthorizationCode { get; set; }
        public decimal Amount { get; set; }
        public string Message { get; set; }
    }

    public class Pharmacy
    {
        public long PharmacyID { get; set; }
        public string NcpdpID { get; set; }
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public List<string> Types { get; set; } = new List<string>();

        public bool IsMailOrder
        {
            // Exact, case-sensitive match on "MailOrder"; a null Types list gives false.
            get { return Types != null && Types.Contains("MailOrder"); }
        }

        public string CityStateZipFormatted
        {
            // Only leading and trailing spaces and commas are removed: City "Austin", State "TX"
            // and no PostalCode turn "Austin, TX " into "Austin, TX", and all three empty gives
            // "".
            get { return string.Format("{0}, {1} {2}", City, State, PostalCode).Trim(' ', ','); }
        }

        public override string ToString() { return Name; }
    }
}
