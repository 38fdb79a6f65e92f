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
        public static Looper MyLooper() => MainLoop.Instance.IsMainThread ? _main : null;
        public static void Prepare() { }
        public System.Threading.Thread Thread => MainLoop.Instance.Thread;
        public bool IsCurrentThread => MainLoop.Instance.IsMainThread;
    }

    public class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Handler Target { get; set; }
        public static Message Obtain() => new Message();
        public static Message Obtain(Handler h, int what) => new Message { Target = h, What = what };
        public void SendToTarget() => Target?.SendMessage(this);
    }

    public class Handler : Java.Lang.Object
    {
        readonly Action<Message> _callback;
        public Handler() { }
        public Handler(Looper looper) { }
        public Handler(Action<Message> handler) { _callback = handler; }
        public Handler(Looper looper, Action<Message> handler) { _callback = handler; }
        public Looper Looper => Looper.MainLooper;

        public bool Post(Action action) { MainLoop.Instance.Enqueue(action, 0, new Token(this, action)); return true; }
        public bool Post(Java.Lang.IRunnable r) { MainLoop.Instance.Enqueue(r.Run, 0, new Token(this, r)); return true; }
        public bool PostDelayed(Action action, long delayMillis) { MainLoop.Instance.Enqueue(action, delayMillis, new Token(this, action)); return true; }
        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis) { MainLoop.Instance.Enqueue(r.Run, delayMillis, new Token(this, r)); return true; }
        public void RemoveCallbacks(Action action) => MainLoop.Instance.Remove(new Token(this, action));
        public void RemoveCallbacks(Java.Lang.IRunnable r) => MainLoop.Instance.Remove(new Token(this, r));
        public void RemoveCallbacksAndMessages(Java.Lang.Object token) => MainLoop.Instance.Remove(new Token(this, null));

        public bool SendMessage(Message msg) => SendMessageDelayed(msg, 0);
        public bool SendEmptyMessage(int what) => SendMessage(new Message { What = what });
        public bool SendMessageDelayed(Message msg, long delayMillis)
        {
            msg.Target = this;
            MainLoop.Instance.Enqueue(() => DispatchMessage(msg), delayMillis, new Token(this, msg.What));
            return true;
        }
        public void RemoveMessages(int what) => MainLoop.Instance.Remove(new Token(this, what));
        public virtual void DispatchMessage(Message msg) { if (_callback != null) _callback(msg); else HandleMessage(msg); }
        public virtual void HandleMessage(Message msg) { }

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
