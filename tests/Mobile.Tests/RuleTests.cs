/*
 * Exercises the business layer's validators and decision properties directly, without Host or the
 * server. FirstError reduces a ValidationContainer to its first message key, so each case asserts
 * a single key. Day builds dates relative to today, so date and expiry cases hold whatever day the
 * tests run. Visit status cases are rows of expected flags, compared as one tuple and labelled
 * with status and start time.
 */
using System;
using System.Linq;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.Util.Common.Validation;
using Xunit;

namespace Mobile.Tests
{
    // The field rules, card and visit decisions the app's screens rest on; each row: input -> the first error key (null: valid).
    public class RuleTests
    {
        /// <summary>
        /// Message holds the resource key, not display text. FirstOrDefault returns null for a
        /// container with no errors, which the valid rows rely on.
        /// </summary>
        static string FirstError(ValidationContainer vc) => vc.GetErrorMessages().FirstOrDefault()?.Message;
        /// <summary>
        /// Day(0) is today and Day(1) is tomorrow, both in yyyy-MM-dd.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// When not required, an empty string passes. With required set, whitespace is reported as
        /// empty rather than short. "555-0199" has 7 digits and "1 (415) 555-0199" has 11, so both
        /// fail on length.
        /// </summary>
        [Theory]
        [InlineData("(415) 555-0199", true, null)]
        [InlineData("", false, null)]
        [InlineData(" ", true, "validation_phone_number_emtpy")]
        [InlineData("555-0199", true, "validation_phone_number_length")]
        [InlineData("1 (415) 555-0199", false, "validation_phone_number_length")]
        public void Phone_Number_Needs_Ten_Digits_Whatever_The_Punctuation(string phone, bool required, string error)
        {
            Assert.Equal(error, FirstError(CommonFieldValidator.ValidatePhoneNumber(phone, required)));
        }

        [Theory]
        [InlineData("dana.demo+visits@example.com", null)]
        [InlineData("", "validation_reg_email_empty")]
        [InlineData("dana@example", "validation_reg_email_invalid")]
        public void Email_Address_Rule(string email, string error)
        {
            // The common validator and Registration must return the same key for each row.
            Assert.Equal(error, FirstError(CommonFieldValidator.ValidateEmailAddress(email, true)));
            Assert.Equal(error, FirstError(Registration.ValidateEmailAddress(email)));
        }

        /// <summary>
        /// "94l05" has five characters, so it passes the length check and fails on the letter l.
        /// </summary>
        [Theory]
        [InlineData("94105", null)]
        [InlineData("", "validation_postal_code_emtpy")]
        [InlineData("9410", "validation_postal_code_length")]
        [InlineData("94l05", "validation_postal_code_alphachars")]
        public void Zip_Code_Is_Five_Digits(string zip, string error)
        {
            Assert.Equal(error, FirstError(CommonFieldValidator.ValidatePostalCode(zip, true)));
        }

        /// <summary>
        /// "Demo123" has only 7 characters. The other failing rows have 8 but lack, in turn, a
        /// lower-case letter, an upper-case letter, or a digit or symbol. "Demoabc!" passes with a
        /// symbol in place of a digit.
        /// </summary>
        [Theory]
        [InlineData("Demo1234", null)]
        [InlineData("Demoabc!", null)]
        [InlineData("", "validation_reg_password_empty")]
        [InlineData("Demo123", "validation_password_invalid")]
        [InlineData("demo1234", "validation_password_invalid")]
        [InlineData("DEMO1234", "validation_password_invalid")]
        [InlineData("Demoabcd", "validation_password_invalid")]
        public void Password_Needs_Eight_Characters_Both_Cases_And_A_Digit_Or_Symbol(string password, string error)
        {
            Assert.Equal(error, FirstError(Registration.ValidatePassword(password)));
        }

        [Fact]
        public void Password_Strength_And_Confirmation()
        {
            // Returns at most one message, and an empty password gives none. This scale differs
            // from ValidatePassword: "abcdefg1" rates good here but has no upper-case letter.
            string Strength(string p) => Registration.ValidatePasswordStrength(p).ValidationMessages.SingleOrDefault()?.Message;
            Assert.Null(Strength(""));
            Assert.Equal("validation_password_strength_too_short", Strength("Ab1!"));
            Assert.Equal("validation_password_strength_too_weak", Strength("abcdefgh"));
            Assert.Equal("validation_password_strength_good", Strength("abcdefg1"));
            Assert.Equal("validation_password_strength_strong", Strength("Abcdefg1!"));
            // An empty first argument is reported as a mismatch, not as a separate empty-field
            // key.
            Assert.Equal("validation_reg_password_mismatch", FirstError(Registration.ValidateConfirmPassword("Demo1235", "Demo1234")));
            Assert.Equal("validation_reg_password_mismatch", FirstError(Registration.ValidateConfirmPassword("", "Demo1234")));
            Assert.Null(FirstError(Registration.ValidateConfirmPassword("Demo1234", "Demo1234")));
        }

