using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Shared;

/// <summary>
/// Links to the open account's General, Product keys and Users pages.
/// </summary>
public partial class AccountLayout : IDisposable
{
    [Inject]
    private AppState AppState { get; set; }

    [Inject]
    private IStringLocalizer<AccountLayout> Loc { get; set; }

    protected override void OnInitialized()
    {
        // The open page sets AppState.AccountID after this layout first renders.
        AppState.OnChange += StateHasChanged;
    }

    public void Dispose()
    {
        AppState.OnChange -= StateHasChanged;
    }
}
