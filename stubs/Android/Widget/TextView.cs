// Stand-in for Android's android.widget text and button widgets: TextView, EditText, Button, CompoundButton, CheckBox, RadioButton, RadioGroup, Switch.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";
        List<ITextWatcher> _watchers;
        Paint _paint;

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        // Setting the text tells the watchers before, during and after the change, as Android does.
        public virtual string Text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                var old = _text;
                if (_watchers == null && BeforeTextChanged == null && TextChanged == null && AfterTextChanged == null) { _text = v; return; }
                var oldSeq = new SpannableString(old);
                foreach (var w in Watchers()) w.BeforeTextChanged(oldSeq, 0, old.Length, v.Length);
                BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(old, 0, old.Length, v.Length));
                _text = v;
                var seq = new SpannableString(v);
                foreach (var w in Watchers()) w.OnTextChanged(seq, 0, old.Length, v.Length);
                OnTextChanged(seq, 0, old.Length, v.Length);
                TextChanged?.Invoke(this, new TextChangedEventArgs(v, 0, old.Length, v.Length));
                var ed = EditableText;
                foreach (var w in Watchers()) w.AfterTextChanged(ed);
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(ed));
            }
        }
        ITextWatcher[] Watchers() => _watchers?.ToArray() ?? Array.Empty<ITextWatcher>();
        protected virtual void OnTextChanged(Java.Lang.ICharSequence text, int start, int lengthBefore, int lengthAfter) { }
        public IEditable EditableText => new Editable(_text, s => Text = s);
        public int Length() => _text.Length;
        public void SetText(int resId) => Text = Resources.GetString(resId);
        public void Append(string text) => Text = _text + text;
        public void AddTextChangedListener(ITextWatcher watcher) => (_watchers ??= new()).Add(watcher);

        public string Hint { get; set; }
        string _error;
        public string Error { get => _error; set => _error = string.IsNullOrEmpty(value) ? null : value; }
        /// <summary>
        /// The icon is ignored here, while Android shows it beside the error.
        /// </summary>
        public void SetError(string error, Drawable icon) => Error = error;

        /// <summary>
        /// Color, size and typeface calls are empty in this stub, and so is SetSingleLine below,
        /// while Android applies each of them to the text.
        /// </summary>
        public void SetTextColor(Color color) { }
        public void SetTextSize(ComplexUnitType unit, float size) { }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { }
        public Paint Paint => _paint ??= new Paint();
        public PaintFlags PaintFlags { get => Paint.Flags; set => Paint.Flags = value; }
        public GravityFlags Gravity { get; set; }
        public InputTypes InputType { get; set; }
        public void SetSingleLine(bool single) { }
        public void SetSingleLine() => SetSingleLine(true);

        // The IME action key (Done/Next/Go ...) as the keyboard sends it.
        public bool OnEditorAction(ImeAction action)
        {
            var e = new EditorActionEventArgs(true, action, null);
            if (EditorAction == null) return false;
            EditorAction(this, e);
            return e.Handled;
        }

        internal override string DumpState() => Error != null ? "error=" + Error : null;

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = FocusableInTouchMode = true; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = FocusableInTouchMode = true; }
        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Focusable = FocusableInTouchMode = true; }

        public void SetSelection(int index) => SetSelection(index, index);
        public void SetSelection(int start, int stop)
        {
            // Only the range is checked here and no selection is kept. Android moves the cursor
            // and throws IndexOutOfBoundsException rather than ArgumentOutOfRangeException.
            if (start < 0 || stop > Length()) throw new ArgumentOutOfRangeException(nameof(start), $"setSpan ({start} ... {stop}) ends beyond length {Length()}");
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { Clickable = true; }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class CompoundButton : Button
    {
        bool _checked, _broadcasting;

        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public virtual bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                if (_broadcasting) return;
                _broadcasting = true;
                try
                {
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                    if (Parent is RadioGroup g) g.ChildChecked(this, value);
                }
                finally { _broadcasting = false; }
            }
        }
        public bool IsChecked => Checked;
        public virtual void Toggle() => Checked = !Checked;
        /// <summary>
        /// This returns true even with no click listener, whereas Android returns whether a
        /// listener handled the click.
        /// </summary>
        public override bool PerformClick() { Toggle(); return base.PerformClick() || true; }
        internal override string DumpState() => Checked ? "checked" + (base.DumpState() is string b ? " " + b : "") : base.DumpState();

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public CheckBox(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected CheckBox(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RadioButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected RadioButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        // A radio button can't be unchecked by a click.
        public override void Toggle() { if (!Checked) Checked = true; }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
        public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected Switch(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    // Radio buttons inside check each other off; CheckedChange carries the checked button's id (-1 for none).
    public class RadioGroup : LinearLayout
    {
        int _checkedId = -1;
        bool _protect;

        public RadioGroup(Context context) : base(context) { }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected RadioGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public int CheckedRadioButtonId => _checkedId;

        public void Check(int id)
        {
            if (id != -1 && id == _checkedId) return;
            if (_checkedId != -1) SetChecked(_checkedId, false);
            if (id != -1) SetChecked(id, true);
            SetCheckedId(id);
        }
        public void ClearCheck() => Check(-1);

        void SetChecked(int id, bool value)
        {
            if (FindViewById(id) is RadioButton rb) { _protect = true; try { rb.Checked = value; } finally { _protect = false; } }
        }
        void SetCheckedId(int id)
        {
            bool changed = id != _checkedId;
            _checkedId = id;
            if (!changed) return;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(id));
        }
        internal void ChildChecked(CompoundButton child, bool isChecked)
        {
            if (_protect || !isChecked) return;
            if (_checkedId != -1 && _checkedId != child.Id) SetChecked(_checkedId, false);
            SetCheckedId(child.Id);
        }
        public override void OnViewAdded(View child)
        {
            // A checked button added here only updates the stored id and raises no CheckedChange,
            // whereas Android fires the group's checked-change callback for it.
            if (child is RadioButton rb && rb.Checked) { if (_checkedId != -1) SetChecked(_checkedId, false); _checkedId = rb.Id; }
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }
}
