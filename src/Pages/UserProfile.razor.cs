using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    /// <summary>
    /// The signed-in user and the Log out button.
    /// </summary>
    [Authorize]
    public partial class UserProfile
    {
        [Inject]
        public AzureADUserService AzureADUserService { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private IStringLocalizer<UserProfile> Loc { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        private AzureADUser user;

        protected override async Task OnInitializedAsync()
        {
            user = await AzureADUserService.GetADUser();
        }

        /// <summary>
        /// The Authentication page completes the logout and returns to the start.
        /// </summary>
        private void LogOut()
        {
            Navigation.NavigateToLogout("authentication/logout");
        }
    }
}
