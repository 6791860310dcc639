/*
 * Asks for confirmation before releasing one user from an entitlement, then returns to the
 * account's product key page. OnParametersSetAsync marks the dialog to be opened and hides the
 * progress indicator; OnAfterRender then fills in the yes/no box, which exists only once rendered,
 * and shows it. On yes, progress is shown and the service is called; on success or on no, the page
 * navigates back. A 500 response is shown as an error message and keeps the user on the page,
 * while other HTTP errors are rethrown.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Components;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    [Route("/releasesingleuser/{AccountID}/{EID}/{User}")]
    public class ReleaseSingleUser: ComponentBase
    {
        [Inject]
        public ProductService ProductService { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IStringLocalizer<NavMenu> LocNav { get; set; }
        [Inject] private IStringLocalizer<ReleaseSingleUser> Loc { get; set; }

        /// <summary>
        /// Starts true, so the progress indicator shows until parameters are set.
        /// </summary>
        bool showProgress = true;
        [Parameter] public string AccountID { get; set; }
        [Parameter] public string EID { get; set; }
        [Parameter] public string User { get; set; }
        protected YesNoMessageBox ReleaseSingleUserQuestion { get; set; }

        string errorMessage;
        /// <summary>
        /// Set on every parameter set and cleared when the dialog closes, so later renders do not
        /// reopen it.
        /// </summary>
        bool openDialog;
        protected override async Task OnParametersSetAsync()
        {
            openDialog = true;
            showProgress = false;
        }
        /// <summary>
        /// Runs after every render; the message box reference is captured during rendering, so it
        /// can be used only from here.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (openDialog)
            {
                ReleaseSingleUserQuestion.Message = $"{Loc["ReleaseSingleUserQuestion"]} [{User}]";
                ReleaseSingleUserQuestion.Show();
            }
        }

        public async Task ReleaseSingleUserQuestion_CloseDialog(bool isValidSubmit)
        {
            // Cleared first, so renders caused by the service call or the error do not show the
            // question again.
            openDialog = false;
            if (isValidSubmit)
            {
                try
                {
                    showProgress = true;
                    await ProductService.ReleaseSingleUser(AccountID, EID, User);
                }
                catch(HttpRequestException e)
                {
                    // Only a server error becomes a message on the page; any other status leaves
                    // the handler as an exception.
                    if (e.StatusCode == HttpStatusCode.InternalServerError)
                        errorMessage = Loc["ReleaseSingleUserFailed"];
                    else throw e;
                    // Re-renders to show the message, and returning here skips the navigation
                    // below.
                    StateHasChanged();
                    return;
                }
            }
            // Reached after a successful release or a no answer.
            Navigation.NavigateTo($"/account/productkeys/{AccountID}", false);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
            {
                title.AddContent(2, Loc["ReleaseSingleUser"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();

            // An error message takes the place of the progress indicator.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(6, "h5");
                builder.AddAttribute(7, "class", "validation-error");
                builder.AddContent(8, errorMessage);
                builder.CloseElement();
            }
            else if (showProgress)
            {
                builder.OpenComponent<Progress>(9);
                builder.CloseComponent();
            }

            builder.OpenComponent<YesNoMessageBox>(10);
            builder.AddAttribute(11, "Caption", Loc["ReleaseSingleUser"].Value);
            builder.AddAttribute(12, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, ReleaseSingleUserQuestion_CloseDialog));
            builder.AddComponentReferenceCapture(13, value => ReleaseSingleUserQuestion = (YesNoMessageBox)value);
            builder.CloseComponent();
        }
    }
}
