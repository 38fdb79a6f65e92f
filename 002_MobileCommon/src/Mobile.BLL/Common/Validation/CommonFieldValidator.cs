/*
 * Static helpers that check form field strings and return a ValidationContainer holding error
 * message keys. Callers merge containers to collect every error for a form. The Validate* field
 * methods share one pattern: a blank optional field passes with no errors; a required field first
 * runs StringRequired. Format checks run only when no error exists yet, so a missing field reports
 * one error instead of several. The primitive checks trim their input first. Except for
 * StringRequired, they call methods on the input, so they need a non-null string.
 */
using System;
using System.Text.RegularExpressions;
using Mobile.Util.Common.Validation;

namespace Mobile.BLL.Common.Validation
{
    public class CommonFieldValidator
    {
        // STATIC METHODS -------------------------------------------------------------------------

        public static string ParsePhoneNumber(string formattedPhoneNumber)
        {
            if (String.IsNullOrEmpty(formattedPhoneNumber))
            {
                return String.Empty;
            }
            // Keeps digits only, e.g. "(123) 456-7890" becomes "1234567890".
            return Regex.Replace(formattedPhoneNumber, @"[^0-9]", "");
        }

        public static ValidationContainer ValidatePhoneNumber(string phoneNumber, bool required, bool quickConnect = false)
        {
            ValidationContainer validationContainer = new ValidationContainer();

            if (!required && String.IsNullOrWhiteSpace(phoneNumber))
            {
                return validationContainer;
            }

            if (required)
            {
                if (!quickConnect)
                {
                    validationContainer.Merge(StringRequired(phoneNumber, "validation_phone_number_emtpy"));
                }
                else
                {
                    validationContainer.Merge(StringRequired(phoneNumber, "validation_phone_number_or_email_address"));
                }
            }

            if (!validationContainer.HasErrors())
            {
                string phoneNumberTrimmed = ParsePhoneNumber(phoneNumber);
                // Length and numeric checks run on the digits only, so punctuation is allowed. For
                // example, "abc" strips to "" and fails both checks, giving two errors, while
                // "123-456-789" gives only the length error.
                validationContainer.Merge(StringLengthEquals(phoneNumberTrimmed, 10, "validation_phone_number_length"));
                validationContainer.Merge(StringIsLong(phoneNumberTrimmed, "validation_phone_number_alphachars"));
            }

            return validationContainer;
        }

