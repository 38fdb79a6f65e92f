/*
 * Shows a patient's custom demographic questions as a list of tappable rows, lets the user pick
 * answers through DemograhicQuestionDialogFragment, and saves them with PatientDetails. OnCreate
 * reads the patient and flow flags from the intent, loads the questions on a thread-pool thread,
 * and builds the rows on the UI thread. _demographicAnswers is the shared working set: it starts
 * as the server's answers and is edited by SetQuestionAnswer whenever a dialog reports a change.
 * The Next button checks that every question has an answer and posts the list; in wizard mode it
 * then opens MedicalInfoActivity, whose result may be passed back through OnActivityResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Java.Util;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;
using AndroidX.Fragment.App;
using Mobile.Util.Common.Localization;


namespace Mobile.Android
{
    [Activity(
       Theme = "@style/SHSTheme.NoActionBar",
       ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait,
       Exported = false)]
    public class PatientDemographicsActivity : BaseActivity
    {
        /// <summary>
        /// Request code for starting MedicalInfoActivity for a result; OnActivityResult acts only
        /// on this code.
        /// </summary>
        private const int WIZARD_MODE_UPDATE_PROFILE = 3;

        private string _patientIdEncrypted;
        private Boolean _wizardMode;
        private Boolean _isDependent;
        /// <summary>
        /// When true, the medical info screen is started for a result so its outcome can be handed
        /// back to this activity's caller.
        /// </summary>
        private Boolean _checkUpdateMedicalProfile = false;
        private Boolean _isChild = false;
        private Boolean _didUpdateMedicalInfo = false;
        private LinearLayout _questionsLayout;
        private List<DemographicQuestion> _demographicQuestions;
        /// <summary>
        /// Working copy of the answers. DisplayQuestions replaces it with the server's list, and
        /// each edit through SetQuestionAnswer leaves a single entry for that question name.
        /// </summary>
        private List<DemographicAnswer> _demographicAnswers = new List<DemographicAnswer> { };

        private Button _btnNext;
        private ProgressView progressIndicator;
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // These extras set the flow: wizard mode decides whether a save continues to medical
            // info, and the patient id, dependent and child flags are forwarded to that screen.
            _wizardMode = Intent.GetBooleanExtra(ApplicationSession.EXTRA_SETUP_WIZARD, false);
            _isDependent = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_DEPENDENT, false);
            _patientIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
            _isDependent = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_DEPENDENT, false);
            _isChild = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_CHILD, false);
            _checkUpdateMedicalProfile = Intent.GetBooleanExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, false);

            SetContentView(Resource.Layout.PatientDemographicInfoEntryView);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.main_tool_bar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetTitle(Resource.String.DemographicsTitle);

            _questionsLayout = FindViewById<LinearLayout>(Resource.Id.demographicsLayoutContainer);
            // Stopped after the load on both outcomes, and again in OnPause and OnDestroy so it
            // does not outlive the screen.
            progressIndicator = new ProgressView(this, GetString(Resource.String.MessageLoadingDemographicsForm));
            // The fetch runs off the UI thread; building the rows goes through RunOnUiThread
            // because Android views may only be touched on the UI thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(async delegate (object a)
            {
                var response = await PatientDetails.GetCustomDemographics(_patientIdEncrypted);
                if (response.Successful)
                {
                    this.RunOnUiThread(() =>
                    {
                        DisplayQuestions(response);
                    });
                    progressIndicator.Stop();
                }
                else
                {
                    Logger.Instance.Debug("Get custom deomgraphics response failed");
                    progressIndicator.Stop();
                }
            }));

            // Next button
            _btnNext = FindViewById<Button>(Resource.Id.btnNext);
            // The bool from UpdatePatientDemographics is discarded; failures are only logged
            // there.
            _btnNext.Click += async (sender, e) =>
            {
                await UpdatePatientDemographics();
            };
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            progressIndicator.Stop();
        }

        protected override void OnPause()
        {
            base.OnPause();
            progressIndicator.Stop();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Only OK results are handled, so a cancelled medical info screen leaves this activity
            // open.
            if (resultCode == Result.Ok)
            {
                if (requestCode == WIZARD_MODE_UPDATE_PROFILE)
                {
                    // The medical info screen's flag is copied into this activity's own result so
                    // the wizard caller sees it, and then this screen closes.
                    _didUpdateMedicalInfo = data.GetBooleanExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, false);

                    Intent retIntent = new Intent();
                    retIntent.PutExtra(ApplicationSession.EXTRA_UPDATED_MEDICAL_INFO, _didUpdateMedicalInfo);
                    SetResult(Result.Ok, retIntent);

                    Finish();
                }
                else
                {
                    // Any other request code with an OK result is only logged.
                    Logger.Instance.Warn("PatientDetailsActivity::OnActivityResult - Unhandled requestCode = " + requestCode);
                }
            }
        }

        /// <summary>
        /// Inflates one row per question, in server order, and shows the stored answer whose Name
        /// matches. Each row's button opens a dialog seeded with the question's options and with
        /// the answer looked up at click time, so edits made after the row was built are reflected.
        /// </summary>
        private void DisplayQuestions(CustomDemographicsResponse resp)
        {
            _demographicQuestions = resp.Questions;
            _demographicAnswers = resp.Answers;
            foreach (var question in resp.Questions)
            {
                View view = this.LayoutInflater.Inflate(Resource.Layout.Demographics_question, _questionsLayout, false);
                view.FindViewById<TextView>(Resource.Id.question).Text = question.DisplayName;

                //Get Answer for this question
                DemographicAnswer ans;
                // The match is an exact, case-sensitive comparison on Name; a question with no
                // match shows as not answered.
                ans = _demographicAnswers.Find(x => x.Name.Equals(question.Name));

                // set answer without overriding answers from demographicAnswers list
                SetQuestionAnswer(view, ans, initialization: true);

                Button buttonEditQuestion = (Button)view.FindViewById(Resource.Id.demographics_value);
                buttonEditQuestion.Tag = (Java.Lang.Object) question.Name;
                buttonEditQuestion.Click += delegate
                {
                    DemograhicQuestionDialogFragment dialog = DemograhicQuestionDialogFragment.newInstance();
                    dialog._demographicAnswers = question.Values;
                    dialog._selectedAnswer = this._demographicAnswers.Find(x => x.Name.Equals(question.Name));

                    // With no stored answer the dialog gets an empty answer named for this
                    // question, so it never receives null.
                    if (dialog._selectedAnswer == null)
                    {
                        dialog._selectedAnswer = new DemographicAnswer();
                        dialog._selectedAnswer.Name = question.Name;
                        dialog._selectedAnswer.ValueAsList = new List<string>();
                    }
                    // Only the type string "MultiSelect" allows several values; every other type
                    // is single choice.
                    dialog._multiSelect = question.Type.Equals("MultiSelect");
                    dialog._dialogTitle = question.DisplayName;
                    dialog.Show(SupportFragmentManager, "DemograhicQuestionDialogFragment");
                    // Each change updates this row at once. For "OptionList" questions a pick also
                    // closes the dialog; other types stay open until Close.
                    dialog.AnswerChanged += delegate (object sender, DemographicAnswer e) {
                        if(question.Type == "OptionList")
                            dialog.Dismiss();
                        SetQuestionAnswer(view, e);
                    };
                };
                _questionsLayout.AddView(view);
            }
        }
        /// <summary>
        /// Renders an answer on a row's button and, outside initialization, records it in
        /// _demographicAnswers. During initialization the list already holds the server's answers,
        /// so nothing is removed or added. Example: changing a question from ["A"] to ["A","B"]
        /// removes the old entry and adds a new one whose ValueAsList is a copy, so later changes
        /// to the dialog's object do not alter the saved list. Clearing to [] removes the entry and
        /// shows the placeholder.
        /// </summary>
        private void SetQuestionAnswer(View view, DemographicAnswer answer, bool initialization = false)
        {
            if (!initialization && answer is not null)
            {
                _demographicAnswers.RemoveAll(x => x.Name.Equals(answer.Name));
            }
            // An answer with no values is handled the same as a missing one.
            if (answer is not null && answer.ValueAsList.Count() > 0)
            {
                //Set text of the button with the joined answers
                view.FindViewById<Button>(Resource.Id.demographics_value).Text = string.Join(", ", answer.ValueAsList.ToArray());
                view.FindViewById<Button>(Resource.Id.demographics_value).SetTextColor(Color.Black);
                view.FindViewById<Button>(Resource.Id.demographics_value).SetTypeface(null, TypefaceStyle.Normal);
                if(!initialization && answer.ValueAsList.Count > 0)
                    _demographicAnswers.Add(new DemographicAnswer { Name = answer.Name, ValueAsList = new List<string>(answer.ValueAsList) });
            }
            else
            {
                // Gray italic placeholder marks an unanswered question.
                view.FindViewById<Button>(Resource.Id.demographics_value).Text = Localize.PlaceholderNotAnswered.t(this);
                view.FindViewById<Button>(Resource.Id.demographics_value).SetTextColor(Color.Gray);
                view.FindViewById<Button>(Resource.Id.demographics_value).SetTypeface(null, TypefaceStyle.Italic);
            }
        }
        /// <summary>
        /// Forwards the patient context to MedicalInfoActivity. Only when the medical profile flag
        /// is set is it started for a result, so OnActivityResult can relay the outcome; otherwise
        /// it is started without a result and this activity stays on the back stack.
        /// </summary>
        private void OpenMedicalInfo()
        {
            try
            {
                Logger.Instance.Info("Medical info clicked");
                Intent medicalInfo = new Intent(this.ApplicationContext, typeof(MedicalInfoActivity));
                medicalInfo.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, _wizardMode);
                medicalInfo.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, _patientIdEncrypted);
                medicalInfo.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, _isDependent);
                medicalInfo.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);
                if (_checkUpdateMedicalProfile)
                {
                    medicalInfo.PutExtra(ApplicationSession.EXTRA_UPDATE_MEDICAL_PROFILE_FROM_EVISIT_PATIENT_WIZARD, _checkUpdateMedicalProfile);
                    medicalInfo.PutExtra(ApplicationSession.EXTRA_IS_CHILD, _isChild);
                    StartActivityForResult(medicalInfo, WIZARD_MODE_UPDATE_PROFILE);
                }
                else
                {
                    StartActivity(medicalInfo);
                }
            }
            catch (Exception ex)
            {
                // A failure to start the activity is logged and swallowed, and the user stays on
                // this screen.
                Logger.Instance.Error(ex, "Open medical info failed");
            }
        }
        /// <summary>
        /// Returns false and shows one alert at the first question with no stored answer; the break
        /// stops a second alert from stacking. An answer cleared to no values was removed from the
        /// list, so it counts as missing. With zero questions it returns true.
        /// </summary>
        private bool ValidateInputFields()
        {
            bool isInputValid = true;
            foreach (var item in _demographicQuestions)
            {
                DemographicAnswer ans;
                ans = _demographicAnswers.Find(x => x.Name.Equals(item.Name));
                if (ans == null)
                {
                    Alert alert = new Alert(this,
                        this.Resources.GetString(Resource.String.MessageAlert_MissingInformation),
                        this.Resources.GetString(Resource.String.WarningPatientDemographicInformationNotEntered));
                    alert.SetPositiveButton(this.Resources.GetString(Resource.String.Continue), null);
                    alert.Show();
                    isInputValid = false;
                    break;
                }
                else
                {
                    isInputValid = true;
                }
            }
            return isInputValid;
        }
        /// <summary>
        /// Returns true whenever no exception is thrown, including when validation fails or the
        /// server rejects the update; only an exception gives false. The using block disposes the
        /// progress view after the awaited call, whatever the response.
        /// </summary>
        private async Task<bool> UpdatePatientDemographics()
        {
            try
            {
                if(ValidateInputFields()) { 
                    using (ProgressView progressView = new ProgressView(this, Resources.GetString(Resource.String.MessageUpdatingDemographicForm)))
                    {
                        var response = await new PatientDetails().UpdateCustomDemographics(_patientIdEncrypted,_demographicAnswers);
                        if (response.Successful)
                        {
                            Logger.Instance.Info("Updated demographic info successful");
                            // Outside wizard mode a successful save leaves the user on this
                            // screen.
                            if (_wizardMode)
                            {
                                OpenMedicalInfo();
                            }
                        }
                        else
                        {
                            // A rejected update is only logged; the answers stay in place for
                            // another try.
                            Logger.Instance.Info("Updated demographic info failed");
                        }
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error(e,"Update patient demographics failed");
                return false;
            }
        }
    }
}
