/*
 * A login page open to anonymous users. It asks for an email address, checks it with a
 * hand-written validation handler, and loads contact details and region data for the Region route
 * value, falling back to "GB". Both login paths only navigate to the root page.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;

namespace AccountPortal.WebApp.Pages;

[Authorize]
[AllowAnonymous]
public partial class Login
{
    private class InputText
    {
        public string Email { get; set; } = null!;
    }

    [Inject]
    private IStringLocalizer<Login> Loc { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }
    [Inject]
    public OpenService OpenService { get; set; }

    [Parameter]
    public string Region { get; set; }

    private InputText Input { get; set; }

    private EditContext editContext;
    private ValidationMessageStore messageStore;

    private RegionContact contactInfo;
    private Region region;

    protected override async Task OnInitializedAsync()
    {
        Input = new InputText();
        editContext = new EditContext(Input);
        // The handler runs on each validation request, and messageStore, tied to the same context,
        // receives its messages.
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new ValidationMessageStore(editContext);

        // Region data is localized with the current UI culture name, such as "en-GB".
        contactInfo = await OpenService.GetRegionContacts(Region ?? "GB");
        region = await OpenService.GetRegion(Region ?? "GB", System.Globalization.CultureInfo.CurrentUICulture.Name);
    }

    protected async Task OnLogin()
    {           
        // Navigates to the root without using the entered email.
        Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }

    void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)
    {
        // Clearing first stops a message from an earlier attempt staying after the email is filled
        // in.
        messageStore?.Clear();

        if (string.IsNullOrEmpty(Input.Email))
        {
            messageStore?.Add(() => Input.Email, "Email is required");
        }
    }

    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        // Runs only when validation adds no messages, i.e. the email is not empty.
        Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }
}
