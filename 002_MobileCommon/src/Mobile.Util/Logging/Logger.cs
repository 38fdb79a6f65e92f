using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mobile.Util.Common.Logging
{
    public enum LogLevel { Debug, Info, Warn, Error }

    // The app's log: each entry goes to standard error and is kept (the last MaxEntries) for inspection.
    public class Logger
    {
        public const int MaxEntries = 1000;
        static readonly Logger _instance = new Logger();
        readonly List<string> _entries = new List<string>();

        public static Logger Instance { get { return _instance; } }

        public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

        public bool WriteToConsole { get; set; } = Environment.GetEnvironmentVariable("MOBILE_LOG_QUIET") == null;

        public IList<string> Entries
        {
            get { lock (_entries) { return _entries.ToList(); } }
        }

        public void Debug(string message, params object[] args) { Write(LogLevel.Debug, null, message, args); }

        public void Info(string message, params object[] args) { Write(LogLevel.Info, null, message, args); }

        public void Warn(string message, params object[] args) { Write(LogLevel.Warn, null, message, args); }

        public void Error(string message, params object[] args) { Write(LogLevel.Error, null, message, args); }

        public void Error(Exception ex, string message, params object[] args) { Write(LogLevel.Error, ex, message, args); }

        void Write(LogLevel level, Exception ex, string message, object[] args)
        {
            if (level < MinimumLevel)
            {
                return;
            }
            string text = message ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { text = string.Format(CultureInfo.InvariantCulture, text, args); }
                catch (FormatException) { text = text + " " + string.Join(" ", args); }
                if (ex == null) ex = args.OfType<Exception>().FirstOrDefault();
            }
            string line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1,-5} {2}{3}", DateTime.Now, level.ToString().ToUpperInvariant(), text,
                ex == null ? string.Empty : " | " + ex.GetType().Name + ": " + ex.Message);
            lock (_entries)
            {
                _entries.Add(line);
                if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
            }
            if (WriteToConsole)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
