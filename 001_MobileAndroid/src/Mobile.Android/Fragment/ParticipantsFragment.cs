/*
 * Lists a visit's participants fetched from the service and lets the user tap or remove the
 * invited family member. It notifies the host through OnParticipantsChanged after each bind or
 * removal, and through OnParticipantClicked on a tap. VisitIdEncrypted must be set before the
 * first fetch. OnResume fetches when nothing has been loaded yet and otherwise rebinds the cached
 * list. ReloadParticipants defers the fetch to OnAttach, via _refreshPending, while the fragment
 * is not added. The event arguments for a captured participant are also defined here.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using AndroidX.Fragment.App;
using Android.Views;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    public class ParticipantsFragment : AndroidX.Fragment.App.Fragment
    {
        public event EventHandler OnParticipantsChanged;
        public event ParticipantClickedEventHandler OnParticipantClicked;

        public string VisitIdEncrypted { get; set; }
        public List<VisitParticipant> Participants { get; private set; }

        /// <summary>
        /// True when no participant is an invited family member, and also when the list is still
        /// null, because the null-conditional Find then yields null.
        /// </summary>
        public bool CanInviteParticipant
        {
            get
            {
                return Participants?.Find(p => p.IsInvitedFamilyMember) == null;
            }
        }

        private ParticipantListAdapter _adapter;
        private ListView _lvParticipants;

        /// <summary>
        /// Set by ReloadParticipants while the fragment is not added, and consumed in OnAttach.
        /// </summary>
        private bool _refreshPending;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_visit_participants, container, false);

            _lvParticipants = view.FindViewById<ListView>(Resource.Id.lvParticipants);

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // The first resume fetches from the service; later resumes rebind the list already
            // held.
            if (Participants == null)
            {
                GetParticipants();
            }
            else
            {
                LoadParticipants();
            }
        }

        public override void OnAttach(global::Android.Content.Context context)
        {
            base.OnAttach(context);

            // Runs a reload that was requested while the fragment was detached.
            if (_refreshPending)
            {
                _refreshPending = false;
                GetParticipants();
            }
        }

        private void LoadParticipants()
        {
            // A new adapter is built on every bind, and the handlers below are attached to that
            // new adapter.
            _adapter = new ParticipantListAdapter(Activity, Participants, true);
            
            _lvParticipants.Adapter = _adapter;

            // The tapped row is not used; the handler looks up the invited family member and
            // passes null when there is none.
            _adapter.OnFamilyMemberClicked += (object sender, EventArgs e) =>
            {
                VisitParticipant participant = null;

                if (Participants != null)
                {
                    participant = Participants.Find(p => p.IsInvitedFamilyMember);
                }

                OnParticipantClicked?.Invoke(this, new ParticipantClickedEventArgs(participant));
            };

            // Removal deletes the invited family member found in the list, if any.
            _adapter.ItemRemoved += async (ParticipantListAdapter sender, long id) =>
            {
                VisitParticipant participant = null;

                if (Participants != null)
                {
                    participant = Participants.Find(p => p.IsInvitedFamilyMember);
                }

                if (participant != null)
                {
                    string pvTitle = GetString(Resource.String.CrumbleVisit);
                    string pvDesc = GetString(Resource.String.DetailsUpdate);

                    using (new UIUtilities.ProgressView(Activity, pvTitle, pvDesc))
                    {
                        ServiceResponse rsp = await Visit.DeleteVisitParticipant(participant.ParticipantIdEncrypted);

                        if (rsp.Successful)
                        {
                            // Removes the participant from the same list the adapter shows, then
                            // redraws it.
                            Participants.Remove(participant);
                            _adapter.NotifyDataSetChanged();

                            FireOnParticipantsChanged();
                        }
                        else
                        {
                            UIUtilities.MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.AppName, rsp.Messages);
                        }
                    }
                }
            };

            // Listeners are told after every bind, including a rebind of the cached list on
            // resume.
            FireOnParticipantsChanged();
        }

        public void ReloadParticipants()
        {
            // Without an attached activity the fetch is postponed instead of run.
            if (!IsAdded)
            {
                _refreshPending = true;
                return;
            }

            GetParticipants();
        }

        private void FireOnParticipantsChanged()
        {
            if (OnParticipantsChanged != null)
            {
                OnParticipantsChanged(this, EventArgs.Empty);
            }
        }

        private void GetParticipants()
        {
            string pvTitle = GetString(Resource.String.GetVisitParticipantsPVTitle);
            string pvDesc = GetString(Resource.String.DetailsUpdate);

            // The request runs inside an async lambda on the UI thread, and the progress view
            // closes before the result or error is shown.
            Activity.RunOnUiThread(async () =>
            {
                VisitParticipantsGetResponse rsp;

                using (new UIUtilities.ProgressView(Activity, pvTitle, pvDesc))
                {
                    rsp = await new Visit().GetVisitParticipants(VisitIdEncrypted);
                }

                if (rsp.Successful)
                {
                    // Replaces the cached list with everyone returned for the visit, then rebinds.
                    Participants = rsp.AllParticipants;
                    LoadParticipants();
                }
                else
                {
                    UIUtilities.MessageAlert.ShowAlertOKForErrorCode(Activity, Resource.String.AppName, rsp.Messages);
                }
            });
        }
    }

    /// <summary>
    /// Carries the name and email entered in the participant details form; both are set only
    /// through the constructor.
    /// </summary>
    public class ParticipantCapturedEventArgs : EventArgs
    {
        public string ParticipantName { get; private set; }
        public string ParticipantEmail { get; private set; }

        public ParticipantCapturedEventArgs(string name, string email)
        {
            ParticipantName = name;
            ParticipantEmail = email;
        }
    }
}
