/*
 * Each parameter set rebuilds the add-user form and its validation, records the account in
 * AppState and loads the users; registration failures show as messages on the email field.
 */
using System.Net;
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
    /// The account's users. A user is added by email: one already in the directory joins the
    /// account at once; anyone else is created through AzureADUserDialog.
    /// </summary>
    [Authorize]
    public partial class AccountUsers
    {
        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public AzureADUserService AzureADUserService { get; set; }

        [Inject]
        private IStringLocalizer<Shared.AccountLayout> LocLay { get; set; }

        [Inject]
        private IStringLocalizer<Shared.NavMenu> LocNav { get; set; }

        [Inject]
        private IStringLocalizer<AccountUsers> Loc { get; set; }

        [Parameter]
        public string AccountID { get; set; }

        private AzureADUserDialog AzureADUserDialog { get; set; }

        private AccountUser[] users;
        private InputModel Input { get; set; }
        private EditContext editContext;
        private ValidationMessageStore messageStore;

        protected override async Task OnParametersSetAsync()
        {
            // A fresh model and EditContext on every parameter set, so moving to another account
            // drops the typed email and old messages.
            Input = new InputModel();
            editContext = new EditContext(Input);
            // Runs only when the form asks for validation, by which time messageStore below has
            // been assigned; a blank or null email gets EmailRequired.
            editContext.OnValidationRequested += (sender, args) =>
            {
                messageStore.Clear();
                if (string.IsNullOrWhiteSpace(Input.Email))
                    messageStore.Add(() => Input.Email, Loc["EmailRequired"]);
            };
            messageStore = new ValidationMessageStore(editContext);
            // AppState raises OnChange only when the ID differs, which lets AccountLayout redraw
            // for the new account.
            AppState.AccountID = AccountID;
            users = await UserService.GetUsers(AccountID);
        }

        protected async Task AddUser(EditContext context)
        {
            // Only the lookup uses the trimmed email; RegisterUser below gets Input.Email as
            // typed.
            if (await AzureADUserService.GetADUser(Input.Email.Trim()) == null)
            {
                AzureADUserDialog.Show();
                return;
            }
            try
            {
                await UserService.RegisterUser(AccountID, Input.Email, Input.IsAdmin);
                // Cleared only after success, so a failed add leaves the address in the field.
                Input.Email = null;
                users = await UserService.GetUsers(AccountID);
            }
            catch (HttpRequestException e)
            {
                // A Conflict status gets UserExists; any other status, or none when no response
                // arrived, gets AddUserError.
                messageStore.Add(() => Input.Email, e.StatusCode == HttpStatusCode.Conflict ? Loc["UserExists"] : Loc["AddUserError"]);
            }
        }

        protected async Task OnUserDialogClose(bool isValidSubmit)
        {
            // Reloads whether or not the dialog was submitted, as isValidSubmit is not read.
            users = await UserService.GetUsers(AccountID);
        }

        private class InputModel
        {
            public string Email { get; set; }
            public bool IsAdmin { get; set; }
        }
    }
}
