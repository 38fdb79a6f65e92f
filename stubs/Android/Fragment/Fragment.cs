// Stand-in for AndroidX's androidx.fragment.app.Fragment: lifecycle driven by its FragmentManager.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        internal const int LvInitial = 0, LvCreated = 1, LvViewCreated = 2, LvStarted = 3, LvResumed = 4;
        internal int StateLevel;
        internal FragmentManager Manager;
        internal int ContainerId;
        internal ViewGroup Container;

        public Fragment() { }
        protected Fragment(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public FragmentActivity Activity => Manager?.Host;
        public Context Context => Activity;
        public View View { get; internal set; }
        /// <summary>
        /// Resources comes from one shared instance even while the fragment has no host, unlike
        /// AndroidX, whose getResources throws IllegalStateException when the fragment is not
        /// attached.
        /// </summary>
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Instance;
        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);
        public int Id { get; internal set; }
        public string Tag { get; internal set; }
        public bool IsAdded => Manager != null && StateLevel >= LvCreated && !IsRemoving;
        public bool IsRemoving { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsInLayout { get; internal set; }
        public bool IsVisible => IsAdded && !IsHidden && View != null && View.Visibility == ViewStates.Visible;
        public FragmentManager FragmentManager => Manager;
        public bool HasOptionsMenu { get; private set; }
        public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);

        public void StartActivity(Intent intent) => Activity.StartActivity(intent);
        public void StartActivityForResult(Intent intent, int requestCode) => Android.Host.AndroidHost.Current.StartActivity(Activity, intent, requestCode, this);
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Every permission is reported as granted, on the main loop and without asking, unlike
            // Android, which asks the user about permissions not yet granted and may deny them.
            var grants = Array.ConvertAll(permissions, p => Android.Content.PM.Permission.Granted);
            Android.Host.MainLoop.Instance.Enqueue(() => OnRequestPermissionsResult(requestCode, permissions, grants));
        }

        public virtual void OnAttach(Context context) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

        // Moves this fragment up or down to the given level (called by its manager).
        internal virtual void MoveTo(int level)
        {
            var activity = Activity;
            while (StateLevel < level)
            {
                switch (StateLevel)
                {
                    // Saved state is always null here, in OnCreate and in OnCreateView below,
                    // unlike AndroidX, which passes the saved Bundle when it restores a fragment.
                    case LvInitial: OnAttach(activity); OnCreate(null); break;
                    case LvCreated:
                        if (Container == null && ContainerId != 0) Container = Manager.FindContainer(ContainerId);
                        BeforeCreateView();
                        View = OnCreateView(LayoutInflater.From(activity), Container, null);
                        if (View != null)
                        {
                            if (Container != null && View.Parent == null) Container.AddView(View);
                            if (IsHidden) View.Visibility = ViewStates.Gone;
                            OnViewCreated(View, null);
                        }
                        OnActivityCreated(null);
                        AfterViewCreated();
                        break;
                    case LvViewCreated: OnStart(); OnStarted(); break;
                    case LvStarted: OnResume(); break;
                }
                StateLevel++;
            }
            while (StateLevel > level)
            {
                switch (StateLevel)
                {
                    case LvResumed: OnPause(); break;
                    case LvStarted: OnStop(); OnStopped(); break;
                    case LvViewCreated:
                        OnDestroyView();
                        if (View != null && View.Parent is ViewGroup parent) parent.RemoveView(View);
                        View = null;
                        break;
                    case LvCreated: OnDestroy(); OnDetach(); break;
                }
                StateLevel--;
            }
        }
        internal virtual void BeforeCreateView() { }
        internal virtual void AfterViewCreated() { }
        internal virtual void OnStarted() { }
        internal virtual void OnStopped() { }
        public override string ToString() => GetType().Name + (Tag != null ? "{" + Tag + "}" : "");
    }
}
