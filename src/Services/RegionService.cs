/*
 * Calls the Region endpoints as JSON. It reads regions, contacts and links by region code or
 * account ID, registers regions, and writes contacts and links. Reads and registrations throw
 * HttpRequestException on an error status through GetFromJsonAsync. Writes return nothing and
 * throw through EnsureSuccessStatusCode.
 */
namespace AccountPortal.WebApp.Services {
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class RegionService {
        private readonly HttpClient _httpClient;

        public RegionService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<Region[]> GetRegions( string languageCode, bool includeSubRegions ) {
            // A bool formats as "True" or "False", so "en" with true builds
            // "Region/GetAll/en/True".
            return await _httpClient.GetFromJsonAsync<Region[]>($"Region/GetAll/{languageCode}/{includeSubRegions}");
        }

        public async Task<RegionContact> GetRegionContacts( string regionCode ) {
            return await _httpClient.GetFromJsonAsync<RegionContact>($"Region/RegionContacts/{regionCode}");
        }

        public async Task<RegionContact> GetAccountRegionContacts( string accountID ) {
            return await _httpClient.GetFromJsonAsync<RegionContact>($"Region/AccountRegionContacts/{accountID}");
        }

        /// <summary>
        /// A failing status throws HttpRequestException. This also applies to UpsertRegionLink
        /// and DeleteRegionLink.
        /// </summary>
        public async Task UpdateRegionContacts( RegionContact contactInfo ) {
            ( await _httpClient.PostAsJsonAsync<RegionContact>($"Region/UpdateRegionContacts", contactInfo) ).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Returns a bool read from the response body. The overload below only adds a subRegion
        /// segment, for example "Region/Register/DE/BY".
        /// </summary>
        public async Task<bool> RegisterRegion( string isoRegion ) {
            return await _httpClient.GetFromJsonAsync<bool>($"Region/Register/{isoRegion}");
        }

        public async Task<bool> RegisterRegion( string isoRegion, string subRegion ) {
            return await _httpClient.GetFromJsonAsync<bool>($"Region/Register/{isoRegion}/{subRegion}");
        }

        public async Task<RegionLink[]> GetRegionLinks( string regionCode ) {
            return await _httpClient.GetFromJsonAsync<RegionLink[]>($"Region/RegionLinks/{regionCode}");
        }

        /// <summary>
        /// The whole link object is posted, and the same call is used whether the link is new or
        /// already exists.
        /// </summary>
        public async Task UpsertRegionLink( RegionLink link ) {
            ( await _httpClient.PostAsJsonAsync<RegionLink>("Region/UpdateRegionLink", link) ).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// The full link is posted, not just a key, so the caller needs the complete object it read
        /// before.
        /// </summary>
        public async Task DeleteRegionLink( RegionLink link ) {
            ( await _httpClient.PostAsJsonAsync<RegionLink>("Region/DeleteRegionLink", link) ).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// This is keyed by account ID, while GetRegionLinks is keyed by region code. Both return
        /// arrays read from JSON.
        /// </summary>
        public async Task<RegionLink[]> GetAccountRegionLinks( string accountID ) {
            return await _httpClient.GetFromJsonAsync<RegionLink[]>($"Region/AccountRegionLinks/{accountID}");
        }
    }
}
