/*
 * Asks the user to confirm cancelling the sessions named in the route, then cancels them and
 * leaves the page. Each parameter set sets openDialog and loads the account's products. After each
 * render the yes/no box is shown only while openDialog is set and a loaded product's Name equals
 * the route's Product. Closing the box clears openDialog. On a yes it calls CancelSessions with
 * AccountID, EID and User. An HttpRequestException keeps the page open with its message; otherwise
 * it navigates to a local return address.
 */
namespace AccountPortal.WebApp.Pages {
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using AccountPortal.Shared;
    using AccountPortal.WebApp.Components;
    using AccountPortal.WebApp.Services;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.Localization;

    [Authorize]
    [Route("/cancelsession/{AccountID}/{Product}/{EID}/{User}/{ReturnURL}")]
    public partial class CancelSession : ComponentBase {
        private Product[] products;
        private bool openDialog;
        private string errorMessage;

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private IStringLocalizer<AccountPortal.WebApp.Shared.NavMenu> LocNav { get; set; }

        [Inject]
        private IStringLocalizer<CancelSession> Loc { get; set; }

        [Inject]
        public ProductService ProductService { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        [Parameter]
        public string Product { get; set; }

        [Parameter]
        public string EID { get; set; }

        [Parameter]
        public string User { get; set; }

        [Parameter]
        public string ReturnURL { get; set; }

        protected YesNoMessageBox CancelSessionQuestion { get; set; }

        protected override async Task OnParametersSetAsync() {
            openDialog = true;
            products = await ProductService.GetAccountProducts( AccountID );
        }

        protected override void OnAfterRender( bool firstRender ) {
            // This runs after every render, not only the first. products is null until loading
            // finishes, and openDialog turns off once the box closes, so the box is not shown
            // again on later renders.
            if ( products != null && openDialog && products.Any( p => p.Name == Product ) ) {
                CancelSessionQuestion.Message = $"{Loc[ "CancelQuestion" ]} [{ Product } - {User}]";
                CancelSessionQuestion.Show();
            }
        }

        public async void CancelSession_CloseDialog( bool isValidSubmit ) {
            openDialog = false;
            if ( isValidSubmit ) {
                try {
                    // openDialog is already false at this point. Clearing products as well makes
                    // the render check fail until the products are loaded again.
                    products = null;
                    await ProductService.CancelSessions( AccountID, EID, User );
                }
                catch ( HttpRequestException e ) {
                    errorMessage = e.Message;
                    // The handler is async void, so nothing re-renders on its own. This call shows
                    // errorMessage, and the return below keeps the user on the page instead of
                    // navigating.
                    StateHasChanged();
                    return;
                }
            }
            Navigation.NavigateTo( LocalReturnUrl(), false, false );
        }

        private string LocalReturnUrl() {
            Uri baseUri = new Uri( Navigation.BaseUri );
            if ( Uri.TryCreate( baseUri, ReturnURL ?? string.Empty, out Uri target ) && baseUri.IsBaseOf( target ) )
                return target.ToString();
            return Navigation.BaseUri;
        }
    }
}
