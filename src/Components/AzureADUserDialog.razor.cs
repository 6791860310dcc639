/*
 * Renders a modal form, built in code rather than markup, for creating a user, either on its own
 * or tied to an account when AccountID is set. Show resets the model, builds a new EditContext and
 * ValidationMessageStore, and hooks the custom validation handler, so it must run before the form
 * renders. On submit, EditForm runs that handler together with data-annotation validation and
 * calls ValidFormSubmitted only if no messages remain. That method sends the model to the service
 * and either shows the error on the Email field or hides the dialog and notifies the parent.
 */
using System.Linq.Expressions;
using System.Net;
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Components;

///<summary>
/// Dialog to add an AzureAD user
///</summary>
[Authorize]
public class AzureADUserDialog : ComponentBase
{
    /// <summary>
    /// Used in ValidFormSubmitted: Register when AccountID is empty, RegisterAccountUser otherwise.
    /// </summary>
    [Inject]
    public AzureADUserService AzureADUserService { get; set; } 

    /// <summary>
    /// Supplies label, button and validation text by resource key.
    /// </summary>
    [Inject] 
    private IStringLocalizer<AzureADUserDialog> Loc { get; set; }

    /// <summary>
    /// When non-empty, the Email input is disabled and submission goes through RegisterAccountUser
    /// with this ID attached.
    /// </summary>
    [Parameter]
    public string AccountID { get; set; }

    /// <summary>
    /// Copied into the fresh model by ResetDialog on every Show, so it pre-fills the Email field.
    /// </summary>
    [Parameter]
    public string Email { get; set; }

    /// <summary>
    /// Recreated on each Show and handed to EditForm; it stays null until the first Show.
    /// </summary>
    private EditContext? editContext;
    /// <summary>
    /// Bound to the current editContext; the null-conditional calls below do nothing while it is
    /// still null.
    /// </summary>
    private ValidationMessageStore? messageStore;

    ///<summary>
    /// AzureAD user model edited in the dialog
    ///</summary>
    public AzureADUser User { get; set; } = new AzureADUser();

    /// <summary>
    /// Invoked with true both from the close button and after a successful registration.
    /// </summary>
    [Parameter]
    public EventCallback<bool> CloseEventCallback { get; set; }

    /// <summary>
    /// When false, BuildRenderTree emits nothing at all.
    /// </summary>
    public bool ShowDialog { get; set; } 

    /// <summary>
    /// Method to open dialog
    /// </summary>
    public void Show()
    {
        // Must come before the EditContext is created, because the context wraps whichever User
        // instance exists at that moment.
        ResetDialog();
        editContext = new(User);

        // Fires when EditForm validates on submit, so these checks add to the
        // DataAnnotationsValidator results.
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new(editContext);

        ShowDialog = true;
        // Needed because Show is called directly by other code, not through a UI event that would
        // trigger a re-render.
        StateHasChanged();
    }

    /// <summary>
    /// Method to close dialog
    /// </summary>
    public async void Close()
    {
        ShowDialog = false;
        //EXECUTE THE CALLBACK EVENT
        await CloseEventCallback.InvokeAsync(true);

        StateHasChanged();
    }

    /// <summary>
    /// Starts each opening with a blank model whose force-change-password option is checked by
    /// default.
    /// </summary>
    private void ResetDialog()
    {
        User = new AzureADUser();

        User.Email = Email;
        User.ForceChangePassword = true;
    }

    /// <summary>
    /// Clears earlier messages, then checks fields in order. Email failures return at once, so an
    /// empty Email shows only EmailRequired. The name checks do not return, so both name errors can
    /// appear together with the first password error.
    /// </summary>
    private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        messageStore?.Clear();

        if (string.IsNullOrEmpty(User.Email))
        {
            messageStore?.Add(() => User.Email, Loc["EmailRequired"]);
            return;
        }
        if (!IsValidEmail(User.Email))
        {
            messageStore?.Add(() => User.Email, Loc["EmailInvalid"]);
            return;
        }

        if (string.IsNullOrEmpty(User.FirstName))
        {
            messageStore?.Add(() => User.FirstName, Loc["FirstNameRequired"]);
        }
        if (string.IsNullOrEmpty(User.LastName))
        {
            messageStore?.Add(() => User.LastName, Loc["LastNameRequired"]);
        }

