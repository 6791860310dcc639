namespace AccountPortal.WebApp.Services {
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    /// <summary>
    /// Wraps the backend's Account routes. GetFromJsonAsync throws HttpRequestException, with the
    /// status, on a non-success response.
    /// </summary>
    public class AccountService {
        private readonly HttpClient _httpClient;

        public AccountService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<Account[]> GetAccounts() {
            return await _httpClient.GetFromJsonAsync<Account[]>( "Account" );
        }

        public async Task<Account> GetAccount( string accountID ) {
            return await _httpClient.GetFromJsonAsync<Account>( $"Account/{accountID}" );
        }

        public async Task<string> GetAccountName( string accountID ) {
            return await _httpClient.GetFromJsonAsync<string>( $"Account/Name/{accountID}" );
        }

        public async Task<HttpResponseMessage> UpdateAccount( Account account ) {
            return await _httpClient.PostAsJsonAsync<Account>( "Account/Update", account );
        }

        public async Task<bool> DeleteAccount( string accountID ) {
            return await _httpClient.GetFromJsonAsync<bool>( $"Account/Delete/{accountID}" );
        }

        public async Task<HttpResponseMessage> Search( SearchParameters parameters ) {
            return await _httpClient.PostAsJsonAsync<SearchParameters>( "Account/Search", parameters );
        }

        public async Task<HttpResponseMessage> SearchProductKey( SearchParameters parameters ) {
            return await _httpClient.PostAsJsonAsync<SearchParameters>( "Account/SearchProductKey", parameters );
        }

        public async Task<HttpResponseMessage> SearchAccountUser( SearchParameters parameters ) {
            return await _httpClient.PostAsJsonAsync<SearchParameters>( "Account/SearchAccountUser", parameters );
        }

        /// <summary>
        /// The names of the companies the key belongs to. A 404 (unknown key) or 409 (already held
        /// by an account) throws HttpRequestException.
        /// </summary>
        public async Task<string[]> Verify( string key ) {
            return await _httpClient.GetFromJsonAsync<string[]>( $"Account/Verify/{key.Trim()}" );
        }

        public async Task<string[]> Verify( string key, string accountID ) {
            return await _httpClient.GetFromJsonAsync<string[]>( $"Account/Verify/{key.Trim()}/{accountID}" );
        }

        public async Task<bool> RegisterKey( string accountID, string key ) {
            return await _httpClient.GetFromJsonAsync<bool>( $"Account/RegisterKey/{accountID}/{key.Trim()}" );
        }

        /// <summary>
        /// Creates an account from a free key, with the caller as its admin, and returns it.
        /// </summary>
        public async Task<Account> RegisterAccount( string key, string cultureName ) {
            return await _httpClient.GetFromJsonAsync<Account>( $"Account/RegisterAccount/{key.Trim()}/{cultureName}" );
        }
    }
}
