using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Validation;

namespace Mobile.Android
{
    // Base of the app's screens: back and toolbar "up" navigation, the inactivity timer, field validation.
    public class BaseActivity : AppCompatActivity
    {
        protected override void OnResume()
        {
            base.OnResume();
            if (User.Instance.IsLoggedIn)
            {
                HelperUtilities.ActivityManager.Instance.ResetInactivityTimer(this);
            }
        }

        public override void OnUserInteraction()
        {
            base.OnUserInteraction();
            if (User.Instance.IsLoggedIn)
            {
                HelperUtilities.ActivityManager.Instance.ResetInactivityTimer(this);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                GoBackRequested();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            GoBackRequested();
        }

        // Back (hardware or toolbar "up") asks to leave the screen; screens with unsaved work override it.
        protected virtual void GoBackRequested()
        {
            Finish();
        }

        // The screen's layout, its toolbar as the action bar with the title and the "up" arrow.
        internal void SetContentViewWithToolbar(int layoutId, int toolbarId, int titleId)
        {
            SetContentView(layoutId);
            SetSupportActionBar(FindViewById<AndroidX.AppCompat.Widget.Toolbar>(toolbarId));
            SupportActionBar.SetTitle(titleId);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
        }

        // Shows the first validation error on the field itself; true when the field is valid.
        public bool DisplayValidationErrorForEditText(EditText editText, ValidationContainer vc)
        {
            return UIHelper.DisplayValidationErrorForEditText(this, editText, vc);
        }
    }
}
