/*
 * Feeds eligibility accounts to a spinner-style list view, with a blank placeholder entry ahead of
 * the caller's accounts. The constructor builds that list once. GetView and GetDropDownView both
 * render through GetCustomView and differ only in the platform layout they inflate. In the closed
 * view, an empty name shows a greyed italic label instead.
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
	public class EligibilityAccountListAdapter : BaseAdapter<Mobile.DOL.Common.EligibilityAccount>
	{
		readonly Activity _context;
		readonly List<Mobile.DOL.Common.EligibilityAccount> _items;

		public EligibilityAccountListAdapter(Activity context, List<Mobile.DOL.Common.EligibilityAccount> items)
		{
			_context = context;
			// The placeholder sits at position 0, so Count is the number of kept accounts plus
			// one.
			_items = new List<Mobile.DOL.Common.EligibilityAccount>
			{
				new Mobile.DOL.Common.EligibilityAccount()
				{
					Name = string.Empty,
					Id = Guid.Empty
				}
			};

			// Accounts with Guid.Empty are dropped, so only the placeholder has an empty Id. For
			// example, three inputs with one empty Id give a Count of 3.
			_items.AddRange(items.Where(t => t.Id != Guid.Empty).Select(t => new Mobile.DOL.Common.EligibilityAccount()
			{
				Name = t.Name,
				Id = t.Id,
				HasRteClass = t.HasRteClass
			}).ToList());
		}

		public override Mobile.DOL.Common.EligibilityAccount this[int position]
		{
			get { return _items[position]; }
		}

		public override int Count
		{
			get { return _items.Count; }
		}

		public override long GetItemId(int position)
		{
			// The row position doubles as the item id.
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
			Mobile.DOL.Common.EligibilityAccount item = _items[position];
			LayoutInflater inflater = LayoutInflater.From(_context);
			var view = convertView ?? inflater.Inflate(dropdown ? global::Android.Resource.Layout.SimpleSpinnerDropDownItem : global::Android.Resource.Layout.SimpleSpinnerItem, parent, false);
			string value = item.Name;
			var textView = view.FindViewById<TextView>(global::Android.Resource.Id.Text1);
			// This applies to any empty name, not only the placeholder. The dropdown list shows
			// such rows as blank text.
			if (!dropdown && string.IsNullOrEmpty(item.Name))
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
