/*
 * Shows only the review step for a visit read from the intent, through ShowSingleFragment, which
 * the other single-fragment screens also call. When the review fragment completes, this activity
 * raises OnStepNumberChanged with the review step number and does nothing more itself.
 * ShowFragment is empty because there is no other step to show.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Scheduled short flow: the review step alone (consent, then start the visit).
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class VisitReviewActivity : BaseActivity, IFragmentFriendlyActivity
    {
        public Visit _visit;

        public event Manager.StepChanged OnStepNumberChanged;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _visit = JsonConvert.DeserializeObject<Visit>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT));
                ShowSingleFragment(this, new EVisitReviewFragment(), Resource.String.evisit_step_review);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load visit review page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        /// <summary>
        /// Sets the shared host layout and adds the fragment once; ExecutePendingTransactions makes
        /// the add happen before the method returns, so the fragment's views exist when the caller
        /// continues.
        /// </summary>
        internal static void ShowSingleFragment(BaseActivity activity, AndroidX.Fragment.App.Fragment fragment, int titleId)
        {
            activity.SetContentViewWithToolbar(Resource.Layout.activity_fragment_host, Resource.Id.fhToolbar, titleId);
            var transaction = activity.SupportFragmentManager.BeginTransaction();
            transaction.Add(Resource.Id.fhContainer, fragment);
            transaction.Commit();
            activity.SupportFragmentManager.ExecutePendingTransactions();
        }

        public void ShowFragment(int fragmentNumber)
        {
        }

        public void SetFragmentComplete(EVisitBaseFragment fragment)
        {
            OnStepNumberChanged?.Invoke(this, new Manager.StepChangedEventArgs((int)EVisitSteps.Review));
        }
    }
}