        public static ValidationContainer ValidateEmailAddress(string email, bool required, bool quickConnect = false)
        {
            ValidationContainer validationContainer = new ValidationContainer();

            if (!required && String.IsNullOrWhiteSpace(email))
            {
                return validationContainer;
            }

            if (required){
                if (!quickConnect)
                {
                    validationContainer.Merge(StringRequired(email, "validation_reg_email_empty"));
                }
                else
                {
                    validationContainer.Merge(StringRequired(email, "validation_phone_number_or_email_address"));
                }
            }

            if (!validationContainer.HasErrors())
            {
                if (!(Regex.IsMatch(email, @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}$")))
                {
                    validationContainer.Add(ValidationMessageType.ERROR, "validation_reg_email_invalid");
                }
            }

            return validationContainer;
        }

        public static ValidationContainer ValidateFaxNumber(string faxNumber, bool required)
        {
            ValidationContainer validationContainer = new ValidationContainer();

            if (!required && String.IsNullOrWhiteSpace(faxNumber))
            {
                return validationContainer;
            }

            if (required)
            {
                validationContainer.Merge(StringRequired(faxNumber, "validation_fax_number_emtpy"));
            }

            if (!validationContainer.HasErrors())
            {
                string faxNumberFormatted = ParsePhoneNumber(faxNumber);
                // Unlike phone numbers, fax numbers have no separate numeric check, because
                // stripping leaves only digits anyway.
                validationContainer.Merge(StringLengthEquals(faxNumberFormatted, 10, "validation_fax_number_length"));
            }

            return validationContainer;
        }

        public static ValidationContainer ValidatePostalCode(string postalCode, bool required)
        {
            ValidationContainer validationContainer = new ValidationContainer();

            if (!required && String.IsNullOrWhiteSpace(postalCode))
            {
                return validationContainer;
            }

            if (required)
            {
                validationContainer.Merge(StringRequired(postalCode, "validation_postal_code_emtpy"));
            }

            if (!validationContainer.HasErrors())
            {
                // Runs on the raw input, not stripped digits: " 12345 " passes after trimming,
                // while "1234a" passes the length check but fails the integer check.
                validationContainer.Merge(StringLengthEquals(postalCode, 5, "validation_postal_code_length"));
                validationContainer.Merge(StringIsInteger(postalCode, "validation_postal_code_alphachars"));
            }

            return validationContainer;
        }

        public static ValidationContainer StringRequired(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            // Whitespace-only input counts as missing.
            if (String.IsNullOrWhiteSpace(input))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer ValidateName(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            // Allows only letters, whitespace, apostrophes and hyphens, with at least one
            // character, so "O'Neil-Smith" passes and an empty string fails.
            if (!Regex.IsMatch(input, @"^[a-zA-Z\s'-]+$"))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer ValidateMiddleName(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            // An empty middle name is valid, and a non-empty one gets the same rules as other
            // names.
            if (!String.IsNullOrEmpty(input))
            {
                container = ValidateName(input, error);
            }

            return container;
        }

        public static ValidationContainer StringMinLength(string input, int minLength, string error)
        {
            ValidationContainer container = new ValidationContainer();
            // Lengths count characters after trimming, so "  ab  " has length 2.
            if (input.Trim().Length < minLength)
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringMaxLength(string input, int maxLength, string error)
        {
            ValidationContainer container = new ValidationContainer();
            if (input.Trim().Length > maxLength)
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringLengthEquals(string input, int length, string error)
        {
            ValidationContainer container = new ValidationContainer();
            if (input.Trim().Length != length)
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringIsNumeric(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            double dbl;
            // Uses the current culture's number format.
            if (!Double.TryParse(input.Trim(), out dbl))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringIsInteger(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            Int32 i;
            if (!Int32.TryParse(input.Trim(), out i))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringIsInteger(string input, int minInteger, int maxInteger, string error) 
        {
            ValidationContainer container = new ValidationContainer();
            Int32 i;
            // Both bounds are inclusive: with min 1 and max 12, "12" passes and "13" fails. Each
            // failure adds the same error key.
            if (!Int32.TryParse(input.Trim(), out i))
            {
                container.Add(ValidationMessageType.ERROR, error);
            } 
            else if (i > maxInteger) 
            {
                container.Add(ValidationMessageType.ERROR, error);
            } 
            else if (i < minInteger) 
            {
                container.Add(ValidationMessageType.ERROR, error);
            }
            return container;
        }

        public static ValidationContainer StringIsLong(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            Int64 l;
            if (!Int64.TryParse(input.Trim(), out l))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        public static ValidationContainer StringIsDate(string input, string error)
        {
            ValidationContainer container = new ValidationContainer();
            DateTime dt;
            // Parsing follows the current culture, so the accepted formats depend on the device
            // locale.
            if (!DateTime.TryParse(input.Trim(), out dt))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }

        /// <summary>
        /// Use this as the default method to check for date ranges.
        /// </summary>
        /// <param name="input"> In as string formatted mm/dd/yyyy</param>
        /// <param name="minDate"> If you want a min date. Null to remove the restriction.</param>
        /// <param name="maxDate"> If you want a max date.</param>
        /// <param name="error"> Error key.</param>
        /// <returns>Validation container</returns>
        public static ValidationContainer StringIsDateWithinRange(string input, DateTime? minDate, DateTime maxDate, string error)
        {
            ValidationContainer container = new ValidationContainer();
            DateTime dt;
            // Inclusive at both ends, with time of day counted: an input equal to maxDate gives 0
            // days and passes. A null minDate skips the lower bound. Each failure adds the same
            // single error key.
            if (!DateTime.TryParse(input.Trim(), out dt))
            {
                container.Add(ValidationMessageType.ERROR, error);
            }
            else if(minDate != null && (dt - minDate.Value).TotalDays < 0)
            {
                container.Add(ValidationMessageType.ERROR, error);
            }
            else if((maxDate - dt).TotalDays < 0)
            {
                container.Add(ValidationMessageType.ERROR, error);
            }

            return container;
        }
    }
}
