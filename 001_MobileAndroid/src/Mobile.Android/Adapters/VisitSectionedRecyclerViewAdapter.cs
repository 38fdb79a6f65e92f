/*
 * Renders a sectioned list of patient visits, where header rows carry section titles and item rows
 * show a visit's patient, date, reason and provider. Item rows also carry buttons to add
 * participants, confirm, cancel, reschedule or take a survey. The entries live in the base
 * adapter's mSectionItemList; IsSectionHeader reports which positions are headers, and separate
 * create and bind overrides fill the two row kinds. Item binding sets each button's visibility
 * from the visit's state and then links the holder's events to the adapter's, so every click
 * surfaces as an adapter event carrying the bound visit's PatientVisitId.
 */
using System;
using System.Collections.Generic;

using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Graphics;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;

using Mobile.Android.Adapters.AdapterObjects;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common;
using Mobile.Util.Common.Localization;
using AndroidX.AppCompat.App;

namespace Mobile.Android.Adapters
{
	public class VisitSectionedRecyclerViewAdapter<T> : AbstractSectionedRecyclerViewAdapter<T>
    {
        /// <summary>
        /// Payload for every visit event; it carries only the visit id, not the visit object.
        /// </summary>
        public class VisitClickEventArgs : EventArgs
        {
            public long PatientVisitId;
        }

        // represents a section header as a TextView
        internal class SectionViewHolder : RecyclerView.ViewHolder
        {
            public TextView HeaderText { get; set; }

            public SectionViewHolder(View sectionView) : base(sectionView)
            {
                this.HeaderText = sectionView.FindViewById<TextView>(Resource.Id.section_title);
            }
        }

        // holder for visit list item
        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<VisitClickEventArgs> ItemClick;
            public event EventHandler<VisitClickEventArgs> AddParticipantsToVisit;
            public event EventHandler<VisitClickEventArgs> ConfirmVisit;
            public event EventHandler<VisitClickEventArgs> CancelVisit;
            public event EventHandler<VisitClickEventArgs> RescheduleVisit;
            public event EventHandler<VisitClickEventArgs> TakeSurvey;

            /// <summary>
            /// Set on each bind and read by every click handler, so the id reported is that of the
            /// visit the row shows at click time.
            /// </summary>
            public PatientVisit Visit { get; set; }

            public View VisitTypeIndicator { get; set; }
            public TextView Name { get; set; }
            public TextView Date { get; set; }
            public TextView Reason { get; set; }
            public TextView Provider { get; set; }
            public ImageButton AddParticipants { get; }
            public Button Confirm { get; }
            public Button Cancel { get; }
            public Button Reschedule { get; }
            public Button Survey { get; }

            public ItemViewHolder(View itemView) : base(itemView)
            {
                this.VisitTypeIndicator = itemView.FindViewById<View>(Resource.Id.visit_type_indicator);
                this.Name = itemView.FindViewById<TextView>(Resource.Id.name_txtview);
                this.Date = itemView.FindViewById<TextView>(Resource.Id.date_txtview);
                this.Reason = itemView.FindViewById<TextView>(Resource.Id.reason_txtview);
                this.Provider = itemView.FindViewById<TextView>(Resource.Id.provider_txtview);
                this.AddParticipants = itemView.FindViewById<ImageButton>(Resource.Id.visit_item_add_references_button);
                this.Confirm = itemView.FindViewById<Button>(Resource.Id.visit_item_confirm_button);
                this.Cancel = itemView.FindViewById<Button>(Resource.Id.visit_item_cancel_button);
                this.Reschedule = itemView.FindViewById<Button>(Resource.Id.visit_item_reschedule_button);
                this.Survey = itemView.FindViewById<Button>(Resource.Id.visit_item_survey_button);

            }

            /// <summary>
            /// All six subscriptions use remove-then-add so a recycled holder keeps one handler per
            /// view.
            /// </summary>
            public void SetupClickHandlers()
            {
                this.ItemView.Click -= HandleItemClick;
                this.ItemView.Click += HandleItemClick;

                AddParticipants.Click -= HandleAddParticipants;
                AddParticipants.Click += HandleAddParticipants;

                Confirm.Click -= HandleConfirmVisit;
                Confirm.Click += HandleConfirmVisit;

                Cancel.Click -= HandleCancelVisit;
                Cancel.Click += HandleCancelVisit;

                Reschedule.Click -= HandleRescheduleVisit;
                Reschedule.Click += HandleRescheduleVisit;

                Survey.Click -= HandleTakeSurvey;
                Survey.Click += HandleTakeSurvey;
            }

