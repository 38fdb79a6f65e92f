/*
 * Shows the date, start time, patient name and doctor of one scheduled visit. The visit comes from
 * the constructor. After recreation through the parameterless constructor, it is restored from the
 * JSON that OnSaveInstanceState stored under PATIENT_VISIT_OBJECT.
 */
using System;

using Android.OS;
using AndroidX.Fragment.App;
using Android.Views;
using Android.Widget;

using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    public class UpcomingVisitFragment : AndroidX.Fragment.App.Fragment
    {
        private const string PATIENT_VISIT_OBJECT = "PatientVisit";

        private PatientVisit _visit;

        public UpcomingVisitFragment()
        {
        }

        public UpcomingVisitFragment(PatientVisit visit = null)
        {
            _visit = visit;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_upcoming_visit, container, false);

            try {
                // Restores from saved state only when no visit was supplied and a saved bundle
                // exists.
                if (_visit == null && savedInstanceState != null)
                {
                    _visit = JsonConvert.DeserializeObject<PatientVisit>(savedInstanceState.GetString(PATIENT_VISIT_OBJECT));
                }

                TextView dateMonth = view.FindViewById<TextView>(Resource.Id.date_month);
                // Uses the start time converted to local time: the current culture's month
                // abbreviation followed by the unpadded day number.
                dateMonth.Text = _visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("MMM") + " " + _visit.ScheduledStartDateTime.Value.ToLocalTime().Day.ToString();

                TextView startTime = view.FindViewById<TextView>(Resource.Id.start_time);
                startTime.Text = _visit.ScheduledStartDateTime.Value.ToLocalTime().ToShortTimeString();

                TextView patientName = view.FindViewById<TextView>(Resource.Id.patientName);
                patientName.Text = _visit.PatientFullName;

                TextView providerName = view.FindViewById<TextView>(Resource.Id.providerName);
                providerName.Text = _visit.Doctor.DisplayNameLong;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "UpcomingVisitFragment:OnCreateView - Error loading view.");
            }

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // Nothing is saved without a visit, so a later recreation has no visit to restore.
            if (_visit != null)
            {
                outState.PutString(PATIENT_VISIT_OBJECT, JsonConvert.SerializeObject(_visit));
            }
        }
    }
}
