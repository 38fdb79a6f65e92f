// Stand-in for AndroidX's FragmentManager, FragmentTransaction and FragmentActivity.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
    /// <summary>
    /// Imitates fragments. Transactions queue add, remove, hide and show steps, which run later on
    /// the main loop or at once. The manager moves each added fragment to the level that matches
    /// its activity's lifecycle state, and FragmentActivity sets that level after it runs any
    /// pending transactions.
    /// </summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> _added = new List<Fragment>();
        readonly List<FragmentTransaction> _pending = new List<FragmentTransaction>();

        internal FragmentManager(FragmentActivity host) { Host = host; }
        internal FragmentActivity Host { get; }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public Fragment FindFragmentById(int id) => _added.LastOrDefault(f => f.Id == id);

        public bool ExecutePendingTransactions()
        {
            bool any = false;
            while (_pending.Count > 0) { var t = _pending[0]; _pending.RemoveAt(0); t.Run(); any = true; }
            return any;
        }

        internal void Enqueue(FragmentTransaction t)
        {
            _pending.Add(t);
            MainLoop.Instance.Enqueue(() => ExecutePendingTransactions());
        }

        // The level fragments follow: the activity's.
        internal int TargetLevel
        {
            get
            {
                switch (Host?.LifeState)
                {
                    case LifeState.Created: case LifeState.Stopped: return Fragment.LvViewCreated;
                    case LifeState.Started: case LifeState.Paused: return Fragment.LvStarted;
                    case LifeState.Resumed: return Fragment.LvResumed;
                    default: return Fragment.LvInitial;
                }
            }
        }

        internal ViewGroup FindContainer(int id) => Host?.FindViewById<ViewGroup>(id);
        internal List<Fragment> Added => _added.ToList();
        internal void MoveAllTo(int level) { foreach (var f in _added.ToList()) f.MoveTo(level); }

        internal void AddFragment(Fragment f, int containerId, string tag)
        {
            if (_added.Contains(f)) return;
            f.Manager = this; f.ContainerId = containerId; f.Id = containerId; f.IsRemoving = false;
            if (tag != null) f.Tag = tag;
            _added.Add(f);
            f.MoveTo(Math.Max(TargetLevel, f.IsInLayout ? Fragment.LvViewCreated : Fragment.LvInitial));
        }

        internal void RemoveFragment(Fragment f)
        {
            if (!_added.Contains(f)) return;
            f.IsRemoving = true;
            f.MoveTo(Fragment.LvInitial);
            _added.Remove(f);
            f.Container = null;
            f.Manager = null;
        }

        internal void SetHidden(Fragment f, bool hidden)
        {
            if (f.IsHidden == hidden) return;
            f.IsHidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            f.OnHiddenChanged(hidden);
        }

        /// <summary>Creates a fragment named by a layout's &lt;fragment&gt; tag and returns its view (called by LayoutInflater).</summary>
        public static View InflateFragment(Context context, string className, int id, string tag, ViewGroup parent)
        {
            var activity = context as FragmentActivity ?? throw new InvalidOperationException("<fragment> needs a FragmentActivity");
            var existing = id != 0 ? activity.SupportFragmentManager.FindFragmentById(id) : null;
            if (existing != null && existing.View != null && existing.View.Parent == null) return existing.View;
            var type = AndroidHost.FindType(className) ?? throw new InvalidOperationException("No fragment class " + className);
            var f = (Fragment)Activator.CreateInstance(type);
            f.IsInLayout = true;
            f.Container = parent;
            activity.SupportFragmentManager.AddFragment(f, id, tag);
            var view = f.View ?? new Android.Widget.FrameLayout(context);
            if (view.Parent is ViewGroup p) p.RemoveView(view);
            if (id != 0) view.Id = id;
            return view;
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        enum Op { Add, Remove, Hide, Show }
        readonly FragmentManager _manager;
        readonly List<(Op op, Fragment fragment, int containerId, string tag)> _steps = new List<(Op, Fragment, int, string)>();
        bool _committed;

        internal FragmentTransaction(FragmentManager manager) { _manager = manager; }

        FragmentTransaction Do(Op op, Fragment f, int containerId = 0, string tag = null) { _steps.Add((op, f, containerId, tag)); return this; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Do(Op.Add, fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Do(Op.Add, fragment, containerViewId, tag);
        public FragmentTransaction Add(Fragment fragment, string tag) => Do(Op.Add, fragment, 0, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Do(Op.Remove, null, containerViewId).Do(Op.Add, fragment, containerViewId);
        public FragmentTransaction Remove(Fragment fragment) => Do(Op.Remove, fragment);
        public FragmentTransaction Hide(Fragment fragment) => Do(Op.Hide, fragment);
        public FragmentTransaction Show(Fragment fragment) => Do(Op.Show, fragment);

        /// <summary>
        /// Always returns 0, where Android returns a back stack entry id, or a negative number when
        /// no back stack entry was added; there is also no check for state that has already been
        /// saved.
        /// </summary>
        public int Commit() { Check(); _manager.Enqueue(this); return 0; }
        public void CommitNow() { Check(); Run(); }
        public void CommitNowAllowingStateLoss() => CommitNow();
        void Check() { if (_committed) throw new InvalidOperationException("commit already called"); _committed = true; }

        internal void Run()
        {
            foreach (var (op, f, containerId, tag) in _steps)
            {
                switch (op)
                {
                    case Op.Add: _manager.AddFragment(f, containerId, tag); break;
                    case Op.Remove:
                        // Remove(fragment), or Replace's removal of everything in the container
                        foreach (var x in f != null ? new List<Fragment> { f } : _manager.Added.Where(a => a.ContainerId == containerId).ToList()) _manager.RemoveFragment(x);
                        break;
                    case Op.Hide: _manager.SetHidden(f, true); break;
                    case Op.Show: _manager.SetHidden(f, false); break;
                }
            }
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager _fm;
        public FragmentActivity() { }
        protected FragmentActivity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        public FragmentManager SupportFragmentManager => _fm ??= new FragmentManager(this);

        internal override void DoCreate(Bundle state) { base.DoCreate(state); Fm(Fragment.LvViewCreated); }
        internal override void DoStart(bool restart) { base.DoStart(restart); Fm(Fragment.LvStarted); }
        internal override void DoResume() { base.DoResume(); Fm(Fragment.LvResumed); }
        internal override void DoPause() { Fm(Fragment.LvStarted); base.DoPause(); }
        internal override void DoStop() { Fm(Fragment.LvViewCreated); base.DoStop(); }
        internal override void DoDestroy() { Fm(Fragment.LvInitial); base.DoDestroy(); }
        void Fm(int level) { SupportFragmentManager.ExecutePendingTransactions(); SupportFragmentManager.MoveAllTo(level); }

        internal override void DoCreateOptionsMenu(IMenu menu)
        {
            bool show = OnCreateOptionsMenu(menu);
            foreach (var f in SupportFragmentManager.Added.Where(f => !f.IsHidden).Where(f => f.HasOptionsMenu)) f.OnCreateOptionsMenu(menu, MenuInflater);
            // Fragments get no prepare call here, whereas Android also prepares the menu of each
            // visible fragment that has an options menu.
            if (show) OnPrepareOptionsMenu(menu);
        }

        internal override bool DoOptionsItemSelected(IMenuItem item)
        {
            if (OnOptionsItemSelected(item)) return true;
            foreach (var f in SupportFragmentManager.Added.Where(f => !f.IsHidden).Where(f => f.HasOptionsMenu).ToList()) if (f.OnOptionsItemSelected(item)) return true;
            return false;
        }
    }
}
