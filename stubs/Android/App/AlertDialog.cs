// Stand-in for Android's android.app.AlertDialog (+Builder), ProgressDialog and DatePickerDialog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Imitates alert, progress and date picker dialogs built from a Builder's title, message,
    /// view, items and buttons. Beyond the Android classes, Describe writes the dialog as text, and
    /// Press(string) picks a button or item by its text, or an item by its index, then calls its
    /// handler and dismisses the dialog.
    /// </summary>
    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, Button> _buttons = new Dictionary<int, Button>();
        readonly Dictionary<int, EventHandler<DialogClickEventArgs>> _handlers = new Dictionary<int, EventHandler<DialogClickEventArgs>>();
        internal string[] Items;
        internal IListAdapter Adapter;
        internal EventHandler<DialogClickEventArgs> ItemHandler;
        internal int CheckedItem = -1;

        protected AlertDialog(Context context) : base(context) { }
        protected AlertDialog(Context context, int themeResId) : base(context, themeResId) { }

        public string Message { get; private set; }
        public void SetMessage(string message) => Message = message;
        public void SetView(View view) => SetContentView(view);
        /// <summary>
        /// Always null here, while Android returns the list of a dialog that shows items.
        /// </summary>
        public ListView ListView => null;

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var b = new Button(Context) { Text = text };
            b.Click += (s, e) => Press(whichButton);
            _buttons[whichButton] = b;
            _handlers[whichButton] = handler;
        }
        public void SetButton(DialogButtonType whichButton, string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)whichButton, text, handler);
        public Button GetButton(int whichButton) => _buttons.TryGetValue(whichButton, out var b) ? b : null;

        void Press(int which)
        {
            if (_buttons.TryGetValue(which, out var b) && !b.Enabled) return;
            _handlers.TryGetValue(which, out var h);
            h?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        void PressItem(int index)
        {
            ItemHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
        }

        int ItemCount => Items?.Length ?? Adapter?.Count ?? 0;
        string ItemText(int i)
        {
            if (Items != null) return Items[i];
            var v = Adapter.GetView(i, null, Content);
            var sb = new StringBuilder();
            Collect(v, sb);
            return sb.ToString().Trim();
        }
        static void Collect(View v, StringBuilder sb)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return;
            if (v is TextView t && !string.IsNullOrEmpty(t.Text)) sb.Append(t.Text).Append(' ');
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) Collect(g.GetChildAt(i), sb);
        }

        internal override void Describe(StringBuilder sb)
        {
            base.Describe(sb);
            if (!string.IsNullOrEmpty(Message)) sb.Append(" ").AppendLine(Message.Replace("\n", "\n "));
            for (int i = 0; i < ItemCount; i++) sb.Append(" (").Append(i).Append(") ").Append(i == CheckedItem ? "* " : "").AppendLine(ItemText(i));
            var names = new List<string>();
            foreach (var which in new[] { (int)DialogButtonType.Negative, (int)DialogButtonType.Neutral, (int)DialogButtonType.Positive })
                if (_buttons.TryGetValue(which, out var b)) names.Add("[" + b.Text + "]" + (b.Enabled ? "" : "(disabled)"));
            if (names.Count > 0) sb.Append(" ").AppendLine(string.Join(" ", names));
        }

        internal override bool Press(string text)
        {
            foreach (var kv in _buttons)
                if (Same(kv.Value.Text, text)) { Press(kv.Key); return true; }
            for (int i = 0; i < ItemCount; i++)
                if (Same(ItemText(i), text)) { PressItem(i); return true; }
            if (int.TryParse(text, out var n) && n >= 0 && n < ItemCount) { PressItem(n); return true; }
            return false;
        }
        internal static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        public class Builder : Java.Lang.Object
        {
            readonly Context _context;
            string _title, _message;
            View _view;
            int _viewId;
            bool _cancelable = true;
            string[] _items;
            IListAdapter _adapter;
            int _checked = -1;
            EventHandler<DialogClickEventArgs> _itemHandler;
            readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> _buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context) { _context = context; }
            /// <summary>
            /// The theme is ignored here, while Android applies it to the dialog.
            /// </summary>
            public Builder(Context context, int themeResId) : this(context) { }
            public Context Context => _context;

            string S(int id) => _context.GetString(id);
            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetTitle(int titleId) => SetTitle(S(titleId));
            public Builder SetMessage(string message) { _message = message; return this; }
            public Builder SetMessage(int messageId) => SetMessage(S(messageId));
            public Builder SetView(View view) { _view = view; return this; }
            public Builder SetView(int layoutResId) { _viewId = layoutResId; return this; }
            public Builder SetCancelable(bool cancelable) { _cancelable = cancelable; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { _items = items; _itemHandler = handler; return this; }
            public Builder SetItems(int itemsId, EventHandler<DialogClickEventArgs> handler) => SetItems(_context.Resources.GetStringArray(itemsId), handler);
            public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler) { _adapter = adapter; _itemHandler = handler; return this; }
            Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler) { _buttons.Add((which, text, handler)); return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Positive, text, handler);
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Positive, S(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Negative, text, handler);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Negative, S(textId), handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Neutral, text, handler);
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button((int)DialogButtonType.Neutral, S(textId), handler);

            public AlertDialog Create()
            {
                var d = new AlertDialog(_context);
                d.SetTitle(_title);
                d.SetMessage(_message);
                d.SetCancelable(_cancelable);
                if (_view != null) d.SetView(_view); else if (_viewId != 0) d.SetContentView(_viewId);
                d.Items = _items; d.Adapter = _adapter; d.ItemHandler = _itemHandler; d.CheckedItem = _checked;
                foreach (var b in _buttons) d.SetButton(b.which, b.text, b.handler);
                return d;
            }

            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public ProgressDialog(Context context, int theme) : base(context, theme) { }
        public int Progress { get; set; }
        public static ProgressDialog Show(Context context, string title, string message) => Show(context, title, message, true, false);
        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate) => Show(context, title, message, indeterminate, false);
        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
        {
            var d = new ProgressDialog(context);
            d.SetTitle(title); d.SetMessage(message); d.SetCancelable(cancelable);
            d.Show();
            return d;
        }
        internal override void Describe(StringBuilder sb) { sb.Append("[progress] "); base.Describe(sb); }
    }


    public class DatePickerDialog : AlertDialog
    {
        readonly EventHandler<DateSetEventArgs> _callback;

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            _callback = callBack;
            DatePicker = new DatePicker(context);
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
            // The button labels are fixed English text, while Android takes them from its
            // localized resources.
            SetButton(DialogButtonType.Positive, "OK", (s, e) => Fire());
            SetButton(DialogButtonType.Negative, "Cancel", null);
        }
        /// <summary>
        /// The theme argument is dropped here, unlike Android.
        /// </summary>
        public DatePickerDialog(Context context, int theme, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth)
            : this(context, callBack, year, monthOfYear, dayOfMonth) { }

        public DatePicker DatePicker { get; }
        void Fire() => _callback?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));

        internal override void Describe(StringBuilder sb)
        {
            sb.Append("[date] ").Append(new DateTime(DatePicker.Year, DatePicker.Month + 1, DatePicker.DayOfMonth).ToString("yyyy-MM-dd")).AppendLine();
            base.Describe(sb);
        }

        // A date (yyyy-MM-dd, or as the culture writes it) sets the picker and presses OK.
        internal override bool Press(string text)
        {
            if (DateTime.TryParseExact(text?.Trim(), new[] { "yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                DatePicker.UpdateDate(d.Year, d.Month - 1, d.Day);
                return base.Press("OK");
            }
            return base.Press(text);
        }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth) { View = view; Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
            public DatePicker View { get; }
            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }
}
