// Stand-in for Xamarin.Android's Java.Lang.Object and the small Java.Lang types the app uses.
using System;
using System.Threading;

namespace Java.Lang
{
    public class Object : IDisposable, Android.Runtime.IJavaObject
    {
        static long _nextHandle;
        IntPtr _handle;

        /// <summary>
        /// The handle is a counter value, not a JNI reference, and Dispose releases nothing.
        /// </summary>
        public Object() { _handle = new IntPtr(Interlocked.Increment(ref _nextHandle)); }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { _handle = handle == IntPtr.Zero ? new IntPtr(Interlocked.Increment(ref _nextHandle)) : handle; }

        public IntPtr Handle => _handle;

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        /// <summary>
        /// This is a plain .NET type test that gives null for a non-T, with no Java-side
        /// conversion.
        /// </summary>
        public T JavaCast<T>() where T : class => this as T;

        public static implicit operator Object(string value) => value == null ? null : new Boxed(value);
        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(long value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static explicit operator string(Object value) => value?.ToString();
        public static explicit operator long(Object value) => Convert.ToInt64(((Boxed)value).Value);

        /// <summary>Wraps a .NET value (what Xamarin's JavaObject wrapper does).</summary>
        public static Object FromValue(object value) => value == null ? null : value as Object ?? new Boxed(value);
        /// <summary>The .NET value a wrapper holds, else the object itself.</summary>
        public static object ToValue(Object value) => value is Boxed b ? b.Value : value;
    }

    internal sealed class Boxed : Object
    {
        public readonly object Value;
        public Boxed(object value) { Value = value; }
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b ? Equals(Value, b.Value) : Equals(Value, obj);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    public class Integer : Object
    {
        public Integer(int value) { Value = value; }
        public int Value { get; }
        public override string ToString() => Value.ToString();
    }

    public interface IRunnable : Android.Runtime.IJavaObject, IDisposable { void Run(); }

    public interface ICharSequence : Android.Runtime.IJavaObject, IDisposable { }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }
}
