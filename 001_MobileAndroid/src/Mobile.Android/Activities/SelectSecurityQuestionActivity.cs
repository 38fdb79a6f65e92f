/*
 * Deserializes the question list from the launching intent, shows each question's text in the
 * shared pick list and returns the tapped question's id. Row positions line up with _questions, so
 * the click handler indexes it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Picks one of the security questions; returns its id (a long) in EXTRA_SECURITY_QUESTION_SELECTED_ID.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SelectSecurityQuestionActivity : BaseActivity
    {
        private List<SecurityQuestion> _questions;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // A JSON null yields an empty list and an empty picker; input that cannot be
                // parsed goes to the catch and the error page.
                _questions = JsonConvert.DeserializeObject<List<SecurityQuestion>>(Intent.GetStringExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST)) ?? new List<SecurityQuestion>();

                SelectStateActivity.ShowPickList(this, Resource.String.security_question_select_security_question_title,
                    _questions.Select(q => q.Question).ToList(), OnListItemClick);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select security question page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Intent data = new Intent();
            // Only the id travels back in the result, not the question text.
            data.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_SELECTED_ID, _questions[e.Position].QuestionId);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
