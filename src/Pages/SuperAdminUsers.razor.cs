/*
 * On first load the page wires the search form's validation and fetches the admin list; each
 * search replaces the found users, and closing AzureADUserDialog repeats the last search so a
 * newly added user can appear.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Components;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    /// <summary>
    /// The admin list, a directory search whose hits link to ResetPassword, and AzureADUserDialog
    /// without an account to add a directory user.
    /// </summary>
    [Authorize]
    public partial class SuperAdminUsers
    {
        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public AzureADUserService AzureADUserService { get; set; }

        [Inject]
        private IStringLocalizer<Shared.SuperAdminLayout> LocLay { get; set; }

        [Inject]
        private IStringLocalizer<SuperAdminUsers> Loc { get; set; }

        private AzureADUserDialog AzureADUserDialog { get; set; }

        private AdminUser[] admins;
        private AzureADUser[] foundUsers;
        /// <summary>
        /// Created with the page and never replaced, so OnUserDialogClose can rerun the last text.
        /// </summary>
        private SearchParameters Input { get; set; } = new SearchParameters();
        private EditContext editContext;
        private ValidationMessageStore messageStore;

        protected override async Task OnInitializedAsync()
        {
            editContext = new EditContext(Input);
            // A blank or null text gets SearchTextRequired; messageStore is assigned below before
            // any validation is requested.
            editContext.OnValidationRequested += (sender, args) =>
            {
                messageStore.Clear();
                if (string.IsNullOrWhiteSpace(Input.Text))
                    messageStore.Add(() => Input.Text, Loc["SearchTextRequired"]);
            };
            messageStore = new ValidationMessageStore(editContext);
            admins = await UserService.GetSuperAdmins();
        }

        protected async Task OnSearch(EditContext context)
        {
            // Trimmed and escaped so reserved characters reach the service encoded: " a/b " is
            // sent as "a%2Fb".
            foundUsers = await AzureADUserService.SearchUsers(Uri.EscapeDataString(Input.Text.Trim()));
        }

        protected async Task OnUserDialogClose(bool isValidSubmit)
        {
            // Guarded because OnSearch calls Trim, which would throw on a null text.
            if (!string.IsNullOrWhiteSpace(Input.Text))
                await OnSearch(editContext);
        }
    }
}
