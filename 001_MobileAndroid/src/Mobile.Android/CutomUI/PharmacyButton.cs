/*
 * Plain Button that carries a PharmacyAdapterItem and an Index for the caller and adds no
 * behaviour. Its constructors only forward to Button.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Widget;
using Mobile.Android.Adapters.AdapterObjects;

namespace Mobile.Android.CutomUI
{
	public class PharmacyButton : Button
	{
		protected PharmacyButton(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public PharmacyButton(Context context) : base(context)
		{
		}

		public PharmacyButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public PharmacyButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		/// <summary>
		/// These properties stay null and 0 until the caller assigns them.
		/// </summary>
		public PharmacyAdapterItem PharmacyAdapterItem { get; set; }
		public int Index { get; set; }
	}
}
