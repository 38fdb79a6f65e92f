/*
 * Base class for the step fragments of a visit flow. Subclasses supply a layout id and a Setup
 * method, which OnCreateView calls right after inflating so that Setup can find controls in _view.
 * The shared Visit model is read from whichever supported activity hosts the fragment. OnSaveClick
 * runs the overridable ValidateFields and SaveData hooks in that order and, when saving succeeds,
 * tells the host activity on the UI thread that this step is complete.
 */
namespace Mobile.Android
{
	using System;
	using global::Android.Content;
	using global::Android.OS;
	using global::Android.Util;
	using global::Android.Views;
	using Mobile.BLL.Common.BusinessObjects;
	using Mobile.Util.Common.Logging;
	using Mobile.Android.Adapters;
	using Mobile.SAL.Common;
	using Mobile.Util.Common;
	using AndroidX.Fragment.App;
	using AndroidX.AppCompat.Widget;
	using AndroidX.SwipeRefreshLayout.Widget;
	using AndroidX.RecyclerView.Widget;

	public abstract class EVisitBaseFragment : Fragment
	{
		protected global::Android.Views.View _view;

		protected abstract void Setup();

		public abstract string FragmentName { get; }

		protected abstract int LayoutId { get; }

		/// <summary>
		/// Returns the host's visit only for EVisitActivity, VisitPaymentActivity or
		/// VisitReviewActivity. It is null before attach, after detach and under any other host, so
		/// code such as FragmentHasNeededData depends on a supported host.
		/// </summary>
		protected Visit _visit
		{
			get
			{
				if (Activity == null)
					return null;

				if (Activity is EVisitActivity)
				{
					return ((EVisitActivity)Activity)._visit;
				}

				if (Activity is VisitPaymentActivity)
				{
					return ((VisitPaymentActivity)Activity)._visit;
				}

				if (Activity is VisitReviewActivity)
				{
					return ((VisitReviewActivity)Activity)._visit;
				}

				return null;
			}
		}

		public override global::Android.Views.View OnCreateView(global::Android.Views.LayoutInflater inflater, global::Android.Views.ViewGroup container, global::Android.OS.Bundle savedInstanceState)
		{
			_view = inflater.Inflate(LayoutId, container, false);

			Setup();

			return _view;
		}

		public override void OnHiddenChanged(Boolean hidden)
		{
			base.OnHiddenChanged(hidden);
		}

		public override void OnSaveInstanceState(global::Android.OS.Bundle outState)
		{
			base.OnSaveInstanceState(outState);
		}

		/// <summary>
		/// Determines whether the data necessary for moving forward is present
		/// </summary>
		/// <returns>Boolean indicating whether the necessary data to move forward is present</returns>
		protected virtual Boolean FragmentHasNeededData()
		{
			// look at the model and check for necessary data.

			switch (((IHierarchicalElement)this).Number)
			{
				// The step number comes from casting this fragment to IHierarchicalElement, so a
				// subclass that does not implement it throws InvalidCastException at the switch.
				case 1:						// Symptoms page
					return _visit.CurrentPatient != null && _visit.CurrentState != null;
				case 2:						// Reason for visit page
					if (_visit.CurrentReason == null)
					{
						return false;
					}

					// Depending on the state, the notes may be optional
					if (_visit.CurrentReason.Reason == "Other")
					{
						// we need a reason and notes
						return !String.IsNullOrWhiteSpace(_visit.PatientVisit.VisitNotes);
					}
					// Whether or not the reason is Other, this page counts as complete only when
					// the visit notes are non-blank.
					Boolean notesMissing = String.IsNullOrWhiteSpace(_visit.PatientVisit.VisitNotes);
					return !notesMissing;
				case 3:						// Pharmacy page
					return _visit.CurrentPharmacy != null;
				case 4:						// Payment page
					return false;
				case 5:						// Review and finalize page
					return true;
				default:
					// danger, this should not happen!
					return false;

			}
		}

		protected async System.Threading.Tasks.Task<Boolean> OnSaveClick(Object sender, EventArgs e)
		{
			if (ValidateFields() == false)
			{
				return false;
			}

			UIHelper.HideSoftKeyboard(Activity);

			await SaveData().ContinueWith(y =>
			{
				if (y.Result)
				{
					// The continuation may run off the UI thread, so the completion call is posted
					// back to it. The host must implement IFragmentFriendlyActivity, or the cast
					// throws.
					Activity.RunOnUiThread(delegate
					{
						((IFragmentFriendlyActivity)Activity).SetFragmentComplete(this);
					});
				}
				return y.Result;
			});

			return false;
		}

		protected virtual Boolean ValidateFields()
		{
			return true;
		}

		protected async virtual System.Threading.Tasks.Task<Boolean> SaveData()
		{
			await System.Threading.Tasks.Task.Run(() => {
				return true;
			});
			return true;
		}

		public virtual void RequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
		{
		}
	}
}
