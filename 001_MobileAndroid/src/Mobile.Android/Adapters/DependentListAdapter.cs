/*
 * Fills one list row per patient with name, relationship and date of birth. It raises
 * SendInviteRequest with the patient whose invite button was tapped. The button carries that
 * patient's encrypted id in its Tag. The click handler looks the patient up again by that id, so a
 * recycled row reports the patient it currently shows.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // The user and their dependents; an adult dependent (who can't be managed here) gets an "invite" button.
    public class DependentListAdapter : BaseAdapter<Patient>
    {
        private readonly Context _context;
        private readonly List<Patient> _items;

        public event DependentListAdapterEvent SendInviteRequest;

        public DependentListAdapter(Context context, List<Patient> items)
        {
            _context = context;
            _items = items ?? new List<Patient>();
        }

        public override Patient this[int position] => _items[position];

        public override int Count => _items.Count;

        public override long GetItemId(int position) => position;

        public static bool CanBeInvited(Patient patient)
        {
            // Invitable only when 18 or over, not the primary patient, and not the signed-in user
            // themself, compared by encrypted id.
            return patient.Is18 && !patient.IsPrimary && patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(_context).Inflate(Resource.Layout.infra_dependent_item, parent, false);
            var patient = _items[position];
            view.FindViewById<TextView>(Resource.Id.infra_dependent_name).Text = patient.DisplayName;
            // The signed-in user's own row shows the "self" text in place of a relationship.
            string relationship = patient.PatientIdEncrypted == User.Instance.PatientIdEncrypted
                ? _context.GetString(Resource.String.infra_dependent_self) : patient.Relationship;
            // Without a relationship only the short date shows; with one, the row reads
            // relationship, a middle dot, then the date.
            view.FindViewById<TextView>(Resource.Id.infra_dependent_details).Text = string.IsNullOrEmpty(relationship)
                ? patient.DateOfBirth.ToShortDateString() : relationship + " · " + patient.DateOfBirth.ToShortDateString();

            var invite = view.FindViewById<Button>(Resource.Id.infra_dependent_invite);
            invite.Visibility = CanBeInvited(patient) ? ViewStates.Visible : ViewStates.Gone;
            invite.Tag = patient.PatientIdEncrypted;
            // Removing before adding keeps a recycled button at a single handler, so one tap
            // raises one event.
            invite.Click -= OnInviteClick;
            invite.Click += OnInviteClick;
            return view;
        }

        private void OnInviteClick(object sender, EventArgs e)
        {
            string patientIdEncrypted = ((View)sender).Tag?.ToString();
            // Find returns null when no patient in the list has that id any more, and then no
            // event is raised.
            var patient = _items.Find(p => p.PatientIdEncrypted == patientIdEncrypted);
            if (patient != null)
            {
                SendInviteRequest?.Invoke(patient);
            }
        }
    }
}
