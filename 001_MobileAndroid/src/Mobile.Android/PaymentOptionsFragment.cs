/*
 * Embeddable list of payment options where the user picks one row to pay with. The host sets
 * PaymentOptions before the view is created, or calls UpdatePaymentOptions afterwards. Each call
 * rebuilds the adapter and preselects the option flagged IsDefault. The adapter's SelectedIndex is
 * the shared selection state behind SelectedPaymentOption, SelectedPaymentOptionId and
 * PaymentOptionValid, with any negative value meaning nothing is chosen. A non-selectable footer
 * row carries a button that raises OnUseDifferentPaymentOption to the host.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    #region PaymentOptionsFragment

    /// <summary>
    /// Fragment for displaying available payment options
    /// </summary>
    public class PaymentOptionsFragment : Fragment
    {
        #region Private Members

        private PaymentOptionListAdapter _adapter = null;

        #endregion

        #region Public Properties

        public List<PaymentOption> PaymentOptions { get; set; }

        public event EventHandler OnUseDifferentPaymentOption;
        public event EventHandler OnSaveClicked;

        /// <summary>
        /// Returns -1 when there is no adapter yet or no row is selected. Otherwise it returns the
        /// selected option's UserPaymentOptionId, found by indexing PaymentOptions with the
        /// adapter's index.
        /// </summary>
        public long SelectedPaymentOptionId
        {
            get 
            {
                long ret = -1;

                if (_adapter != null)
                {
                    int i = _adapter.SelectedIndex;
                    if (i >= 0)
                    {
                        ret = PaymentOptions[i].UserPaymentOptionId;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Same lookup as SelectedPaymentOptionId, but returns the option object, or null when
        /// nothing is selected.
        /// </summary>
        public Mobile.DOL.Common.PaymentOption SelectedPaymentOption
        {
            get
            {
                PaymentOption ret = null;

                if (_adapter != null)
                {
                    int i = _adapter.SelectedIndex;
                    if (i >= 0)
                    {
                        ret = PaymentOptions[i];
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// True only once a row has been selected, either by a tap or by the default preselection.
        /// </summary>
        public bool PaymentOptionValid
        {
            get
            {
                return ((_adapter != null) && _adapter.SelectedIndex >= 0);
            }
        }

        #endregion

        #region Public Methods

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_payment_options, container, false);

            // Touch handler helps with scrolling and lives on the container
            ListView list = view.FindViewById<ListView>(Resource.Id.lstPaymentOptions);
            // On a press, the parent is told not to intercept touches so this list can scroll
            // inside an outer scrolling view. On release, the parent regains them. The event is
            // then passed to the list's own handling so scrolling and row clicks still work.
            list.Touch += (object sender, View.TouchEventArgs e) =>
            {
                MotionEventActions action = e.Event.Action;
                if (action == MotionEventActions.Down)
                {
                    // Prevent the outer list view from scrolling
                    list.Parent.RequestDisallowInterceptTouchEvent(true);
                }
                else if (action == MotionEventActions.Up)
                {
                    // Return control on lift
                    list.Parent.RequestDisallowInterceptTouchEvent(false);
                }

                // Process normally
                list.OnTouchEvent(e.Event);
            };

            // When we add this it adds a trailing view inside the list view so the fact that we have clicks
            // on this layout will be captured when other rows are selected.
            View footerView = inflater.Inflate(Resource.Layout.fragment_payment_options_footer, null, false);
            LinearLayout listviewFooter = footerView.FindViewById<LinearLayout>(Resource.Id.lytPaymentOptionsFragmentFooter);

            // Wire up the separate button layout with an event handler
            Button btnSelectDifferentPayment = footerView.FindViewById<Button>(Resource.Id.btnSelectDifferentPayment);
            btnSelectDifferentPayment.Click += new EventHandler(UseDifferentPaymentOptionHandler);

            // Passing false for isSelectable keeps the footer from raising ItemClick or taking
            // checked state. Only its button responds.
            list.AddFooterView(listviewFooter, null, false);

            // Handle the selection of the listview rows
            list.ItemClick += (object sender, AdapterView.ItemClickEventArgs e) =>
            {
                list.SetItemChecked(e.Position, true);
                // Selection is mirrored into the adapter, and NotifyDataSetChanged redraws the
                // rows so the new choice is shown.
                _adapter.SelectedIndex = e.Position;
                _adapter.NotifyDataSetChanged();
            };

            InitializeListAdapter(list);
            return view;
        }

        /// <summary>
        /// Uses View, so it must be called after OnCreateView has built the view. Because the
        /// adapter is rebuilt, any user selection is replaced by the default-option preselection.
        /// </summary>
        public void UpdatePaymentOptions(List<PaymentOption> options)
        {
            PaymentOptions = options;
            ListView list = View.FindViewById<ListView>(Resource.Id.lstPaymentOptions);
            InitializeListAdapter(list);
        }

        #endregion

        #region Private Methods

        private void InitializeListAdapter(ListView list)
        {
            _adapter = new PaymentOptionListAdapter(Activity, PaymentOptions, true);
            list.Adapter = _adapter;
            SelectDefaultPaymentOption(list);
        }

        private void SelectDefaultPaymentOption(ListView list)
        {
            // Preselection happens only when there are at least two options. With a single option,
            // or none flagged IsDefault, SelectedIndex keeps the new adapter's initial value.
            if (PaymentOptions != null && PaymentOptions.Count > 1)
            {
                PaymentOption selected = PaymentOptions.Find(p => p.IsDefault);
                if (selected != null)
                {
                    // If several options are flagged IsDefault, Find returns the first one, and
                    // IndexOf gives its list position, which matches the row position.
                    int selectedIndex = PaymentOptions.IndexOf(selected);
                    list.SetItemChecked(selectedIndex, true);
                    _adapter.SelectedIndex = selectedIndex;
                    _adapter.NotifyDataSetChanged();
                }
            }
        }

        private void UseDifferentPaymentOptionHandler(object sender, EventArgs e)
        {
            Logger.Instance.Info("Use different payment option row clicked.");

            if (OnUseDifferentPaymentOption != null)
            {
                OnUseDifferentPaymentOption(this, EventArgs.Empty);
            }
        }

        private void OnSaveClickedHandler(object sender, EventArgs e)
        {
            Logger.Instance.Info("On save and continue button clicked.");

            if (OnSaveClicked != null)
            {
                OnSaveClicked(this, EventArgs.Empty);
            }
        }

        #endregion
    }

    #endregion
}
