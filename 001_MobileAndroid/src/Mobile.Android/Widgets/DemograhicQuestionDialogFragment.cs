/*
 * Dialog that lists one demographic question's possible values in a RecyclerView and reports each
 * pick through AnswerChanged. The caller sets the public fields (values, current answer,
 * multi-select flag, title) before showing it. OnCreateDialog builds the dialog frame and OnResume
 * binds the adapter, so those fields must be set before the fragment resumes. Item clicks from
 * DemographicsRecyclerViewAdapter are forwarded unchanged as AnswerChanged, and dismissal raises
 * DialogClosed.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Fragment.App;
using Mobile.Android.Adapters;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    public class DemograhicQuestionDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
        public event EventHandler<DemographicAnswer> AnswerChanged;
        public event EventHandler<EventArgs> DialogClosed;

        private RecyclerView _answers;
        public List<String> _demographicAnswers;
        public DemographicAnswer _selectedAnswer;
        public bool _multiSelect;
        public string _dialogTitle;
        private DemographicsRecyclerViewAdapter _adapter;
        private DividerItemDecoration _decoratorAnswers;


        public static DemograhicQuestionDialogFragment newInstance()
        {
            return new DemograhicQuestionDialogFragment();
        }

        /// <summary>
        /// Raised after the base handling, whichever way the dialog was dismissed.
        /// </summary>
        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            if (DialogClosed != null)
            {
                DialogClosed(this, EventArgs.Empty);
            }
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Instance.Debug("DemograhicQuestionDialogFragment:OnCreate = " + this);
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// The title must already be set here. The Close button's empty handler works because
        /// AlertDialog buttons dismiss the dialog by default.
        /// </summary>
        public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            Logger.Instance.Debug("DemograhicQuestionDialogFragment:OnCreateDialog");
            var builder = new global::Android.App.AlertDialog.Builder(new ContextThemeWrapper(Activity, Resource.Style.ThemeOverlay_AppCompat_Dialog));
            builder.SetTitle(_dialogTitle);
            View view = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_demographics_dialog, null);
            _answers = view.FindViewById<RecyclerView>(Resource.Id.rvDialogItems);
            builder.SetView(view);
            builder.SetNegativeButton("Close", (sender, e) => { });
            return builder.Create();
        }


        public override void OnResume()
        {
            base.OnResume();
            ShowQuestionAnswers();
        }

        public override void OnDestroy()
        {
            Logger.Instance.Debug("DemographicQuestionDialogFragment:OnDestroy");
            base.OnDestroy();
        }

        /// <summary>
        /// Runs on every resume. The first call creates the adapter with the current answer and
        /// subscribes ItemClick once. Later calls reattach the same adapter and refresh its items;
        /// the divider is removed before it is added again so it is not drawn twice.
        /// </summary>
        private void ShowQuestionAnswers()
        {
            if (_adapter == null)
            {
                _decoratorAnswers = new DividerItemDecoration(_answers.Context, DividerItemDecoration.Vertical);
                _decoratorAnswers.Drawable = Activity.GetDrawable(Resource.Drawable.custom_divider);
                _adapter = new DemographicsRecyclerViewAdapter(Activity, this._demographicAnswers, this._selectedAnswer, this._multiSelect);
                _answers.SetAdapter(_adapter);
                _answers.SetLayoutManager(new LinearLayoutManager(Activity) { Orientation = LinearLayoutManager.Vertical });
                _answers.AddItemDecoration(_decoratorAnswers);
                _adapter.ItemClick += ItemClick;
            }
            else
            {
                _answers.SetAdapter(_adapter);
                _answers.SetLayoutManager(new LinearLayoutManager(Activity) { Orientation = LinearLayoutManager.Vertical });
                _answers.RemoveItemDecoration(_decoratorAnswers);
                _answers.AddItemDecoration(_decoratorAnswers);
                _adapter.SetItems(_demographicAnswers);
                _adapter.NotifyDataSetChanged();
            }
        }
        /// <summary>
        /// Passes the adapter's answer object on as it is; the activity copies its values before
        /// storing them.
        /// </summary>
        private void ItemClick(object sender, DemographicAnswer e)
        {
            if (AnswerChanged != null)
            {
                AnswerChanged(this, e);
            }
        }

    }
}
