// Stand-in for Android's android.app.Dialog: a window with a content view that the host shows over the activity.
using System;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        FrameLayout _content;
        Window _window;
        bool _created;
        IDialogInterfaceOnDismissListener _dismissListener;
        IDialogInterfaceOnCancelListener _cancelListener;

        public Dialog(Context context) { Context = context; }
        /// <summary>
        /// The theme resource id is ignored here, whereas Android applies that theme to the
        /// dialog's window.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context) { }
        protected Dialog(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public Context Context { get; }
        public Activity OwnerActivity => ContextWrapper.ActivityOf(Context);
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public virtual string TitleText { get; protected set; }
        internal FrameLayout Content => _content ??= new FrameLayout(Context);
        public Window Window => _window ??= new Window(Context) { DecorView = Content };
        public View CurrentFocus => Content.FindFocus();
        public LayoutInflater LayoutInflater => LayoutInflater.From(Context);

        public event EventHandler CancelEvent;

        public virtual void SetTitle(string title) => TitleText = title;
        public void SetTitle(int titleId) => SetTitle(Context.GetString(titleId));
        public void SetCancelable(bool flag) => Cancelable = flag;
        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => _dismissListener = listener;
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => _cancelListener = listener;

        public void SetContentView(int layoutResId) { Content.RemoveAllViews(); LayoutInflater.Inflate(layoutResId, Content, true); }
        public void SetContentView(View view) { Content.RemoveAllViews(); if (view.Parent is ViewGroup p) p.RemoveView(view); Content.AddView(view); }
        public T FindViewById<T>(int id) where T : View => Content.FindViewById<T>(id);
        public View FindViewById(int id) => Content.FindViewById(id);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }
        public virtual void OnBackPressed() { if (Cancelable) Cancel(); }
        public void Create() { if (!_created) { _created = true; OnCreate(null); } }

        public virtual void Show()
        {
            if (IsShowing) return;
            Create();
            IsShowing = true;
            AndroidHost.Current?.ShowDialog(this);
            OnStart();
        }

        public virtual void Hide() { if (IsShowing) { IsShowing = false; AndroidHost.Current?.RemoveDialog(this); } }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            AndroidHost.Current?.RemoveDialog(this);
            OnStop();
            _dismissListener?.OnDismiss(this);
        }

        public virtual void Cancel()
        {
            // Unlike Android, which delivers the cancel callback at most once per dialog, this
            // stub raises CancelEvent and calls the cancel listener on every call, even when the
            // dialog is not showing.
            CancelEvent?.Invoke(this, EventArgs.Empty);
            _cancelListener?.OnCancel(this);
            Dismiss();
        }

        /// <summary>Text lines the host shows for this dialog above its content views.</summary>
        internal virtual void Describe(System.Text.StringBuilder sb)
        {
            sb.Append("[dialog]");
            if (!string.IsNullOrEmpty(TitleText)) sb.Append(' ').Append(TitleText);
            sb.AppendLine();
        }

        /// <summary>Presses a button or item by its text; false when none matches.</summary>
        internal virtual bool Press(string text) => false;
    }
}
