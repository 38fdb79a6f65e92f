/*
 * Calls three Provider service methods through ServiceBase.Call, each returning a response that
 * lists its results or carries the failure. GetMedicalSpecialties passes no body, which Call sends
 * as an empty JSON object.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class ProviderService : ServiceBase
    {
        public ProviderService(string userName, string password) : base("Provider", userName, password) { }

        public Task<MedicalSpecialtiesResponse> GetMedicalSpecialties() => Call<MedicalSpecialtiesResponse>("GetMedicalSpecialties");

        /// <summary>
        /// A null state or serviceLine is omitted from the JSON rather than sent as null, because
        /// of ServiceBase's null-ignoring serializer setting.
        /// </summary>
        public Task<OnDemandProvidersResponse> GetOnDemandProviders(string state, string serviceLine)
            => Call<OnDemandProvidersResponse>("GetOnDemandProviders", new { State = state, ServiceLine = serviceLine });

        // Physician directory search (name and/or zip code) for choosing a primary care physician.
        public Task<PcpSearchResponse> SearchPrimaryCarePhysicians(string searchText, string zipCode)
            => Call<PcpSearchResponse>("SearchPrimaryCarePhysicians", new { SearchText = searchText, ZipCode = zipCode });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class MedicalSpecialtiesResponse : ServiceResponse
    {
        public List<MedicalSpecialty> MedicalSpecialties { get; set; }
    }

    public class OnDemandProvidersResponse : ServiceResponse
    {
        public List<Provider> Providers { get; set; }
    }

    public class PcpSearchResponse : ServiceResponse
    {
        public List<PrimaryCarePhysician> Physicians { get; set; }
    }
}
