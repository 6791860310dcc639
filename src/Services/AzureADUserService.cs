/*
 * Sends and reads JSON at the AzureADUser endpoints of the injected HttpClient's base address. The
 * two GetADUser overloads answer a 404 differently: the parameterless one returns a placeholder
 * user with a fixed not-found LoginProvider, and the email one returns null. Any other failure is
 * rethrown in both. The posting methods return the raw response, so the caller must check the
 * status.
 */
namespace AccountPortal.WebApp.Services {
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Net.Mail;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class AzureADUserService {
        private readonly HttpClient _httpClient;

        public AzureADUserService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<AzureADUser> GetADUser() {
            AzureADUser adUser = null;
            try {
                adUser = await _httpClient.GetFromJsonAsync<AzureADUser>( "AzureADUser" );
            }
            catch ( HttpRequestException e ) {
                // Callers cannot detect this case by null. They have to compare LoginProvider with
                // the placeholder value.
                if ( e.StatusCode == System.Net.HttpStatusCode.NotFound ) {
                    return new AzureADUser {
                        LoginProvider = "User@NotFound.com"
                    };
                }
                throw;
            }
            return adUser;
        }

        public async Task<AzureADUser> GetADUser( string email ) {
            AzureADUser adUser = null;
            try {
                // The email is placed in the path as given, because string interpolation does no
                // URL escaping.
                adUser = await _httpClient.GetFromJsonAsync<AzureADUser>( $"AzureADUser/{email}" );
            }
            catch ( HttpRequestException e ) {
                // A 404 ends as null; any other failure reaches the caller, so a failed request is
                // not taken for a missing user.
                if ( e.StatusCode == System.Net.HttpStatusCode.NotFound )
                    return null;
                throw;
            }
            return adUser;
        }

        public async Task<HttpResponseMessage> RegisterAccountUser( AccountUser user ) {
            return await _httpClient.PostAsJsonAsync<AccountUser>( "AzureADUser/RegisterAccountUser", user );
        }
       public async Task<HttpResponseMessage> Register( AzureADUser user ) {
            return await _httpClient.PostAsJsonAsync<AzureADUser>( "AzureADUser/Register", user );
        }

        public async Task<AzureADUser[]> SearchUsers( string searchText ) {
            // An empty searchText gives the path "AzureADUser/SearchUsers/". Any error status
            // throws HttpRequestException here, including 404.
            return await _httpClient.GetFromJsonAsync<AzureADUser[]>( $"AzureADUser/SearchUsers/{searchText}" );
        }

        public async Task<HttpResponseMessage> ResetPassword(AzureADUser user) {
            return await _httpClient.PostAsJsonAsync<AzureADUser>("AzureADUser/ResetPassword", user);
        }
    }
}
