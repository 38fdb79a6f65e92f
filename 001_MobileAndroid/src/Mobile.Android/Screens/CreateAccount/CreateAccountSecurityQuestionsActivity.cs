/*
 * Collects two security questions and their answers as the last step of account creation, then
 * submits the registration and logs the new user in. The Registration arrives as JSON in the
 * launching intent and already holds the list of offered questions. Each question button opens the
 * selection screen with that list and a request code, and OnActivityResult maps the returned id
 * back to a question object. OnResume then refreshes the button text and answer-box enablement,
 * and both text changes and resumes run TryEnableSubmit to gate the create button. On submit the
 * answers are validated and attached to the registration, the account is created, and the user is
 * logged in, given a bearer token, set up for image loading and sent home.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Analytics;
using Mobile.Android.UIUtilities;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

using Newtonsoft.Json;

namespace Mobile.Android
{
    /// <summary>
    /// Portrait-only and not exported, so only this app can start it, and it is reached from the
    /// user login screen with a serialized registration.
    /// </summary>
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class CreateAccountSecurityQuestionsActivity : BaseActivity
    {
        Button _btnCreateAccount;
        /// <summary>
        /// The view references are assigned in OnCreate and BuildFields and stay null if those
        /// lookups fail before reaching them.
        /// </summary>
        EditText _txtQuestion1Response;
        /// <summary>
        /// Pairs the answer box with its label and error TextView, so ValidateFields can show the
        /// outcome of ValidateSecurityAnswer beside the field.
        /// </summary>
        EditTextUtil _txtQuestion1ResponseUtil;
        EditText _txtQuestion2Response;
        EditTextUtil _txtQuestion2ResponseUtil;
        Button _btnQuestion1;
        Button _btnQuestion2;

        /// <summary>
        /// Deserialized from the intent, it holds the offered questions in
        /// CreateAccountSecurityQuestions and the details from earlier screens. It receives
        /// SecurityQuestionAnswers just before submit.
        /// </summary>
        Registration _registration;
        /// <summary>
        /// Null until a choice comes back from the selection screen. While either is null, the
        /// matching answer box stays disabled and the create button stays off.
        /// </summary>
        CreateAccountSecurityQuestion _question1;
        CreateAccountSecurityQuestion _question2;

        /// <summary>
        /// These values are the request codes for StartActivityForResult and are also sent as the
        /// question number extra. OnActivityResult uses them to decide which slot a returned choice
        /// fills.
        /// </summary>
        readonly int REQUEST_CODE_QUESTION1 = 1;
        readonly int REQUEST_CODE_QUESTION2 = 2;
        
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                //set the view layout resource
                SetContentView(Resource.Layout.create_account_security_questions_layout);

                //set the action bar text and inflate the custom action bar
                AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolBar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetTitle(Resource.String.create_account_title);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                
                //extract the registration information.
                string json = this.Intent.GetStringExtra(ApplicationSession.EXTRA_REGISTRATION);
                // The registration carries the question list used by the selection screen and
                // every field sent on submit, so later steps depend on this deserialization
                // succeeding.
                _registration = JsonConvert.DeserializeObject<Registration>(json);

                //create references to the views
                _btnCreateAccount = FindViewById<Button>(Resource.Id.btnCreateAccount);
                // The handler awaits OnCreateAccountClicked, and that method catches its own
                // exceptions, so errors there show an alert instead of reaching this try block.
                _btnCreateAccount.Click += async delegate { await OnCreateAccountClicked(); };

                //build ui
                this.BuildFields();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load create account security question activity");
                // Any failure during setup, including view lookups and deserialization, sends the
                // user to the error page.
                StartActivity(typeof(ErrorPageActivity));
            }
        }
        
        protected override void OnPause()
        {
            base.OnPause();
        }
        
        protected override void OnStart()
        {
            base.OnStart();
        }
        
        protected override void OnStop()
        {
            base.OnStop();
        }
        
        /// <summary>
        /// Android calls OnActivityResult before OnResume when the selection screen returns, so a
        /// question chosen there is already stored when this refresh runs. On first display both
        /// questions are null and both answer boxes start disabled.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            //it is possible we didn't get an activity result because the API didn't have questions yet
            //so try now.
            this.SetSecurityQuestions();
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
        
        /// <summary>
        /// Handles the selection screen's reply. A canceled result from back or the cancel menu
        /// leaves the current choice for that slot unchanged.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            //We only care if a result code comes back, it would mean the user selectd a security question
            
            base.OnActivityResult(requestCode, resultCode, data);
            
            Logger.Instance.Debug("CreateAccountSecurityQuestionsActivity-OnActivityResult: {0} - {1}", requestCode, resultCode);
            
            try
            {
                if (resultCode == Result.Ok)
                {
                    //get the ID of the selectd security question and set the required field
                    string selectedQuestionId = data.GetStringExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_SELECTED_ID);
                    
                    //find the right question depending on the request code
                    if (requestCode == REQUEST_CODE_QUESTION1) {
                        // Find returns null when no offered question has the returned id, which
                        // leaves the slot empty and keeps submit disabled. For example, a returned
                        // id of "7" sets _question1 to the list entry whose Id is "7".
                        this._question1 = _registration.CreateAccountSecurityQuestions.Find(q => { return q.Id == selectedQuestionId; });
                        // Focus moves to the answer box for the slot just filled, so typing can
                        // begin there.
                        _txtQuestion1Response.RequestFocus();
                    } else if (requestCode == REQUEST_CODE_QUESTION2) {
                        this._question2 = _registration.CreateAccountSecurityQuestions.Find(q => { return q.Id == selectedQuestionId; });
                        _txtQuestion2Response.RequestFocus();
                    }
                    
                    // Asks the window to keep the soft keyboard visible once a question has been
                    // picked.
                    this.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception processing activity result from select security question activity");
            }
        }
        
        /// <summary>
        /// Looks up each answer box with its label and error view, then the two question buttons,
        /// and wires their handlers. It must run after SetContentView. A failure is only logged,
        /// and OnCreate carries on.
        /// </summary>
        void BuildFields()
        {
            try
            {
                TextView txtQuestion1 = this.FindViewById<TextView>(Resource.Id.txtQuestion1);
                _txtQuestion1Response = this.FindViewById<EditText>(Resource.Id.txtQuestion1Response);
                TextView txtQuestion1Error = this.FindViewById<TextView>(Resource.Id.txtQuestion1Error);
                this._txtQuestion1ResponseUtil = new EditTextUtil(_txtQuestion1Response, txtQuestion1, txtQuestion1Error);
                // Both boxes share one handler, which re-evaluates the create button on every text
                // change.
                this._txtQuestion1Response.TextChanged += OnQuestionTextChanged;
                
                TextView txtQuestion2 = this.FindViewById<TextView>(Resource.Id.txtQuestion2);
                _txtQuestion2Response = this.FindViewById<EditText>(Resource.Id.txtQuestion2Response);
                TextView txtQuestion2Error = this.FindViewById<TextView>(Resource.Id.txtQuestion2Error);
                this._txtQuestion2ResponseUtil = new EditTextUtil(_txtQuestion2Response, txtQuestion2, txtQuestion2Error);
                this._txtQuestion2Response.TextChanged += OnQuestionTextChanged;
                
                _btnQuestion1 = this.FindViewById<Button>(Resource.Id.btnSecurityQuestion1);
                _btnQuestion1.Click += OnQuestion1Clicked;
                
                _btnQuestion2 = this.FindViewById<Button>(Resource.Id.btnSecurityQuestion2);
                _btnQuestion2.Click += OnQuestion2Clicked;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Build fields failed");
            }
        }

        /// <summary>
        /// Skips the check until both answer boxes are assigned, because TryEnableSubmit reads the
        /// text of both.
        /// </summary>
        void OnQuestionTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (this._txtQuestion1Response == null || this._txtQuestion2Response == null)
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
        /// Opens the selection screen for one slot. The question number is also the request code,
        /// so 1 or 2 comes back to OnActivityResult. The full question list travels as JSON, so the
        /// selection screen needs no service call.
        /// </summary>
        void StartSelectQuestionActivityForQuestion(int question)
        {
            try
            {
                Intent activity = new Intent(ApplicationContext, typeof(CreateAccountSelectSecurityQuestionActivity));
                activity.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_NUMBER, question);
                
                //send it the security question data
                string jsonQuestions = JsonConvert.SerializeObject(_registration.CreateAccountSecurityQuestions);
                activity.PutExtra(ApplicationSession.EXTRA_SECURITY_QUESTION_LIST, jsonQuestions);
                
                this.StartActivityForResult(activity, question);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Question click failed");
            }
        }

        void OnQuestion2Clicked(object sender, EventArgs e)
        {
            this.StartSelectQuestionActivityForQuestion(this.REQUEST_CODE_QUESTION2);
        }

        void OnQuestion1Clicked(object sender, EventArgs e)
        {
            this.StartSelectQuestionActivityForQuestion(this.REQUEST_CODE_QUESTION1);
        }
        
        /// <summary>
        /// Validates, builds the answer list, creates the account and logs in with the same
        /// credentials, all under one progress view. Only when both calls succeed does it track the
        /// event, fetch a bearer token, set up image loading and go home. Otherwise it shows the
        /// messages of whichever call failed.
        /// </summary>
        async Task OnCreateAccountClicked()
        {
            try
            {
                // ValidateFields must pass before anything is built. It also requires both
                // questions to be chosen, so the Id reads below never meet a null question.
                UIHelper.HideSoftKeyboard(this);
                
                //validate sure fields are okay
                if (!this.ValidateFields())
                    return;
                
                string dialogTitle = this.GetString(Resource.String.custom_card_against_humanity_loading_send_dialog_title);
                string dialogMessage = this.GetString(Resource.String.custom_card_against_humanity_loading_send_dialog_message);
                
                //create dtos from security question data
                List<CreateAccountSecurityQuestion> _securityQuestionAnswerList = new List<CreateAccountSecurityQuestion>();
                
                //question 1
                CreateAccountSecurityQuestion _securityQuestion1 = new CreateAccountSecurityQuestion
                {
                    Id = _question1.Id,
                    Answer = this._txtQuestion1Response.Text
                };
                
                //question 2
                CreateAccountSecurityQuestion _securityQuestion2 = new CreateAccountSecurityQuestion
                {
                    Id = _question2.Id,
                    Answer = this._txtQuestion2Response.Text
                };
                
                //add themm together
                _securityQuestionAnswerList.Add(_securityQuestion1);
                // Answers go in slot order, question 1 then question 2. Each holds only the chosen
                // Id and the typed text, without trimming.
                _securityQuestionAnswerList.Add(_securityQuestion2);
                
                //set registration
                this._registration.SecurityQuestionAnswers = _securityQuestionAnswerList;

                ServiceResponse response;
                // The progress view is disposed when this block ends, before any alert or
                // navigation below.
                using (new ProgressView(this, GetString(Resource.String.registration_create_account_in_process_title), GetString(Resource.String.please_wait)))
                {
                    // The static creation call receives every registration field, including the
                    // invite token and scheduled visit values gathered earlier.
                    response = await Registration.CreateAccount(
                        _registration.FirstName, 
                        _registration.LastName, 
                        _registration.MiddleName, 
                        _registration.DateOfBirth, 
                        _registration.EmailAddress,
                        _registration.UserName,
                        _registration.Password,
                        _registration.SecurityQuestionAnswers,
                        _registration.BranchLinkRegisterInviteToken,
                        _registration.ScheduledVisitToken,
                        _registration.ScheduledVisitId);
                
                    //Login if creation was successful
                    if (response.Successful) {
                        // This result replaces the creation response. So the check below reports
                        // the login outcome when creation succeeded, and the creation failure
                        // otherwise.
                        response = await new UserAccount().LogIn(_registration.UserName, _registration.Password, Mobile.Util.Common.AppInfo.GetAppVersion(), false, null);
                    }
                }

                if (response.Successful == true)
                {
                    // Order matters from here on: the bearer token request is awaited before
                    // SetupImageLoader, which reads ServiceConfiguration.BearerAuthToken when it
                    // builds its client.
                    Logger.Instance.Info("Created Account");
                    
                    //Track ga analytics
                    GoogleAnalyticsManager.Instance.Track_App_Event(GoogleAnalyticsManager.EventCategories.REGISTRATION.ToString(), GoogleAnalyticsManager.Events.SUCCESS.ToString());
                    
                    //Get Bearer Token with username and password
                    await UserAccount.GetBearerTokenRequest();

                    //init image loader
                    this.SetupImageLoader();

                    //Navigate to homepage also pass scheduled visit ID value if present
                    UIHelper.NavigateToHome(this, _registration.ScheduledVisitId);

                    // Finishing removes this screen, so back from the home screen does not return
                    // to this form.
                    Finish();
                } else {
                    // Shows the service messages from the failed call, which is either creation or
                    // login.
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.network_error_title, response.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to create account");
                // Any unexpected exception shows a generic message with an empty title.
                MessageAlert.ShowAlertOk(this, "", this.GetString(Resource.String.something_went_wrong));
            }
        }

        /// <summary>
        /// Configures the image library for the whole app with an HttpClient whose default
        /// Authorization header carries the bearer token, so image requests are sent with it.
        /// </summary>
        private void SetupImageLoader()
        {
            //Create HttpClient used to load images
            var httpClient = new System.Net.Http.HttpClient();
            // The token is read once, when this client is built.
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SAL.Common.ServiceConfiguration.BearerAuthToken);

            //Initialize FFImageLoading Library
            FFImageLoading.ImageService.Instance.Initialize(new FFImageLoading.Config.Configuration()
            {
                HttpClient = httpClient
            });
        }

        /// <summary>
        /// Runs every check instead of stopping at the first, so both error labels update in one
        /// pass. A question that was never chosen only clears the flag and shows no message. Each
        /// answer goes through ValidateSecurityAnswer and DisplayValidation, whose return value
        /// decides validity. Any exception counts as invalid.
        /// </summary>
        bool ValidateFields()
        {
            try
            {
                bool valid = true;
                
                //this function ensures the user has selected a security question
                if (this._question1 == null || this._question2 == null)
                    valid = false;
               
                //question 1
                ValidationContainer resultQuestion1 = Registration.ValidateSecurityAnswer(this._txtQuestion1Response.Text);
                if (!this._txtQuestion1ResponseUtil.DisplayValidation(resultQuestion1))
                {
                    valid = false;
                }
                
                //question 2
                ValidationContainer resultQuestion2 = Registration.ValidateSecurityAnswer(this._txtQuestion2Response.Text);
                if (!this._txtQuestion2ResponseUtil.DisplayValidation(resultQuestion2))
                {
                    valid = false;
                }
                
                return valid;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

        /// <summary>
        /// Brings the buttons and answer boxes in line with the chosen questions. A chosen slot
        /// shows its text on the button and enables its box. An empty slot keeps its box disabled
        /// and leaves the button text as it was. It ends by re-evaluating the create button.
        /// </summary>
        void SetSecurityQuestions()
        {
            try
            {
                if (this._question1 != null)
                {
                    this._btnQuestion1.Text = this._question1.Text;
                    this._txtQuestion1Response.Enabled = true;
                }
                else
                {
                    this._txtQuestion1Response.Enabled = false;
                }

                if (this._question2 != null)
                {
                    this._btnQuestion2.Text = this._question2.Text;
                    this._txtQuestion2Response.Enabled = true;
                }
                else
                {
                    this._txtQuestion2Response.Enabled = false;
                }

                this.TryEnableSubmit();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Set security questions failed");
            }
        }

        /// <summary>
        /// The button is switched off first and switched back on only when every check passes, so
        /// an early return leaves it disabled. Example: both questions are chosen, answer 1 is
        /// "Rex" and answer 2 is "   ", so the second box fails the whitespace test and the button
        /// stays off.
        /// </summary>
        void TryEnableSubmit()
        {
            try
            {
                //disable the create button
                this._btnCreateAccount.Enabled = false;

                //make sure there are values
                if (this._question1 == null || this._question2 == null)
                    return;

                //make sure they aren't empty strings
                if (string.IsNullOrWhiteSpace(this._txtQuestion1Response.Text))
                    return;

                if (string.IsNullOrWhiteSpace(this._txtQuestion2Response.Text))
                    return;

                //if we made it this far, enable the create account button
                this._btnCreateAccount.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Try enable submit failed");
            }
        }
        
        
        /// <summary>
        /// Back goes through the base class's GoBackRequested instead of the default back handling.
        /// </summary>
        public override void OnBackPressed()
        {
            this.GoBackRequested();
        }
    }
}
