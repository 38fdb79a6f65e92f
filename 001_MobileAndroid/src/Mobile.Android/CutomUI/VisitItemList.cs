/*
 * Builds a list of visit rows inside a supplied LinearLayout, one inflated VisitItem layout per
 * PatientVisit, and turns taps on each row's buttons into events that carry that visit's
 * PatientVisitId. FillList walks the visits in order, and AddToList fills in the row's text, date,
 * button visibility and background from the visit's state, then appends the row. Callers subscribe
 * to the events and receive this list plus the id. FillList does not clear first, so refreshing
 * needs ClearList beforehand or rows are appended after the old ones.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;

namespace Mobile.Android.CutomUI
{
    /// <summary>
    /// Shared by all six events; the id is always the PatientVisitId of the row whose control was
    /// tapped.
    /// </summary>
    public delegate void VisitItemListEvent(VisitItemList list, long id);

    public class VisitItemList
    {
        private readonly Activity _context;
        private readonly LinearLayout _linearLayout;
        private readonly string _layoutInflaterService;

        public event VisitItemListEvent ItemSelected;
        public event VisitItemListEvent OnConfirm;
        public event VisitItemListEvent OnCancel;
        public event VisitItemListEvent OnReschedule;
        public event VisitItemListEvent OnSurvey;
        public event VisitItemListEvent OnAddParticipant;

        /// <summary>
        /// The service name is kept for AddToList, which passes it to GetSystemService to get the
        /// LayoutInflater.
        /// </summary>
        public VisitItemList(Activity context, LinearLayout linearLayout, string layoutInflaterService)
        {
            _context = context;
            _linearLayout = linearLayout;
            _layoutInflaterService = layoutInflaterService;
        }

        public void ClearList()
        {
            _linearLayout.RemoveAllViews();
        }

        /// <summary>
        /// Does nothing if either the activity or the layout is null; the loop index becomes each
        /// row's IdButton Position.
        /// </summary>
        public void FillList(List<PatientVisit> visits)
        {
            if (_context != null && _linearLayout != null)
            {
                for (var i = 0; i < visits.Count; i++)
                {
                    var visit = visits[i];
                    AddToList(visit, i);
                }    
            }
        }

        private void AddToList(PatientVisit visit, int position)
        {
            // Inflated with no parent, so attachToRoot has no effect; the row is attached later by
            // AddView at the end of this method.
            var view = ((LayoutInflater) _context.GetSystemService(_layoutInflaterService)).Inflate(Resource.Layout.VisitItem, null, true);

            view.FindViewById<TextView>(Resource.Id.label_visit_patient_name).Text = visit.PatientFullName;
            view.FindViewById<TextView>(Resource.Id.label_visit_complaint).Text = visit.VisitReason;
            var visitDate = view.FindViewById<TextView>(Resource.Id.label_visit_date);

            // An active scheduled visit shows only the short date, other scheduled visits show
            // weekday, month, day and year followed by the short time, and visits without a
            // scheduled start fall back to VisitDate; all are converted to local time.
            if (visit.ScheduledStartDateTime != null)
            {
                if (visit.IsVisitActive)
                {
                    visitDate.Text = visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("d");
                } 
                else
                    visitDate.Text =
                        $"{visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("ddd, MMM dd, yyyy")} {visit.ScheduledStartDateTime.Value.ToLocalTime().ToString("t")}"; 
            }
            else
                visitDate.Text = visit.VisitDate.ToLocalTime().ToString("d");

            view.FindViewById<TextView>(Resource.Id.label_provider_type).Text = visit.Doctor.DisplayNameLong;

            // The IdButton stores the visit id and list position and reports clicks to
            // OnVisitClicked, which raises ItemSelected.
            var button = view.FindViewById<IdButton>(Resource.Id.btn_idbutton);
            button.ItemId = visit.PatientVisitId;
            button.IdButtonClicked += OnVisitClicked;
            button.Position = position;

            var providerAddInfoButton = view.FindViewById<Button>(Resource.Id.btn_provider_bar_add_info);
            var addParticipantButton = view.FindViewById<ImageButton>(Resource.Id.btn_add_participant);
            addParticipantButton.SetColorFilter(_context, Resource.Color.accent_orange);

            // Each handler reads the id back from Tag as a boxed long, and a tap with no
            // subscriber does nothing because of the null check.
            addParticipantButton.Tag = visit.PatientVisitId;
            addParticipantButton.Click += (sender, e) =>
            {
                if (OnAddParticipant != null)
                {
                    OnAddParticipant(this, (long) addParticipantButton.Tag);
                }
            };

            // Once discharge is complete, the add-info button replaces the add-participant button.
            if (visit.IsDischargeComplete)
            {
                providerAddInfoButton.Visibility = ViewStates.Visible;
                addParticipantButton.Visibility = ViewStates.Gone;
            }
            else
            {
                providerAddInfoButton.Visibility = ViewStates.Gone;
                addParticipantButton.Visibility = ViewStates.Visible;
            }

            var btnConfirm = view.FindViewById<Button>(Resource.Id.btn_visit_confirm);
            btnConfirm.Tag = visit.PatientVisitId;
            btnConfirm.PaintFlags |= PaintFlags.UnderlineText; //Add underlining to button text
            btnConfirm.Click += (sender, e) =>
            {
                if (OnConfirm != null)
                {
                    OnConfirm(this, (long)btnConfirm.Tag);
                }
            };
            var btnCancel = view.FindViewById<Button>(Resource.Id.btn_visit_cancel);
            btnCancel.Tag = visit.PatientVisitId;
            btnCancel.PaintFlags |= PaintFlags.UnderlineText; //Add underlining to button text
            btnCancel.Click += (sender, e) =>
            {
                if (OnCancel != null)
                {
                    OnCancel(this, (long)btnCancel.Tag);
                }
            };
            var btnReschedule = view.FindViewById<Button>(Resource.Id.btn_visit_reschedule);
            btnReschedule.Tag = visit.PatientVisitId;
            btnReschedule.PaintFlags |= PaintFlags.UnderlineText; //Add underlining to button text
            btnReschedule.Click += (sender, e) =>
            {
                if (OnReschedule != null)
                {
                    OnReschedule(this, (long)btnReschedule.Tag);
                }
            };

            // Active or discharged visits hide all three actions, and so do visits within the
            // connect window returned by the user's scheduled-visit connect duration.
            if (visit.IsVisitActive || visit.IsDischargeComplete)
            {
                btnConfirm.Visibility = ViewStates.Gone;
                btnCancel.Visibility = ViewStates.Gone;
                btnReschedule.Visibility = ViewStates.Gone;
            }
            else if (visit.CanConnectToScheduledVisit(BLL.Common.BusinessObjects.User.Instance.GetScheduledVisitConnectDuration()))
            {
                btnConfirm.Visibility = ViewStates.Gone;
                btnCancel.Visibility = ViewStates.Gone;
                btnReschedule.Visibility = ViewStates.Gone;
            }
            else
            {
                // Invisible rather than Gone keeps the confirm button's space, so cancel and
                // reschedule stay in place when the visit is not scheduled.
                btnConfirm.Visibility = visit.IsScheduled ? ViewStates.Visible : ViewStates.Invisible;
                btnCancel.Visibility = ViewStates.Visible;
                btnReschedule.Visibility = ViewStates.Visible;
            }

            var btnSurvey = view.FindViewById<Button>(Resource.Id.btn_view_survey_start);
            btnSurvey.Tag = visit.PatientVisitId;
            btnSurvey.PaintFlags |= PaintFlags.UnderlineText; //Add underlining to button text
            btnSurvey.Click += (sender, e) =>
            {
                if (OnSurvey != null)
                {
                    OnSurvey(this, (long)btnSurvey.Tag);
                }
            };

            // The survey link appears only for discharged visits that are flagged PromptForSurvey.
            if (visit.IsDischargeComplete && visit.PromptForSurvey)
            {
                btnSurvey.Visibility = ViewStates.Visible;
            }
            else
            {
                btnSurvey.Visibility = ViewStates.Gone;
            }

            //set active visit background color
            var visitItem = view.FindViewById<View>(Resource.Id.linear_layout_visit);
            // Active, non-future visits are orange and discharged ones transparent; everything
            // else, including an active visit marked as future, falls through to blue.
            if (visit.IsVisitActive && !visit.IsFutureVisit)
            {
                visitItem.SetBackgroundColor(_context, Resource.Color.accent_orange);
            }
            else if (visit.IsDischargeComplete) //set completed visit items to transparent
            {
                visitItem.SetBackgroundColor(Color.Transparent);
            }
            else
            {
                visitItem.SetBackgroundColor(_context, Resource.Color.accent_blue);
            }

            //Add to linear layout
            _linearLayout.AddView(view);
        }

        /// <summary>
        /// The position passed by the IdButton is not forwarded; subscribers get only the list and
        /// the visit id.
        /// </summary>
        private void OnVisitClicked(IdButton sender, long id, int position)
        {
            if (ItemSelected != null)
            {
                ItemSelected(this, id);
            }
        }
    }
    
}
