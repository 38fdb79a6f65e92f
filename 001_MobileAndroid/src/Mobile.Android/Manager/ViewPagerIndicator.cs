/*
 * Declares the contract for a page indicator attached to a ViewPager: it listens for page changes
 * itself, can start at a given page, passes events on to another listener and refreshes when data
 * changes.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using AndroidX.Core.Content;
using Java.Lang;
using String = System.String;
using AndroidX.ViewPager.Widget;
using Android.Runtime;

namespace Mobile.Android.CutomUI
{
    public interface PageIndicator : ViewPager.IOnPageChangeListener
    {
        void SetViewPager(ViewPager view);
        void SetViewPager(ViewPager view, int initialPosition);
        void SetCurrentItem(int item);
        void SetOnPageChangeListener(ViewPager.IOnPageChangeListener listener);
        void NotifyDataSetChanged();
    }
}
