/*
 * Lets the user choose and answer two or three security questions, either as a registration step
 * or from account settings, and sends them to the server. On a fresh start, OnResume finds the
 * question catalogue empty and calls GetSecurityQuestions, which loads the catalogue along with
 * the user's saved questions and answers, fills the slots by position, and hides the third block
 * unless three were saved. Each question button opens a picker activity with the catalogue as
 * JSON, and OnActivityResult writes the chosen id back into the matching _questionN and
 * _userQuestionN pair. TryEnableSubmit re-runs on every keystroke and after SetSecurityQuestions,
 * so Save is enabled only when every chosen question has a non-blank answer. OnSaveClicked
 * validates the fields, sends the list, and either shows a registration-complete alert that leads
 * home or simply finishes. The fields survive recreation by being serialised to JSON in the
 * instance-state bundle.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Android.UIUtilities;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
    public class RegistrationSecurityQuestionsActivity : BaseActivity
    {
        /// <summary>
        /// Each request code is both the question number sent to the picker and the request code of
        /// StartActivityForResult, so OnActivityResult uses it to pick which of the three slots to
        /// update.
        /// </summary>
        private readonly int REQUEST_CODE_QUESTION1 = 1;
        private readonly int REQUEST_CODE_QUESTION2 = 2;
        private readonly int REQUEST_CODE_QUESTION3 = 3;

        /// <summary>
        /// Catalogue of every question the picker can offer. An empty list means it has not been
        /// loaded yet, which makes OnResume fetch from the server instead of only redrawing.
        /// </summary>
        private List<SecurityQuestion> _allQuestions = new List<SecurityQuestion>();

        private Button _btnSave;

        private EditText _txtQuestion1Response;
        private EditTextUtil _txtQuestion1ResponseUtil;
        private EditText _txtQuestion2Response;
        private EditTextUtil _txtQuestion2ResponseUtil;
        private EditText _txtQuestion3Response;
        private EditTextUtil _txtQuestion3ResponseUtil;

        private Button _btnQuestion1;
        private Button _btnQuestion2;
        private Button _btnQuestion3;

        /// <summary>
        /// True when launched from the registration flow. It sets the title, the navigation after
        /// saving, and whether back opens LoginActivity.
        /// </summary>
        private bool _registration;
        /// <summary>
        /// Passed through to UIHelper.NavigateToHome after a registration save, and also picks
        /// which completion message is shown.
        /// </summary>
        private string _scheduledVisitId;

        /// <summary>
        /// Catalogue entries used for the button text. Null means no question is chosen for that
        /// slot, which disables its answer box; for slots 1 and 2 it also keeps Save disabled and
        /// fails validation.
        /// </summary>
        private SecurityQuestion _question1;
        private SecurityQuestion _question2;
        private SecurityQuestion _question3;

        /// <summary>
        /// Records sent to the server. They keep the server's UserSecurityQuestionId, so a changed
        /// choice updates the existing record. QuestionAnswer is copied from the text box only when
        /// Save is pressed.
        /// </summary>
        private UserSecurityQuestion _userQuestion1;
        private UserSecurityQuestion _userQuestion2;
        private UserSecurityQuestion _userQuestion3;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {

                base.OnCreate(bundle);

                Logger.Instance.Info("Registration security questions activity launched");

                SetContentView(Resource.Layout.registration_security_questions_page);

                Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
                this.SetSupportActionBar(toolbar);
                this.SupportActionBar.SetDisplayShowHomeEnabled(true);
                this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // Missing extras default to false and null, so a launch without them behaves as
                // the account-settings path with no visit id.
                _registration = Intent.GetBooleanExtra(ApplicationSession.EXTRA_REGISTRATION_SECURITY_QUESTIONS, false);
                _scheduledVisitId = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);
                if (_registration)
                {
                    SupportActionBar.SetTitle(Resource.String.title_security_questions);
                }
                else
                {
                    SupportActionBar.SetTitle(Resource.String.title_my_account);
                }

                BuildFields();

                _btnSave = FindViewById<Button>(Resource.Id.btnSave);
                // The async lambda is fire-and-forget; OnSaveClicked catches its own exceptions,
                // so none reach the event.
                _btnSave.Click += async (sender, e) => await OnSaveClicked();
            }
            catch (Exception ex)
            {
                // A failure anywhere in setup, including a missing view, sends the user to the
                // error page.
                Logger.Instance.Error(ex, "Failed to load registration security question activity");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            try
            {
                // Keys "1" to "9" must match those read back in OnRestoreInstanceState. A null
                // question is written as JSON null and comes back as null.
                outState.PutBoolean("1", _registration);
                outState.PutString("2", JsonConvert.SerializeObject(_allQuestions));
                outState.PutString("3", JsonConvert.SerializeObject(_question1));
                outState.PutString("4", JsonConvert.SerializeObject(_question2));
                outState.PutString("5", JsonConvert.SerializeObject(_question3));
                outState.PutString("6", JsonConvert.SerializeObject(_userQuestion1));
                outState.PutString("7", JsonConvert.SerializeObject(_userQuestion2));
                outState.PutString("8", JsonConvert.SerializeObject(_userQuestion3));
                outState.PutString("9", _scheduledVisitId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "RegistrationSecurityQuestionsActivity:OnSaveInstanceState - Error saving security questions.");
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            try
            {
                // Android calls this only on recreation, after OnStart and before OnResume.
                // Restoring a non-empty _allQuestions therefore makes OnResume redraw from the
                // restored state and skip the server fetch. If deserialising throws, the error is
                // only logged, and any fields after the failing key keep their current values.
                _registration = savedInstanceState.GetBoolean("1");
                _allQuestions = JsonConvert.DeserializeObject<List<SecurityQuestion>>(savedInstanceState.GetString("2"));
                _question1 = JsonConvert.DeserializeObject<SecurityQuestion>(savedInstanceState.GetString("3"));
                _question2 = JsonConvert.DeserializeObject<SecurityQuestion>(savedInstanceState.GetString("4"));
                _question3 = JsonConvert.DeserializeObject<SecurityQuestion>(savedInstanceState.GetString("5"));
                _userQuestion1 = JsonConvert.DeserializeObject<UserSecurityQuestion>(savedInstanceState.GetString("6"));
                _userQuestion2 = JsonConvert.DeserializeObject<UserSecurityQuestion>(savedInstanceState.GetString("7"));
                _userQuestion3 = JsonConvert.DeserializeObject<UserSecurityQuestion>(savedInstanceState.GetString("8"));
                _scheduledVisitId = savedInstanceState.GetString("9");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "RegistrationSecurityQuestionsActivity:OnRestoreInstanceState - Error restoring security questions.");
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnResume()
        {
            try
            {

                base.OnResume();

                // On the first start the catalogue is empty, so the server is queried. Returning
                // from the picker, the list is already filled and OnActivityResult has already
                // run, so SetSecurityQuestions just shows the new choice.
                if (_allQuestions == null || _allQuestions.Count == 0)
                {
                    // The lambda is not awaited by OnResume. GetSecurityQuestions catches its own
                    // exceptions, so the try around this call does not see errors from the fetch.
                    RunOnUiThread(async () => { await GetSecurityQuestions(); });
                }
                else
                {
                    SetSecurityQuestions();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume registration security questions failed");
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            Logger.Instance.Debug("RegistrationSecurityQuestionsActivity-OnActivityResult: {0} - {1}", requestCode, resultCode);

            try
            {
                // Cancelled or other results are ignored, so the slot keeps its previous choice.
                if (resultCode == Result.Ok)
                {
                    // -1 is returned when the extra is absent. When the id matches no catalogue
                    // entry, Find returns null and the slot then counts as unchosen in
                    // SetSecurityQuestions, TryEnableSubmit and ValidateFields.
                    long selectedQuestionId = data.GetLongExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_SELECTED_ID, -1);
                    if (requestCode == REQUEST_CODE_QUESTION1)
                    {
                        _question1 = _allQuestions.Find(q => q.QuestionId == selectedQuestionId);
                        // The existing record is reused, so its UserSecurityQuestionId from the
                        // server is kept and only the question changes. A new record is made only
                        // when the slot was empty.
                        if (_userQuestion1 == null)
                        {
                            _userQuestion1 = new UserSecurityQuestion { QuestionId = selectedQuestionId };
                        }
                        else
                        {
                            _userQuestion1.QuestionId = selectedQuestionId;
                        }
                        // Focus moves to the matching answer box, and the soft keyboard is forced
                        // visible below so the answer can be typed straight away.
                        _txtQuestion1Response.RequestFocus();
                    }
                    else if (requestCode == REQUEST_CODE_QUESTION2)
                    {
                        _question2 = _allQuestions.Find(q => q.QuestionId == selectedQuestionId);
                        if (_userQuestion2 == null)
                        {
                            _userQuestion2 = new UserSecurityQuestion { QuestionId = selectedQuestionId };
                        }
                        else
                        {
                            _userQuestion2.QuestionId = selectedQuestionId;
                        }
                        _txtQuestion2Response.RequestFocus();
                    }
                    else if (requestCode == REQUEST_CODE_QUESTION3)
                    {
                        _question3 = _allQuestions.Find(q => q.QuestionId == selectedQuestionId);
                        if (_userQuestion3 == null)
                        {
                            _userQuestion3 = new UserSecurityQuestion { QuestionId = selectedQuestionId };
                        }
                        else
                        {
                            _userQuestion3.QuestionId = selectedQuestionId;
                        }
                        _txtQuestion3Response.RequestFocus();
                    }

                    Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception processing activity result from select security question activity");
            }
        }

        /// <summary>
        /// Each answer box is wrapped in an EditTextUtil with its label and validation TextView,
        /// which ValidateFields uses to show per-field errors. All three boxes share one
        /// TextChanged handler.
        /// </summary>
        private void BuildFields()
        {
            try
            {

                TextView questionLabel1 = FindViewById<TextView>(Resource.Id.question_1_label);
                _txtQuestion1Response = FindViewById<EditText>(Resource.Id.question_1_response);
                TextView question1ResponseValidationTitle = FindViewById<TextView>(Resource.Id.question_field_text_validation_1);
                _txtQuestion1ResponseUtil = new EditTextUtil(_txtQuestion1Response, questionLabel1, question1ResponseValidationTitle);
                _txtQuestion1Response.TextChanged += OnQuestionTextChanged;

                TextView questionLabel2 = FindViewById<TextView>(Resource.Id.question_2_label);
                _txtQuestion2Response = FindViewById<EditText>(Resource.Id.question_2_response);
                TextView question2ResponseValidationTitle = FindViewById<TextView>(Resource.Id.question_field_text_validation_2);
                _txtQuestion2ResponseUtil = new EditTextUtil(_txtQuestion2Response, questionLabel2, question2ResponseValidationTitle);
                _txtQuestion2Response.TextChanged += OnQuestionTextChanged;

                TextView questionLabel3 = FindViewById<TextView>(Resource.Id.question_3_label);
                _txtQuestion3Response = FindViewById<EditText>(Resource.Id.question_3_response);
                TextView question3ResponseValidationTitle = FindViewById<TextView>(Resource.Id.question_field_text_validation_3);
                _txtQuestion3ResponseUtil = new EditTextUtil(_txtQuestion3Response, questionLabel3, question3ResponseValidationTitle);
                _txtQuestion3Response.TextChanged += OnQuestionTextChanged;

                _btnQuestion1 = FindViewById<Button>(Resource.Id.btnQuestion1);
                _btnQuestion1.Click += OnQuestion1Clicked;

                _btnQuestion2 = FindViewById<Button>(Resource.Id.btnQuestion2);
                _btnQuestion2.Click += OnQuestion2Clicked;

                _btnQuestion3 = FindViewById<Button>(Resource.Id.btnQuestion3);
                _btnQuestion3.Click += OnQuestion3Clicked;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Build fields failed");
            }
        }

        private void OnQuestionTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Returns quietly when the boxes have not been assigned yet. Otherwise any
                // keystroke in any box recomputes the Save button state.
                if (_txtQuestion1Response == null || _txtQuestion2Response == null)
                {
                    return;
                }

                TryEnableSubmit();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Question text change failed");
            }
        }

        /// <summary>
        /// The same number goes out as the question-number extra and as the request code, so the
        /// result returns to OnActivityResult with that slot's code. The whole catalogue is passed
        /// as JSON for the picker to list.
        /// </summary>
        private void StartSelectQuestionActivityForQuestion(int question)
        {
            try
            {
                Intent intent = new Intent(ApplicationContext, typeof(SelectSecurityQuestionActivity));
                intent.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_NUMBER, question);
                string questionListJson = JsonConvert.SerializeObject(_allQuestions);
                intent.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST, questionListJson);
                StartActivityForResult(intent, question);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Question click failed");
            }
        }

        private void OnQuestion3Clicked(object sender, EventArgs e)
        {
            StartSelectQuestionActivityForQuestion(REQUEST_CODE_QUESTION3);
        }

        private void OnQuestion2Clicked(object sender, EventArgs e)
        {
            StartSelectQuestionActivityForQuestion(REQUEST_CODE_QUESTION2);
        }

        private void OnQuestion1Clicked(object sender, EventArgs e)
        {
            StartSelectQuestionActivityForQuestion(REQUEST_CODE_QUESTION1);
        }

        private async Task GetSecurityQuestions()
        {
            try
            {
                string progressTitle = GetString(Resource.String.progress_title);
                string progressMessage = GetString(Resource.String.progress_getting_users_security_questions);

                GetUserSecurityQuestionsResponse resp;
                // The progress view is disposed as soon as the await completes, before any field
                // is filled or an alert is shown.
                using (new ProgressView(this, progressTitle, progressMessage))
                {
                    resp = await UserAccount.GetUserSecurityQuestions();
                }

                if (resp.Successful)
                {
                    // AddRange appends. OnResume calls this only while the list is empty, so the
                    // catalogue is not duplicated.
                    _allQuestions.AddRange(resp.SecurityQuestions);

                    // Saved questions are mapped by position: index 0 to slot 1, index 1 to slot
                    // 2, index 2 to slot 3. For example, with two saved questions, slots 1 and 2
                    // are filled, the third block is hidden and _question3 stays null, so a third
                    // answer is neither required nor sent.
                    if (resp.UserSecurityQuestions.Count >= 1)
                    {
                        _userQuestion1 = new UserSecurityQuestion
                        {
                            QuestionId = resp.UserSecurityQuestions[0].QuestionId,
                            QuestionAnswer = resp.UserSecurityQuestions[0].QuestionAnswer,
                            UserSecurityQuestionId = resp.UserSecurityQuestions[0].UserSecurityQuestionId
                        };

                        // Null if the saved question id is not in the catalogue, which leaves slot
                        // 1 looking unchosen.
                        _question1 = resp.SecurityQuestions.Find(q => q.QuestionId == resp.UserSecurityQuestions[0].QuestionId);
                        // Setting Text fires TextChanged, which runs TryEnableSubmit.
                        // SetSecurityQuestions below gives the final button state.
                        _txtQuestion1Response.Text = resp.UserSecurityQuestions[0].QuestionAnswer;
                    }

                    if (resp.UserSecurityQuestions.Count >= 2)
                    {
                        _userQuestion2 = new UserSecurityQuestion
                        {
                            QuestionId = resp.UserSecurityQuestions[1].QuestionId,
                            QuestionAnswer = resp.UserSecurityQuestions[1].QuestionAnswer,
                            UserSecurityQuestionId = resp.UserSecurityQuestions[1].UserSecurityQuestionId
                        };

                        _question2 = resp.SecurityQuestions.Find(q => q.QuestionId == resp.UserSecurityQuestions[1].QuestionId);
                        _txtQuestion2Response.Text = resp.UserSecurityQuestions[1].QuestionAnswer;
                    }

                    if (resp.UserSecurityQuestions.Count >= 3)
                    {
                        // The third block is shown only when the user already has three saved
                        // questions. Otherwise it is hidden below, so no third question can be
                        // picked from this screen.
                        FindViewById<LinearLayout>(Resource.Id.questionLayout3).Visibility = ViewStates.Visible;

                        _userQuestion3 = new UserSecurityQuestion
                        {
                            QuestionId = resp.UserSecurityQuestions[2].QuestionId,
                            QuestionAnswer = resp.UserSecurityQuestions[2].QuestionAnswer,
                            UserSecurityQuestionId = resp.UserSecurityQuestions[2].UserSecurityQuestionId
                        };

                        _question3 = resp.SecurityQuestions.Find(q => q.QuestionId == resp.UserSecurityQuestions[2].QuestionId);
                        _txtQuestion3Response.Text = resp.UserSecurityQuestions[2].QuestionAnswer;
                    }
                    else
                    {
                        FindViewById<LinearLayout>(Resource.Id.questionLayout3).Visibility = ViewStates.Gone;
                    }

                    SetSecurityQuestions();
                }
                else
                {
                    // On a server failure the error is shown and the activity closes once the
                    // alert is dismissed.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_message_default_title, resp.Messages, () =>
                    {
                        Finish();
                    });
                }
            }
            catch (Exception ex)
            {
                // After an exception the screen stays up with no questions chosen, so Save stays
                // disabled.
                Logger.Instance.Error(ex, "Exception getting security questions.");
            }
        }

        private async Task OnSaveClicked()
        {
            try
            {
                // Returns without saving. ValidateFields has already shown the messages for any
                // failing box.
                if (!ValidateFields())
                {
                    return;
                }

                string progressTitle = GetString(Resource.String.progress_title);
                string progressMessage = GetString(Resource.String.progress_saving_information);

                List<UserSecurityQuestion> userQuestions = new List<UserSecurityQuestion>();
                // This dereference relies on ValidateFields having required _question1 and
                // _question2. Every path shown that sets those also sets _userQuestion1 and
                // _userQuestion2, including the restore path.
                _userQuestion1.QuestionAnswer = _txtQuestion1Response.Text;
                _userQuestion2.QuestionAnswer = _txtQuestion2Response.Text;
                userQuestions.Add(_userQuestion1);
                userQuestions.Add(_userQuestion2);

                // A third answer is sent whenever a third record exists, either loaded from the
                // server or created by a pick.
                if (_userQuestion3 != null)
                {
                    _userQuestion3.QuestionAnswer = _txtQuestion3Response.Text;
                    userQuestions.Add(_userQuestion3);
                }

                ServiceResponse resp;
                using (new ProgressView(this, progressTitle, progressMessage))
                {
                    resp = await new UserAccount().UpdateSecurityQuestions(userQuestions);
                }

                if (resp.Successful)
                {
                    // During registration, both branches navigate home and finish. They differ
                    // only in the message, which has start-link wording when a visit id is
                    // present. Outside registration, the activity just finishes.
                    if (_registration)
                    {
                        if (_scheduledVisitId != null)
                        {
                            MessageAlert.ShowAlertOk(this, Localize.AlertTitleRegistrationComplete.t(this), Localize.TextRegistrationCompleteStartLink.t(this), () =>
                            {
                                UIHelper.NavigateToHome(this, _scheduledVisitId, null);
                                Finish();
                            });
                        }
                        else
                        {
                            MessageAlert.ShowAlertOk(this, Localize.AlertTitleRegistrationComplete.t(this), Localize.TextRegistrationComplete.t(this), () =>
                            {
                                UIHelper.NavigateToHome(this, _scheduledVisitId, null);
                                Finish();
                            });
                        }
                    }
                    else
                    {
                        Finish();
                    }
                }
                else
                {
                    // On failure the screen stays open with the entered answers, so the user can
                    // retry.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_message_default_title, resp.Messages);
                }
            }
            catch (Exception ex)
            {
                // Any exception during saving, including from the server call, is reported to the
                // user as an expired session.
                Logger.Instance.Error(ex, "Failed to save registration information");
                MessageAlert.ShowAlertOk(this, "", GetString(Resource.String.error_expired_session));
            }
        }

        /// <summary>
        /// Runs every check without returning early, so each failing box shows its own message at
        /// once. A missing question choice makes the result false without showing a message.
        /// </summary>
        private bool ValidateFields()
        {
            try
            {
                bool allSuccessful = true;

                if (_question1 == null || _question2 == null)
                {
                    allSuccessful = false;
                }

                // DisplayValidation shows or clears the message and returns whether the answer
                // passed.
                ValidationContainer questionValidation1 = Registration.ValidateSecurityAnswer(_txtQuestion1Response.Text);
                if (!_txtQuestion1ResponseUtil.DisplayValidation(questionValidation1))
                {
                    allSuccessful = false;
                }

                ValidationContainer questionValidation2 = Registration.ValidateSecurityAnswer(_txtQuestion2Response.Text);
                if (!_txtQuestion2ResponseUtil.DisplayValidation(questionValidation2))
                {
                    allSuccessful = false;
                }

                // The third answer is validated only when a third question is chosen, matching the
                // rule in TryEnableSubmit.
                if (_question3 != null)
                {
                    ValidationContainer questionValidation3 = Registration.ValidateSecurityAnswer(_txtQuestion3Response.Text);
                    if (!_txtQuestion3ResponseUtil.DisplayValidation(questionValidation3))
                    {
                        allSuccessful = false;
                    }
                }

                return allSuccessful;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

        /// <summary>
        /// Enables an answer box only once its question is chosen. When a slot is null its button
        /// text is left unchanged. Ends by recomputing the Save state.
        /// </summary>
        private void SetSecurityQuestions()
        {
            try
            {
                if (_question1 != null)
                {
                    _btnQuestion1.Text = _question1.Question;
                    _txtQuestion1Response.Enabled = true;
                }
                else
                {
                    _txtQuestion1Response.Enabled = false;
                }

                if (_question2 != null)
                {
                    _btnQuestion2.Text = _question2.Question;
                    _txtQuestion2Response.Enabled = true;
                }
                else
                {
                    _txtQuestion2Response.Enabled = false;
                }

                if (_question3 != null)
                {
                    _btnQuestion3.Text = _question3.Question;
                    _txtQuestion3Response.Enabled = true;
                }
                else
                {
                    _txtQuestion3Response.Enabled = false;
                }

                TryEnableSubmit();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Set security questions failed");
            }
        }

        private void TryEnableSubmit()
        {
            try
            {
                // Disabled first, so every early return below leaves Save off. For example, with
                // questions 1 and 2 chosen and answers "blue" and "  ", the whitespace-only second
                // answer returns early and Save stays disabled.
                _btnSave.Enabled = false;
                if (_question1 == null || _question2 == null) // No question? Don't enable
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtQuestion1Response.Text)) // No response answer? Don't enable
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtQuestion2Response.Text)) // No response answer? Don't enable
                {
                    return;
                }

                // A third answer is required only when a third question is chosen.
                if (_question3 != null)
                {
                    if (string.IsNullOrWhiteSpace(_txtQuestion3Response.Text)) // No response answer? Don't enable
                    {
                        return;
                    }
                }

                _btnSave.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Try enable submit failed");
            }
        }

        protected override void GoBackRequested()
        {
            try
            {
                // During registration, leaving this screen returns the user to login. Both paths
                // then finish this activity.
                if (_registration)
                {
                    StartActivity(typeof(LoginActivity));
                }

                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Go back request failed");
            }
        }

        public override void OnBackPressed()
        {
            // Sends the system back button through the same logic as GoBackRequested.
            GoBackRequested();
        }
    }
}
