/*
 * Shows the offered security questions in a list and returns the id of the tapped one to the
 * screen that started it for a result. The list arrives as JSON in an intent extra. When the extra
 * is present, the list is deserialized and bound to an adapter, and a tap reads the question at
 * the tapped position. The cancel menu and back both set a canceled result before finishing, which
 * the caller treats as no choice.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using Mobile.DOL.Common;
using Mobile.Util.Common.Analytics;
using Mobile.Android.UIUtilities;

using Newtonsoft.Json;

namespace Mobile.Android {
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class CreateAccountSelectSecurityQuestionActivity : BaseActivity {
        /// <summary>
        /// Kept in the order shown, so a list position indexes straight into this list.
        /// </summary>
        List<CreateAccountSecurityQuestion> _questions;

        protected override void OnCreate(Bundle bundle) {
            try {
                base.OnCreate(bundle);

                Mobile.Util.Common.Logging.Logger.Instance.Info("Select create account security question activity launched");

                //set the view layout resource
                SetContentView(Resource.Layout.create_account_select_security_question_layout);

                //set the action bar text and inflate the custom action bar
                AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolBar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetTitle(Resource.String.security_question_select_security_question_title);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);

                //get the security question list from the extra
                string json = Intent.GetStringExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST);

                // With no extra, no adapter is bound and the list stays empty, leaving only cancel
                // or back as a way out.
                if (!string.IsNullOrEmpty(json)) {
                  _questions = JsonConvert.DeserializeObject <List<CreateAccountSecurityQuestion>>(json);
                    this.SetList();
                }
            } catch (Exception ex) {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "Failed to load create account security question page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause() {
            base.OnPause();
        }

        protected override void OnResume() {
            base.OnResume();
        }

        protected override void OnStart() {
            base.OnStart();
        }

        protected override void OnStop() {
            base.OnStop();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.cancel_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Handles the cancel item from cancel_menu. Every other item, including the home-as-up
            // arrow, goes to the base handling.
            if (item.ItemId == Resource.Id.menu_cancel)
            {
                this.GoBackRequested();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            this.GoBackRequested();
        }

        /// <summary>
        /// Overrides the base back behaviour, so the caller receives Result.Canceled instead of a
        /// selection.
        /// </summary>
        protected override void GoBackRequested()
        {
            try
            {
                //we want to cancel the request, so let the requesting
                //activity know nothing was selected
                this.SetResult(Result.Canceled);

                //close the activity
                this.Finish();
            }
            catch (Exception ex)
            {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "Cancel click failed");
            }
        }

        void SetList()
        {
            try
            {
                ListView listView = FindViewById<ListView>(Resource.Id.lstQuestions);
                // The adapter is given the same list that OnListItemClick indexes, which keeps
                // positions aligned with question ids.
                listView.Adapter = new CreateAccountSecurityQuestionListAdapter(this, _questions);
                listView.ItemClick += OnListItemClick;
            }
            catch (Exception ex)
            {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "Set list failed");
            }
        }
        
        /// <summary>
        /// Reads the question at the tapped position and returns its Id under
        /// EXTRA_SECURITY_QUESTION_SELECTED_ID.
        /// </summary>
        void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Intent returnVal = new Intent();
            
            try
            {
                CreateAccountSecurityQuestion question = _questions[e.Position];
                returnVal.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_SELECTED_ID, question.Id);
            }
            catch (Exception ex)
            {
                Mobile.Util.Common.Logging.Logger.Instance.Error(ex, "Error while selecting a security question");
            }
            
            // The result must be set before Finish, so that the caller's OnActivityResult receives
            // it.
            SetResult(Result.Ok, returnVal);
            
            //close the activity
            Finish();
        }
    }
}
