/*
 * Shows the answer strings for one demographic question and keeps the chosen answers in a
 * DemographicAnswer that the adapter edits in place. Binding marks a row's check image visible
 * when its text is already in ValueAsList. A tap first flips that image in the holder, then the
 * holder raises its event with the row text and the new state. The adapter updates ValueAsList
 * under single- or multi-select rules and raises ItemClick with that same DemographicAnswer
 * object.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
	public class DemographicsRecyclerViewAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Carries the tapped row's text and whether its check image became visible through the
        /// tap.
        /// </summary>
        public class DemographicQuestionClickEventArgs : EventArgs
        {
            public String selectedAnswer;
            public Boolean selected;
        }

        internal class ItemViewHolder : RecyclerView.ViewHolder
        {
            public event EventHandler<DemographicQuestionClickEventArgs> ItemClick;

            public LinearLayout _layout { get; set; }
            public ImageView _enabled { get; set; }
            public ImageView _disabled { get; set; }
            public TextView _title { get; set; }

            public ItemViewHolder(View itemView) : base(itemView)
            {
                _enabled = itemView.FindViewById<ImageView>(Resource.Id.imgEnabled);
                _title = itemView.FindViewById<TextView>(Resource.Id.txtDemosQuestion);
            }

            public void SetupClickHandlers()
            {
                ItemView.Click -= HandleItemClick;
                ItemView.Click += HandleItemClick;
            }

            /// <summary>
            /// Visibility is toggled before the event is raised, so selected reports the state
            /// after the tap: a hidden check becomes visible and selected is true.
            /// </summary>
            void HandleItemClick(object sender, EventArgs e)
            {
                _enabled.Visibility = _enabled.Visibility == ViewStates.Gone ? ViewStates.Visible : ViewStates.Gone;

                if(ItemClick != null)
                    ItemClick(sender, new DemographicQuestionClickEventArgs()
                    {
                        selectedAnswer = _title.Text,
                        selected = _enabled.Visibility == ViewStates.Visible
                    });
            }
        }

        private Context _context;
        private List<String> _demographicAnswers;
        private DemographicAnswer _selectedAnswer;
        private Boolean _multiSelect;

        public event EventHandler<DemographicAnswer> ItemClick;

        public DemographicsRecyclerViewAdapter(Context context, List<String> demographicAnswersList, DemographicAnswer selectedAnswer, Boolean multiSelect) : base()
        {
            _context = context;
            _demographicAnswers = demographicAnswersList;
            _selectedAnswer = selectedAnswer;
            _multiSelect = multiSelect;
        }

        public void SetItems(List<String> newItems)
        {
            _demographicAnswers = newItems;
        }

        public override int ItemCount
        {
            get
            {
                return _demographicAnswers.Count;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            String demographicAnswer = _demographicAnswers[position];

            var itemHolder = (ItemViewHolder)holder;
            itemHolder._title.Text = demographicAnswer;
            // Find returns null when no entry equals the text, so a row is checked exactly when
            // its answer string is already in ValueAsList.
            itemHolder._enabled.Visibility = _selectedAnswer.ValueAsList.Find(x => x.Equals(demographicAnswer)) != null ? ViewStates.Visible : ViewStates.Gone;

            itemHolder.SetupClickHandlers();
            // Removing first keeps one adapter handler per holder however often a recycled row is
            // rebound.
            itemHolder.ItemClick -= HandleItemClick;
            itemHolder.ItemClick += HandleItemClick;
        }

        /// <summary>
        /// Multi-select ignores e.selected and toggles membership: with [A], tapping B gives [A, B]
        /// and tapping A then gives [B]. Single-select clears the list and adds the tapped answer
        /// only if its check turned on, so tapping an unchecked B gives [B] and tapping B again
        /// leaves the list empty.
        /// </summary>
        void HandleItemClick(object sender, DemographicQuestionClickEventArgs e)
        {
            if (_multiSelect)
            {
                if (_selectedAnswer.ValueAsList.Find(x => x.Equals(e.selectedAnswer)) == null)
                {
                    _selectedAnswer.ValueAsList.Add(e.selectedAnswer);
                }
                else
                {
                    _selectedAnswer.ValueAsList.Remove(e.selectedAnswer);
                }
            }
            else
            {
                _selectedAnswer.ValueAsList.Clear();
                if(e.selected)
                    _selectedAnswer.ValueAsList.Add(e.selectedAnswer);
            }

            // Subscribers receive the shared DemographicAnswer itself, already updated, rather
            // than the single tapped value.
            if(ItemClick != null)
                ItemClick(sender, _selectedAnswer);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.demographics_list_cell, parent, false);
            return new ItemViewHolder(itemView);
        }
	}
}
