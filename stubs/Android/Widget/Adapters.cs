// Stand-in for Android's android.widget adapters and adapter views: BaseAdapter, ArrayAdapter, AdapterView, ListView, GridView, Spinner.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public interface IAdapter : IJavaObject, IDisposable
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }
    public interface IListAdapter : IAdapter { }
    public interface ISpinnerAdapter : IAdapter { View GetDropDownView(int position, View convertView, ViewGroup parent); }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action Changed;
        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
        public virtual int GetItemViewType(int position) => 0;
        public virtual bool IsEnabled(int position) => true;
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();

        // The text a row shows: its view's first TextView (for dialogs and the screen picture).
        public static string ItemText(IAdapter adapter, int position, ViewGroup parent)
        {
            var v = adapter.GetView(position, null, parent);
            if (v is TextView tv) return tv.Text;
            TextView first = null;
            (v as ViewGroup)?.Walk(c => { if (first == null && c is TextView t && c.IsShown) first = t; });
            return first?.Text ?? adapter.GetItem(position)?.ToString();
        }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.FromValue(this[position]);
    }

    // Rows inflated from a layout whose TextView (the root or android:id/text1) shows item.ToString().
    public class ArrayAdapter : BaseAdapter
    {
        protected readonly Context Ctx;
        readonly int _resource, _textViewId;
        /// <summary>
        /// No setter changes this in the stub, so drop-down rows use the row layout, unlike
        /// Android, where setDropDownViewResource picks a separate one.
        /// </summary>
        int _dropDownResource;
        readonly List<object> _items;

        public ArrayAdapter(Context context, int resource) : this(context, resource, 0, new List<object>()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId) : this(context, resource, textViewResourceId, new List<object>()) { }
        public ArrayAdapter(Context context, int resource, System.Collections.IList objects) : this(context, resource, 0, objects) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, System.Collections.IList objects)
        {
            Ctx = context; _resource = _dropDownResource = resource; _textViewId = textViewResourceId;
            // The items are copied into a new list, so later changes to the caller's list are not
            // seen, unlike Android, whose ArrayAdapter uses the given list itself.
            _items = objects.Cast<object>().ToList();
        }
        public Context Context => Ctx;
        protected List<object> Items => _items;
        public override int Count => _items.Count;
        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.FromValue(_items[position]);
        public override long GetItemId(int position) => position;
        public void Add(Java.Lang.Object item) { _items.Add(Java.Lang.Object.ToValue(item)); NotifyDataSetChanged(); }
        public void Clear() { _items.Clear(); NotifyDataSetChanged(); }
        public void Remove(Java.Lang.Object item) { _items.Remove(Java.Lang.Object.ToValue(item)); NotifyDataSetChanged(); }
        public override View GetView(int position, View convertView, ViewGroup parent) => Row(position, convertView, parent, _resource);
        public override View GetDropDownView(int position, View convertView, ViewGroup parent) => Row(position, convertView, parent, _dropDownResource);

        View Row(int position, View convertView, ViewGroup parent, int resource)
        {
            var view = convertView ?? LayoutInflater.From(Ctx).Inflate(resource, parent, false);
            // With no text view id the root, then android:id/text1, then the first TextView found
            // is used, and an id that finds nothing falls back the same way; Android throws when
            // the view or id gives no TextView.
            var text = _textViewId != 0 ? view.FindViewById<TextView>(_textViewId) : view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1);
            view.Walk(v => text ??= v as TextView);
            if (text != null) text.Text = _items[position]?.ToString();
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource) : base(context, resource) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId) : base(context, resource, textViewResourceId) { }
        public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, 0, objects.ToList()) { }
        public ArrayAdapter(Context context, int resource, T[] objects) : base(context, resource, 0, objects.ToList()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, objects.ToList()) { }
        public new T GetItem(int position) => (T)Items[position];
        public void Add(T item) { Items.Add(item); NotifyDataSetChanged(); }
        public void Insert(T item, int index) { Items.Insert(index, item); NotifyDataSetChanged(); }
        public void Remove(T item) { Items.Remove(item); NotifyDataSetChanged(); }
    }

    public abstract class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;
        public const long InvalidRowId = long.MinValue;
        IAdapter _adapter;

        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public IOnItemClickListener OnItemClickListener { get; set; }
        public IOnItemLongClickListener OnItemLongClickListener { get; set; }

        internal IAdapter RawAdapter
        {
            get => _adapter;
            set
            {
                if (_adapter is BaseAdapter old) old.Changed -= DataChanged;
                _adapter = value;
                if (_adapter is BaseAdapter nw) nw.Changed += DataChanged;
                DataChanged();
            }
        }
        protected abstract void DataChanged();
        public virtual int Count => _adapter?.Count ?? 0;
        /// <summary>
        /// Always 0 here, since every row is a child; on Android it is the first row currently on
        /// screen.
        /// </summary>
        public virtual int FirstVisiblePosition => 0;
        public virtual Java.Lang.Object GetItemAtPosition(int position) => position >= 0 && position < Count ? _adapter.GetItem(position) : null;
        public virtual long GetItemIdAtPosition(int position) => position >= 0 && position < Count ? _adapter.GetItemId(position) : InvalidRowId;
        public virtual int SelectedItemPosition => InvalidPosition;
        public virtual View SelectedView => null;
        public Java.Lang.Object SelectedItem => GetItemAtPosition(SelectedItemPosition);
        public long SelectedItemId => GetItemIdAtPosition(SelectedItemPosition);
        public abstract void SetSelection(int position);

        public virtual bool PerformItemClick(View view, int position, long id)
        {
            bool handled = false;
            if (OnItemClickListener != null) { OnItemClickListener.OnItemClick(this, view, position, id); handled = true; }
            if (ItemClick != null) { ItemClick(this, new ItemClickEventArgs(this, view, position, id)); handled = true; }
            return handled;
        }
        public bool PerformItemLongClick(View view, int position, long id)
        {
            if (OnItemLongClickListener != null && OnItemLongClickListener.OnItemLongClick(this, view, position, id)) return true;
            if (ItemLongClick == null) return false;
            var e = new ItemLongClickEventArgs(true, this, view, position, id);
            ItemLongClick(this, e);
            return e.Handled;
        }
        protected void FireSelected(int position)
        {
            if (position >= 0 && position < Count)
            {
                var v = SelectedView;
                long id = _adapter.GetItemId(position);
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, v, position, id));
            }
        }

        public interface IOnItemClickListener { void OnItemClick(AdapterView parent, View view, int position, long id); }
        public interface IOnItemLongClickListener { bool OnItemLongClick(AdapterView parent, View view, int position, long id); }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { }
        }
        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { Handled = handled; }
            public bool Handled { get; set; }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public virtual T Adapter { get => RawAdapter as T; set => RawAdapter = value; }
    }

    public enum ChoiceMode { None = 0, Single = 1, Multiple = 2, MultipleModal = 3 }

    // Shows every row of its adapter as a child, between its header and footer views, filled in the layout pass.
    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        readonly List<View> _headers = new(), _footers = new();
        readonly HashSet<int> _checked = new();

        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ChoiceMode ChoiceMode { get; set; }
        public void AddHeaderView(View v) { _headers.Add(v); DataChanged(); }
        /// <summary>
        /// The data and isSelectable arguments are dropped, so GetItemAtPosition gives null for a
        /// header, unlike Android, which returns the data given here.
        /// </summary>
        public void AddHeaderView(View v, Java.Lang.Object data, bool isSelectable) => AddHeaderView(v);
        public void AddFooterView(View v) { _footers.Add(v); DataChanged(); }
        public void AddFooterView(View v, Java.Lang.Object data, bool isSelectable) => AddFooterView(v);
        int _selection = InvalidPosition;
        public override int SelectedItemPosition => _selection;
        /// <summary>
        /// The position is only stored and nothing scrolls, unlike Android, which brings that row
        /// into view.
        /// </summary>
        public override void SetSelection(int position) => _selection = position;
        public bool IsItemChecked(int position) => _checked.Contains(position);
        public void SetItemChecked(int position, bool value)
        {
            if (ChoiceMode == ChoiceMode.None) return;
            if (value && ChoiceMode == ChoiceMode.Single) _checked.Clear();
            if (value) _checked.Add(position); else _checked.Remove(position);
        }

        protected override void DataChanged() => RequestLayoutPass();
        IListAdapter _filledBy;
        internal override void OnLayoutPass()
        {
            var old = new List<View>();
            for (int i = 0; i < ChildCount; i++) if (!_headers.Contains(GetChildAt(i)) && !_footers.Contains(GetChildAt(i))) old.Add(GetChildAt(i));
            RemoveAllViews();
            foreach (var h in _headers) AddView(h);
            var adapter = Adapter;
            if (adapter != _filledBy) old.Clear(); // a new adapter starts with no views to recycle, as on Android
            _filledBy = adapter;
            int n = adapter?.Count ?? 0;
            for (int i = 0; i < n; i++) AddView(adapter.GetView(i, i < old.Count ? old[i] : null, this));
            foreach (var f in _footers) AddView(f);
        }

        // Positions count the header views first, then the rows, then the footers, as on Android.
        public override int Count => _headers.Count + (Adapter?.Count ?? 0) + _footers.Count;
        public override Java.Lang.Object GetItemAtPosition(int position) { int p = position - _headers.Count; return Adapter != null && p >= 0 && p < Adapter.Count ? Adapter.GetItem(p) : null; }
        public override long GetItemIdAtPosition(int position) { int p = position - _headers.Count; return Adapter != null && p >= 0 && p < Adapter.Count ? Adapter.GetItemId(p) : -1; }
        public override bool PerformItemClick(View view, int position, long id)
        {
            if (ChoiceMode != ChoiceMode.None) SetItemChecked(position, ChoiceMode == ChoiceMode.Single || !IsItemChecked(position));
            return base.PerformItemClick(view, position, id);
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected GridView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    // Shows its selected row as its one child; a change of selection is reported once, after the current work, as on Android.
    public class Spinner : AdapterView<ISpinnerAdapter>
    {
        int _selected = InvalidPosition, _reported = InvalidPosition;
        bool _pending;

        public Spinner(Context context) : base(context) { }
        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Spinner(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected Spinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override int SelectedItemPosition => _selected;
        public override View SelectedView => GetChildAt(0);

        protected override void DataChanged()
        {
            int n = Count;
            if (n == 0) _selected = InvalidPosition;
            else if (_selected < 0 || _selected >= n) _selected = 0;
            ShowSelected();
        }
        public override void SetSelection(int position) => SetSelection(position, false);
        public void SetSelection(int position, bool animate)
        {
            if (position < 0 || position >= Count) return;
            _selected = position;
            ShowSelected();
        }
        void ShowSelected()
        {
            var old = GetChildAt(0);
            View v = _selected >= 0 ? Adapter.GetView(_selected, old, this) : null;
            if (v != old) { RemoveAllViews(); if (v != null) AddView(v); }
            if (_selected != _reported && !_pending) { _pending = true; Post(Report); }
        }
        void Report()
        {
            _pending = false;
            if (_selected == _reported) return;
            _reported = _selected;
            FireSelected(_selected);
        }
        // The drop-down rows, as the open spinner would show them.

        sealed class DropDown : Java.Lang.Object, IAdapter
        {
            readonly ISpinnerAdapter _a;
            public DropDown(ISpinnerAdapter a) { _a = a; }
            public int Count => _a.Count;
            public Java.Lang.Object GetItem(int p) => _a.GetItem(p);
            public long GetItemId(int p) => _a.GetItemId(p);
            public View GetView(int p, View c, ViewGroup parent) => _a.GetDropDownView(p, c, parent);
        }

        internal override string DumpState()
        {
            if (Count == 0) return "empty";
            TextView tv = null;
            SelectedView?.Walk(c => { if (tv == null && c is TextView t && c.IsShown) tv = t; });
            string text = tv?.Text;
            string err = tv?.Error != null ? " error=" + tv.Error : "";
            var options = Count <= 8 ? ": " + string.Join(" | ", Enumerable.Range(0, Count).Select(i => BaseAdapter.ItemText(new DropDown(Adapter), i, this))) : "";
            return $"selection={_selected}" + (text != null ? $" \"{text}\"" : "") + $" of {Count}" + err + options;
        }
    }
}
