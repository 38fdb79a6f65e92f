// Stand-in for the card.io scanner binding (Card.IO): the scan returns the card the host holds.
using Android.App;
using Android.Content;
using Android.OS;

namespace Card.IO
{
    public class CreditCard : Java.Lang.Object, IParcelable
    {
        public CreditCard() { }
        public CreditCard(string number, int expiryMonth, int expiryYear, string cvv, string postalCode) { CardNumber = number; ExpiryMonth = expiryMonth; ExpiryYear = expiryYear; Cvv = cvv; PostalCode = postalCode; }
        public string CardNumber { get; set; }
        public int ExpiryMonth { get; set; }
        public int ExpiryYear { get; set; }
        public string Cvv { get; set; }
        public string PostalCode { get; set; }
    }

    public class CardIOActivity : Activity
    {
        public const string ExtraScanResult = "io.card.payment.scanResult", ExtraRequireExpiry = "io.card.payment.requireExpiry",
            ExtraRequireCvv = "io.card.payment.requireCVV", ExtraRequirePostalCode = "io.card.payment.requirePostalCode",
            ExtraUseCardioLogo = "io.card.payment.useCardIOLogo";

        /// <summary>The card held up to the camera (set by the host); null: the user cancels the scan.</summary>
        public static CreditCard HostCard { get; set; }

        /// <summary>
        /// Unlike card.io, which opens the camera and lets the user scan a card, this stub shows
        /// nothing: it sets the result from HostCard, or Canceled when that is null, and finishes
        /// at once.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var card = HostCard;
            if (card == null) SetResult(Result.Canceled);
            else
            {
                var scanned = new CreditCard(card.CardNumber, card.ExpiryMonth, card.ExpiryYear,
                    Intent.GetBooleanExtra(ExtraRequireCvv, false) ? card.Cvv : null,
                    Intent.GetBooleanExtra(ExtraRequirePostalCode, false) ? card.PostalCode : null);
                if (!Intent.GetBooleanExtra(ExtraRequireExpiry, false)) { scanned.ExpiryMonth = 0; scanned.ExpiryYear = 0; }
                SetResult(Result.Ok, new Intent().PutExtra(ExtraScanResult, scanned));
            }
            Finish();
        }
    }
}
