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
    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity _host;
        readonly List<Fragment> _added = new List<Fragment>();
        readonly List<FragmentTransaction> _pending = new List<FragmentTransaction>();
        readonly List<FragmentTransaction> _backStack = new List<FragmentTransaction>();

        internal FragmentManager(FragmentActivity host) { _host = host; }
        internal FragmentManager(Fragment parent) { ParentFragment = parent; }

        internal FragmentActivity Host => _host ?? ParentFragment?.Activity;
        internal Fragment ParentFragment { get; }
        public IList<Fragment> Fragments => _added.ToList();

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public Fragment FindFragmentById(int id) => _added.LastOrDefault(f => f.Id == id);

        public bool ExecutePendingTransactions()
        {
            bool any = false;
            while (_pending.Count > 0) { var t = _pending[0]; _pending.RemoveAt(0); Execute(t); any = true; }
            return any;
        }

        public bool PopBackStackImmediate()
        {
            ExecutePendingTransactions();
            if (_backStack.Count == 0) return false;
            var t = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            t.Reverse();
            return true;
        }

        internal void Enqueue(FragmentTransaction t)
        {
            _pending.Add(t);
            MainLoop.Instance.Enqueue(() => ExecutePendingTransactions());
        }

        internal void Execute(FragmentTransaction t)
        {
            t.Run();
            if (t.BackStackName != null || t.AddedToBackStack) _backStack.Add(t);
        }

        // The level fragments follow: the parent fragment's, or the activity's.
        internal int TargetLevel
        {
            get
            {
                if (ParentFragment != null) return ParentFragment.StateLevel;
                switch (Host?.LifeState)
                {
                    case LifeState.Created: case LifeState.Stopped: return Fragment.LvViewCreated;
                    case LifeState.Started: case LifeState.Paused: return Fragment.LvStarted;
                    case LifeState.Resumed: return Fragment.LvResumed;
                    default: return Fragment.LvInitial;
                }
            }
        }

        internal ViewGroup FindContainer(int id) => ParentFragment?.View?.FindViewById<ViewGroup>(id) ?? Host?.FindViewById<ViewGroup>(id);

        internal void MoveAllTo(int level) { foreach (var f in _added.ToList()) f.MoveTo(level); }

        internal void AddFragment(Fragment f, int containerId, string tag)
        {
            if (_added.Contains(f)) return;
            f.Manager = this; f.ContainerId = containerId; f.Id = containerId; f.IsRemoving = false; f.IsDetached = false;
            if (tag != null) f.Tag = tag;
            _added.Add(f);
            f.MoveTo(Math.Max(TargetLevel, f.IsInLayout ? Fragment.LvViewCreated : 0));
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

        internal IEnumerable<Fragment> AllActive() => _added.Where(f => !f.IsHidden).SelectMany(f => new[] { f }.Concat(f.ChildManagerOrNull?.AllActive() ?? Enumerable.Empty<Fragment>()));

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
        enum Op { Add, Remove, Hide, Show, Detach, Attach }
        sealed class Step { public Op Op; public Fragment Fragment; public int ContainerId; public string Tag; }
        readonly FragmentManager _manager;
        readonly List<Step> _steps = new List<Step>();
        readonly List<Step> _done = new List<Step>();
        bool _committed;
        internal string BackStackName;
        internal bool AddedToBackStack;

        internal FragmentTransaction(FragmentManager manager) { _manager = manager; }

        FragmentTransaction Do(Op op, Fragment f, int containerId = 0, string tag = null) { _steps.Add(new Step { Op = op, Fragment = f, ContainerId = containerId, Tag = tag }); return this; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Do(Op.Add, fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Do(Op.Add, fragment, containerViewId, tag);
        public FragmentTransaction Add(Fragment fragment, string tag) => Do(Op.Add, fragment, 0, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Replace(containerViewId, fragment, null);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            _steps.Add(new Step { Op = Op.Remove, ContainerId = containerViewId, Fragment = null });
            return Do(Op.Add, fragment, containerViewId, tag);
        }
        public FragmentTransaction Remove(Fragment fragment) => Do(Op.Remove, fragment);
        public FragmentTransaction Hide(Fragment fragment) => Do(Op.Hide, fragment);
        public FragmentTransaction Show(Fragment fragment) => Do(Op.Show, fragment);
        public FragmentTransaction Detach(Fragment fragment) => Do(Op.Detach, fragment);
        public FragmentTransaction Attach(Fragment fragment) => Do(Op.Attach, fragment);
        public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit) => this;
        public bool IsEmpty => _steps.Count == 0;

        public int Commit() { Check(); _manager.Enqueue(this); return 0; }
        public void CommitNow() { Check(); _manager.Execute(this); }
        public void CommitNowAllowingStateLoss() => CommitNow();
        void Check() { if (_committed) throw new InvalidOperationException("commit already called"); _committed = true; }

        internal void Run()
        {
            foreach (var s in _steps)
            {
                switch (s.Op)
                {
                    case Op.Add: _manager.AddFragment(s.Fragment, s.ContainerId, s.Tag); _done.Add(s); break;
                    case Op.Remove:
                        var targets = s.Fragment != null ? new List<Fragment> { s.Fragment } : _manager.Fragments.Where(f => f.ContainerId == s.ContainerId && s.ContainerId != 0).ToList();
                        foreach (var f in targets)
                        {
                            _done.Add(new Step { Op = Op.Remove, Fragment = f, ContainerId = f.ContainerId, Tag = f.Tag });
                            _manager.RemoveFragment(f);
                        }
                        break;
                    case Op.Hide: _manager.SetHidden(s.Fragment, true); _done.Add(s); break;
                    case Op.Show: _manager.SetHidden(s.Fragment, false); _done.Add(s); break;
                    case Op.Detach: _done.Add(new Step { Op = Op.Detach, Fragment = s.Fragment, ContainerId = s.Fragment.ContainerId, Tag = s.Fragment.Tag }); _manager.RemoveFragment(s.Fragment); break;
                    case Op.Attach: _manager.AddFragment(s.Fragment, s.Fragment.ContainerId, s.Fragment.Tag); _done.Add(s); break;
                }
            }
        }

        internal void Reverse()
        {
            for (int i = _done.Count - 1; i >= 0; i--)
            {
                var s = _done[i];
                switch (s.Op)
                {
                    case Op.Add: case Op.Attach: _manager.RemoveFragment(s.Fragment); break;
                    case Op.Remove: case Op.Detach: _manager.AddFragment(s.Fragment, s.ContainerId, s.Tag); break;
                    case Op.Hide: _manager.SetHidden(s.Fragment, false); break;
                    case Op.Show: _manager.SetHidden(s.Fragment, true); break;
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

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate()) base.OnBackPressed();
        }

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
            foreach (var f in SupportFragmentManager.AllActive().Where(f => f.HasOptionsMenu)) f.OnCreateOptionsMenu(menu, MenuInflater);
            if (show) OnPrepareOptionsMenu(menu);
        }

        internal override bool DoOptionsItemSelected(IMenuItem item)
        {
            if (OnOptionsItemSelected(item)) return true;
            foreach (var f in SupportFragmentManager.AllActive().Where(f => f.HasOptionsMenu).ToList()) if (f.OnOptionsItemSelected(item)) return true;
            return false;
        }
    }
}
