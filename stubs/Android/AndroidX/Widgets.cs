// Stand-in for AndroidX widgets: ViewPager and pager adapters, Toolbar, SwitchCompat, SwipeRefreshLayout, DrawerLayout and its toggle.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.ViewPager.Widget
{
    // Builds a page per adapter position through InstantiateItem; CurrentItem picks the shown one.
    public class ViewPager : ViewGroup
    {
        PagerAdapter _adapter;
        readonly List<Java.Lang.Object> _pages = new();
        readonly List<IOnPageChangeListener> _listeners = new();
        int _current;

        public ViewPager(Context context) : base(context) { }
        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ViewPager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public PagerAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null) { _adapter.Owner = null; DestroyAll(); }
                _adapter = value; _current = 0;
                if (value != null) { value.Owner = this; Populate(); }
            }
        }
        public int CurrentItem { get => _current; set => SetCurrentItem(value, false); }
        /// <summary>
        /// smoothScroll is ignored and only OnPageSelected is raised, unlike AndroidX, which may
        /// animate and also reports scrolling through OnPageScrolled and OnPageScrollStateChanged.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            int n = _adapter?.Count ?? 0;
            if (n == 0) return;
            item = Math.Clamp(item, 0, n - 1);
            if (item == _current) return;
            _current = item;
            ShowCurrent();
            foreach (var l in _listeners.ToArray()) l.OnPageSelected(item);
        }
        public void AddOnPageChangeListener(IOnPageChangeListener l) => _listeners.Add(l);
        public void RemoveOnPageChangeListener(IOnPageChangeListener l) => _listeners.Remove(l);
        public void SetOnPageChangeListener(IOnPageChangeListener l) { _listeners.Clear(); if (l != null) _listeners.Add(l); }

        void DestroyAll()
        {
            _adapter.StartUpdate(this);
            for (int i = 0; i < _pages.Count; i++) _adapter.DestroyItem(this, i, _pages[i]);
            _adapter.FinishUpdate(this);
            _pages.Clear();
        }

        // Pages whose adapter answers PositionNone are destroyed and made again.
        internal void Populate()
        {
            var a = _adapter;
            int n = a.Count;
            a.StartUpdate(this);
            var kept = new Java.Lang.Object[n];
            for (int i = 0; i < _pages.Count; i++)
            {
                int pos = a.GetItemPosition(_pages[i]);
                if (pos == PagerAdapter.PositionUnchanged) pos = i;
                if (pos == PagerAdapter.PositionNone || pos >= n) a.DestroyItem(this, i, _pages[i]);
                else kept[pos] = _pages[i];
            }
            _pages.Clear();
            // Every position is instantiated at once, unlike AndroidX, which keeps only the
            // current page and those within its offscreen page limit.
            for (int i = 0; i < n; i++) _pages.Add(kept[i] ?? a.InstantiateItem(this, i));
            a.FinishUpdate(this);
            if (_current >= n) _current = Math.Max(0, n - 1);
            ShowCurrent();
        }

        // Every page stays a child (as after InstantiateItem); only the current one is visible.
        void ShowCurrent()
        {
            if (_current < _pages.Count) _adapter.SetPrimaryItem(this, _current, _pages[_current]);
            for (int i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                int page = _pages.FindIndex(p => _adapter.IsViewFromObject(child, p));
                child.Visibility = page == _current ? ViewStates.Visible : ViewStates.Gone;
            }
        }
        public override void OnViewAdded(View child) { if (_adapter != null && _current < _pages.Count && !_adapter.IsViewFromObject(child, _pages[_current])) child.Visibility = ViewStates.Gone; }

        public interface IOnPageChangeListener
        {
            void OnPageScrollStateChanged(int state);
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
        }
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1, PositionNone = -2;
        internal ViewPager Owner;
        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException("Required method instantiateItem was not overridden");
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new NotSupportedException("Required method destroyItem was not overridden");
        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;
        public virtual void StartUpdate(ViewGroup container) { }
        public virtual void FinishUpdate(ViewGroup container) { }
        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }
        public virtual void NotifyDataSetChanged() => Owner?.Populate();
    }
}

namespace AndroidX.Fragment.App
{
    // Each page is a fragment added into the pager's container; its view is the page.
    public abstract class FragmentStatePagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
    {
        public const int BehaviorSetUserVisibleHint = 0, BehaviorResumeOnlyCurrentFragment = 1;
        readonly FragmentManager _fm;
        FragmentTransaction _tx;
        protected FragmentStatePagerAdapter(FragmentManager fm) : this(fm, BehaviorSetUserVisibleHint) { }
        /// <summary>
        /// behavior is ignored in this stub, whereas AndroidX uses it to choose how the current
        /// fragment's lifecycle or user-visible hint is set.
        /// </summary>
        protected FragmentStatePagerAdapter(FragmentManager fm, int behavior) { _fm = fm; }
        public abstract Fragment GetItem(int position);
        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            var f = GetItem(position);
            (_tx ??= _fm.BeginTransaction()).Add(container.Id, f);
            return f;
        }
        /// <summary>
        /// The fragment is removed without saving its state, unlike AndroidX, which saves each
        /// destroyed fragment's state so it can be restored when the page is made again.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => (_tx ??= _fm.BeginTransaction()).Remove((Fragment)@object);
        public override void FinishUpdate(ViewGroup container) { var t = _tx; _tx = null; t?.CommitNowAllowingStateLoss(); }
        public override bool IsViewFromObject(View view, Java.Lang.Object @object) => ((Fragment)@object).View == view;
    }
}

