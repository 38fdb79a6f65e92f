/*
 * Collects validation findings. Add and Merge append messages in order and return the container,
 * so calls can be chained. The Has and Get methods filter the list by kind. Error and ERROR are
 * one enum value, so messages added under either name count for HasErrors and GetErrorMessages.
 * Success messages are stored but have no query of their own.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mobile.Util.Common.Validation
{
    public enum ValidationMessageType
    {
        ERROR,
        Error = ERROR, // the callers write both names
        Warning,
        Info,
        Success
    }

    // One finding: its kind and the message (a string resource name or a text).
    public class ValidationMessage
    {
        public ValidationMessage(ValidationMessageType type, string message)
        {
            Type = type;
            Message = message;
        }

        public ValidationMessageType Type { get; set; }
        public string Message { get; set; }

        public override string ToString() { return Type + ": " + Message; }
    }

    // The findings of a validation; valid while it holds no error.
    public class ValidationContainer
    {
        readonly List<ValidationMessage> _messages = new List<ValidationMessage>();

        /// <summary>
        /// Returns the live list rather than a copy, so a caller can add or remove messages without
        /// going through Add.
        /// </summary>
        public List<ValidationMessage> ValidationMessages { get { return _messages; } }

        public ValidationContainer Add(ValidationMessageType type, string message)
        {
            _messages.Add(new ValidationMessage(type, message));
            return this;
        }

        public ValidationContainer Merge(ValidationContainer other)
        {
            // Null is ignored, and merging a container into itself is skipped. The other container
            // keeps its messages, and both then hold the same message objects.
            if (other != null && other != this) _messages.AddRange(other._messages);
            return this;
        }

        public bool HasErrors() { return Has(ValidationMessageType.ERROR); }
        public bool HasWarnings() { return Has(ValidationMessageType.Warning); }
        public bool HasInfo() { return Has(ValidationMessageType.Info); }

        public List<ValidationMessage> GetErrorMessages() { return Get(ValidationMessageType.ERROR); }
        public List<ValidationMessage> GetWarningMessages() { return Get(ValidationMessageType.Warning); }
        public List<ValidationMessage> GetInfoMessages() { return Get(ValidationMessageType.Info); }

        bool Has(ValidationMessageType type) { return _messages.Any(m => m.Type == type); }

        /// <summary>
        /// Builds a new list on each call, so changing the result does not change the container.
        /// </summary>
        List<ValidationMessage> Get(ValidationMessageType type) { return _messages.Where(m => m.Type == type).ToList(); }
    }
}
