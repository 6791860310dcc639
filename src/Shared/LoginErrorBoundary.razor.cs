/*
 * Error boundary that frames its child content in a bordered box with a localized retry button
 * beneath it. The button's label comes from the Authentication page's localizer, and pressing it
 * navigates to the root path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Shared;


/// <summary>
/// Child content shows with a retry button beneath it; after an error only the button stays, so
/// the failing child is not rendered again.
/// </summary>
[Authorize]
public class LoginErrorBoundary:ErrorBoundary
{
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private IStringLocalizer<Pages.Authentication> Loc { get; set; }

    protected async Task OnLogin()
    {
        // The first false keeps navigation client-side without a full page reload; the second adds
        // a history entry instead of replacing the current one.
        Navigation.NavigateTo("/",false,false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "m-4 p-4 border border-2 rounded");
        builder.AddAttribute(2, "style", "white-space: pre;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "received-exception");
        // Once an exception is caught, this div stays empty; the exception text itself is never
        // rendered.
        if (CurrentException is null)
            builder.AddContent(5, ChildContent);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "ds default dark");
        // Passed as a Func<Task>, which Blazor wires as the click handler and follows with a
        // re-render.
        builder.AddAttribute(11, "onclick", new Func<Task>(OnLogin));
        builder.AddContent(12, Loc["TryAgain"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
