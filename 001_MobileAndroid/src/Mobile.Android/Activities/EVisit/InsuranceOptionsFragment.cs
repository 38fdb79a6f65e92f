/*
 * Lists the visit's insurances in a RecyclerView, with the visit's current insurance marked as
 * selected. A tap on the add row puts the selection back to the current insurance and raises
 * OnPatientRetailListUpdated. A tap on a real insurance raises OnInsuranceSelectedEvent with that
 * insurance and leaves the adapter's selection for the owner to change. _visit must be assigned by
 * the owner before the view is created; UpdateInsurnaceList and ClearSelection do nothing until
 * the adapter exists.
 */
using System;
using Android.OS;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using Mobile.Android.Adapters;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    // The patient's insurances on the eVisit payment step: pick one, or the "add insurance" row.
    public class InsuranceOptionsFragment : AndroidX.Fragment.App.Fragment
    {
        public Visit _visit;
        public InsuranceRecyclerViewAdapter _adapter;
        private RecyclerView _rvInsurances;

        public event EventHandler OnPatientRetailListUpdated;
        public event EventHandler<PatientRetailInsuranceInfo> OnInsuranceSelectedEvent;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_insurance_options, container, false);
            _rvInsurances = view.FindViewById<RecyclerView>(Resource.Id.rvInsuranceOptions);
            _rvInsurances.SetLayoutManager(new LinearLayoutManager(Activity));

            _adapter = new InsuranceRecyclerViewAdapter(Activity, _visit.PatientRetailInsurances, true);
            _adapter.SelectedInsurance = _visit.CurrentInsurance;
            _adapter.ItemClick += OnInsuranceClicked;
            _rvInsurances.SetAdapter(_adapter);
            return view;
        }

        private void OnInsuranceClicked(object sender, PatientRetailInsuranceInfo insurance)
        {
            if (insurance.IsAddRow)
            {
                // Tapping the add row leaves the current insurance marked.
                _adapter.SelectedInsurance = _visit.CurrentInsurance;
                OnPatientRetailListUpdated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                OnInsuranceSelectedEvent?.Invoke(this, insurance);
            }
            // Refreshes every row, whichever branch ran, so the selection marker is redrawn.
            _adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Before OnCreateView the adapter is null and this does nothing; after that, changes to
        /// the visit's list reach the screen only through this call.
        /// </summary>
        public void UpdateInsurnaceList()
        {
            if (_adapter != null)
            {
                _adapter.SetItems(_visit.PatientRetailInsurances);
                _adapter.NotifyDataSetChanged();
            }
        }

        public void ClearSelection()
        {
            if (_adapter != null)
            {
                _adapter.SelectedInsurance = null;
                _adapter.NotifyDataSetChanged();
            }
        }
    }
}
