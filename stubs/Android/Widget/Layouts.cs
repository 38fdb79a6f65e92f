// Stand-in for Android's android.widget layouts and simple widgets: LinearLayout, RelativeLayout, FrameLayout, ScrollView, ImageView, ImageButton, ProgressBar, DatePicker.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Orientation Orientation { get; set; }
        public GravityFlags Gravity { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Scrolling does nothing in this stub, whereas Android moves the content to the given
        /// offset.
        /// </summary>
        public void ScrollTo(int x, int y) { }
        /// <summary>
        /// This always reports true, whereas Android's FullScroll returns true only when it handled
        /// the scroll.
        /// </summary>
        public bool FullScroll(FocusSearchDirection direction) => true;
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Drawable Drawable { get; private set; }
        public void SetImageDrawable(Drawable d) => Drawable = d;
        public void SetImageResource(int resId) => Drawable = resId == 0 ? null : Resources.GetDrawable(resId);
        public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(bm);
        public void SetImageURI(Android.Net.Uri uri) => Drawable = uri == null ? null : new BitmapDrawable(BitmapFactory.DecodeFile(uri.Path) ?? new Bitmap(null, 0, 0) { Source = uri.ToString() });
        /// <summary>
        /// Color filters are ignored in this stub, while Android tints the drawable with them.
        /// </summary>
        public void SetColorFilter(Color color) { }
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
        internal override string DumpState() => Drawable != null ? "image=" + Drawable : null;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
        protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public int Max { get; set; } = 100;
        /// <summary>
        /// Progress is kept exactly as given, without the clamping to the bar's range that Android
        /// applies.
        /// </summary>
        public int Progress { get; set; }
    }

    // The calendar a DatePickerDialog shows; Month is 0-based as in Java.
    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context) { var d = DateTime.Today; UpdateDate(d.Year, d.Month - 1, d.Day); }
        public DatePicker(Context context, IAttributeSet attrs) : this(context) { }
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int DayOfMonth { get; private set; }
        /// <summary>
        /// MaxDate is only stored here, and UpdateDate does not clamp the date to it as Android
        /// does.
        /// </summary>
        public long MaxDate { get; set; } = long.MaxValue;
        public DateTime DateTime => new DateTime(Year, Month + 1, DayOfMonth);
        public void UpdateDate(int year, int month, int dayOfMonth) { Year = year; Month = month; DayOfMonth = dayOfMonth; }
        /// <summary>
        /// The listener is ignored in this stub, while Android calls it on each later date change.
        /// </summary>
        public void Init(int year, int month, int dayOfMonth, Java.Lang.Object listener) => UpdateDate(year, month, dayOfMonth);
        internal override string DumpState() => "date=" + DateTime.ToString("yyyy-MM-dd");
    }
}
