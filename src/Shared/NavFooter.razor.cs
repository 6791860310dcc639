using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AccountPortal.WebApp.Shared;


[Authorize]
public class NavFooter : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "footer");
        builder.OpenElement(1, "div");
        builder.AddMarkupContent(2, "\r\n        © ");
        // Read from the local clock each time the component renders, so the year changes without
        // any edit.
        builder.AddContent(3, DateTime.Now.Year.ToString());
        builder.AddMarkupContent(4, " Garbelio. All rights reserved.\r\n        ");
        // Raw markup is inserted unescaped, so any text added to these strings must be valid HTML.
        builder.AddMarkupContent(5, "<a style=\"font-weight: bold;\" href=\"https://www.garbelio.com/\">www.garbelio.com</a>\r\n     | \r\n    ");
        builder.AddMarkupContent(6, "<a style=\"font-weight: bold;\" href=\"https://garbelio.com/documentation/policies-and-procedures/privacy-policy/\">Privacy Policy</a>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
