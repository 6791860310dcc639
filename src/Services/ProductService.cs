/*
 * Calls the Product endpoints as JSON. These cover EMS entitlement, product, feature and session
 * reads; session cancel and single-user release actions; and product and region-product reads and
 * updates. The account ID, entitlement key, region code or count goes straight into the path. The
 * action methods use GET and return a bool read from the response body. Reads and actions throw
 * HttpRequestException on an error status.
 */
namespace AccountPortal.WebApp.Services {
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class ProductService {
        private readonly HttpClient _httpClient;

        public ProductService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<EMSEntitlement[]> GetEMSEntitlements( string accountID, string product ) {
            // A null product keeps the trailing slash: accountID "A1" gives "Product/EMS/A1/". An
            // empty product string builds the same path, because interpolating "" adds nothing.
            if ( product == null ) 
                return await _httpClient.GetFromJsonAsync<EMSEntitlement[]>( $"Product/EMS/{accountID}/" );
            else
                return await _httpClient.GetFromJsonAsync<EMSEntitlement[]>( $"Product/EMS/{accountID}/{product}" );
        }

        public async Task<EMSEntitlement> GetEMSEntitlement( string accountID, string entitlementKey ) {
            return await _httpClient.GetFromJsonAsync<EMSEntitlement>( $"Product/EMSEntitlement/{accountID}/{entitlementKey}" );
        }

        public async Task<EMSProduct[]> GetEMSProducts( string accountID, string entitlementKey ) {
            return await _httpClient.GetFromJsonAsync<EMSProduct[]>( $"Product/EMSProducts/{ accountID}/{ entitlementKey }" );
        }

        public async Task<EMSFeature[]> GetEMSFeatures( string accountID, string entitlementKey ) {
            return await _httpClient.GetFromJsonAsync<EMSFeature[]>( $"Product/EMSFeatures/{ accountID }/{ entitlementKey }" );
        }

        public async Task<EMSSession[]> GetEMSSessions( string accountID) {
            return await _httpClient.GetFromJsonAsync<EMSSession[]>( $"Product/EMSSessions/{ accountID }" );
        }

        public async Task<bool> CancelSessions( string accountID, string entitlementKey, string user ) {
            // The CancelSession page calls this with the route's EID as entitlementKey.
            return await _httpClient.GetFromJsonAsync<bool>( $"Product/CancelSessions/{accountID}/{entitlementKey}/{user}" );
        }

        public async Task<bool> ReleaseSingleUser( string accountID, string entitlementKey, string user ) {
            return await _httpClient.GetFromJsonAsync<bool>( $"Product/ReleaseSingleUser/{accountID}/{entitlementKey}/{user}" );
        }

        public async Task<bool> UpdateMaxReleaseSingleUserCount( string entitlementKey, int maxCount ) {
            // For example, entitlementKey "K1" with maxCount 5 builds
            // "Product/UpdateMaxReleaseSingleUserCount/K1/5".
            return await _httpClient.GetFromJsonAsync<bool>( $"Product/UpdateMaxReleaseSingleUserCount/{entitlementKey}/{maxCount}" );
        }

        public async Task<bool> ResetReleaseSingleUserCount( string entitlementKey ) {
            return await _httpClient.GetFromJsonAsync<bool>( $"Product/ResetReleaseSingleUserCount/{entitlementKey}" );
        }

        public async Task<Product[]> GetProducts() {
            // This returns all products. GetAccountProducts uses "Product/{accountID}", so a null
            // accountID there builds "Product/" rather than this exact path.
            return await _httpClient.GetFromJsonAsync<Product[]>( "Product" );
        }

        /// <summary>
        /// Returns the response so the caller can check the status; UpdateRegionProduct below
        /// throws instead.
        /// </summary>
        public async Task<HttpResponseMessage> UpdateProduct( Product product ) {
            return await _httpClient.PostAsJsonAsync<Product>("Product/UpdateProduct", product);
        }

        public async Task<Product[]> GetAccountProducts( string accountID ) {
            // The CancelSession page matches its route Product against the Name of each product
            // returned here.
            return await _httpClient.GetFromJsonAsync<Product[]>( $"Product/{accountID}" );
        }

        public async Task<RegionProduct[]> GetRegionProducts( string regionCode ) {
            return await _httpClient.GetFromJsonAsync<RegionProduct[]>( $"Product/RegionProducts/{ regionCode }" );
        }

        /// <summary>
        /// An error status throws HttpRequestException, as transport failures do.
        /// </summary>
        public async Task UpdateRegionProduct( RegionProduct product ) {
            ( await _httpClient.PostAsJsonAsync<RegionProduct>( "Product/UpdateRegionProduct", product ) ).EnsureSuccessStatusCode();
        }
    }
}
