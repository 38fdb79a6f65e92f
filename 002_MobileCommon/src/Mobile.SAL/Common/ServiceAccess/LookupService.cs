/*
 * Runs a medication search: LookupService hands the operation name "MedicationSearch" and an
 * object whose one property, SearchString, holds the caller's text to the inherited Call, and
 * LookupMedicationResponse adds a Medications list to whatever ServiceResponse carries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class LookupService : ServiceBase
    {
        public LookupService(string userName, string password) : base("Lookup", userName, password) { }

        /// <summary>
        /// The text is passed exactly as given, with no trimming or length check, so null or empty
        /// strings reach Call unchanged.
        /// </summary>
        public Task<LookupMedicationResponse> MedicationSearch(string searchString)
            => Call<LookupMedicationResponse>("MedicationSearch", new { SearchString = searchString });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class LookupMedicationResponse : ServiceResponse
    {
        public List<Medication> Medications { get; set; }
    }
}
