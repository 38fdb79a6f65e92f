/*
 * Client for "Location", built without credentials, whose single call sends address parts and
 * returns a GeoLocation holding float latitude and longitude. The types declared in this file pass
 * those four parts and the resulting point straight through without checking them.
 */
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    // Geocoding of an address (used to place a pharmacy on the map).
    public class LocationService : ServiceBase
    {
        public LocationService() : base("Location") { }

        public Task<GetGeoCodeResponse> GetGeoCode(string address, string city, string state, string postalCode)
            => Call<GetGeoCodeResponse>("GetGeoCode", new { Address = address, City = city, State = state, PostalCode = postalCode });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class GetGeoCodeResponse : ServiceResponse
    {
        public GeoLocation GeoLocation { get; set; }
    }
}
