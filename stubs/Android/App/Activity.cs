// Stand-in for Android's android.app.Activity: lifecycle, content view, menus and results, driven by the AndroidHost.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Imitates the activity lifecycle: the host calls the Do methods, which call the matching On
    /// callbacks and set LifeState, and the activity holds the content view, result, options menu
    /// and open dialogs.
    /// </summary>
    internal enum LifeState { New, Created, Started, Resumed, Paused, Stopped, Destroyed }

    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public class Activity : ContextWrapper
    {
        internal LifeState LifeState;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal object ResultTarget; // Activity or Fragment that asked for a result
        internal int RequestCode = -1;
        internal bool NoHistory;
        internal IMenu OptionsMenu;
        internal bool MenuInvalid = true;
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        FrameLayout _content;
        Window _window;
        string _title;

        public Activity() { }
        protected Activity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public Intent Intent { get; set; }
        public Application Application => Application.Current;
        public bool IsFinishing { get; internal set; }
        public virtual string Title { get => _title ?? DefaultTitle(); set { _title = value; OnTitleChanged(value); } }
        public void SetTitle(int titleId) => Title = GetString(titleId);
        protected virtual void OnTitleChanged(string title) { }
        internal string TitleSet => _title;
        string DefaultTitle() => AndroidHost.Current?.LabelOf(GetType()) ?? GetType().Name;

        public Window Window => _window ??= new Window(this) { DecorView = Content };
        internal FrameLayout Content => _content ??= new FrameLayout(this) { Id = Android.Resource.Id.Content };
        public View CurrentFocus => Content.FindFocus();
        public virtual LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);

        public override Java.Lang.Object GetSystemService(string name) => name == LayoutInflaterService ? LayoutInflater : base.GetSystemService(name);

        // Content
        public virtual void SetContentView(int layoutResId)
        {
            Content.RemoveAllViews();
            LayoutInflater.Inflate(layoutResId, Content, true);
        }
        public virtual void SetContentView(View view)
        {
            Content.RemoveAllViews();
            Content.AddView(view);
        }
        public virtual T FindViewById<T>(int id) where T : View => Content.FindViewById<T>(id);
        public View FindViewById(int id) => Content.FindViewById(id);

        // Threads
        public void RunOnUiThread(Action action)
        {
            if (MainLoop.Instance.IsMainThread) action(); else MainLoop.Instance.Enqueue(action);
        }
        public void RunOnUiThread(Java.Lang.IRunnable action) => RunOnUiThread(action.Run);

        // Navigation and results
        public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.Current.StartActivity(this, intent, requestCode, this);
        public virtual void StartActivityForResult(Type type, int requestCode) => StartActivityForResult(new Intent(this, type), requestCode);
        public void SetResult(Result resultCode) { ResultCode = resultCode; ResultData = null; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        public virtual void Finish() => AndroidHost.Current.Finish(this);
        public virtual void Recreate() => AndroidHost.Current.Recreate(this);
        public virtual void OnBackPressed() => Finish();

        // Permissions: always granted.
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Every permission is granted without asking, and the result arrives later on the main
            // loop; on Android the user can deny them.
            var grants = Array.ConvertAll(permissions, p => Permission.Granted);
            MainLoop.Instance.Enqueue(() => OnRequestPermissionsResult(requestCode, permissions, grants));
        }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        // Menus
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

        // Lifecycle
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnUserInteraction() { }

        // Called by the host
        internal virtual void DoCreate(Bundle state) { LifeState = LifeState.Created; OnCreate(state); if (state != null) OnRestoreInstanceState(state); OnPostCreate(state); }
        internal virtual void DoStart(bool restart) { if (restart) OnRestart(); OnStart(); LifeState = LifeState.Started; }
        internal virtual void DoResume() { OnResume(); LifeState = LifeState.Resumed; }
        internal virtual void DoPause() { OnPause(); LifeState = LifeState.Paused; }
        internal virtual void DoStop() { OnStop(); LifeState = LifeState.Stopped; }
        internal virtual void DoDestroy() { foreach (var d in Dialogs.ToArray()) d.Dismiss(); OnDestroy(); LifeState = LifeState.Destroyed; }
        internal void DoNewIntent(Intent intent) => OnNewIntent(intent);
        internal Bundle DoSaveState() { var b = new Bundle(); OnSaveInstanceState(b); return b; }
        internal virtual void DoActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
        internal virtual bool DoOptionsItemSelected(IMenuItem item) => OnOptionsItemSelected(item);
        internal virtual void DoCreateOptionsMenu(IMenu menu) { if (OnCreateOptionsMenu(menu)) OnPrepareOptionsMenu(menu); }
    }
}
