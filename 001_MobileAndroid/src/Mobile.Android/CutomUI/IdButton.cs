/*
 * Button that reports its own ItemId and Position through IdButtonClicked when clicked. One
 * handler can therefore serve many buttons and tell them apart by the values set on each. Every
 * constructor wires the click handler.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Widget;
using Mobile.Android.Adapters.AdapterObjects;
using Mobile.Util.Common.Logging;
using Logger = Mobile.Util.Common.Logging.Logger;

namespace Mobile.Android.CutomUI
{
    public class IdButton : Button
    {
        protected IdButton(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Setup();
        }

        public IdButton(Context context) : base(context)
        {
            Setup();
        }

        public IdButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Setup();
        }

        public IdButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Setup();
        }

        private void Setup()
        {
            this.Click += OnButtonClicked;
        }

        void OnButtonClicked(object sender, EventArgs e)
        {
            // With no subscribers, a click does nothing beyond the base Button behaviour.
            if(this.IdButtonClicked != null)
            {
                this.IdButtonClicked(this, this.ItemId, this.Position);
            }
        }

        public event IdButtonEvent IdButtonClicked;

        public long ItemId { get; set; }
        public int Position { get; set; }
    }
}
