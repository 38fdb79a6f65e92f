// Stand-in for Android's android.view.View, ViewGroup and their listeners, layout params and event args.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public interface IViewParent
    {
        IViewParent Parent { get; }
        void RequestDisallowInterceptTouchEvent(bool disallow);
        void RequestChildFocus(View child, View focused);
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;
        int _id = NoId;
        ViewStates _visibility;
        bool _enabled = true, _focused, _selected;
        internal View _focusHolder; // on the root: the view holding focus
        IOnClickListener _clickListener;
        IOnTouchListener _touchListener;
        IOnLongClickListener _longClickListener;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { Attributes = attrs; }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs) { }
        /// <summary>
        /// This constructor sets nothing in the stub, so Context stays null; on Android it binds
        /// the object to an existing Java instance.
        /// </summary>
        protected View(IntPtr javaReference, JniHandleOwnership transfer) { }

        public Context Context { get; internal set; }
        internal IAttributeSet Attributes { get; set; }
        public virtual int Id { get => _id; set => _id = value; }
        public Java.Lang.Object Tag { get; set; }
        public IViewParent Parent { get; internal set; }
        public View RootView { get { View v = this; while (v.Parent is View p) v = p; return v; } }
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.Instance;

        public virtual ViewStates Visibility
        {
            get => _visibility;
            set { if (_visibility == value) return; _visibility = value; if (value != ViewStates.Visible && IsFocused) ClearFocus(); }
        }
        /// <summary>
        /// Only visibility up the parent chain counts here, so a detached but visible view counts
        /// as shown; Android also requires the chain to reach an attached window.
        /// </summary>
        public bool IsShown { get { for (View v = this; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false; return true; } }
        public virtual bool Enabled { get => _enabled; set => _enabled = value; }
        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public virtual bool Selected { get => _selected; set => _selected = value; }
        public bool KeepScreenOn { get; set; }
        public float Alpha { get; set; } = 1f;
        public string ContentDescription { get; set; }

        ViewGroup.LayoutParams _layoutParams;
        public virtual ViewGroup.LayoutParams LayoutParameters
        {
            // Reading this before any set makes and keeps wrap-content MarginLayoutParams, unlike
            // Android, where a view with no layout params gives null.
            get => _layoutParams ??= new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            set => _layoutParams = value;
        }
        /// <summary>
        /// Width and Height are the layout params' fixed sizes, or 0 for match-parent, wrap-content
        /// or zero, since nothing is measured; Android returns the size from the last layout.
        /// </summary>
        public int Width => LayoutParameters.Width > 0 ? LayoutParameters.Width : 0;
        public int Height => LayoutParameters.Height > 0 ? LayoutParameters.Height : 0;
        public virtual void Invalidate() { }

        // Lists fill their rows in the layout pass after the current work, as on Android.
        bool _layoutPending;
        internal void RequestLayoutPass()
        {
            if (_layoutPending) return;
            _layoutPending = true;
            Post(() => { _layoutPending = false; OnLayoutPass(); });
        }
        internal virtual void OnLayoutPass() { }

        public Drawable Background { get; set; }
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetBackgroundResource(int resId) => Background = resId == 0 ? null : Resources.GetDrawable(resId);
        public void SetBackgroundDrawable(Drawable d) => Background = d;

        /// <summary>
        /// Each read gives a new Binder, so two reads never compare equal, unlike Android, where
        /// views in one window share a token and a detached view gives null.
        /// </summary>
        public IBinder WindowToken => new Binder();
        public IBinder ApplicationWindowToken => WindowToken;
        public bool Post(Action action) => new Handler(Looper.MainLooper).Post(action);
        public bool Post(Java.Lang.IRunnable action) => Post(action.Run);
        public bool PostDelayed(Action action, long delayMillis) => new Handler(Looper.MainLooper).PostDelayed(action, delayMillis);
        public bool PostDelayed(Java.Lang.IRunnable action, long delayMillis) => PostDelayed(action.Run, delayMillis);

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        // Lookups
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
        public View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;
        internal virtual void Walk(Action<View> visit) => visit(this);

        // Clicks
        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<KeyEventArgs> KeyPress;
        public void SetOnClickListener(IOnClickListener l) { _clickListener = l; Clickable = true; }
        public void SetOnTouchListener(IOnTouchListener l) => _touchListener = l;
        public void SetOnLongClickListener(IOnLongClickListener l) => _longClickListener = l;

        public virtual bool PerformClick()
        {
            bool handled = false;
            if (_clickListener != null) { _clickListener.OnClick(this); handled = true; }
            if (Click != null) { Click(this, EventArgs.Empty); handled = true; }
            return handled;
        }
        public virtual bool PerformLongClick()
        {
            if (_longClickListener != null && _longClickListener.OnLongClick(this)) return true;
            if (LongClick == null) return false;
            var e = new LongClickEventArgs(true); LongClick(this, e); return e.Handled;
        }

        // A finger tap as the host delivers it: down and up through the touch handlers, then the click.
        public bool PerformTap()
        {
            if (!Enabled) return false;
            bool handled = DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 0, 0));
            handled |= DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 0, 0, 0));
            if (handled) return true;
            if (FocusableInTouchMode) RequestFocus();
            return PerformClick();
        }

        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (_touchListener != null && Enabled && _touchListener.OnTouch(this, e)) return true;
            if (Touch != null) { var a = new TouchEventArgs(true, e); Touch(this, a); if (a.Handled) return true; }
            return OnTouchEvent(e);
        }
        /// <summary>
        /// Always false here, so PerformTap falls through to PerformClick; Android's default
        /// consumes touches on a clickable, enabled view and clicks on the up event itself.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (KeyPress != null) { var a = new KeyEventArgs(true, e.KeyCode, e); KeyPress(this, a); if (a.Handled) return true; }
            return false;
        }

        // Focus: the root view remembers which view holds the focus
        public bool IsFocused => _focused;
        public virtual bool HasFocus => FindFocus() != null;
        public View FindFocus() { View r = null; Walk(v => { if (v._focused) r = v; }); return r; }
        public bool RequestFocus() => RequestFocus(FocusSearchDirection.Down);
        public bool RequestFocus(FocusSearchDirection direction)
        {
            if (!Enabled || !IsShown) return false;
            if (!Focusable || !FocusableInTouchMode) // the device is in touch mode: a group passes focus to its first taker
            {
                if (this is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) if (g.GetChildAt(i).RequestFocus(direction)) return true;
                return false;
            }
            if (_focused) return true;
            var root = RootView;
            var old = root._focusHolder;
            if (old != null && old._focused) { old._focused = false; old.OnFocusChanged(false); }
            root._focusHolder = this; _focused = true; OnFocusChanged(true);
            return true;
        }
        public void ClearFocus()
        {
            if (!_focused) return;
            _focused = false; var root = RootView; if (root._focusHolder == this) root._focusHolder = null;
            OnFocusChanged(false);
        }
        protected virtual void OnFocusChanged(bool gainFocus)
        {
            FocusChange?.Invoke(this, new FocusChangeEventArgs(gainFocus));
        }

        protected virtual void OnDraw(Canvas canvas) { }
        internal virtual void OnInflate(XmlAttributeSet attrs) { }

        // Text picture state; widgets add theirs
        internal virtual string DumpState() => null;

        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnLongClickListener { bool OnLongClick(View v); }
        public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        public class LongClickEventArgs : EventArgs { public LongClickEventArgs(bool handled) { Handled = handled; } public bool Handled { get; set; } }
        public class TouchEventArgs : EventArgs { public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; } public bool Handled { get; set; } public MotionEvent Event { get; } }
        public class FocusChangeEventArgs : EventArgs { public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; } public bool HasFocus { get; } }
        public class KeyEventArgs : EventArgs { public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e) { Handled = handled; KeyCode = keyCode; Event = e; } public bool Handled { get; set; } public Keycode KeyCode { get; } public KeyEvent Event { get; } }
    }

    public enum FocusSearchDirection { Backward = 1, Forward = 2, Left = 17, Up = 33, Right = 66, Down = 130 }

    public interface IBinder { }
    internal class Binder : Java.Lang.Object, IBinder { }

    public class ViewPropertyAnimator
    {
        readonly View _view;
        internal ViewPropertyAnimator(View v) { _view = v; }
        /// <summary>
        /// The alpha is set at once and Start and Cancel do nothing, unlike Android, which animates
        /// toward the value over time.
        /// </summary>
        public ViewPropertyAnimator Alpha(float a) { _view.Alpha = a; return this; }
        public void Start() { }
        public void Cancel() { }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> _children = new();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
        public virtual void AddView(View child) => AddView(child, -1);
        /// <summary>
        /// A child that already has a parent is moved here, a null child is ignored and an index
        /// past the end appends, where Android throws in each case.
        /// </summary>
        public virtual void AddView(View child, int index)
        {
            if (child == null) return;
            if (child.Parent is ViewGroup old) old.RemoveView(child);
            child.Parent = this;
            if (index < 0 || index > _children.Count) _children.Add(child); else _children.Insert(index, child);
            OnViewAdded(child);
        }
        public void AddView(View child, LayoutParams lp) { child.LayoutParameters = lp; AddView(child, -1); }
        public void AddView(View child, int index, LayoutParams lp) { child.LayoutParameters = lp; AddView(child, index); }
        public void AddView(View child, int width, int height) { child.LayoutParameters = new MarginLayoutParams(width, height); AddView(child, -1); }
        public virtual void RemoveView(View child)
        {
            if (child == null || !_children.Contains(child)) return;
            child.FindFocus()?.ClearFocus();
            _children.Remove(child); child.Parent = null; OnViewRemoved(child);
        }
        public virtual void RemoveAllViews() { foreach (var c in _children.ToArray()) RemoveView(c); }
        public virtual void OnViewAdded(View child) { }
        public virtual void OnViewRemoved(View child) { }

        public void RequestDisallowInterceptTouchEvent(bool disallow) { }
        public virtual void RequestChildFocus(View child, View focused) { (Parent as ViewGroup)?.RequestChildFocus(this, focused); }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (var c in _children) { var r = c.FindViewTraversal(id); if (r != null) return r; }
            return null;
        }
        internal override void Walk(Action<View> visit) { visit(this); foreach (var c in _children.ToArray()) c.Walk(visit); }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }
            /// <summary>
            /// The attributes are ignored and both sizes are wrap-content, unlike Android, which
            /// reads layout_width and layout_height from them.
            /// </summary>
            public LayoutParams(Context c, IAttributeSet attrs) : this(WrapContent, WrapContent) { }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source) { }
            /// <summary>
            /// Margins are discarded here, unlike Android, which stores them on the params.
            /// </summary>
            public void SetMargins(int l, int t, int r, int b) { }
        }
    }


    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterHorizontal = 1, CenterVertical = 16,
        Center = 17, Start = 8388611, End = 8388613, FillHorizontal = 7, FillVertical = 112, Fill = 119
    }
    public static class Gravity
    {
        public const int Left = 3, Right = 5, Top = 48, Bottom = 80, Center = 17, CenterHorizontal = 1, CenterVertical = 16, Start = 8388611, End = 8388613;
    }
}

namespace Android.Views
{
    // A context with its own theme around another (dialogs built on it belong to the wrapped activity).
    public class ContextThemeWrapper : Android.Content.ContextWrapper
    {
        /// <summary>
        /// The theme resource is ignored, so the wrapper acts like its base context, unlike
        /// Android, which applies that theme.
        /// </summary>
        public ContextThemeWrapper(Android.Content.Context baseContext, int themeResId) : base(baseContext) { }
    }
}
