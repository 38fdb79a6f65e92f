/*
 * Builds visit participant rows, plus an extra invite row at the end while editing is on and no
 * participant is an invited family member. Positions past the list map to a null participant,
 * which GetView draws as that invite row. Taps on a family row or its open button raise
 * OnFamilyMemberClicked without saying which row. The remove button raises ItemRemoved with the
 * list index of the first invited family member. Handlers are detached and reattached on every
 * bind, so recycled rows carry them only while they show an editable family row.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // The people on a visit. The invited family member's row opens its details and can be removed; while none is
    // invited (and editing is allowed) a last row offers to invite one.
    public class ParticipantListAdapter : BaseAdapter<VisitParticipant>
    {
        private readonly Context _context;
        private readonly List<VisitParticipant> _items;
        private readonly bool _editable;

        public event EventHandler OnFamilyMemberClicked;
        public event ItemDeletedHandler ItemRemoved;

        public ParticipantListAdapter(Context context, List<VisitParticipant> items, bool editable)
        {
            _context = context;
            _items = items ?? new List<VisitParticipant>();
            _editable = editable;
        }

        /// <summary>
        /// Recomputed on each read, so Count changes as soon as an invited family member is added
        /// to or removed from the list passed in.
        /// </summary>
        private bool ShowsInviteRow => _editable && _items.Find(p => p.IsInvitedFamilyMember) == null;

        /// <summary>
        /// On the invite row the position equals _items.Count, so this returns null instead of
        /// throwing.
        /// </summary>
        public override VisitParticipant this[int position] => position < _items.Count ? _items[position] : null;

        public override int Count => _items.Count + (ShowsInviteRow ? 1 : 0);

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(_context).Inflate(Resource.Layout.infra_participant_item, parent, false);
            var participant = this[position];
            var name = view.FindViewById<TextView>(Resource.Id.infra_participant_name);
            var details = view.FindViewById<TextView>(Resource.Id.infra_participant_details);
            var open = view.FindViewById<Button>(Resource.Id.infra_participant_open);
            var remove = view.FindViewById<Button>(Resource.Id.infra_participant_remove);
            // The invite row and the invited family member's row share the open button and the row
            // tap; other participants are read-only.
            bool familyRow = participant == null || participant.IsInvitedFamilyMember;

            name.Text = participant == null ? _context.GetString(Resource.String.infra_invite_family_member) : participant.ParticipantName;
            // The family member's detail line is their email; others show their role text, which
            // is null for unknown types.
            details.Text = participant == null ? null : participant.IsInvitedFamilyMember ? participant.ParticipantEmail : RoleText(participant);
            remove.Visibility = _editable && participant != null && participant.IsInvitedFamilyMember ? ViewStates.Visible : ViewStates.Gone;
            open.Visibility = _editable && familyRow ? ViewStates.Visible : ViewStates.Gone;
            // The invite row's button reads as invite, the family member's as edit.
            open.Text = _context.GetString(participant == null ? Resource.String.infra_invite : Resource.String.infra_edit);

            view.Clickable = _editable && familyRow;
            // All three are detached first, so a recycled view never stacks handlers or keeps them
            // after it turns into a non-family row.
            view.Click -= OnFamilyRowClick;
            open.Click -= OnFamilyRowClick;
            remove.Click -= OnRemoveClick;
            if (_editable && familyRow)
            {
                view.Click += OnFamilyRowClick;
                open.Click += OnFamilyRowClick;
                remove.Click += OnRemoveClick;
            }
            return view;
        }

        private string RoleText(VisitParticipant participant)
        {
            // The type id is cast to the enum. Video and external providers share one label, and
            // any other value gives null, which leaves the detail line empty.
            switch ((VisitParticipantType)participant.VisitParticipantTypeId)
            {
                case VisitParticipantType.Patient: return _context.GetString(Resource.String.infra_participant_patient);
                case VisitParticipantType.VideoProvider:
                case VisitParticipantType.ExternalProvider: return _context.GetString(Resource.String.infra_participant_provider);
                case VisitParticipantType.Interpreter: return _context.GetString(Resource.String.infra_participant_interpreter);
                default: return null;
            }
        }

        private void OnFamilyRowClick(object sender, EventArgs e)
        {
            OnFamilyMemberClicked?.Invoke(this, EventArgs.Empty);
        }

        private void OnRemoveClick(object sender, EventArgs e)
        {
            // The index is found at click time, not taken from the row. If several participants
            // were invited family members, the first one is reported for any of their remove
            // buttons.
            int position = _items.FindIndex(p => p.IsInvitedFamilyMember);
            if (position >= 0)
            {
                ItemRemoved?.Invoke(this, position);
            }
        }
    }
}
