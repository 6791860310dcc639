/*
 * Lets a user enter a product key, check it with the account service, confirm the matching company
 * in a yes/no dialog, and then register an account and navigate to it. OnInitializedAsync builds
 * the component's own EditContext over a private model and hooks a validation handler that
 * requires a non-empty key. On a valid submit, ValidFormSubmitted calls Verify and maps HTTP
 * status codes to field messages. When account names come back, it opens the dialog. The dialog's
 * close callback registers the account when the user confirms, stores its ID in AppState and
 * navigates to it.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Components;
using System.ComponentModel.DataAnnotations;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.Net;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Globalization;

namespace AccountPortal.WebApp.Shared
{
    [Authorize]
    public class ProductKeyEditForm : ComponentBase
    {
        private EditContext? editContext;
        private ValidationMessageStore? messageStore;
        /// <summary>
        /// Holds the private nested model, whose name shadows the framework's InputText; that is
        /// why BuildFormContent names the framework component with its full namespace.
        /// </summary>
        private InputText Input { get; set; } = default!;

        [Inject] private AppState AppState { get; set; } = default!;
        [Inject] private IStringLocalizer<ProductKeyEditForm> Loc { get; set; } = default!;
        
        [Inject] public AccountService AccountService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// Assigned by the component reference capture during rendering, so it is null before the
        /// first render; it is used only from the submit handler.
        /// </summary>
        protected YesNoMessageBox VerifyCustomerQuestion { get; set; } = default!;

        protected override async Task OnInitializedAsync()
        {
            Input = new InputText();
            // Must exist before the first render, because the EditForm receives this context
            // instead of a model.
            editContext = new(Input);
            editContext.OnValidationRequested += HandleValidationRequested;
            messageStore = new(editContext);
        }

        private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
        {
            // Clearing first drops earlier messages, such as a server error from a previous
            // submit. A null or empty key adds KeyRequired, which fails validation, so
            // OnValidSubmit is not invoked.
            messageStore?.Clear();

            if (string.IsNullOrEmpty(Input.ProductKey))
            {
                messageStore?.Add(() => Input.ProductKey, Loc["KeyRequired"]);
            }
        }

        protected async Task ValidFormSubmitted(EditContext editContext)
        {
            try
            {
                string[] accountNames = await AccountService.Verify(Input.ProductKey);
                // Only the first returned name is shown. A null or empty array opens no dialog,
                // and nothing further happens.
                if (accountNames != null && accountNames.Any())
                {
                    // Example: for names ["X"], the message reads the KeyAssociatedCompany text,
                    // then " X. ", then the AreYouSure text.
                    VerifyCustomerQuestion.Message = $"{Loc["KeyAssociatedCompany"]} {accountNames[0]}. {Loc["AreYouSure"]}";
                    VerifyCustomerQuestion.Show();
                }

            }
            catch (HttpRequestException ex)
            {
                // 409 maps to KeyUsed, 404 to KeyInvalid, and any other or absent status to
                // KeyError, each attached to the ProductKey field. Exceptions other than
                // HttpRequestException propagate.
                messageStore?.Clear();
                if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyUsed"]);
                }
                else if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyInvalid"]);
                }
                else
                {
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyError"]);
                }
            }
        }

        /// <summary>
        /// The callback awaits the registration, so a failed request reaches the error boundary.
        /// </summary>
        public async Task VerifyCustomer_CloseDialog(bool isValidSubmit)
        {
            StateHasChanged();

            if (isValidSubmit)
            {
                // Sends the current UI culture name, such as "de-DE". Failures here are not
                // caught.
                Account customerAccount = await AccountService.RegisterAccount(Input.ProductKey, CultureInfo.CurrentUICulture.Name);
                AppState.AccountID = customerAccount.ID;
                // Navigates within the app, without a forced reload, and adds a history entry.
                // AppState already holds the new ID when the next page renders.
                Navigation.NavigateTo("/" + customerAccount.ID, false, false);
            }
        }

        public void Dispose()
        {
            // Guards the case where the context was never created.
            if (editContext != null)
            {
                editContext.OnValidationRequested -= HandleValidationRequested;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h4");
            builder.AddContent(1, Loc["CreateCustomerAccount"]);
            builder.CloseElement();

            builder.OpenComponent<EditForm>(3);
            builder.AddAttribute(4, "EditContext", editContext);
            builder.AddAttribute(5, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
            builder.AddAttribute(6, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
            builder.CloseComponent();

            builder.OpenComponent<YesNoMessageBox>(25);
            builder.AddAttribute(26, "Caption", Loc["VerifyCustomer"].Value);
            builder.AddAttribute(27, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, VerifyCustomer_CloseDialog));
            // Fills VerifyCustomerQuestion with the rendered dialog instance so the submit handler
            // can set its message and show it.
            builder.AddComponentReferenceCapture(28, value => VerifyCustomerQuestion = (YesNoMessageBox)value);
            builder.CloseComponent();
        }

        private void BuildFormContent(RenderTreeBuilder builder)
        {
            // The model's property carries no validation attributes, so the required-key rule
            // comes only from HandleValidationRequested.
            builder.OpenComponent<DataAnnotationsValidator>(7);
            builder.CloseComponent();

            builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(9);
            builder.AddAttribute(10, "id", "productkey");
            builder.AddAttribute(11, "style", "width: 100%");
            builder.AddAttribute(12, "placeholder", Loc["ProductKey"].Value);
            builder.AddAttribute(13, "Value", Input.ProductKey);
            builder.AddAttribute(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.ProductKey = value));
            // Identifies the field that validation messages attach to; it must match the For
            // expression below, or messages for ProductKey would not show under this input.
            builder.AddAttribute(15, "ValueExpression", (Expression<Func<string?>>)(() => Input.ProductKey));
            builder.CloseComponent();

            builder.OpenComponent<ValidationMessage<string>>(17);
            builder.AddAttribute(18, "For", (Expression<Func<string?>>)(() => Input.ProductKey));
            builder.CloseComponent();

            builder.AddMarkupContent(19, "<p></p>");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "submit");
            builder.AddAttribute(22, "class", "ds default dark");
            builder.AddContent(23, Loc["Add"]);
            builder.CloseElement();
        }

        private class InputText
        {
            public string? ProductKey { get; set; }
        }

    }
}
