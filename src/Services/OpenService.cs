/*
 * Reads a region's contacts, and a region in a given language, from the Region endpoints as JSON.
 * Any error status throws HttpRequestException.
 */
namespace AccountPortal.WebApp.Services {
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class OpenService {
        private readonly HttpClient _httpClient;

        public OpenService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<RegionContact> GetRegionContacts( string regionCode ) {
            // This requests the same path as RegionService.GetRegionContacts.
            return await _httpClient.GetFromJsonAsync<RegionContact>($"Region/RegionContacts/{regionCode}");
        }

        public async Task<Region> GetRegion( string regionCode, string langugeCode ) {
            return await _httpClient.GetFromJsonAsync<Region>($"Region/{regionCode}/{langugeCode}");
        }
    }
}
