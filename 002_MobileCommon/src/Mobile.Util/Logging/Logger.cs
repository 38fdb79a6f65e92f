/*
 * Formats and prints log entries. Each level method hands its arguments to Write. Write fills the
 * message's placeholders using invariant culture, and takes an exception from the arguments when
 * none was passed. It then writes one line to standard error: the local time, the padded level
 * name, the text, and the exception's type and message if there is one.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Mobile.Util.Common.Logging
{
    public enum LogLevel { Debug, Info, Warn, Error }

    // The app's log: each entry goes to standard error.
    public class Logger
    {
        static readonly Logger _instance = new Logger();

        public static Logger Instance { get { return _instance; } }

        public void Debug(string message, params object[] args) { Write(LogLevel.Debug, null, message, args); }

        public void Info(string message, params object[] args) { Write(LogLevel.Info, null, message, args); }

        public void Warn(string message, params object[] args) { Write(LogLevel.Warn, null, message, args); }

        public void Error(string message, params object[] args) { Write(LogLevel.Error, null, message, args); }

        public void Error(Exception ex, string message, params object[] args) { Write(LogLevel.Error, ex, message, args); }

        void Write(LogLevel level, Exception ex, string message, object[] args)
        {
            string text = message ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                // If the placeholders don't fit the arguments (for example "{1}" with only one
                // argument), the text is kept unformatted and the arguments are appended to it,
                // separated by spaces.
                try { text = string.Format(CultureInfo.InvariantCulture, text, args); }
                catch (FormatException) { text = text + " " + string.Join(" ", args); }
                // An exception passed as a format argument is also shown at the end of the line,
                // so Error("failed {0}", ex) reports it as Error(ex, ...) would.
                if (ex == null) ex = args.OfType<Exception>().FirstOrDefault();
            }
            // {1,-5} left-aligns the level in five characters, giving "INFO " and "ERROR".
            string line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1,-5} {2}{3}", DateTime.Now, level.ToString().ToUpperInvariant(), text,
                ex == null ? string.Empty : " | " + ex.GetType().Name + ": " + ex.Message);
            Console.Error.WriteLine(line);
        }
    }
}
