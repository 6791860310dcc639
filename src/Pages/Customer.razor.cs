/*
 * Blazor page that lets a signed-in user view and edit one account's name and region, picking the
 * account from the route. OnParametersSetAsync loads the user's role, the account and the
 * localized region list, then builds an EditContext around the account and hooks a custom
 * validation handler onto it. BuildRenderTree shows a progress indicator until data is loaded,
 * then an EditForm bound to that context. Only admins get enabled inputs and a Save button. A
 * valid submit sends the account to AccountService, and the outcome appears either as a success
 * line or as a validation message under the name field.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    [Route("/account/customer/{AccountID}")]
    [Layout(typeof(AccountLayout))]
    public class Customer : ComponentBase
    {
        /// <summary>
        /// Fetched for AccountID and used directly as the edit context's model, so the input
        /// bindings change this object in place. It is null until loaded, which BuildRenderTree
        /// uses to decide whether to show the progress indicator.
        /// </summary>
        Account account;
        /// <summary>
        /// Region list for the current UI culture; each entry becomes one option of the region
        /// select.
        /// </summary>
        Region[] regions;

        [Parameter]
        public string AccountID { get; set; }

        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public AccountService AccountService { get; set; }

        [Inject]
        public RegionService RegionService { get; set; }

        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        NavigationManager Navigation { get; set; }

        [Inject]
        IStringLocalizer<AccountLayout> LocLay { get; set; }

        [Inject]
        IStringLocalizer<NavMenu> LocNav { get; set; }

        [Inject]
        IStringLocalizer<Customer> Loc { get; set; }

        [Inject]
        private AuthenticationStateProvider StateProvider { get; set; }

        /// <summary>
        /// Rebuilt on every parameter set around the current account. The message store belongs to
        /// this context and holds both the empty-name error and the save error.
        /// </summary>
        private EditContext editContext;
        private ValidationMessageStore messageStore;

        /// <summary>
        /// Text shown under the Save button after a successful update; it is reset to empty
        /// whenever parameters are set.
        /// </summary>
        private string validationOKMessage;
        private UserRole userRole;

        /// <summary>
        /// Steps run in this order because the account must exist before the edit context is built
        /// on it, and the message store can only be created for an existing context. A render
        /// between awaits still sees account or regions as null and shows the progress indicator.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            validationOKMessage = string.Empty;
            userRole = await UserService.GetUserRole();

            account = await AccountService.GetAccount(AccountID);

            editContext = new EditContext(account);
            // Because of this subscription, HandleValidationRequested runs whenever the EditForm
            // validates on submit, alongside the DataAnnotationsValidator placed in the form.
            editContext.OnValidationRequested += HandleValidationRequested;

            messageStore = new ValidationMessageStore(editContext);

            regions = await RegionService.GetRegions(CultureInfo.CurrentUICulture.Name, true);

            AppState.AccountID = AccountID;
        }

        /// <summary>
        /// Clears every message first, so a stale entry such as an earlier save error cannot keep
        /// the form invalid. Example: a Name of "" adds NameEmpty and OnValidSubmit is not called.
        /// A Name of " " passes, because only null or empty is checked.
        /// </summary>
        private void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)        
        {
            messageStore?.Clear();

            if(string.IsNullOrEmpty(account.Name))
                messageStore?.Add(() => account.Name, Loc["NameEmpty"]);            
        }

        /// <summary>
        /// Invoked by EditForm only when validation left no messages. A non-success status is
        /// turned into an HttpRequestException, so it goes through the same catch block as a
        /// transport failure.
        /// </summary>
        protected async Task ValidFormSubmitted(EditContext editContext)
        {
            try
            {
                var response = await AccountService.UpdateAccount(account);

                if (response.IsSuccessStatusCode)
                    validationOKMessage = Loc["UpdatedSuccessfully"];
                else
                    throw new HttpRequestException("Could not save account");
            }
            catch (HttpRequestException e)
            {
                // The error is attached to the Name field so the ValidationMessage under the name
                // input displays it. Clearing first makes it the only message shown.
                messageStore?.Clear();
                messageStore?.Add(() => account.Name, Loc["SavingError"]);
            }
        }

        /// <summary>
        /// Detaches the validation handler so the edit context no longer calls back into this
        /// component.
        /// </summary>
        public void Dispose()
        {
            if (editContext != null)
                editContext.OnValidationRequested -= HandleValidationRequested;
        }

        /// <summary>
        /// Sequence numbers mark each frame's fixed position for Blazor's diffing, so they must
        /// stay constant and unique per call site. The inner fragments continue the numbering from
        /// 23 to 65.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, LocLay["General"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();

            // Nothing but the title and a progress indicator is rendered until both loads have
            // finished.
            if (account == null || regions == null)
            {
                builder.OpenComponent<Progress>(6);
                builder.CloseComponent();
                return;
            }

            // Only admins can edit. Everyone else sees disabled inputs and no Save button or
            // success line.
            bool canEdit = userRole == UserRole.Admin;
            // The same expression objects serve as ValueExpression and as the ValidationMessage
            // target. They therefore resolve to the same field identifier that
            // HandleValidationRequested uses for its messages.
            Expression<Func<string>> nameExpression = () => account.Name;
            Expression<Func<string>> regionExpression = () => account.Region;

            // One option per region, with the region ID as the value and DisplayName as the text,
            // so account.Region stores the selected ID.
            RenderFragment regionOptions = options =>
            {
                foreach (var region in regions)
                {
                    options.OpenElement(54, "option");
                    options.AddAttribute(55, "value", region.ID);
                    options.AddContent(56, region.DisplayName);
                    options.CloseElement();
                }
            };

            // The form body is built here; the context argument is unused because the fields bind
            // to the account directly.
            RenderFragment<EditContext> formContent = context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(23);
                form.CloseComponent();
                form.AddMarkupContent(24, "\r\n                            ");

                form.OpenElement(25, "label");
                form.AddAttribute(26, "for", "customer");
                form.AddAttribute(27, "class", "col-form-label");
                form.AddContent(28, Loc["Name"]);
                form.CloseElement();
                form.AddMarkupContent(29, "\r\n                            ");

                form.OpenComponent<InputText>(30);
                form.AddAttribute(31, "id", "customer");
                form.AddAttribute(32, "style", "width: 100%");
                form.AddAttribute(33, "disabled", !canEdit);
                form.AddAttribute(34, "Value", account.Name);
                form.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => account.Name = value));
                form.AddAttribute(36, "ValueExpression", nameExpression);
                form.CloseComponent();
                form.AddMarkupContent(37, "\r\n                            ");

                form.OpenComponent<ValidationMessage<string>>(38);
                form.AddAttribute(39, "For", nameExpression);
                form.CloseComponent();
                form.AddMarkupContent(40, "\r\n                            ");

                form.OpenElement(41, "label");
                form.AddAttribute(42, "for", "region");
                form.AddAttribute(43, "class", "col-form-label");
                form.AddContent(44, Loc["Region"]);
                form.CloseElement();
                form.AddMarkupContent(45, "\r\n                            ");

                form.OpenComponent<InputSelect<string>>(46);
                form.AddAttribute(47, "id", "region");
                form.AddAttribute(48, "style", "width: 100%");
                form.AddAttribute(49, "disabled", !canEdit);
                form.AddAttribute(50, "Value", account.Region);
                form.AddAttribute(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => account.Region = value));
                form.AddAttribute(52, "ValueExpression", regionExpression);
                form.AddAttribute(53, "ChildContent", regionOptions);
                form.CloseComponent();

                // The Save button and the success message are emitted only for editors.
                if (canEdit)
                {
                    form.AddMarkupContent(57, "<p></p>\r\n                                ");
                    form.OpenElement(58, "button");
                    form.AddAttribute(59, "type", "submit");
                    form.AddAttribute(60, "class", "ds default dark");
                    form.AddContent(61, Loc["Save"]);
                    form.CloseElement();
                    form.AddMarkupContent(62, "\r\n                                ");
                    form.OpenElement(63, "div");
                    form.AddAttribute(64, "class", "validation-ok");
                    form.AddContent(65, validationOKMessage);
                    form.CloseElement();
                }
            };

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "page-header");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "card");
            builder.AddAttribute(11, "style", "max-width: 480px;");
            builder.AddMarkupContent(12, "<div class=\"row\"><div class=\"col-md\"><div class=\"card-body\"><div class=\"card-circle-icon d-flex flex-column justify-content-center\"><i class=\"ds-icon-default-industry\"></i></div></div></div></div>\r\n            ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "row");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card-body");

            // The form is given the prepared EditContext rather than a Model, so the validation
            // handler and message store set up in OnParametersSetAsync take part in submit.
            builder.OpenComponent<EditForm>(19);
            builder.AddAttribute(20, "EditContext", editContext);
            builder.AddAttribute(21, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
            builder.AddAttribute(22, "ChildContent", formContent);
            builder.CloseComponent();

            // These close the card-body, col, row, card and page-header divs, innermost first.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
