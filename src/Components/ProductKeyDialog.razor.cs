/*
 * Modal dialog where a signed-in user enters a product key for an account. Show resets the input
 * and builds a fresh EditContext with a validation handler and a message store. The handler
 * rejects empty keys and keys already present in Entitlements, ignoring case. Once the form is
 * valid, the key goes to AccountService.Verify. HTTP errors become field messages chosen by status
 * code, and a non-null customer list closes the dialog and notifies the parent with true.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using System.Net;
using System.Net.Http.Headers;

namespace AccountPortal.WebApp.Components;

[Authorize]
public partial class ProductKeyDialog : ComponentBase
{
    private EditContext editContext;
    private ValidationMessageStore messageStore;

    public InputText Input { get; set; }

    public bool ShowDialog { get; set; }

    public EMSEntitlement[]? Entitlements { get; set; }

    [Inject]
    public AccountService AccountService { get; set; }

    [Parameter]
    public EventCallback<bool> CloseEventCallback { get; set; }

    [Parameter]
    public string AccountID { get; set; }

    [Inject]
    private IStringLocalizer<ProductKeyDialog> Loc { get; set; }

    public string[]? Customers { get; set; }

    public void Show()
    {
        // This must run before the EditContext is created, because the context is bound to this
        // Input instance; a context built on the old object would validate stale values.
        ResetDialog();

        // Input needs to be created before!
        editContext = new(Input);
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new(editContext);

        ShowDialog = true;
        StateHasChanged();
    }

    public void Close()
    {
        ShowDialog = false;
        StateHasChanged();
    }

    private void ResetDialog()
    {
        Input = new();
    }

    private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        // Clearing first leaves only the messages from the current validation pass.
        messageStore?.Clear();

        // Check if user entered a nonempty key
        if (string.IsNullOrEmpty(Input.ProductKey))
        {
            messageStore?.Add(() => Input.ProductKey, Loc["KeyRequired"]);
            return;
        }

        if (Entitlements != null && Entitlements.Any(e => e.Key.Equals(Input.ProductKey, StringComparison.InvariantCultureIgnoreCase)))
        {
            messageStore?.Add(() => Input.ProductKey, Loc["KeyExists"]);
            return;
        }

    }

    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        // Reset so that a result from an earlier success cannot close the dialog after a failed
        // call.
        Customers = null;
        try
        {
            Customers = await AccountService.Verify(Input.ProductKey, AccountID);
        }
        catch (HttpRequestException e)
        {
            messageStore?.Clear();
            // 409 Conflict maps to KeyUsed and 404 NotFound to KeyInvalid; any other status,
            // including a missing one, maps to KeyError.
            switch (e.StatusCode)
            {
                case HttpStatusCode.Conflict:
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyUsed"]);
                    break;
                case HttpStatusCode.NotFound:
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyInvalid"]);
                    break;
                default:
                    messageStore?.Add(() => Input.ProductKey, Loc["KeyError"]);
                    break;  
            }
        }

        // On failure Customers stays null, so the dialog remains open and shows the message.
        if (Customers != null)
        {
            ShowDialog = false;
            await CloseEventCallback.InvokeAsync(true);
            StateHasChanged();
        }

    }

    /// <summary>
    /// Removes the handler attached in Show; nothing happens if Show was never called.
    /// </summary>
    public void Dispose()
    {
        if (editContext != null)
            editContext.OnValidationRequested -= HandleValidationRequested;
    }

    public class InputText
    {
        public string ProductKey { get; set; }
    }
}
