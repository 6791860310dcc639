/*
 * Calls the User and Account endpoints as JSON. It covers the signed-in user's registration and
 * role, super-admin and test-access checks, and adding, removing and listing an account's users.
 * After sign-in, the Authentication page calls RegisterUser and then GetUserRole with no account.
 * Any error status throws HttpRequestException.
 */
namespace AccountPortal.WebApp.Services {
    using System.Security.Claims;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class UserService {
        private readonly HttpClient _httpClient;

        public UserService( HttpClient httpClient ) {
            _httpClient = httpClient;
        }

        public async Task<bool> RegisterUser() {
            return await _httpClient.GetFromJsonAsync<bool>("User/Register");
        }


        /// <summary>
        /// A null accountID asks for the general role at "User/Role". "A1" asks for the role within
        /// that account at "User/Role/A1".
        /// </summary>
        public async Task<UserRole> GetUserRole( string accountID = null ) {
            if (accountID == null)
                return await _httpClient.GetFromJsonAsync<UserRole>($"User/Role");
            else
                return await _httpClient.GetFromJsonAsync<UserRole>($"User/Role/{accountID}");

        }

        public async Task<AccountUser> RegisterUser(string accountID, string user, bool isAdmin) {
            // The user is trimmed before it goes into the path, and a null user throws
            // NullReferenceException. "A1", " bob " and true build
            // "Account/RegisterUser/A1/bob/True".
            return await _httpClient.GetFromJsonAsync<AccountUser>($"Account/RegisterUser/{accountID}/{user.Trim()}/{isAdmin}");
        }

        public async Task<bool> DeleteUser(string accountID, string user) {
            // This trims the same way as RegisterUser, so names with surrounding spaces map to the
            // same path.
            return await _httpClient.GetFromJsonAsync<bool>($"Account/DeleteUser/{accountID}/{user.Trim()}");
        }

        public async Task<AccountUser[]> GetUsers(string accountID) {
            return await _httpClient.GetFromJsonAsync<AccountUser[]>($"Account/Users/{accountID}");
        }

        public async Task<AdminUser[]> GetSuperAdmins() {
            return await _httpClient.GetFromJsonAsync<AdminUser[]>("User/SuperAdmins");
        }

        public async Task<bool> HasTestAccess() {
            return await _httpClient.GetFromJsonAsync<bool>("User/HasTestAccess");
        }
    }
}
