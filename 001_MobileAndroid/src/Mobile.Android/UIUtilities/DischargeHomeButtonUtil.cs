/*
 * Attaches a confirmation to a home button. A click shows a warning Alert asking to cancel the
 * discharge, and Yes finishes the current activity, then starts HomeActivity. No passes a null
 * callback, which Alert turns into a no-op, so the dialog just closes.
 */
using System;
using Android.App;
using Android.Widget;

namespace Mobile.Android.UIUtilities
{
    public class DischargeHomeButtonUtil
    {
        private readonly Activity _activity;
        private readonly Button _homeButton;

        public DischargeHomeButtonUtil(Activity activity, Button homeButton)
        {
            _activity = activity;
            _homeButton = homeButton;

            _homeButton.Click += OnHomeClicked;
        }

        private void OnHomeClicked(object sender, EventArgs e)
        {
            // Strings are read at click time, from the activity's resources.
            var title = _activity.Resources.GetString(Resource.String.warning);

            var msg = _activity.Resources.GetString(Resource.String.cancel_discharge_confirm_msg);

            var yes = _activity.Resources.GetString(Resource.String.yes);
            var no = _activity.Resources.GetString(Resource.String.no);

            var cancelAlert = new Alert(_activity, title, msg);
            cancelAlert.SetPositiveButton(yes, CancelVisitConfirmed);
            cancelAlert.SetNegativeButton(no, null);

            cancelAlert.Show();
        }

        private void CancelVisitConfirmed()
        {
            _activity.Finish();
            _activity.StartActivity(typeof(HomeActivity));
        }
    }
}
