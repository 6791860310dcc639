/*
 * Shows a modal password-reset form for the account named by Email, sends the new password through
 * AzureADUserService and reports failures as field messages. A parent calls Show, which builds a
 * fresh AzureADUser and an EditContext bound to it, hooks up custom validation and sets ShowDialog
 * so that BuildRenderTree draws the modal. On submit, EditForm runs HandleValidationRequested, and
 * ValidFormSubmitted calls the service only if no messages remain. A successful reset closes the
 * dialog and invokes CloseEventCallback; a failed one attaches an error to the Email field.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net;

namespace AccountPortal.WebApp.Components;

[Authorize]
public class ResetPasswordDialog : ComponentBase
{
    /// <summary>
    /// Both are created in Show and belong to the current User instance; messages added to
    /// messageStore appear in ValidationMessage components whose For expression names the same User
    /// property.
    /// </summary>
    private EditContext editContext;
    private ValidationMessageStore messageStore;

    /// <summary>
    /// Holds this dialog's own strings, while AdUserLoc supplies the field labels and password
    /// messages.
    /// </summary>
    [Inject]
    private IStringLocalizer<ResetPasswordDialog> Loc { get; set; }

    [Inject]
    private IStringLocalizer<AzureADUserDialog> AdUserLoc { get; set; }

    /// <summary>
    /// Show is the only method shown that sets this to true, and it does so after editContext
    /// exists, which EditForm needs when it renders.
    /// </summary>
    public bool ShowDialog { get; set; }

    [Inject]
    public AzureADUserService AzureADUserService { get; set; }
    /// <summary>
    /// Copied into User.Email on each Show, so a change to this parameter takes effect only the
    /// next time the dialog opens.
    /// </summary>
    [Parameter]
    public string Email { get; set; }

    public AzureADUser User { get; set; } = new AzureADUser();


    /// <summary>
    /// Invoked with true both after Close and after a successful reset, so the argument does not
    /// tell the parent which of the two happened.
    /// </summary>
    [Parameter]
    public EventCallback<bool> CloseEventCallback { get; set; }


    public void Show()
    {
        // This must run before the EditContext is built, because the context and its message store
        // are tied to the User instance that exists when they are created.
        ResetDialog();
        editContext = new EditContext(User);
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new(editContext);

        ShowDialog = true;
        StateHasChanged();
    }


    /// <summary>
    /// Hides the dialog and notifies the parent, but keeps User and editContext, so the entered
    /// values stay until the next Show replaces them.
    /// </summary>
    public async void Close()
    {
        ShowDialog = false;
        await CloseEventCallback.InvokeAsync(true);
        StateHasChanged();
    }

    private void ResetDialog()
    {
        User = new AzureADUser();
        User.Email = Email;
    }

    /// <summary>
    /// EditForm raises this during validation on submit. The else-if chain records at most one
    /// message, checked in order. For example, Password "abc" with an empty ConfirmedPassword gives
    /// only the required message on ConfirmedPassword, and the match and ValidatePassword checks
    /// are not reached.
    /// </summary>
    private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        // Also removes server errors left by the previous submit, so they do not block validation
        // a second time.
        messageStore?.Clear();
        if (string.IsNullOrEmpty(User.Password))
        {
            messageStore?.Add(() => User.Password, AdUserLoc["PasswordRequired"]);
        }
        else if (string.IsNullOrEmpty(User.ConfirmedPassword))
        {
            messageStore?.Add(() => User.ConfirmedPassword, AdUserLoc["PasswordRequired"]);
        }
        else if (User.Password != User.ConfirmedPassword)
        {
            messageStore?.Add(() => User.Password, AdUserLoc["PasswordsDontMatch"]);
        }
        else if (!User.ValidatePassword())
        {
            messageStore?.Add(() => User.Password, AdUserLoc["PasswordInvalid"]);
        }
    }

    /// <summary>
    /// Runs only when validation leaves no messages.
    /// </summary>
    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        var response = await AzureADUserService.ResetPassword(User);
        // Any status other than 200 keeps the dialog open. 409 gets its own message and every
        // other status gets the generic one; both are attached to the disabled Email field so that
        // its ValidationMessage shows them.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            messageStore?.Clear();
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                messageStore?.Add(() => User.Email, Loc["ResetPasswordUserError"]);
            }
            else
            {
                messageStore?.Add(() => User.Email, Loc["Error"]);
            }
        }
        else
        {
            ShowDialog = false;
            await CloseEventCallback.InvokeAsync(true);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Removes the handler from the last EditContext only, and does nothing if Show was never
    /// called.
    /// </summary>
    public void Dispose()
    {
        if (editContext is not null)
            editContext.OnValidationRequested -= HandleValidationRequested;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden, nothing is rendered, including the EditForm.
        if (!ShowDialog)
            return;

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
        builder.AddContent(13, Loc["ResetPassword"].Value);
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "close-button d-flex flex-column justify-content-center");
        // The close button calls Close directly, with no validation and no service call.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(18, "<i class=\"ds-icon-default-close\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // Passing the existing EditContext, rather than a model, makes the form use the context
        // that HandleValidationRequested and messageStore are attached to.
        builder.OpenComponent<EditForm>(20);
        builder.AddAttribute(21, "EditContext", editContext);
        builder.AddAttribute(22, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
        // The context argument is not used; the fields bind to User directly, which is the same
        // object the EditContext wraps.
        builder.AddAttribute(23, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenElement(24, "div");
            formBuilder.AddAttribute(25, "class", "modal-body");
            // Adds attribute-based validation of User next to the custom handler; its messages
            // come from its own store, not from messageStore.
            formBuilder.OpenComponent<DataAnnotationsValidator>(26);
            formBuilder.CloseComponent();

            formBuilder.OpenElement(28, "label");
            formBuilder.AddAttribute(29, "for", "email");
            formBuilder.AddAttribute(30, "class", "col-form-label");
            formBuilder.AddContent(31, AdUserLoc["Email"].Value);
            formBuilder.CloseElement();
            formBuilder.OpenComponent<InputText>(33);
            formBuilder.AddAttribute(34, "id", "email");
            formBuilder.AddAttribute(35, "style", "width: 100%");
            formBuilder.AddAttribute(36, "disabled", "disabled");
            formBuilder.AddAttribute(37, "Value", User.Email);
            formBuilder.AddAttribute(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Email = value));
            // ValueExpression gives the input the same field identity as messageStore's () =>
            // User.Email, so validation styling and messages line up.
            formBuilder.AddAttribute(39, "ValueExpression", (Expression<Func<string>>)(() => User.Email));
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<ValidationMessage<string>>(41);
            formBuilder.AddAttribute(42, "For", (Expression<Func<string>>)(() => User.Email));
            formBuilder.CloseComponent();

            formBuilder.OpenElement(44, "label");
            formBuilder.AddAttribute(45, "for", "password");
            formBuilder.AddAttribute(46, "class", "col-form-label");
            formBuilder.AddContent(47, AdUserLoc["Password"].Value);
            formBuilder.CloseElement();
            formBuilder.OpenComponent<InputText>(49);
            formBuilder.AddAttribute(50, "id", "password");
            formBuilder.AddAttribute(51, "type", "password");
            formBuilder.AddAttribute(52, "style", "width: 100%");
            formBuilder.AddAttribute(53, "Value", User.Password);
            formBuilder.AddAttribute(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.Password = value));
            formBuilder.AddAttribute(55, "ValueExpression", (Expression<Func<string>>)(() => User.Password));
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<ValidationMessage<string>>(57);
            formBuilder.AddAttribute(58, "For", (Expression<Func<string>>)(() => User.Password));
            formBuilder.CloseComponent();

            formBuilder.OpenElement(60, "label");
            formBuilder.AddAttribute(61, "for", "confirmpassword");
            formBuilder.AddAttribute(62, "class", "col-form-label");
            formBuilder.AddContent(63, AdUserLoc["ConfirmPassword"].Value);
            formBuilder.CloseElement();
            formBuilder.OpenComponent<InputText>(65);
            formBuilder.AddAttribute(66, "id", "confirmpassword");
            formBuilder.AddAttribute(67, "type", "password");
            formBuilder.AddAttribute(68, "style", "width: 100%");
            formBuilder.AddAttribute(69, "Value", User.ConfirmedPassword);
            formBuilder.AddAttribute(70, "ValueChanged", EventCallback.Factory.Create<string>(this, value => User.ConfirmedPassword = value));
            formBuilder.AddAttribute(71, "ValueExpression", (Expression<Func<string>>)(() => User.ConfirmedPassword));
            formBuilder.CloseComponent();
            formBuilder.OpenComponent<ValidationMessage<string>>(73);
            formBuilder.AddAttribute(74, "For", (Expression<Func<string>>)(() => User.ConfirmedPassword));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();

            formBuilder.OpenElement(76, "div");
            formBuilder.AddAttribute(77, "class", "modal-footer");
            // A submit button, so clicking it makes EditForm validate and then call OnValidSubmit.
            formBuilder.OpenElement(78, "button");
            formBuilder.AddAttribute(79, "type", "submit");
            formBuilder.AddAttribute(80, "class", "ds default dark");
            formBuilder.AddContent(81, Loc["OK"].Value);
            formBuilder.CloseElement();
            formBuilder.CloseElement();
        }));
        builder.CloseComponent();

        // These close modal-content, modal-dialog and the outer modal div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
