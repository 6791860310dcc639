/*
 * Once, on first load, it reads the signed-in user's name and first name, and the host part of
 * their Azure AD login provider. Each time the parameters are set, it stores the account ID and
 * the user's role for that account in the shared AppState and loads the account list. When no
 * account ID is given, it shows empty lists and moves the user straight to their account if they
 * have only one. Otherwise it loads the selected account's products and region links.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    public partial class Index
    {
        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private AuthenticationStateProvider StateProvider { get; set; }

        [Inject]
        public AccountService AccountService { get; set; }

        [Inject]
        public ProductService ProductService { get; set; }

        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public AzureADUserService AzureADUserService { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        [Inject]
        private IStringLocalizer<Shared.NavMenu> LocNav { get; set; }

        [Inject]
        private IStringLocalizer<Index> Loc { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        public RegionService RegionService { get; set; }

        private string userName;
        private string firstName;
        private string azureADDomain;
        private Product[] products;
        private RegionLink[] links;
        private Account[] accounts;       
        private Account selectedAccount;
        private string accountFilter;
        
        protected override async Task OnInitializedAsync()
        {
            var authState = await StateProvider.GetAuthenticationStateAsync();
            userName = authState.User?.Identity?.Name;
            firstName = User.GetFirstName(authState.User);
            var azureADUser = await AzureADUserService.GetADUser();
            GetADUserDomain(azureADUser);
        }

        /// <summary>
        /// Leaves azureADDomain unset when there is no user, or when LoginProvider cannot be parsed
        /// as an absolute URI, because the Uri constructor throws and the empty catch swallows it.
        /// </summary>
        private void GetADUserDomain(AzureADUser? user)
        {
            if (user == null)
            {
                return;
            }

            try
            {
                azureADDomain = new Uri(user.LoginProvider).Host;
            }
            catch { }
            
        }

        protected override async Task OnParametersSetAsync()
        {
            // Clearing these first means the previous account's products and links are not kept
            // while the new ones are fetched.
            products = null!;
            links = null!;
            AppState.AccountID = AccountID;
            // The role is requested even when AccountID is null or empty, so UserService receives
            // that value as it is.
            AppState.Role = await UserService.GetUserRole(AccountID);
            accounts = await AccountService.GetAccounts();
            if (string.IsNullOrEmpty(AccountID))
            {
                // Empty arrays, not null, are the result when no account is selected.
                products = Array.Empty<Product>();
                links = Array.Empty<RegionLink>();
                if(accounts.Length == 1)
                {
                    // With exactly one account there is nothing to choose, so the user goes to the
                    // path built from its ID, e.g. "/42" for ID "42".
                    Navigation.NavigateTo($"/{accounts[0].ID}", forceLoad: false, replace: false);
                }         
                return;
            }

            // This is null when the ID is not in the user's account list, but products and links
            // are still fetched by that ID.
            selectedAccount = accounts.FirstOrDefault(a => a.ID == AccountID);
            products = await ProductService.GetAccountProducts(AccountID);
            links = await RegionService.GetAccountRegionLinks(AccountID);
        }
    }
}
