// Stand-in for Google's Material Components: TextInputLayout, TextInputEditText, NavigationView.
using System;
using System.Text;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.TextField
{
    // A labelled field: the hint and error belong to the layout around its EditText.
    public class TextInputLayout : LinearLayout
    {
        string _error;
        public TextInputLayout(Context context) : base(context) { Orientation = Orientation.Vertical; }
        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
        protected TextInputLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public string Hint { get; set; }
        public string Error { get => _error; set => _error = string.IsNullOrEmpty(value) ? null : value; }
        /// <summary>
        /// This returns the first EditText child and accepts a second one, whereas Material's
        /// TextInputLayout throws when a second EditText is added.
        /// </summary>
        public EditText EditText { get { for (int i = 0; i < ChildCount; i++) if (GetChildAt(i) is EditText e) return e; return null; } }
        // Android moves a child EditText's hint up to the layout.
        public override void OnViewAdded(View child)
        {
            if (child is EditText e && e.Hint != null && Hint == null) { Hint = e.Hint; e.Hint = null; }
        }
        internal override void OnInflate(XmlAttributeSet a) { if (a.Get("hint") is string h) Hint = h.StartsWith("@") ? Resources.GetString(ResourceTable.Resolve(h)) : h; }
        internal override string DumpState() => (Hint != null ? $"hint=\"{Hint}\"" : "") + (Error != null ? " error=" + Error : "");
    }

    public class TextInputEditText : EditText
    {
        public TextInputEditText(Context context) : base(context) { }
        public TextInputEditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected TextInputEditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace Google.Android.Material.Navigation
{
    // The drawer's menu (app:menu) under its header (app:headerLayout); SelectItem is a tap on an item.
    public class NavigationView : FrameLayout
    {
        readonly global::Android.Views.Menu _menu;
        readonly System.Collections.Generic.List<View> _headers = new();

        public NavigationView(Context context) : base(context) { _menu = new global::Android.Views.Menu(context); }
        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { _menu = new global::Android.Views.Menu(context); }
        protected NavigationView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public IMenu Menu => _menu;
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
        /// <summary>
        /// An index past the last header throws here, where Material returns null.
        /// </summary>
        public View GetHeaderView(int index) => _headers[index];
        public View InflateHeaderView(int res) { var v = LayoutInflater.From(Context).Inflate(res, this, false); _headers.Add(v); AddView(v); return v; }
        public void InflateMenu(int res) => new MenuInflater(Context).Inflate(res, _menu);
        public void SetCheckedItem(int id) => _menu.FindItem(id)?.SetChecked(true);

        public bool SelectItem(int id)
        {
            var item = _menu.FindItem(id);
            if (item == null || !item.IsVisible || !item.IsEnabled) return false;
            // Handled starts true, so with no handler attached the item is still checked and true
            // is returned, whereas Material without a listener leaves it unchecked.
            var e = new NavigationItemSelectedEventArgs(true, item);
            NavigationItemSelected?.Invoke(this, e);
            if (e.Handled && item.IsCheckable) item.SetChecked(true);
            return e.Handled;
        }

        internal override void OnInflate(XmlAttributeSet a)
        {
            if (a.Get("headerLayout") is string h && ResourceTable.Resolve(h) is int hid && hid != 0) InflateHeaderView(hid);
            if (a.Get("menu") is string m && ResourceTable.Resolve(m) is int mid && mid != 0) InflateMenu(mid);
        }
        internal override string DumpState()
        {
            var sb = new StringBuilder();
            _menu.Render(sb, 0);
            return sb.Length == 0 ? null : "menu: " + sb.ToString().Trim().Replace(Environment.NewLine, "; ");
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
            public bool Handled { get; set; }
            public IMenuItem MenuItem { get; }
        }
    }
}
