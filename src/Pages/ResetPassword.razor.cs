/*
 * Opens a password reset dialog for the user given in the route as soon as the page first renders,
 * and returns to the super admin user list when the dialog closes, whatever its outcome. The
 * dialog reference is captured in BuildRenderTree, so it can only be filled in and shown from
 * OnAfterRender on the first render.
 */
using Microsoft.AspNetCore.Authorization;
using AccountPortal.Shared;
using AccountPortal.WebApp.Components;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Localization;
using AccountPortal.WebApp.Shared;
using System.ComponentModel.DataAnnotations;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    [Route("/resetpassword/{UserID}")]
    public class ResetPassword:ComponentBase
    {
        [Inject]
        public UserService UserService { get; set; }
        [Inject]
        public AzureADUserService AzureADUserService { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IStringLocalizer<NavMenu> LocNav { get; set; }
        [Inject] private IStringLocalizer<ResetPassword> Loc { get; set; }

        [Parameter]
        public string UserID { get; set; }

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree; null before the first render.
        /// </summary>
        private ResetPasswordDialog ResetPasswordDialog { get; set; }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // The route's UserID is passed to the dialog as its email value.
                ResetPasswordDialog.Email = UserID;
                ResetPasswordDialog.Show();
            }
        }

        /// <summary>
        /// Navigates away whether the dialog was submitted or cancelled.
        /// </summary>
        public async void ResetPassword_CloseDialog(bool isValidSubmit)
        {
            StateHasChanged();
            // A relative path is resolved against the application's base URI.
            Navigation.NavigateTo("superadmin/users");
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
            {
                title.AddContent(2, Loc["ResetPassword"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n\r\n");

            // Always rendered, so the reference exists by the time OnAfterRender first runs.
            builder.OpenComponent<ResetPasswordDialog>(7);
            builder.AddAttribute(8, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, ResetPassword_CloseDialog));
            builder.AddComponentReferenceCapture(9, value => ResetPasswordDialog = (ResetPasswordDialog)value);
            builder.CloseComponent();
        }
    }
}