            void HandleItemClick(object sender, EventArgs e)
            {
                if (ItemClick != null)
                    ItemClick(sender, new VisitClickEventArgs { PatientVisitId = Visit.PatientVisitId });
            }

            void HandleAddParticipants(object sender, EventArgs e)
            {
                if (AddParticipantsToVisit != null)
                    AddParticipantsToVisit(sender, new VisitClickEventArgs { PatientVisitId = Visit.PatientVisitId });
            }

            void HandleConfirmVisit(object sender, EventArgs e)
            {
                if (ConfirmVisit != null)
                    ConfirmVisit(sender, new VisitClickEventArgs { PatientVisitId = Visit.PatientVisitId });
            }

            void HandleCancelVisit(object sender, EventArgs e)
            {
                if (CancelVisit != null)
                    CancelVisit(sender, new VisitClickEventArgs { PatientVisitId = Visit.PatientVisitId });
            }

            void HandleRescheduleVisit(object sender, EventArgs e)
            {
                if (RescheduleVisit != null)
                    RescheduleVisit(sender, new VisitClickEventArgs { PatientVisitId = Visit.PatientVisitId });
            }

            void HandleTakeSurvey(object sender, EventArgs e)
            {
                if(TakeSurvey != null)
                    TakeSurvey(sender, new VisitClickEventArgs() { PatientVisitId = Visit.PatientVisitId });
            }
        }

        /// <summary>
        /// Used during binding to resolve color resources and localized text.
        /// </summary>
        private Context mContext;

        public event EventHandler<VisitClickEventArgs> AddParticipantsToVisit;
        public event EventHandler<VisitClickEventArgs> CancelVisit;
        public event EventHandler<VisitClickEventArgs> ConfirmVisit;
        public event EventHandler<VisitClickEventArgs> RescheduleVisit;
        public event EventHandler<VisitClickEventArgs> TakeSurvey;
        public event EventHandler<VisitClickEventArgs> ItemClick;

        public VisitSectionedRecyclerViewAdapter(Context context, List<T> sectionList) : base(sectionList)
        {
            this.mContext = context;
        }

        /// <summary>
        /// Entries are cast through object because T is unconstrained; an entry that is not an
        /// AbstractSectionedListItem makes the as-cast null and the IsSection read throws.
        /// </summary>
        public override bool IsSectionHeader(int position)
        {
            return ((object)mSectionItemList[position] as AbstractSectionedListItem).IsSection;
        }

