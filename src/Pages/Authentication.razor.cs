/*
 * Handles the authentication route for sign-in and sign-out callbacks. On each parameter set it
 * reads an optional "message" query value into errorMessage. After sign-in it registers the user
 * once and stores the role in AppState. After sign-out it clears the account and role from
 * AppState and returns to the site root.
 */
namespace AccountPortal.WebApp.Pages {
    using System;
    using System.Collections.Specialized;
    using System.Security.Cryptography;
    using System.Web;
    using AccountPortal.Shared;
    using AccountPortal.WebApp.Components;
    using AccountPortal.WebApp.Services;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.Localization;

    [Authorize]
    [AllowAnonymous]
    [Route("/authentication/{action}")]
    public partial class Authentication : ComponentBase {
        private string errorMessage = string.Empty;
        private bool isAuthenticated;

        [Inject]
        private AppState AppState { get; set; }

        [Parameter]
        public string Action { get; set; }

        [Inject]
        private IStringLocalizer<Authentication> Loc { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }


        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        protected override void OnParametersSet() {
            // If the query has no "message" key, the indexer returns null, so errorMessage can end
            // up null even though it starts empty.
            NameValueCollection queryStrings = HttpUtility.ParseQueryString( NavigationManager.ToAbsoluteUri( NavigationManager.Uri ).Query );
            errorMessage = queryStrings?[ "message" ];
        }

        /// <summary>
        /// The flag is set before the first await, so a second call made while the first is still
        /// awaiting returns at once and does not register the user twice.
        /// </summary>
        public async void OnLogInSucceeded() {
            if (isAuthenticated)
                return;

            isAuthenticated = true;
            // Registration finishes before the role is asked for, so the role lookup runs for a
            // user the server has already registered.
            await UserService.RegisterUser();
            AppState.Role = await UserService.GetUserRole();
        }

        public void OnLogOutSucceeded() {
            AppState.AccountID = null;
            AppState.Role = null;
            // Resetting the flag lets the next sign-in run registration and the role lookup again.
            isAuthenticated = false;
            Navigation.NavigateTo( "/", false, false );
        }

    }
}
