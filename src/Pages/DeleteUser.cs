/*
 * Confirmation page for removing one user from an account, with both IDs taken from the route.
 * After the first render it shows a yes/no box whose message is the user ID. On close it deletes
 * the user only if the answer was yes, then in either case navigates to the account's users page.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    [Route("/deleteuser/{AccountID}/{UserID}")]
    public class DeleteUser : ComponentBase
    {
        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        NavigationManager Navigation { get; set; }

        [Inject]
        IStringLocalizer<NavMenu> LocNav { get; set; }

        [Inject]
        IStringLocalizer<DeleteUser> Loc { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        [Parameter]
        public string UserID { get; set; }

        protected Components.YesNoMessageBox DeleteUserQuestion { get; set; }

        /// <summary>
        /// Only the first render shows the box; that is the earliest point at which
        /// DeleteUserQuestion has been captured.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                DeleteUserQuestion.Message = UserID;
                DeleteUserQuestion.Show();
            }
        }

        /// <summary>
        /// Navigation happens for both answers. The path has no leading slash, so NavigationManager
        /// resolves it against the app's base URI.
        /// </summary>
        public async void DeleteUser_CloseDialog(bool isValidSubmit)
        {
            if (isValidSubmit)
            {
                await UserService.DeleteUser(AccountID, UserID);
            }
            StateHasChanged();
            Navigation.NavigateTo("account/users/" + AccountID, forceLoad: false);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, Loc["DeleteUser"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n\r\n");

            builder.OpenComponent<Components.YesNoMessageBox>(7);
            builder.AddAttribute(8, "Caption", (string)Loc["DeleteUser"]);
            builder.AddAttribute(9, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, DeleteUser_CloseDialog));
            // Captures the rendered box so OnAfterRender can set its message and show it.
            builder.AddComponentReferenceCapture(10, value => DeleteUserQuestion = (Components.YesNoMessageBox)value);
            builder.CloseComponent();
        }
    }
}