        public override void OnBindSectionViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            SectionViewHolder holder = viewHolder as SectionViewHolder;
            // A header position must hold a SectionedListItemHeader; any other entry type leaves
            // item null and the next line throws.
            var item = (object)mSectionItemList[position] as SectionedListItemHeader;
            holder.HeaderText.Text = item.HeaderText;
        }

        public override void OnBindItemViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            // The holder comes from OnCreateItemViewHolder; the as-cast gives null for any other
            // holder type.
            var holder = viewHolder as ItemViewHolder;
            var item = (object)mSectionItemList[position] as VisitListItem;
            // Items with no visit skip all binding, including text, button visibility and click
            // wiring.
            if (item.Visit != null)
            {
                holder.Visit = item.Visit;

                holder.Name.Text = item.Visit.PatientFullName;

                // Active visits show only the short date. Other scheduled visits show abbreviated
                // weekday, abbreviated month, two-digit day and four-digit year, then the short
                // time, all in local time and the current culture's patterns. Visits with no
                // scheduled start fall back to VisitDate as a short date.
                if (item.Visit.ScheduledStartDateTime != null)
                {
                    if (item.Visit.IsVisitActive)
                        holder.Date.Text = item.Visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("d");
                    else
                        holder.Date.Text = string.Format("{0} {1}", item.Visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("ddd, MMM dd, yyyy"), item.Visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("t"));
                }
                else
                    holder.Date.Text = item.Visit.VisitDate.ToLocalTime().ToString("d");

                holder.Reason.Text = item.Visit.VisitReason;

                // A doctor counts only when DoctorIdEncrypted is non-blank; otherwise the provider
                // reads as the localized next-available text.
                if (item.Visit.Doctor != null && !string.IsNullOrWhiteSpace(item.Visit.Doctor.DoctorIdEncrypted))
                    holder.Provider.Text = item.Visit.Doctor.DisplayNameLong.Trim();
                else
                    holder.Provider.Text = Localize.TextNextAvailable.t(mContext);

                // Invisible rather than Gone, so the row keeps the button's space when a visit is
                // discharged or uses the phone communication method.
                holder.AddParticipants.Visibility = item.Visit.IsDischargeComplete || PatientVisit.COMMUNICATION_METHOD_PHONE.Equals(item.Visit.CommunicationMethod)
                    ? ViewStates.Invisible
                    : ViewStates.Visible;

                // The survey button appears only after discharge and only when the visit asks for
                // a survey.
                holder.Survey.Visibility = item.Visit.IsDischargeComplete && item.Visit.PromptForSurvey
                    ? ViewStates.Visible
                    : ViewStates.Gone;

                // If the visit is active, discharged or within the connect window from the user's
                // scheduled-visit connect duration, all three action buttons are hidden. Otherwise
                // confirm shows only for scheduled visits (Invisible keeps its space), cancel
                // shows, and reschedule is hidden for visits created from an external source.
                if (item.Visit.IsVisitActive || item.Visit.IsDischargeComplete || item.Visit.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
                {
                    holder.Confirm.Visibility = ViewStates.Gone;
                    holder.Cancel.Visibility = ViewStates.Gone;
                    holder.Reschedule.Visibility = ViewStates.Gone;
                }
                else if(!item.Visit.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
                {
                    holder.Confirm.Visibility = item.Visit.IsScheduled ? ViewStates.Visible : ViewStates.Invisible;
                    holder.Cancel.Visibility = ViewStates.Visible;
                    holder.Reschedule.Visibility = item.Visit.CreatedFromExternalSource ? ViewStates.Invisible : ViewStates.Visible;
                }

                // A visit without a scheduled start is treated as on demand, and this block
                // overrides the cancel visibility chosen above.
                if (!item.Visit.ScheduledStartDateTime.HasValue)
                {
                    // for on-demand vists, show cancel only for "queued up" visits
                    holder.Cancel.Visibility = item.Visit.IsCancellableOnDemandVisit() ? ViewStates.Visible : ViewStates.Gone;
                    if (item.Visit.IsCancellableOnDemandVisit())
                    {
                        holder.Cancel.Gravity = GravityFlags.Left;
                    }
                }

                // Active visits that are not in the future get the primary color bar, discharged
                // visits a transparent one and all others the list indicator color; the two
                // non-transparent cases resolve color resources against mContext.
                if (item.Visit.IsVisitActive && !item.Visit.IsFutureVisit)
                    holder.VisitTypeIndicator.SetBackgroundColor(mContext, Resource.Color.app_primary_color);
                else if(item.Visit.IsDischargeComplete)
                    holder.VisitTypeIndicator.SetBackgroundColor(Color.Transparent);
                else
                    holder.VisitTypeIndicator.SetBackgroundColor(mContext, Resource.Color.visit_list_type_indicator);

                holder.SetupClickHandlers();
                // The adapter's subscribers are copied into the holder at bind time; removing each
                // one first keeps rebinding from doubling them.
                holder.ItemClick -= ItemClick;
                holder.ItemClick += ItemClick;
                holder.AddParticipantsToVisit -= AddParticipantsToVisit;
                holder.AddParticipantsToVisit += AddParticipantsToVisit;
                holder.ConfirmVisit -= ConfirmVisit;
                holder.ConfirmVisit += ConfirmVisit;
                holder.CancelVisit -= CancelVisit;
                holder.CancelVisit += CancelVisit;
                holder.RescheduleVisit -= RescheduleVisit;
                holder.RescheduleVisit += RescheduleVisit;
                holder.TakeSurvey -= TakeSurvey;
                holder.TakeSurvey += TakeSurvey;
            }
        }

        /// <summary>
        /// Header rows use section_cell and item rows visit_list_cell; both are inflated without
        /// attaching to the parent, leaving the RecyclerView to add them.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateSectionViewHolder(ViewGroup parent)
        {
            View sectionView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.section_cell, parent, false);
            return new SectionViewHolder(sectionView);
        }

        public override RecyclerView.ViewHolder OnCreateItemViewHolder(ViewGroup parent)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.visit_list_cell, parent, false);
            return new ItemViewHolder(itemView);
        }
	}
}
