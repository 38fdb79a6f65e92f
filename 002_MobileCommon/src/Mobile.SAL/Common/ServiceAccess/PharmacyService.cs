/*
 * Wraps the Pharmacy service's four calls. Each method packs its arguments into an anonymous
 * object, and the object's property names become the JSON field names. The object goes to
 * ServiceBase.Call, which reports failures inside the returned response instead of throwing. The
 * constructor's user name and password are used only for Basic authorization when no bearer token
 * is set. Every response type here derives from PatientPharmacyResponse, so each exposes the same
 * Pharmacies list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class PharmacyService : ServiceBase
    {
        /// <summary>
        /// Search sends the member name as text, so None goes out as "None" and renaming a member
        /// changes what the server receives.
        /// </summary>
        public enum PHARMACY_SEARCH_SELECTION { None, ZipCode, CityState, Location }

        public enum PHARMACY_FILTER_BY_TYPE { Retail, MailOrder }

        // A way of searching (zip, city/state, location) with its display text.
        public class PharmacySearchSelection
        {
            public PHARMACY_SEARCH_SELECTION _type;
            public string _description;

            public PharmacySearchSelection(PHARMACY_SEARCH_SELECTION type, string description)
            {
                _type = type;
                _description = description;
            }
        }

        public class PharmacyFilterByType
        {
            public PHARMACY_FILTER_BY_TYPE _type;
            public string _description;

            public PharmacyFilterByType(PHARMACY_FILTER_BY_TYPE type, string description)
            {
                _type = type;
                _description = description;
            }
        }

        public PharmacyService(string userName, string password) : base("Pharmacy", userName, password) { }

        public Task<PatientPharmacyResponse> GetPatientPharmacies(string patientIdEncrypted)
            => Call<PatientPharmacyResponse>("GetPatientPharmacies", new { PatientIdEncrypted = patientIdEncrypted });

        /// <summary>
        /// searchSelection is read while the body is built, before Call runs, so a null selection
        /// throws here instead of returning a failed response. A null radius, list or visitState is
        /// left out of the JSON.
        /// </summary>
        public Task<PharmacySearchResponse> Search(PharmacySearchSelection searchSelection, PHARMACY_FILTER_BY_TYPE filterType, string radius,
            List<string> searchParams, string visitState)
            => Call<PharmacySearchResponse>("Search", new { SearchType = searchSelection._type.ToString(), FilterType = filterType.ToString(), Radius = radius,
                SearchParams = searchParams, VisitState = visitState });

        public Task<AssociatePatientToPharmacyResponse> AssociatePatientToPharmacy(string patientIdEncrypted, Pharmacy pharmacy)
            => Call<AssociatePatientToPharmacyResponse>("AssociatePatientToPharmacy", new { PatientIdEncrypted = patientIdEncrypted, Pharmacy = pharmacy });

        public Task<DeletePatientPharmacyResponse> DeletePatientPharmacy(string patientIdEncrypted, long pharmacyId)
            => Call<DeletePatientPharmacyResponse>("DeletePatientPharmacy", new { PatientIdEncrypted = patientIdEncrypted, PharmacyId = pharmacyId });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class PatientPharmacyResponse : ServiceResponse
    {
        public List<Pharmacy> Pharmacies { get; set; }
    }

    public class PharmacySearchResponse : PatientPharmacyResponse
    {
    }

    public class AssociatePatientToPharmacyResponse : PatientPharmacyResponse
    {
    }

    public class DeletePatientPharmacyResponse : PatientPharmacyResponse
    {
    }
}
