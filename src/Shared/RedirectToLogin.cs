using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace AccountPortal.WebApp.Shared;

/// <summary>
/// Sends a visitor who is not signed in to the sign-in (App's NotAuthorized content).
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; }

    protected override void OnInitialized()
    {
        Navigation.NavigateToLogin("authentication/login");
    }
}
