// Stand-in for AndroidX's AppCompatActivity, its ActionBar and DialogFragment.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : FragmentActivity
    {
        ActionBar _actionBar;
        public AppCompatActivity() { }
        protected AppCompatActivity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>
        /// A bar is created on first use even with no toolbar set, while AppCompat returns null
        /// when the theme has no action bar.
        /// </summary>
        public ActionBar SupportActionBar => _actionBar ??= new ActionBar(this, null);
        internal ActionBar SupportActionBarOrNull => _actionBar;
        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar)
        {
            _actionBar = new ActionBar(this, toolbar);
            if (toolbar != null && string.IsNullOrEmpty(toolbar.Title)) toolbar.Title = Title;
        }
        protected override void OnTitleChanged(string title) { if (_actionBar != null) _actionBar.Title = title; }
        /// <summary>
        /// This just calls OnBackPressed and returns true, whereas AppCompat starts the manifest's
        /// parent activity and returns false when there is none.
        /// </summary>
        public virtual bool OnSupportNavigateUp() { OnBackPressed(); return true; }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity _activity;
        readonly AndroidX.AppCompat.Widget.Toolbar _toolbar;
        string _title;
        internal ActionBar(Activity activity, AndroidX.AppCompat.Widget.Toolbar toolbar) { _activity = activity; _toolbar = toolbar; }

        public string Title
        {
            get => _toolbar != null ? _toolbar.Title : _title ?? _activity.Title;
            set { if (_toolbar != null) _toolbar.Title = value; else _title = value; }
        }
        public bool IsShowing { get; private set; } = true;
        public bool HasToolbar => _toolbar != null;
        internal AndroidX.AppCompat.Widget.Toolbar Toolbar => _toolbar;
        public void SetTitle(int resId) => Title = _activity.GetString(resId);
        public void SetTitle(string title) => Title = title;
        /// <summary>
        /// These four setters are ignored here; AppCompat changes the home icon, its up arrow and
        /// the bar background.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool display) { }
        public void SetDisplayShowHomeEnabled(bool display) { }
        public void SetHomeButtonEnabled(bool enabled) { }
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable d) { }
        public void Show() => IsShowing = true;
        public void Hide() => IsShowing = false;
    }
}

namespace AndroidX.Fragment.App
{
    public class DialogFragment : Fragment, IDialogInterfaceOnDismissListener, IDialogInterfaceOnCancelListener
    {
        bool _dismissed;

        public DialogFragment() { }
        protected DialogFragment(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public Dialog Dialog { get; private set; }
        public bool Cancelable { get; set; } = true;
        public bool ShowsDialog { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);
        public virtual void Show(FragmentManager manager, string tag) { _dismissed = false; manager.BeginTransaction().Add(this, tag).Commit(); }
        public virtual int Show(FragmentTransaction transaction, string tag) { _dismissed = false; return transaction.Add(this, tag).Commit(); }

        public virtual void Dismiss()
        {
            if (_dismissed) return;
            _dismissed = true;
            if (Dialog != null && Dialog.IsShowing) Dialog.Dismiss();
            if (Manager != null) Manager.BeginTransaction().Remove(this).CommitNow();
        }

        public virtual void OnDismiss(IDialogInterface dialog) { if (!_dismissed) Dismiss(); }
        public virtual void OnCancel(IDialogInterface dialog) { }

        internal override void BeforeCreateView()
        {
            if (!ShowsDialog || Dialog != null) return;
            Dialog = OnCreateDialog(null);
            Dialog.SetCancelable(Cancelable);
            Dialog.SetOnDismissListener(this);
            Dialog.SetOnCancelListener(this);
        }
        internal override void AfterViewCreated() { if (ShowsDialog && View != null && Dialog != null) Dialog.SetContentView(View); }
        internal override void OnStarted() { if (ShowsDialog && !_dismissed) Dialog?.Show(); }
        internal override void OnStopped() { if (Dialog != null && Dialog.IsShowing && !_dismissed) Dialog.Hide(); }
    }
}
