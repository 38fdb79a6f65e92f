/*
 * Shows a read-only list of treated conditions. On creation it loads the layout, installs the
 * toolbar as the action bar with an up arrow, and fills the ListView with one row per entry of a
 * string-array resource, framed by an inflated header and footer. Back presses go to
 * GoBackRequested rather than the default handling.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Widget;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Mobile.Util.Common.Logging;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
	public class ConditionsWeTreatActivity : BaseActivity {		
		
		protected override void OnCreate(global::Android.OS.Bundle bundle) {
			base.OnCreate(bundle);
			Logger.Instance.Info("Conditions We Treat activity launched");

			SetContentView(Resource.Layout.conditions_we_treat);

			Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			// The theme has no action bar, so the toolbar must be installed before
			// SupportActionBar is read below.
			SetSupportActionBar(toolbar);
			SupportActionBar.SetTitle(Resource.String.conditions_title);
			SupportActionBar.SetDisplayShowHomeEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			
			ListView list = FindViewById<ListView>(Resource.Id.subFeaturesListView);
			
			View overviewHeader = LayoutInflater.Inflate(Resource.Layout.conditions_we_treat_list_header, null, false);
			View overviewFooter = LayoutInflater.Inflate(Resource.Layout.conditions_we_treat_list_footer, null, false);
			// Header and footer are attached before the adapter is assigned, because older Android
			// versions reject AddHeaderView after that.
			list.AddHeaderView(overviewHeader);
			list.AddFooterView(overviewFooter);
			
			list.Adapter =
				new ArrayAdapter<string>(this, Resource.Layout.conditions_we_treat_list_item, Resources.GetStringArray(Resource.Array.conditions_list));
		}

		protected override void OnStart() {
			base.OnStart();
		}

		protected override void OnStop() {
			base.OnStop();
		}

		/// <summary>
		/// base.OnBackPressed is not called, so the default finish does not run here and navigation
		/// is left to GoBackRequested.
		/// </summary>
		public override void OnBackPressed() {
			GoBackRequested();
		}
	}
}
