/*
 * Feeds a spinner-style list of employer accounts to Android, with a blank placeholder entry at
 * index 0 ahead of copies of the given accounts. Closed and dropdown rows both pass through one
 * shared builder, which picks the platform's simple spinner layouts and, only in the closed view,
 * shows an empty name as a greyed italic label.
 */
using Android.App;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using AndroidX.Core.Content;

namespace Mobile.Android
{
	public class EmployerAccountListAdapter : BaseAdapter<Mobile.DOL.Common.EmployerAccounts>
	{
		readonly Activity _context;
		readonly List<Mobile.DOL.Common.EmployerAccounts> _items;

		public EmployerAccountListAdapter(Activity context, List<Mobile.DOL.Common.EmployerAccounts> items)
		{
			_context = context;
			// The placeholder has an empty name and Guid.Empty, so real accounts start at position
			// 1.
			_items = new List<Mobile.DOL.Common.EmployerAccounts>
			{
				new Mobile.DOL.Common.EmployerAccounts()
				{
					DisplayName = string.Empty,
					AccountId = Guid.Empty
				}
			};

			// Accounts with a null AccountId are dropped, and the rest are copied as new objects
			// carrying only these three fields.
			_items.AddRange(items.Where(t => t.AccountId != null).Select(t => new Mobile.DOL.Common.EmployerAccounts()
			{
				DisplayName = t.DisplayName,
				AccountId = t.AccountId,
				SubscriberIdRequired = t.SubscriberIdRequired
			}).ToList());
		}

		public override Mobile.DOL.Common.EmployerAccounts this[int position]
		{
			get { return _items[position]; }
		}

		public override int Count
		{
			get { return _items.Count; }
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetDropDownView(int position, View convertView, ViewGroup parent)
		{
			return GetCustomView(position, convertView, parent, true);
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			return GetCustomView(position, convertView, parent, false);
		}
		private View GetCustomView(int position, View convertView, ViewGroup parent, bool dropdown)
		{
			Mobile.DOL.Common.EmployerAccounts item = _items[position];
			LayoutInflater inflater = LayoutInflater.From(_context);
			// A recycled row is reused as is, and a layout is only inflated when none is passed
			// in.
			var view = convertView ?? inflater.Inflate(dropdown ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleSpinnerItem, parent, false);
			string value = item.DisplayName;
			var textView = view.FindViewById<TextView>(global::Android.Resource.Id.Text1);
			// A dropdown row with an empty name shows blank text, because only the closed spinner
			// swaps in the prompt label.
			if (!dropdown && string.IsNullOrEmpty(item.DisplayName))
			{
				value = _context.Resources.GetString(Resource.String.employer_label);
				textView.SetTextColor(new global::Android.Graphics.Color(ContextCompat.GetColor(_context, Resource.Color.disabled)));
				textView.SetTypeface(null, global::Android.Graphics.TypefaceStyle.Italic);
			}
			textView.Text = value;
			return view;
		}
	}
}