namespace AndroidX.AppCompat.View
{
    // AndroidX's own ContextThemeWrapper (androidx.appcompat.view).
    public class ContextThemeWrapper : Android.Views.ContextThemeWrapper
    {
        public ContextThemeWrapper(Context baseContext, int themeResId) : base(baseContext, themeResId) { }
    }
}

// Note: the namespace AndroidX.AppCompat.View hides Android.Views.View inside AndroidX.AppCompat.*, hence the aliases.
namespace AndroidX.AppCompat.Widget
{
    using View = Android.Views.View;

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected Toolbar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public string Title { get; set; }
        public void SetTitle(int resId) => Title = Resources.GetString(resId);
        public event EventHandler NavigationClick;
        // The navigation (home/up) button: true when a listener (e.g. a drawer toggle) took the tap.
        public bool PerformNavigationClick() { if (NavigationClick == null) return false; NavigationClick(this, EventArgs.Empty); return true; }
        internal override void OnInflate(XmlAttributeSet a) { if (a.Get("title") is string t) Title = t.StartsWith("@") ? Resources.GetString(Android.Runtime.ResourceTable.Resolve(t)) : t; }
        internal override string DumpState() => Title != null ? $"title=\"{Title}\"" : null;
    }

    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context) { }
        public SwitchCompat(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected SwitchCompat(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context) { }
        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool Refreshing { get; set; }
        public event EventHandler Refresh;
        // The user's pull: shows the spinner and asks the listener to refresh.
        internal void Pull() { Refreshing = true; Refresh?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// Colors are ignored here, whereas AndroidX sets the progress spinner's colors.
        /// </summary>
        public void SetColorSchemeResources(params int[] colorResIds) { }
        internal override string DumpState() => Refreshing ? "refreshing" : null;
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    // The drawer is the child laid out at start/end gravity; opening it shows it in the screen picture.
    public class DrawerLayout : ViewGroup
    {
        readonly List<IDrawerListener> _listeners = new();
        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool IsOpen { get; private set; }
        public void AddDrawerListener(IDrawerListener l) => _listeners.Add(l);
        /// <summary>
        /// Does nothing in this stub, whereas AndroidX draws a shadow beside the open drawer.
        /// </summary>
        public void SetDrawerShadow(int resId, int gravity) { }
        /// <summary>
        /// gravity is ignored and the last child is opened, unlike AndroidX, which looks up the
        /// drawer with that gravity and throws when none is found.
        /// </summary>
        public void OpenDrawer(int gravity) => SetOpen(true);
        public void OpenDrawer(View drawer) => SetOpen(true);
        public void CloseDrawers() => SetOpen(false);
        View Drawer => ChildCount > 1 ? GetChildAt(ChildCount - 1) : null;
        void SetOpen(bool open)
        {
            if (IsOpen == open) return;
            IsOpen = open;
            if (Drawer != null) Drawer.Visibility = open ? ViewStates.Visible : ViewStates.Gone;
            foreach (var l in _listeners.ToArray()) { if (open) l.OnDrawerOpened(Drawer); else l.OnDrawerClosed(Drawer); }
        }
        public override void OnViewAdded(View child) { if (ChildCount > 1) child.Visibility = IsOpen ? ViewStates.Visible : ViewStates.Gone; }

        public interface IDrawerListener
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    using View = Android.Views.View;

    // The hamburger: its click (the host's "home" menu item) opens or closes the drawer.
    public class ActionBarDrawerToggle : Java.Lang.Object, AndroidX.DrawerLayout.Widget.DrawerLayout.IDrawerListener
    {
        readonly AndroidX.DrawerLayout.Widget.DrawerLayout _drawer;
        public ActionBarDrawerToggle(Android.App.Activity activity, AndroidX.DrawerLayout.Widget.DrawerLayout drawer, AndroidX.AppCompat.Widget.Toolbar toolbar, int openRes, int closeRes)
        {
            _drawer = drawer;
            if (toolbar != null) toolbar.NavigationClick += (s, e) => Toggle();
        }
        public ActionBarDrawerToggle(Android.App.Activity activity, AndroidX.DrawerLayout.Widget.DrawerLayout drawer, int openRes, int closeRes) : this(activity, drawer, null, openRes, closeRes) { }
        public bool DrawerIndicatorEnabled { get; set; } = true;
        void Toggle() { if (_drawer.IsOpen) _drawer.CloseDrawers(); else _drawer.OpenDrawer((int)GravityFlags.Start); }
        /// <summary>
        /// An empty body here, whereas AndroidX updates the indicator icon to match whether the
        /// drawer is open.
        /// </summary>
        public void SyncState() { }
        public void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        public bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item == null || item.ItemId != Android.Resource.Id.Home || !DrawerIndicatorEnabled) return false;
            Toggle(); return true;
        }
        public virtual void OnDrawerClosed(View drawerView) { }
        public virtual void OnDrawerOpened(View drawerView) { }
    }
}
