using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Shared;

/// <summary>
/// Links to the super admin pages; Test only for a user with test access.
/// </summary>
public partial class SuperAdminLayout
{
    [Inject]
    public UserService UserService { get; set; }

    [Inject]
    private IStringLocalizer<SuperAdminLayout> Loc { get; set; }

    private bool hasTestAccess;

    protected override async Task OnInitializedAsync()
    {
        hasTestAccess = await UserService.HasTestAccess();
    }
}
