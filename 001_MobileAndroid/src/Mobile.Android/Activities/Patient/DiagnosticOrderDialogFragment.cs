/*
 * Shows a list of diagnostic orders in an alert-style dialog and reports which one the user taps.
 * The caller fills _diagnosticOrders and _dialogTitle before the dialog is shown. OnCreateDialog
 * inflates the list layout and keeps its RecyclerView. OnResume then binds the orders through an
 * adapter that is built once and refilled on later resumes. Taps go from the adapter's ItemClick
 * to orderSelected, and every dismissal raises DialogClosed.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Mobile.Android.Adapters;
using Mobile.DOL.Common;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using View = Android.Views.View;
using IDialogInterface = Android.Content.IDialogInterface;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Android.Views;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;


namespace Mobile.Android
{
    public class DiagnosticOrderDialogFragment : DialogFragment
    {
        private RecyclerView _rvDiagnosticOrders;

        /// <summary>
        /// Public fields the caller sets after newInstance. The title is read once when the dialog
        /// is built. The orders are read on every resume, so a changed list shows up on the next
        /// resume.
        /// </summary>
        public List<DiagnosticOrder> _diagnosticOrders;
        public string _dialogTitle;

        // The event handler that is exposed to the caller to allow it the ability to get informed
        // whenever the user clicks on any one of the Diagnostic Orders in the list
        public event EventHandler<DiagnosticOrder> orderSelected;
        public event EventHandler<EventArgs> DialogClosed;

        private DiagnosticOrderRecyclerViewAdapter _adapter;

        private DividerItemDecoration _decoratorDivider;

        public static DiagnosticOrderDialogFragment newInstance()
        {
            return new DiagnosticOrderDialogFragment();
        }


        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            // This is raised after the base dismissal handling. The Close button also ends up
            // here, because its click handler is empty and an AlertDialog button dismisses the
            // dialog by itself.
            DialogClosed?.Invoke(this, EventArgs.Empty);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
			Logger.Instance.Debug("DiagnosticOrderDialogFragment:OnCreate = " + this);
			base.OnCreate(savedInstanceState);
        }

        public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
			Logger.Instance.Debug("DiagnosticOrderDialogFragment:OnCreateDialog");

			// Wrapping Activity in a ContextThemeWrapper applies the DialogParent style to the
			// dialog. The layout is inflated with a null parent because the AlertDialog hosts it
			// through SetView.
			var builder = new AlertDialog.Builder(new global::Android.Views.ContextThemeWrapper(Activity, Resource.Style.DialogParent));
            builder.SetTitle(_dialogTitle);
			var view = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_dialog_list, null);
            _rvDiagnosticOrders = view.FindViewById<RecyclerView>(Resource.Id.rvDiagnosticOrders);

            builder.SetView(view);
            

            builder.SetNegativeButton(LocalizationExtensions.t(Localize.ButtonClose, Context), (sender, e) => { });
            return builder.Create();
        }

        public override void OnResume()
        {
			base.OnResume();
			ShowDiagnosticOrders();
        }

		public override void OnDestroy()
		{
			Logger.Instance.Debug("DiagnosticOrderDialogFragment:OnDestroy");
			base.OnDestroy();
		}


        /// <summary>
        /// Depends on OnCreateDialog having run first, so that _rvDiagnosticOrders is set. The
        /// first call creates the divider and the adapter. Later calls reattach the existing
        /// adapter and push the current _diagnosticOrders into it before redrawing.
        /// </summary>
        private void ShowDiagnosticOrders()
        {
            if (_adapter == null)
            {
                this._decoratorDivider = new DividerItemDecoration(_rvDiagnosticOrders.Context, DividerItemDecoration.Vertical);
                this._decoratorDivider.Drawable = Activity.GetDrawable(Resource.Drawable.list_item_decor_dolla_gray);

                _adapter = new DiagnosticOrderRecyclerViewAdapter(Activity, _diagnosticOrders);
                _rvDiagnosticOrders.SetAdapter(_adapter);
                _rvDiagnosticOrders.SetLayoutManager(new LinearLayoutManager(Activity) { Orientation = OrientationHelper.Vertical });
                _rvDiagnosticOrders.AddItemDecoration(_decoratorDivider);

                // Subscribed only in the first-time branch, so one tap raises orderSelected once.
                _adapter.ItemClick += ItemClick;
            }
            else
            {
                _rvDiagnosticOrders.SetAdapter(_adapter);
                _rvDiagnosticOrders.SetLayoutManager(new LinearLayoutManager(Activity) { Orientation = OrientationHelper.Vertical });
                _rvDiagnosticOrders.AddItemDecoration(_decoratorDivider);
                _adapter.SetItems(_diagnosticOrders);
                _adapter.NotifyDataSetChanged();
            }
        }
        private void ItemClick(object sender, DiagnosticOrder e)
        {
            // Re-raised with the fragment as sender, so subscribers get the fragment rather than
            // the adapter.
            orderSelected?.Invoke(this, e);
        }
    }
}
