// Stand-in for AndroidX's RecyclerView (adapter, view holders, layout managers, decorations).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    // Keeps one item view per adapter position as its children, bound in the layout pass; the adapter's Notify* calls rebind them.
    public class RecyclerView : ViewGroup
    {
        public const int Horizontal = 0, Vertical = 1, NoPosition = -1;
        Adapter _adapter;
        readonly List<ViewHolder> _holders = new();
        bool _binding, _dirty;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RecyclerView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public LayoutManager Layout { get; private set; }
        public void SetLayoutManager(LayoutManager layout) { Layout = layout; RequestLayoutPass(); }
        public void SetAdapter(Adapter adapter)
        {
            if (_adapter != null) { _adapter.Owners.Remove(this); foreach (var h in _holders) _adapter.OnViewRecycled(h); }
            _holders.Clear(); RemoveAllViews();
            _adapter = adapter;
            if (adapter != null) { adapter.Owners.Add(this); adapter.OnAttachedToRecyclerView(this); }
            RequestLayoutPass();
        }
        /// <summary>
        /// In this stub decorations are ignored. The real RecyclerView applies their offsets and
        /// drawing to each item.
        /// </summary>
        public void AddItemDecoration(ItemDecoration d) { }
        public void RemoveItemDecoration(ItemDecoration d) { }
        public ViewHolder FindViewHolderForAdapterPosition(int position) => position >= 0 && position < _holders.Count ? _holders[position] : null;

        internal override void OnLayoutPass() => Rebind();

        // Binds every position again, reusing the holder at each position when its view type still fits.
        void Rebind()
        {
            if (_binding) { _dirty = true; return; }
            _binding = true;
            try
            {
                do
                {
                    _dirty = false;
                    int n = _adapter?.ItemCount ?? 0;
                    var old = new List<ViewHolder>(_holders);
                    _holders.Clear();
                    RemoveAllViews();
                    for (int i = 0; i < n; i++)
                    {
                        int type = _adapter.GetItemViewType(i);
                        var h = i < old.Count && old[i] != null && old[i].ItemViewType == type ? old[i] : null;
                        if (h == null) { h = _adapter.OnCreateViewHolder(this, type); h.ItemViewType = type; }
                        else old[i] = null;
                        h.Position = i; h.Owner = this;
                        _holders.Add(h);
                        AddView(h.ItemView);
                        _adapter.OnBindViewHolder(h, i);
                    }
                    foreach (var h in old) if (h != null) { h.Position = NoPosition; _adapter?.OnViewRecycled(h); }
                } while (_dirty);
            }
            finally { _binding = false; }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Owners = new();
            protected Adapter() { }
            protected Adapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public virtual void OnBindViewHolder(ViewHolder holder, int position, IList<Java.Lang.Object> payloads) => OnBindViewHolder(holder, position);
            public virtual int GetItemViewType(int position) => 0;
            public virtual long GetItemId(int position) => NoPosition;
            public virtual void OnViewRecycled(ViewHolder holder) { }
            public virtual void OnAttachedToRecyclerView(RecyclerView recyclerView) { }
            void Changed() { foreach (var r in Owners.ToArray()) r.RequestLayoutPass(); }
            public void NotifyDataSetChanged() => Changed();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView) { ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView)); }
            protected ViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public View ItemView { get; }
            internal int Position = NoPosition;
            internal RecyclerView Owner;
            public int ItemViewType { get; internal set; }
            public long ItemId => Owner?._adapter?.GetItemId(Position) ?? NoPosition;
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
        }

        public abstract class ItemDecoration : Java.Lang.Object { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0, Vertical = 1;
        public LinearLayoutManager(Context context) : this(context, Vertical, false) { }
        /// <summary>
        /// reverseLayout is ignored here. The real LinearLayoutManager lays items out from the end
        /// when it is true.
        /// </summary>
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }
        public int Orientation { get; set; }
    }

    public static class OrientationHelper
    {
        public const int Horizontal = 0, Vertical = 1;
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        /// <summary>
        /// spanCount is ignored, so this stub lays items out as one list. The real
        /// GridLayoutManager arranges them in spanCount columns or rows.
        /// </summary>
        public GridLayoutManager(Context context, int spanCount) : base(context) { }
        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout) { }
    }

    public class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public const int Horizontal = 0, Vertical = 1;
        public DividerItemDecoration(Context context, int orientation) { Orientation = orientation; }
        public int Orientation { get; }
        public Drawable Drawable { get; set; }
    }
}