        if (string.IsNullOrEmpty(User.Password))
        {
            messageStore?.Add(() => User.Password, Loc["PasswordRequired"]);
            return;
        }
        if (string.IsNullOrEmpty(User.ConfirmedPassword))
        {
            messageStore?.Add(() => User.ConfirmedPassword, Loc["PasswordRequired"]);
            return;
        }
        // The mismatch message is attached to Password, not ConfirmedPassword.
        if (User.Password != User.ConfirmedPassword)
        {
            messageStore?.Add(() => User.Password, Loc["PasswordsDontMatch"]);
            return;
        }
        // Runs the model's own password rule only after both entries are present and equal.
        if (!User.ValidatePassword())
        {
            messageStore?.Add(() => User.Password, Loc["PasswordInvalid"]);
            return;
        }
    }

    /// <summary>
    /// Check String is valid email
    /// </summary>
    public bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reached only after validation leaves no messages. Exactly one message is added to the Email
    /// field on failure.
    /// </summary>
    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        HttpResponseMessage result;

        if (string.IsNullOrEmpty(AccountID))
        {
            result = await AzureADUserService.Register(User);
        }
        else
        {
            result = await AzureADUserService.RegisterAccountUser(User.ToAccountUser(AccountID));
        }

        // Only 200 counts as success. Any other code, including other 2xx codes, keeps the dialog
        // open with an error.
        if (result.StatusCode != HttpStatusCode.OK)
        {
            messageStore?.Clear();

            // 400 and 409 get their own messages; every other status gets the generic
            // CreateUserError.
            if (result.StatusCode == HttpStatusCode.BadRequest)
            {
                messageStore?.Add(() => User.Email, Loc["RegisterUserError"]);
            }
            else if (result.StatusCode == HttpStatusCode.Conflict)
            {
                messageStore?.Add(() => User.Email, Loc["UserExists"]);
            }
            else
            { 
                messageStore?.Add(() => User.Email, Loc["CreateUserError"]);
            }

        }
        else
        {
            // Same steps as Close: hide, notify the parent, then re-render.
            ShowDialog = false;
            //EXECUTE THE CALLBACK EVENT
            await CloseEventCallback.InvokeAsync(true);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Detaches the handler only from the context created by the latest Show.
    /// </summary>
    public void Dispose()
    {
        if (editContext is not null)
        {
            editContext.OnValidationRequested -= HandleValidationRequested;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!ShowDialog)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "role", "dialog");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-md modal-dialog-centered");
        builder.AddAttribute(6, "role", "document");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-content");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-header");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "modal-header-text");
        builder.AddContent(13, Loc["AddAzureADUser"]);
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "close-button d-flex flex-column justify-content-center");
        // Wires the close icon to Close, which hides the dialog and invokes the parent callback.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(17, "<i class=\"ds-icon-default-close\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<EditForm>(18);
        // Passes the explicit context instead of a Model, so the form validates the same context
        // that holds messageStore.
        builder.AddAttribute(19, nameof(EditForm.EditContext), editContext);
        builder.AddAttribute(20, nameof(EditForm.OnValidSubmit), EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
        // Ignores the context argument; BuildFormContent reads User and this component's fields
        // directly.
        builder.AddAttribute(21, nameof(EditForm.ChildContent), (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs inside the EditForm fragment, so its sequence numbers restart at 0 without clashing
    /// with the outer tree.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-body");
        builder.OpenComponent<DataAnnotationsValidator>(2);
        builder.CloseComponent();

        // The Email field is passed disabled true only when an account is targeted, and false
        // otherwise.
        AddTextField(builder, 3, "email", "Email", User.Email, value => User.Email = value, () => User.Email, disabled: !string.IsNullOrEmpty(AccountID));
        AddTextField(builder, 4, "firstname", "FirstName", User.FirstName, value => User.FirstName = value, () => User.FirstName);
        AddTextField(builder, 5, "lastname", "LastName", User.LastName, value => User.LastName = value, () => User.LastName);
        AddTextField(builder, 6, "password", "Password", User.Password, value => User.Password = value, () => User.Password, type: "password");
        AddTextField(builder, 7, "confirmpassword", "ConfirmPassword", User.ConfirmedPassword, value => User.ConfirmedPassword = value, () => User.ConfirmedPassword, type: "password");

        // Built inline because the checkbox binds a bool, while AddTextField handles only string
        // inputs.
        builder.OpenComponent<InputCheckbox>(8);
        builder.AddAttribute(9, "id", "forceChangePassword");
        builder.AddAttribute(10, nameof(InputCheckbox.Value), User.ForceChangePassword);
        builder.AddAttribute(11, nameof(InputCheckbox.ValueChanged), EventCallback.Factory.Create<bool>(this, value => User.ForceChangePassword = value));
        builder.AddAttribute(12, nameof(InputCheckbox.ValueExpression), (Expression<Func<bool>>)(() => User.ForceChangePassword));
        builder.CloseComponent();
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "for", "forceChangePassword");
        builder.AddAttribute(15, "class", "col-form-label");
        builder.AddContent(16, Loc["ForceChangePassword"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "modal-footer");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "submit");
        builder.AddAttribute(21, "class", "ds default dark");
        builder.AddContent(22, Loc["Add"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps each field in its own region, so five calls can reuse the same numbers 0–13 without
    /// clashing. The optional type and disabled attributes are left out when null. The value
    /// expression both names the field for validation and selects which messages appear beneath it.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string labelKey, string value, Action<string> setter, Expression<Func<string>> valueExpression, string? type = null, bool? disabled = null)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", id);
        builder.AddAttribute(2, "class", "col-form-label");
        builder.AddContent(3, Loc[labelKey]);
        builder.CloseElement();

        builder.OpenComponent<InputText>(4);
        builder.AddAttribute(5, "id", id);
        if (type is not null)
        {
            builder.AddAttribute(6, "type", type);
        }
        builder.AddAttribute(7, "style", "width: 100%");
        if (disabled is not null)
        {
            builder.AddAttribute(8, "disabled", disabled.Value);
        }
        builder.AddAttribute(9, nameof(InputText.Value), value);
        builder.AddAttribute(10, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string>(this, setter));
        builder.AddAttribute(11, nameof(InputText.ValueExpression), valueExpression);
        builder.CloseComponent();

        // Shows every message stored for this field, including those added through messageStore.
        builder.OpenComponent<ValidationMessage<string>>(12);
        builder.AddAttribute(13, nameof(ValidationMessage<string>.For), valueExpression);
        builder.CloseComponent();

        builder.CloseRegion();
    }
}