        [Fact]
        public void Date_Rules_Range_Past_Visit_Dependent_And_Adult_Birth_Dates()
        {
            var min = new DateTime(2000, 1, 1);
            var max = new DateTime(2000, 12, 31);
            // Both bounds are inclusive. One day past either end fails, and an unparseable string
            // counts as an error.
            foreach (var (date, ok) in new[] { ("2000-06-15", true), ("2000-01-01", true), ("1999-12-31", false), ("2001-01-01", false), ("not a date", false) })
                Assert.Equal(ok, !CommonFieldValidator.StringIsDateWithinRange(date, min, max, "e").HasErrors());
            // A null minimum leaves the range open below, so 1900 passes.
            Assert.False(CommonFieldValidator.StringIsDateWithinRange("1900-01-01", null, max, "e").HasErrors());

            // The last doctor visit may be today but not tomorrow. "2020-13-45" gets the generic
            // invalid-date key.
            Assert.Null(FirstError(Visit.ValidateLastDoctorVisit(Day(0))));
            Assert.Equal("validation_last_doctor_visit_date_invalid", FirstError(Visit.ValidateLastDoctorVisit(Day(1))));
            Assert.Equal("validation_last_doctor_visit_date_empty", FirstError(Visit.ValidateLastDoctorVisit("")));
            Assert.Equal("validation_date_invalid", FirstError(Visit.ValidateLastDoctorVisit("2020-13-45")));

            // A dependent's birth date must fall before today; today itself fails.
            Assert.Null(FirstError(Registration.ValidateDependentDob(Day(-1))));
            Assert.Equal("validation_reg_dependent_dob_invalid", FirstError(Registration.ValidateDependentDob(Day(0))));

            // A self birth date 18 years and one day ago passes; exactly 17 years ago fails.
            Assert.Null(FirstError(Registration.ValidateSelfDob(DateTime.Today.AddYears(-18).AddDays(-1).ToString("yyyy-MM-dd"))));
            Assert.Equal("validation_reg_dob_invalid", FirstError(Registration.ValidateSelfDob(DateTime.Today.AddYears(-17).ToString("yyyy-MM-dd"))));
        }

        [Fact]
        public void Card_Number_Security_Code_And_Expiry_Rules()
        {
            // 13 digits pass, 12 are too short and 17 too long, and a blank number counts as
            // empty. For the CVV, 2 digits are too short and 5 too long.
            Assert.Null(FirstError(Visit.ValidateCardNumber("4111111111111")));
            Assert.Equal("validation_credit_card_min_length", FirstError(Visit.ValidateCardNumber("411111111111")));
            Assert.Equal("validation_credit_card_max_length", FirstError(Visit.ValidateCardNumber("41111111111111111")));
            Assert.Equal("validation_credit_card_empty", FirstError(Visit.ValidateCardNumber(" ")));
            Assert.Equal("validation_cvv_min_length", FirstError(Visit.ValidateCVV("12")));
            Assert.Equal("validation_cvv_max_length", FirstError(Visit.ValidateCVV("12345")));

            var now = DateTime.Today;
            // The current month of the current year is still valid. Months are passed as two
            // digits, and the year as four.
            Assert.Null(FirstError(Visit.ValidateExpireDate(now.Month.ToString("00"), now.Year.ToString())));
            Assert.Null(FirstError(Visit.ValidateExpireDate("01", (now.Year + 1).ToString())));
            Assert.Equal("validation_expiration_month_invalid", FirstError(Visit.ValidateExpireDate("13", (now.Year + 1).ToString())));
            Assert.Equal("validation_expiration_month_required", FirstError(Visit.ValidateExpireDate("", (now.Year + 1).ToString())));
            Assert.Equal("validation_expiration_year_invalid", FirstError(Visit.ValidateExpireDate("12", (now.Year - 1).ToString())));
            // In January there is no earlier month in the same year, so the expired case is
            // checked only from February on.
            if (now.Month > 1)
                Assert.Equal("validation_expiration_date_expired", FirstError(Visit.ValidateExpireDate((now.Month - 1).ToString("00"), now.Year.ToString())));
        }

