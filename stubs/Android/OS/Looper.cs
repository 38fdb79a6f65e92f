// Stand-in for Android's android.os.Looper and Handler: both post to the host's main loop.
using System;
using Android.Host;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        static readonly Looper _main = new Looper();
        Looper() { }
        public static Looper MainLooper => _main;
    }

    public class Handler : Java.Lang.Object
    {
        public Handler() { }
        /// <summary>
        /// The looper is ignored; every handler posts to the host's main loop.
        /// </summary>
        public Handler(Looper looper) { }
        public Looper Looper => Looper.MainLooper;

        public bool Post(Action action) { MainLoop.Instance.Enqueue(action, 0, new Token(this, action)); return true; }
        public bool Post(Java.Lang.IRunnable r) { MainLoop.Instance.Enqueue(r.Run, 0, new Token(this, r)); return true; }
        public bool PostDelayed(Action action, long delayMillis) { MainLoop.Instance.Enqueue(action, delayMillis, new Token(this, action)); return true; }
        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis) { MainLoop.Instance.Enqueue(r.Run, delayMillis, new Token(this, r)); return true; }
        /// <summary>
        /// A null action removes every callback this handler posted, which Android's
        /// removeCallbacks does not do.
        /// </summary>
        public void RemoveCallbacks(Action action) => MainLoop.Instance.Remove(new Token(this, action));
        public void RemoveCallbacks(Java.Lang.IRunnable r) => MainLoop.Instance.Remove(new Token(this, r));

        // Queue key: a handler's callback (null matches every callback of the handler).
        sealed class Token
        {
            readonly Handler _h; readonly object _what;
            public Token(Handler h, object what) { _h = h; _what = what; }
            public override bool Equals(object obj) => obj is Token t && t._h == _h && (t._what == null || _what == null || Equals(t._what, _what));
            public override int GetHashCode() => _h.GetHashCode();
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject, IDisposable { }
    public class Binder : Java.Lang.Object, IBinder { }
}
