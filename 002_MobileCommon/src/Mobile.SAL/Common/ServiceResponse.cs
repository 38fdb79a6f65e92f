// ServiceResponse and ResponseMessage live in Mobile.DOL.Common: that is the namespace every caller imports.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mobile.DOL.Common
{
    public class ResponseMessage
    {
        public string Code { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
        public bool IsError { get; set; }
        public string AssociatedValue { get; set; }
        public string Message => Messages != null && Messages.Count > 0 ? string.Join(Environment.NewLine, Messages) : Code;
    }

    // Base of every service answer: success flag and the server's messages.
    public class ServiceResponse
    {
        public bool Successful { get; set; }
        public List<ResponseMessage> Messages { get; set; } = new List<ResponseMessage>();

        public DateTime? ParseAssociatedValueDateTime()
        {
            string value = Messages != null && Messages.Count > 0 ? Messages[0].AssociatedValue : null;
            DateTime date;
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
            {
                return date;
            }
            return null;
        }
    }
}
