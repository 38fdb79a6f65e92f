/*
 * Tests the demo user's saved cards: adding, editing and deleting a card, number and expiry
 * validation, and filling the number from a card scan. OpenCardForm signs in, checks the one
 * existing card and opens an empty form. Cards() rereads the stored PaymentOptions on every call.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Mobile.Tests
{
    public class PaymentOptionsTests : AppTest
    {
        static JsonArray Cards() => (JsonArray)global::Server.App.Current.Find("Users", "UserName", "demo")["PaymentOptions"];

        void OpenCardForm()
        {
            SignIn();
            if (Host.CurrentDialog != null) Host.Dialog("No");
            Host.Menu("nav_paymentOptions");
            Assert.Contains("infra_payment_option_card TextView \"Visa **** 1111\"", Screen);
            Host.Menu("menu_action_plus");
            Assert.Equal("PaymentOptionActivity", Host.ActivityName());
        }

        [Fact]
        public void Add_Edit_And_Delete_A_Card()
        {
            OpenCardForm();
            Host.Type("editCardNumber", "4111111111111234");
            Host.Type("editSecurityCode", "123");
            Host.Select("spinnerMonth", 3);
            Host.Select("spinnerYear", 5);
            Host.Type("editNameOnCard", "Dana Demo");
            Host.Type("editBillingZip", "94105");
            Host.Menu("saveMenuItem");
            Assert.Equal("PaymentOptionsActivity", Host.ActivityName());
            Assert.Contains("infra_payment_option_card TextView \"Visa **** 1234\"", Screen);
            // Save returns to the list, and the store now holds two cards.
            Assert.Equal(2, Cards().Count);

            Host.Item("lstPaymentOptions", 1);
            // When editing, the number field is disabled and shows only the last four digits as a
            // hint.
            Assert.Contains("editCardNumber EditText hint=\"1234\" enabled=false", Screen);
            Host.Select("spinnerMonth", 4);
            Host.Type("editSecurityCode", "123");
            Host.Menu("saveMenuItem");
            Assert.Contains("Expires 04/", Screen);
            // Month spinner index 4 is stored as ExpirationDateMonth 4 and shown as "Expires 04/".
            Assert.Equal(4, global::Server.Json.L((JsonObject)Cards()[1], "ExpirationDateMonth"));

            Host.LongPress("lstPaymentOptions", 1);
            Host.Dialog("Delete");
            Assert.DoesNotContain("**** 1234", Screen);
            Assert.Single(Cards());
        }

        [Fact]
        public void Short_Number_Or_Expired_Date_Shows_Field_Error_And_Scan_Fills_Number()
        {
            OpenCardForm();
            Host.Type("editCardNumber", "41111");
            Host.Type("editSecurityCode", "123");
            Host.Select("spinnerMonth", 1);
            Host.Select("spinnerYear", 1);
            Host.Type("editNameOnCard", "Dana Demo");
            Host.Type("editBillingZip", "94105");
            Host.Menu("saveMenuItem");
            // A 5-digit number fails the 13-digit minimum. With month and year both at index 1,
            // the expiry error is expected only after January.
            Assert.Contains("The card number must have at least 13 digits.", Screen);
            if (System.DateTime.Today.Month > 1) Assert.Contains("This card has expired.", Screen);  // January of this year: nothing expired
            Assert.Equal("PaymentOptionActivity", Host.ActivityName());
            Assert.Single(Cards());

            // HostCard is static and is set only around the click; finally clears it even if the
            // click throws.
            Card.IO.CardIOActivity.HostCard = new Card.IO.CreditCard("5555555555554444", 8, 2031, "321", null);
            try { Host.Click("btnScanCardButton"); } finally { Card.IO.CardIOActivity.HostCard = null; }
            Assert.Contains("editCardNumber EditText \"5555555555554444\"", Screen);
            // The scan fills the number field with its number, a later year is chosen, and save
            // adds a second card shown ending in 4444.
            Host.Select("spinnerYear", 6);
            Host.Menu("saveMenuItem");
            Assert.Contains("MasterCard **** 4444", Screen);
            Assert.Equal(2, Cards().Count);
        }
    }
}
