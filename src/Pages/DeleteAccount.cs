/*
 * Confirmation page for deleting the account named in the route. It loads the account, then shows
 * a yes/no box with the account name as its message once the box has rendered. Answering yes
 * deletes the account and returns to the site root. Answering no goes to the account's
 * product-keys page.
 */
using System.Threading.Tasks;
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
    [Route("/deleteaccount/{AccountID}")]
    public class DeleteAccount : ComponentBase
    {
        Account account;

        [Inject]
        public AccountService AccountService { get; set; }

        [Inject]
        NavigationManager Navigation { get; set; }

        [Inject]
        IStringLocalizer<NavMenu> LocNav { get; set; }

        [Inject]
        IStringLocalizer<DeleteAccount> Loc { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree, so it is null until the box has
        /// been rendered once.
        /// </summary>
        protected Components.YesNoMessageBox DeleteAccountQuestion { get; set; }

        /// <summary>
        /// Set on each parameter set and cleared when the dialog closes, so later renders do not
        /// pop the box up again.
        /// </summary>
        bool openDialog;

        protected override async Task OnParametersSetAsync()
        {
            openDialog = true;
            account = await AccountService.GetAccount(AccountID);
        }

        /// <summary>
        /// Show runs after render because only then has the component reference been captured. It
        /// also waits until the account has loaded, so the message is the account name.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (account != null && openDialog)
            {
                DeleteAccountQuestion.Message = account.Name;
                DeleteAccountQuestion.Show();
            }
        }

        /// <summary>
        /// Receives the box's answer; openDialog is cleared first so any render triggered while
        /// awaiting the delete does not reopen it.
        /// </summary>
        public async void DeleteAccount_CloseDialog(bool isValidSubmit)
        {
            openDialog = false;
            if (isValidSubmit)
            {
                await AccountService.DeleteAccount(AccountID);
                Navigation.NavigateTo("/", forceLoad: false);
            }
            else
            {
                Navigation.NavigateTo("/account/productkeys/" + AccountID, forceLoad: false);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, Loc["DeleteAccount"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();

            // The progress indicator sits beside the dialog rather than replacing it, because the
            // box must be rendered for its reference to be captured.
            if (account == null)
            {
                builder.OpenComponent<Progress>(6);
                builder.CloseComponent();
            }

            builder.OpenComponent<Components.YesNoMessageBox>(7);
            builder.AddAttribute(8, "Caption", (string)Loc["DeleteAccount"]);
            builder.AddAttribute(9, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, DeleteAccount_CloseDialog));
            // Stores the rendered box instance so OnAfterRender can set its message and show it.
            builder.AddComponentReferenceCapture(10, value => DeleteAccountQuestion = (Components.YesNoMessageBox)value);
            builder.CloseComponent();
        }
    }
}
