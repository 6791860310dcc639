using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Components;

/// <summary>
/// A question with Yes and No. The owner sets Message and calls Show; the answer goes to
/// CloseEventCallback, Yes as true and No as false.
/// </summary>
public partial class YesNoMessageBox : ComponentBase
{
    [Inject]
    private IStringLocalizer<YesNoMessageBox> Loc { get; set; }

    [Parameter]
    public string Caption { get; set; }

    [Parameter]
    public EventCallback<bool> CloseEventCallback { get; set; }

    public string Message { get; set; }

    public bool ShowDialog { get; set; }

    public void Show()
    {
        ShowDialog = true;
        StateHasChanged();
    }

    private async Task Close(bool answer)
    {
        ShowDialog = false;
        await CloseEventCallback.InvokeAsync(answer);
    }
}
