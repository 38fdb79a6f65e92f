/*
 * Filters the user's active visits, shows them in the shared pick list and returns the chosen
 * visit's encrypted id. The filtered list is kept in _visits, so a row position maps straight back
 * to its visit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    // Picks one of several visits that can be joined now; returns its id in EXTRA_PATIENT_VISIT_ID_ENCRYPTED.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SelectCurrentEVisitActivity : BaseActivity
    {
        /// <summary>
        /// Kept in the same order as the displayed rows, so e.Position from a click is a valid
        /// index.
        /// </summary>
        private List<PatientVisit> _visits;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // When the flag is false every active visit is listed; when it is true, only
                // visits for which CanConnectToScheduledVisit returns true with the user's connect
                // duration stay. A null ActiveVisits gives an empty list.
                bool scheduledOnly = Intent.GetBooleanExtra(ApplicationSession.EXTRA_HOME_SCHEDULED_ONLY, false);
                _visits = (User.Instance.ActiveVisits ?? new List<PatientVisit>())
                    .FindAll(v => !scheduledOnly || v.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()));

                SelectStateActivity.ShowPickList(this, Resource.String.select_current_evisit_title,
                    _visits.Select(v => string.Format("{0}  {1:g}", v.PatientFullName, v.ScheduledStartDateTime)).ToList(), OnListItemClick);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select current visit page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Intent data = new Intent();
            data.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, _visits[e.Position].PatientVisitIdEncrypted);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
