/*
 * Button that carries a PharmacyAdapterItem, an Index and an IsChecked flag for the caller. Its
 * constructors only forward to Button.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Widget;
using Mobile.Android.Adapters.AdapterObjects;

namespace Mobile.Android.CutomUI
{
	public class PharmacyCheckButton : Button
	{
		protected PharmacyCheckButton(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public PharmacyCheckButton(Context context) : base(context)
		{
		}

		public PharmacyCheckButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public PharmacyCheckButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public PharmacyAdapterItem PharmacyAdapterItem { get; set; }
		/// <summary>
		/// IsChecked is only stored: it changes no drawable, and clicks do not toggle it.
		/// </summary>
		public bool IsChecked { get; set; } 
		public int Index { get; set; }
	}
}