        /// <summary>
        /// The Visa row shows that spaces between digit groups still give a brand. 2221 is
        /// MasterCard while 2721 is not, a 65 prefix is Discover, and an empty number is Undefined.
        /// </summary>
        [Theory]
        [InlineData("4111 1111 1111 1111", PaymentOption.CreditCardProvider.Visa)]
        [InlineData("5555555555554444", PaymentOption.CreditCardProvider.MasterCard)]
        [InlineData("2221000000000009", PaymentOption.CreditCardProvider.MasterCard)]
        [InlineData("2721000000000000", PaymentOption.CreditCardProvider.Undefined)]
        [InlineData("378282246310005", PaymentOption.CreditCardProvider.AmericanExpress)]
        [InlineData("6011111111111117", PaymentOption.CreditCardProvider.Discover)]
        [InlineData("6500000000000002", PaymentOption.CreditCardProvider.Discover)]
        [InlineData("", PaymentOption.CreditCardProvider.Undefined)]
        public void Card_Brand_From_Leading_Digits(string number, PaymentOption.CreditCardProvider brand)
        {
            Assert.Equal(brand, PaymentOption.GetCreditCardTypeByNumber(number));
        }

        [Fact]
        public void Visit_Status_Flags_Decide_Connect_Cancel_And_Reconnect()
        {
            var now = DateTime.UtcNow;
            PatientVisit OnDemand(int status) => new PatientVisit { VisitStatus = status };
            PatientVisit Scheduled(int status, DateTime start, bool confirmed = false) =>
                new PatientVisit { VisitStatus = status, ScheduledStartDateTime = start, IsConfirmed = confirmed };

            // (visit, active, cancellable on-demand, can reconnect, future, connect within 15 minutes of start)
            foreach (var (v, active, cancel, reconnect, future, connect) in new[]
            {
                (OnDemand(0), false, false, false, false, false),
                (OnDemand(1), true, true, false, false, false),
                (OnDemand(2), true, true, true, false, false),
                (OnDemand(3), true, false, true, false, false),
                (OnDemand(6), false, false, false, false, false),
                (Scheduled(1, now.AddMinutes(10)), false, false, false, true, true),
                (Scheduled(1, now.AddMinutes(30)), false, false, false, true, false),
                (Scheduled(2, now.AddMinutes(-5)), true, false, true, false, true),
                (Scheduled(1, now.AddMinutes(-90)), false, false, false, false, false),
                (Scheduled(4, now.AddMinutes(5)), false, false, false, false, false),
            })
            {
                // Labels each row with its status and start time, since a single tuple comparison
                // would not otherwise say which row failed. On demand: statuses 1 and 2 are active
                // and cancellable, 3 is active but not cancellable, and 2 and 3 can reconnect.
                // Scheduled: 10 minutes ahead can connect within 15 but 30 cannot, status 4 blocks
                // everything, and 90 minutes past is neither future nor connectable.
                string row = v.VisitStatus + "@" + v.ScheduledStartDateTime;
                Assert.True((active, cancel, reconnect, future, connect) ==
                    (v.IsVisitActive, v.IsCancellableOnDemandVisit(), v.CanReconnectPatient, v.IsFutureVisit, v.CanConnectToScheduledVisit(15)), row);
            }
            // IsScheduled holds only for an unconfirmed scheduled visit. Confirming the visit, or
            // using an on-demand visit, leaves it false.
            Assert.True(Scheduled(1, now.AddDays(1)).IsScheduled);
            Assert.False(Scheduled(1, now.AddDays(1), confirmed: true).IsScheduled);
            Assert.False(OnDemand(1).IsScheduled);
        }

        [Fact]
        public void Visit_Fee_Decides_Whether_Billing_Is_Needed()
        {
            // A 25 copay needs billing and so does a missing copay. A zero copay with coupon
            // FREEVISIT does not.
            foreach (var (copay, coupon, billing) in new (decimal?, string, bool)[] { (25m, null, true), (0m, "FREEVISIT", false), (null, null, true) })
            {
                var visit = new Visit();
                visit.SetVisitData(new Mobile.SAL.Common.DataTransferObjects.Response.UpdateVisitRequest { Copay = copay, CouponCode = coupon });
                Assert.Equal(billing, visit.UserRequiresBillingAuthorization);
            }
        }
    }
}
