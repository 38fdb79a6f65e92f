/*
 * Collects a security-question answer and a new password, checks them on the device, and submits a
 * password reset for the user identified by the encrypted id and reset token passed in the
 * launching intent. OnCreate reads the intent extras, builds the spinner's question list from a
 * JSON list with a placeholder entry at index 0, and wires the button. OnListItemSelected keeps
 * _selectedQuestion in step with the spinner. OnResetPasswordClicked runs ValidateFields, calls
 * the reset service on a thread-pool thread, then returns to the UI thread to stop the progress
 * view and either close the screen or show the server's messages.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Mobile.Android
{
  /// <summary>
  /// Portrait only and not exported, so other apps cannot start this screen directly.
  /// </summary>
  [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
  public class ForgotPasswordActivity : BaseActivity
  {
    //FIELDS
    private Spinner _challengeQuestions;
    private EditText _challengeAnswer;
    private EditText _newPassword;
    private EditText _newPasswordConfirm;
    private Button _resetPasswordButton;

    /// <summary>
    /// Both values are read from the launching intent in OnCreate and passed unchanged to the reset
    /// call; a missing extra arrives there as null.
    /// </summary>
    private string _encryptedUserId;
    private string _passwordResetToken;

    /// <summary>
    /// Kept index-aligned with _questions: the spinner shows these strings, and a selected position
    /// indexes _questions directly, so both lists must always be appended together.
    /// </summary>
    private List<string> _questionStrings = new List<string>();
    private List<SecurityQuestion> _questions = new List<SecurityQuestion>();
    /// <summary>
    /// Starts as the placeholder with QuestionId -1, which ValidateFields treats as no choice made.
    /// </summary>
    private SecurityQuestion _selectedQuestion;

    //PROTECTED METHODS
    protected override void OnCreate(Bundle bundle)
    {
      base.OnCreate(bundle);

      SetContentView(Resource.Layout.forgot_password);

      //Toolbar will now take on default Action Bar characteristics
      AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
      SetSupportActionBar(toolbar);
      SupportActionBar.SetTitle(Resource.String.forgot_username_password_activity_title);
      SupportActionBar.SetDisplayShowHomeEnabled(true);
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);

      _challengeQuestions = FindViewById<Spinner>(Resource.Id.challenge_questions);
      _challengeAnswer = FindViewById<EditText>(Resource.Id.challenge_answer);
      _newPassword = FindViewById<EditText>(Resource.Id.new_password);
      _newPasswordConfirm = FindViewById<EditText>(Resource.Id.new_password_confirm);
      _resetPasswordButton = FindViewById<Button>(Resource.Id.btn_reset_password);

      _resetPasswordButton.Click += (_, __) => { OnResetPasswordClicked(); };

      _encryptedUserId = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
      _passwordResetToken = Intent.GetStringExtra(ApplicationSession.EXTRA_PASSWORD_RESET_TOKEN);

      var questionsEncoded = Intent.GetStringExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST);

      var selectAQuestion = new SecurityQuestion()
      {
        QuestionId = -1,
        Question = Resources.GetString(Resource.String.forgot_username_password_activity_select_a_question_text)
      };

      // The placeholder goes first so spinner position 0 is the prompt; with two server questions,
      // positions 1 and 2 map to _questions[1] and _questions[2].
      _questions.Insert(0, selectAQuestion);
      _selectedQuestion = selectAQuestion;
      _questionStrings.Add(selectAQuestion.Question);

      // With a missing or empty extra the spinner holds only the placeholder, so the question
      // check in ValidateFields can never pass.
      if (!string.IsNullOrEmpty(questionsEncoded))
      {
        var questions = JsonConvert.DeserializeObject<List<SecurityQuestion>>(questionsEncoded);
        foreach (var question in questions)
        {
          _questions.Add(question);
          _questionStrings.Add(question.Question);
        }
      }

      _challengeQuestions.Adapter = new SpinnerMultilineAdapter(this, _questionStrings);

      _challengeQuestions.ItemSelected += OnListItemSelected;
    }

    protected override void OnResume()
    {
      base.OnResume();
    }

    private void OnListItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
    {
      // Clears the error marker that ValidateFields may have left on the spinner's visible row,
      // then maps the position to its question; any exception is only logged and the previous
      // selection stays.
      try
      {
        ((TextView)_challengeQuestions.SelectedView).Error = null;
        _selectedQuestion = _questions[e.Position];
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex, "Unable to handle security question selection.");
      }
    }

    private bool ValidateFields()
    {
      // Every check runs even after an earlier one fails, so each invalid field gets its own error
      // marker in one pass.
      bool valid = true;
      // An empty error string marks the spinner row without showing a message.
      if (_selectedQuestion.QuestionId == -1)
      {
        ((TextView)_challengeQuestions.SelectedView).Error = "";
        valid = false;
      }
      if (string.IsNullOrEmpty(_challengeAnswer.Text))
      {
        _challengeAnswer.Error = Resources.GetString(Resource.String.forgot_username_password_activity_challenge_answer_error);
        valid = false;
      }

      // Strength and confirmation checks run only when a password was entered; from each result
      // only the first error message is shown, turned into display text by CodeMessageManager.
      if (string.IsNullOrEmpty(_newPassword.Text))
      {
        _newPassword.Error = Resources.GetString(Resource.String.reg_field_password_blank_notification);
        valid = false;
      }
      else
      {
        var codeMessageManager = new Mobile.Android.UIUtilities.CodeMessageManager();

        var validatePasswordStrength = Mobile.BLL.Common.BusinessObjects.UserAccount.ValidatePasswordStrength(_newPassword.Text);

        if (validatePasswordStrength.HasErrors())
        {
            _newPassword.Error = codeMessageManager.GetDisplayText(validatePasswordStrength.GetErrorMessages()[0].Message);
            valid = false;
        }

        // The confirmation text is passed first and the new password second.
        ValidationContainer validateConfirmPassword = Mobile.BLL.Common.BusinessObjects.UserAccount.ValidateConfirmPassword(_newPasswordConfirm.Text, _newPassword.Text);
        if (validateConfirmPassword.HasErrors())
        {
            _newPasswordConfirm.Error = codeMessageManager.GetDisplayText(validateConfirmPassword.GetErrorMessages()[0].Message);
            valid = false;
        }
      }

      return valid;
    }

    private void OnResetPasswordClicked()
    {
      UIHelper.HideSoftKeyboard(this);

      // Nothing is sent and no progress view is shown if any field fails.
      if (!ValidateFields())
        return;

      var progressIndicator = new ProgressView(this, GetString(Resource.String.forgot_username_password_activity_reset_password_progress), Localize.TextPleaseWait.t(this));

      try
      {
        // The service call runs off the UI thread; its result is handled inside RunOnUiThread
        // because the toast, alert and Finish must run on the UI thread.
        System.Threading.ThreadPool.QueueUserWorkItem(async (o) =>
          {
            var response = await Mobile.BLL.Common.BusinessObjects.UserAccount.ResetPasswordNewPassword(_encryptedUserId, _passwordResetToken, (int)_selectedQuestion.QuestionId, _challengeAnswer.Text, _newPassword.Text);
            RunOnUiThread(() =>
              {
                progressIndicator.Stop();

                if (response.Successful)
                {
                  Toast.MakeText(this, Resource.String.forgot_username_password_activity_password_success, ToastLength.Short).Show();
                  // On success the activity closes, returning to whatever screen started it.
                  Finish();
                }
                else
                {
                  // On failure the server's messages are shown and the screen stays open so the
                  // user can retry.
                  MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.forgot_username_password_activity_reset_password_errors, response.Messages);
                }
              });
          });
      }
      catch (Exception exception)
      {
        Logger.Instance.Error(exception, "Failed reset password new password!");
        MessageAlert.ShowAlertOk(this, "", GetString(Resource.String.error_message));
        progressIndicator.Stop();
      }
    }
  }
}
