/*
 * Draws one dot per ViewPager page, centred in the view, and keeps the filled dot in step with the
 * pager. SetViewPager registers the view as the pager's page-change listener. The three pager
 * callbacks then update the current page, the scroll offset and the snap page, and each passes the
 * event on to an optional second listener. Refresh rewrites the accessibility text and
 * invalidates, and OnDraw paints every dot light gray before drawing the dark gray one at the
 * current position. SetCurrentItem uses the pager, so SetViewPager has to be called first.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.ViewPager.Widget;

namespace Mobile.Android.CutomUI
{
    // A row of dots under a ViewPager, one per page, the current page's dot filled.
    public class CirclePageIndicator : View, PageIndicator
    {
        private const float Radius = 4f;
        private ViewPager _viewPager;
        private int _currentPage;
        private int _snapPage;
        private float _pageOffset;
        private bool _snap;
        private ViewPager.IOnPageChangeListener _listener;
        private readonly Paint _fillPaint = new Paint(PaintFlags.AntiAlias) { Color = Color.DarkGray };
        private readonly Paint _strokePaint = new Paint(PaintFlags.AntiAlias) { Color = Color.LightGray };

        protected CirclePageIndicator(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public CirclePageIndicator(Context context, IAttributeSet attrs) : base(context, attrs) { }

        private int PageCount => _viewPager?.Adapter?.Count ?? 0;

        public void SetViewPager(ViewPager viewPager)
        {
            // Handing over the same pager again returns early, so the view is never registered
            // twice as its listener.
            if (_viewPager == viewPager)
            {
                return;
            }
            // Detaching from the previous pager keeps its scrolling from moving these dots.
            _viewPager?.RemoveOnPageChangeListener(this);
            _viewPager = viewPager;
            _viewPager.AddOnPageChangeListener(this);
            // Both page fields start at the pager's current item, so the right dot is filled
            // before any scroll event arrives.
            _currentPage = _snapPage = _viewPager.CurrentItem;
            Refresh();
        }

        public void SetViewPager(ViewPager viewPager, int initialPosition)
        {
            SetViewPager(viewPager);
            SetCurrentItem(initialPosition);
        }

        // Page changes are passed on to this listener too.
        public void SetOnPageChangeListener(ViewPager.IOnPageChangeListener listener)
        {
            _listener = listener;
        }

        // With snap on, the filled dot jumps to a page when it is selected instead of following the scroll.
        public void SetSnap(bool snap)
        {
            _snap = snap;
            Refresh();
        }

        public void SetCurrentItem(int item)
        {
            _viewPager.CurrentItem = item;
            _currentPage = _snapPage = item;
            Refresh();
        }

        public void NotifyDataSetChanged()
        {
            Refresh();
        }

        private void Refresh()
        {
            int count = PageCount;
            // The text is one-based: page index 1 of 5 pages reads "2/5". With no pages it is
            // empty.
            ContentDescription = count == 0 ? string.Empty : string.Format("{0}/{1}", (_snap ? _snapPage : _currentPage) + 1, count);
            Invalidate();
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            int count = PageCount;
            if (count == 0)
            {
                return;
            }
            // For example, with density 2 the radius is 8 px and the step 24 px. Three dots in a
            // 100 px wide view give left = (100 - 48) / 2 = 26, so their centres are 26, 50 and
            // 74.
            float density = Resources.DisplayMetrics.Density;
            float radius = Radius * density;
            float step = radius * 3;
            float left = (Width - step * (count - 1)) / 2f;
            float top = Height / 2f;
            for (int i = 0; i < count; i++)
            {
                canvas.DrawCircle(left + i * step, top, radius, _strokePaint);
            }
            // With snap on, the filled dot sits on a whole page. Otherwise the fraction is added:
            // page 1 with offset 0.5 gives 1.5, which puts the dot halfway between the second and
            // third dots.
            float position = _snap ? _snapPage : _currentPage + _pageOffset;
            canvas.DrawCircle(left + position * step, top, radius, _fillPaint);
        }

        public void OnPageScrollStateChanged(int state)
        {
            _listener?.OnPageScrollStateChanged(state);
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            // During a swipe only the drawing follows the scroll; the accessibility text changes
            // when a page is selected.
            _currentPage = position;
            _pageOffset = positionOffset;
            Invalidate();
            _listener?.OnPageScrolled(position, positionOffset, positionOffsetPixels);
        }

        public void OnPageSelected(int position)
        {
            _currentPage = _snapPage = position;
            // The offset is cleared so the filled dot lands exactly on the selected page.
            _pageOffset = 0;
            Refresh();
            _listener?.OnPageSelected(position);
        }
    }
}
