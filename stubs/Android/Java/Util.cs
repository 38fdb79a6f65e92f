// Stand-in for Java's java.util.Date (Xamarin's Java.Util).
using System;

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        public Date() : this(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }
        public Date(long time) { Time = time; }
        public long Time { get; set; }
        /// <summary>
        /// Java's time-zone field is left out.
        /// </summary>
        public override string ToString() => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime.ToString("ddd MMM dd HH:mm:ss yyyy");
    }
}
