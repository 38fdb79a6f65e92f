/*
 * Switches one fragment container between a participant list and a participant detail form for one
 * visit, keeping the toolbar title and the Invite button in step. _currentFragment records which
 * of the two is shown. ShowFragmentContent is the single path that swaps them, and GoBackRequested
 * uses it to step from the details back to the list before it ever closes. The detail fragment is
 * created once and reused; its invite event returns to the list and reloads it.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    // A visit's participants (list, invite, resend), with the two fragments the exam room uses.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ParticipantsActivity : BaseActivity
    {
        /// <summary>
        /// Read once from the launching intent and handed to both fragments; it is null if the
        /// extra is missing.
        /// </summary>
        private string _visitIdEncrypted;
        private ParticipantsFragment _fragmentParticipants;
        private ParticipantDetailsFragment _fragmentParticipantDetails;
        /// <summary>
        /// Holds which of the two fragments is in the container; it is compared by reference in the
        /// visibility rules and in GoBackRequested.
        /// </summary>
        private Fragment _currentFragment;
        private Button _btnInvite;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _visitIdEncrypted = Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED);

                SetContentView(Resource.Layout.activity_participants);
                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.paToolbar));
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                _btnInvite = FindViewById<Button>(Resource.Id.btnInviteParticipant);
                // Hidden until the list fragment reports that inviting is allowed.
                _btnInvite.Visibility = ViewStates.Gone;
                _btnInvite.Click += (sender, e) => ShowParticipantDetails();

                _fragmentParticipants = new ParticipantsFragment { VisitIdEncrypted = _visitIdEncrypted };
                // Participants can change while the details form is shown, so the button becomes
                // visible only if the list is also the fragment on screen.
                _fragmentParticipants.OnParticipantsChanged += (sender, e) =>
                    _btnInvite.Visibility = _fragmentParticipants.CanInviteParticipant && _currentFragment == _fragmentParticipants ? ViewStates.Visible : ViewStates.Gone;
                _fragmentParticipants.OnParticipantClicked += (sender, args) => ShowParticipantDetails(args.Participant);
                ShowFragmentContent(_fragmentParticipants, Resource.String.participants_title);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load participants page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void ShowParticipantDetails(VisitParticipant participant = null)
        {
            // The first call builds the fragment and subscribes to its event once. Later calls
            // reuse it through SetParticipant, so the invite handler is never added twice. Called
            // with no argument, as from the Invite button, the participant is null.
            if (_fragmentParticipantDetails == null)
            {
                _fragmentParticipantDetails = new ParticipantDetailsFragment(_visitIdEncrypted, participant, true);
                _fragmentParticipantDetails.OnParticipantInvited += (sender, e) =>
                {
                    ShowFragmentContent(_fragmentParticipants, Resource.String.participants_title);
                    _fragmentParticipants.ReloadParticipants();
                };
            }
            else
            {
                _fragmentParticipantDetails.SetParticipant(participant);
            }
            ShowFragmentContent(_fragmentParticipantDetails, Resource.String.participant_details_title);
        }

        private void ShowFragmentContent(Fragment fragment, int titleId)
        {
            _currentFragment = fragment;
            SupportActionBar.SetTitle(titleId);
            // Unlike the change handler, this rule also requires Participants to be loaded, so the
            // button stays hidden when returning to a list that has not loaded yet.
            _btnInvite.Visibility = fragment == _fragmentParticipants && _fragmentParticipants.CanInviteParticipant && _fragmentParticipants.Participants != null
                ? ViewStates.Visible : ViewStates.Gone;
            var transaction = SupportFragmentManager.BeginTransaction();
            transaction.Replace(Resource.Id.paFragmentContainer, fragment);
            transaction.Commit();
            // Runs the replace at once, so the new fragment is attached before this method returns
            // rather than later on the main loop.
            SupportFragmentManager.ExecutePendingTransactions();
        }

        protected override void GoBackRequested()
        {
            // Back from the details form returns to the list without reloading it; Back from the
            // list closes the activity.
            if (_currentFragment == _fragmentParticipantDetails)
            {
                ShowFragmentContent(_fragmentParticipants, Resource.String.participants_title);
            }
            else
            {
                Finish();
            }
        }
    }
}
