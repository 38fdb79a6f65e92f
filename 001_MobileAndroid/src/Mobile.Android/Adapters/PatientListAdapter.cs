using System.Collections.Generic;
using Android.Content;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    // Patients the visit can be for, headed by an empty "select a patient" row.
    public class PatientListAdapter : TextItemAdapter<Patient>
    {
        public PatientListAdapter(Context context, List<Patient> items) : base(context, items, true) { }

        protected override string GetText(Patient item) => item.PatientIdEncrypted == null ? null : item.DisplayName;

        protected override string Hint => _context.GetString(Resource.String.infra_select_patient);
    }
}
