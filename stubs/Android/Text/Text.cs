// Stand-in for Android's android.text: text watchers, editables, spans, input types.
using System;
using System.Collections.Generic;
using Java.Lang;

namespace Android.Text
{
    /// <summary>
    /// Imitates android.text types: Editable keeps its text in a plain string and passes each new
    /// value to an optional write callback, while spans and most event details are not kept.
    /// </summary>
    public interface ITextWatcher : Android.Runtime.IJavaObject, IDisposable
    {
        void AfterTextChanged(IEditable s);
        void BeforeTextChanged(ICharSequence s, int start, int count, int after);
        void OnTextChanged(ICharSequence s, int start, int before, int count);
    }

    public interface IEditable : ICharSequence
    {
        int Length();
        IEditable Append(string text);
        IEditable Insert(int where, string text);
        IEditable Replace(int start, int end, string text);
        IEditable Delete(int start, int end);
        void Clear();
    }

    public class TextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The before and after counts are dropped here, unlike Xamarin.Android's
        /// TextChangedEventArgs, which exposes them.
        /// </summary>
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) { Text = text; Start = start; }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(IEditable editable) { }
    }

    // A character sequence; Editable writes its changes back to its owner (a TextView).
    public class SpannableString : Java.Lang.Object, ICharSequence
    {
        protected string Value;
        public SpannableString(string text) { Value = text ?? ""; }
        public SpannableString(ICharSequence text) : this(text?.ToString()) { }
        public int Length() => Value.Length;
        /// <summary>
        /// The span is ignored in this stub, unlike Android, which attaches it to the text.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }
        public override string ToString() => Value;
    }

    public class Editable : SpannableString, IEditable
    {
        readonly Action<string> _write;
        public Editable(string text, Action<string> write = null) : base(text) { _write = write; }
        IEditable Set(string v) { Value = v; _write?.Invoke(v); return this; }
        public IEditable Append(string text) => Set(Value + text);
        public IEditable Insert(int where, string text) => Set(Value.Insert(where, text ?? ""));
        public IEditable Replace(int start, int end, string text) => Set(Value.Substring(0, start) + text + Value.Substring(end));
        public IEditable Delete(int start, int end) => Set(Value.Remove(start, end - start));
        public void Clear() => Set("");
    }

    [Flags]
    public enum SpanTypes { ExclusiveExclusive = 33, ExclusiveInclusive = 34, InclusiveExclusive = 17, InclusiveInclusive = 18, Paragraph = 51 }

    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4,
        TextFlagCapCharacters = 4096, TextFlagCapWords = 8192, TextFlagCapSentences = 16384, TextFlagMultiLine = 131072, TextFlagNoSuggestions = 524288,
        TextVariationUri = 16, TextVariationEmailAddress = 32, TextVariationPersonName = 96, TextVariationPostalAddress = 112,
        TextVariationPassword = 128, TextVariationVisiblePassword = 144, NumberFlagDecimal = 8192, NumberVariationPassword = 16, DatetimeVariationDate = 16
    }

    public class Layout : Java.Lang.Object
    {
        public enum Alignment { AlignNormal = 0, AlignOpposite = 1, AlignCenter = 2 }
    }
}

namespace Android.Text.Style
{
    public class AlignmentSpanStandard : Java.Lang.Object
    {
        public AlignmentSpanStandard(Android.Text.Layout.Alignment align) { Alignment = align; }
        public Android.Text.Layout.Alignment Alignment { get; }
    }
}
