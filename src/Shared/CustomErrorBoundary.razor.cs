/*
 * Error boundary that keeps every exception it has caught. When no ErrorContent is supplied, it
 * lists each exception's message in a red box. Recover empties the list before the base recovery.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountPortal.WebApp.Shared;


[Authorize]
public class CustomErrorBoundary : ErrorBoundary
{
    /// <summary>
    /// Grows by one with each caught error and is emptied only by Recover.
    /// </summary>
    List<Exception> receivedExceptions = new();

    protected override Task OnErrorAsync(Exception exception)
    {
        receivedExceptions.Add(exception);
        return base.OnErrorAsync(exception);
    }

    /// <summary>
    /// Declared with new, so it hides the base method: only a call through a CustomErrorBoundary
    /// reference clears the list, while a call through an ErrorBoundary reference skips the
    /// clearing.
    /// </summary>
    public new void Recover()
    {
        receivedExceptions.Clear();
        base.Recover();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no error, the children render normally.
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        // A supplied ErrorContent takes precedence over the built-in exception list.
        if (ErrorContent is not null)
        {
            builder.AddContent(1, ErrorContent(CurrentException));
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mt-4");
        builder.AddAttribute(4, "style", "background-color: #F71919; color: white; border: 2px dashed black; white-space: pre;");
        foreach (var exception in receivedExceptions)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "received-exception");
            builder.AddAttribute(7, "style", "background-color: rgba(255,255,255,0.3); margin: 0.5rem; padding: 0.5rem;");
            builder.AddContent(8, exception.Message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
