/*
 * Provides a name-and-email form for one visit participant. When Send is tapped, both fields are
 * validated. In managing mode it then invites a new participant or updates the existing one
 * through the visit service. Otherwise it raises OnParticipantCaptured with the entered values and
 * makes no request. The constructor sets the visit, the participant and the mode. SetParticipant
 * replaces the participant, which takes effect on the next OnResume, where the fields are refilled
 * and the button text is chosen.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using AndroidX.Fragment.App;
using Android.Views;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.Android
{
    public class ParticipantDetailsFragment : AndroidX.Fragment.App.Fragment
    {
        public event EventHandler OnParticipantInvited;
        public event ParticipantCapturedEventHandler OnParticipantCaptured;

        private string _visitIdEncrypted;
        private VisitParticipant _participant;
        private bool _isManagingParticipants;

        private bool IsNameValid { get; set; }
        private bool IsEmailValid { get; set; }

        private EditText _txtMemberName;
        private EditText _txtMemberEmail;
        private Button _btnSendInvite;

        /// <summary>
        /// Leaves the visit id null and managing mode off; none of the constructor arguments are
        /// written to a bundle here.
        /// </summary>
        public ParticipantDetailsFragment()
        {
        }

        public ParticipantDetailsFragment(string visitIdEncrypted, VisitParticipant participant = null, bool managingParticipants = false)
        {
            _visitIdEncrypted = visitIdEncrypted;
            _participant = participant;
            _isManagingParticipants = managingParticipants;
        }

        public void SetParticipant(VisitParticipant participant = null)
        {
            _participant = participant;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_participant_details, container, false);

            _txtMemberName = view.FindViewById<EditText>(Resource.Id.txtMemberName);
            _txtMemberEmail = view.FindViewById<EditText>(Resource.Id.txtMemberEmail);
            _btnSendInvite = view.FindViewById<Button>(Resource.Id.btnSendInvite);
            // The async handler awaits the send logic, which catches and logs its own exceptions.
            _btnSendInvite.Click += async (object sender, EventArgs e) =>
            {
                await OnSendInviteClicked();
            };

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Prefilled values are validated immediately, so errors on an existing participant
            // show as soon as the form appears.
            if (_participant != null)
            {
                _txtMemberName.Text = _participant.ParticipantName;
                _txtMemberEmail.Text = _participant.ParticipantEmail;

                ValidateFields();
            }
            else
            {
                // Clears text left over from a previously shown participant.
                _txtMemberName.Text = null;
                _txtMemberEmail.Text = null;
            }

            // Outside managing mode the button always reads as adding a family member; in managing
            // mode it reads as resend for an existing participant and send for a new one.
            string buttonText = Localize.ButtonAddFamilyMember.t(Activity);

            if (_isManagingParticipants)
            {
                if (_participant != null)
                {
                    buttonText = Localize.ButtonResendVisitInvite.t(Activity);
                }
                else
                {
                    buttonText = Localize.ButtonSendVisitInvite.t(Activity);
                }
            }

            _btnSendInvite.Text = buttonText;
        }

        private bool ValidateFields()
        {
            try
            {
                // Both checks always run, so errors for both fields appear together rather than
                // one at a time.
                bool proceed = true;

                // Validate member name
                ValidationContainer validation = Visit.ValidateParticipantName(_txtMemberName.Text);
                // A false return from the helper marks the field as invalid.
                if (!UIHelper.DisplayValidationErrorForEditText(Activity, _txtMemberName, validation))
                {
                    proceed = false;
                }

                // Validate member email
                _txtMemberEmail.Text = _txtMemberEmail.Text.Trim();

                validation = Registration.ValidateEmailAddress(_txtMemberEmail.Text);
                if (!UIHelper.DisplayValidationErrorForEditText(Activity, _txtMemberEmail, validation))
                {
                    proceed = false;
                }

                return proceed;
            }
            catch (Exception ex)
            {
                // Any exception during validation counts as invalid input.
                Logger.Instance.Error(ex, "Validate fields failed");
                return false;
            }
        }

        private async Task OnSendInviteClicked()
        {
            try
            {
                // Validation errors are already shown on the fields, so nothing more is needed
                // before returning.
                if (!ValidateFields())
                {
                    return;
                }

                UIHelper.HideSoftKeyboard(Activity);

                if (_isManagingParticipants)
                {
                    string pvTitle = GetString(Resource.String.SendingVisitInvite);
                    string pvDesc = GetString(Resource.String.DetailsUpdate);

                    ServiceResponse rsp = null;

                    // The progress view closes before the response is checked, so any error alert
                    // appears after it.
                    using (new UIUtilities.ProgressView(Activity, pvTitle, pvDesc))
                    {
                        // An existing participant is updated by its encrypted id; without one a
                        // new invite is sent for the visit.
                        if (_participant != null)
                        {
                            rsp = await Visit.UpdateVisitParticipant(_visitIdEncrypted, _participant.ParticipantIdEncrypted, _txtMemberName.Text, _txtMemberEmail.Text, false, true);
                        }
                        else
                        {
                            rsp = await Visit.InviteVisitParticipant(_visitIdEncrypted, _txtMemberName.Text, _txtMemberEmail.Text, true);
                        }
                    }

                    if (rsp.Successful)
                    {
                        // Success carries no data; listeners are only told that an invite went
                        // out.
                        OnParticipantInvited?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        UIUtilities.MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.AppName, rsp.Messages);
                    }
                }
                else
                {
                    // Capture mode only hands the entered name and email to the listener.
                    OnParticipantCaptured?.Invoke(this, new ParticipantCapturedEventArgs(_txtMemberName.Text, _txtMemberEmail.Text));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Verify click failed");
            }
        }
    }
}
