// Stand-in for Android's android.view input and window types: MotionEvent, KeyEvent, GestureDetector, Window, InputMethodManager.
using System;
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Views
{
    /// <summary>
    /// Imitates android.view input and window types with little behaviour: GestureDetector treats
    /// two Up events less than 300 ms apart as a double tap, Window keeps its flags and finds views
    /// through DecorView, and InputMethodManager keeps keyboard visibility in one static flag
    /// shared by all instances.
    /// </summary>
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, Mask = 255 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; private set; }
        /// <summary>
        /// Only the action is kept in this stub; times, coordinates and meta state are dropped,
        /// unlike Android, where the event carries them.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { Action = action };
        public void Recycle() { }
    }

    public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }
    public enum Keycode { Unknown = 0, Back = 4, Del = 67, Enter = 66, Tab = 61, Space = 62, Search = 84, Menu = 82, Num0 = 7, Num1 = 8, Num9 = 16, A = 29 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener _listener;
        long _lastUp = -10000;
        public GestureDetector(Context context, IOnGestureListener listener) { _listener = listener; }
        public GestureDetector(IOnGestureListener listener) { _listener = listener; }
        public event EventHandler<DoubleTapEventArgs> DoubleTap;
        public bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down) return _listener?.OnDown(e) ?? true;
            if (e.Action != MotionEventActions.Up) return false;
            var now = Environment.TickCount64;
            bool dbl = now - _lastUp < 300;
            // A double tap resets the timer, so a third quick tap counts as a new first tap.
            _lastUp = dbl ? -10000 : now;
            if (dbl)
            {
                var a = new DoubleTapEventArgs(true, e);
                (_listener as IOnDoubleTapListener)?.OnDoubleTap(e);
                DoubleTap?.Invoke(this, a);
                return true;
            }
            return _listener?.OnSingleTapUp(e) ?? false;
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }
        public interface IOnDoubleTapListener { bool OnDoubleTap(MotionEvent e); }
        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
            public virtual bool OnDoubleTap(MotionEvent e) => false;
        }
        public class DoubleTapEventArgs : EventArgs { public DoubleTapEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; } public bool Handled { get; set; } public MotionEvent Event { get; } }
    }

    [Flags] public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024, Secure = 8192, DrawsSystemBarBackgrounds = int.MinValue, TranslucentStatus = 67108864, DimBehind = 2, NotTouchModal = 32 }
    [Flags] public enum SoftInput { StateUnspecified = 0, StateHidden = 2, StateAlwaysHidden = 3, StateVisible = 4, StateAlwaysVisible = 5, AdjustResize = 16, AdjustPan = 32, AdjustNothing = 48 }

    // The window an activity or dialog draws in; the host keeps the content root in DecorView.
    public class Window : Java.Lang.Object
    {
        public Window(Context context) { Context = context; }
        public Context Context { get; }
        public View DecorView { get; set; }
        public WindowManagerFlags Flags { get; private set; }
        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
        public View CurrentFocus => DecorView?.FindFocus();
        public void AddFlags(WindowManagerFlags f) => Flags |= f;
        public void SetFlags(WindowManagerFlags f, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (f & mask);
        /// <summary>
        /// The mode is ignored in this stub, unlike Android, which applies it to the window.
        /// </summary>
        public void SetSoftInputMode(SoftInput mode) { }
        public void SetBackgroundDrawable(Drawable d) { }
        public T FindViewById<T>(int id) where T : View => DecorView?.FindViewById<T>(id);
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
        public float HorizontalMargin { get; set; }
        public GravityFlags Gravity { get; set; }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    public enum ShowFlags { None = 0, Implicit = 1, Forced = 2 }
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7 }

    // The soft keyboard: a state the host can read.
    public class InputMethodManager : Java.Lang.Object
    {
        public static bool KeyboardShown { get; private set; }
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { bool was = KeyboardShown; KeyboardShown = false; return was; }
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => KeyboardShown = !KeyboardShown;
        public bool IsActive => KeyboardShown;
    }
}
