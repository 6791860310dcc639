/*
 * Renders, through a hand-written render tree, a modal that shows read-only details of one product
 * key for an account and lets admins change or reset how many single-user releases that key
 * allows. A caller sets AccountID and EntitlementKey and then calls Show. Show first renders a
 * progress indicator, then loads the user role, the account and the entitlement, rewrites product
 * names, works out the release message and builds an EditContext before rendering again.
 * BuildRenderTree hands off to the header and body builders, each in its own region. The update
 * and reset actions call ProductService and then run Show again to reload everything.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Pages;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AccountPortal.WebApp.Components;

[Authorize]
public class ProductKeyInfoDialog : ComponentBase
{
    [Inject]
    public AccountService AccountService { get; set; }

    [Inject]
    public ProductService ProductService { get; set; }

    [Inject]
    public UserService UserService { get; set; }

    [Inject] 
    private NavigationManager Navigation { get; set; }

    [Inject]
    private IStringLocalizer<ProductKeys> LocProductKeys { get; set; }

    [Inject]
    private IStringLocalizer<ProductKeyInfoDialog> Loc { get; set; }

    /// <summary>
    /// Wraps the loaded entitlement object itself, so edits in the max-releases form are written
    /// straight into entitlement.MaxReleaseSingleUserCount.
    /// </summary>
    private EditContext editContext;

    /// <summary>
    /// While false, BuildRenderTree emits nothing at all.
    /// </summary>
    public bool ShowDialog { get; set; } = false;

    private Account account = null;
    /// <summary>
    /// Null while loading; BuildRenderTree takes null as the signal to show Progress instead of the
    /// content.
    /// </summary>
    private EMSEntitlement entitlement = null;

    /// <summary>
    /// Null when the key has no release maximum, which hides the releases field in BuildBody.
    /// </summary>
    private string releaseUserMessage;
    private UserRole userRole;
    /// <summary>
    /// Set by GetReleaseUserMessage; when true, users without admin rights no longer get the
    /// Release button.
    /// </summary>
    private bool releaseUserExceeded;

    [Parameter]
    public EventCallback<bool> CloseEventCallback { get; set; }

    /// <summary>
    /// These are plain properties, not parameters, so they must be set before Show, which passes
    /// them to the services; the release URL also uses AccountID.
    /// </summary>
    public string AccountID { get; set; }
    public string EntitlementKey { get; set; }

    /// <summary>
    /// Only SuperAdmin and Admin see the max-releases form and the Reset button, and they can still
    /// release once the limit is reached.
    /// </summary>
    private bool CanManageReleases => userRole == UserRole.SuperAdmin || userRole == UserRole.Admin;

    /// <summary>
    /// Clearing entitlement and rendering first shows the spinner while the three service calls run
    /// one after another. The later steps need the loaded entitlement, and the EditContext must
    /// wrap that same object. Being async void, it can't be awaited, so callers go on before the
    /// reload ends.
    /// </summary>
    public async void Show()
    {
        entitlement = null;

        ShowDialog = true;

        StateHasChanged();

        userRole = await UserService.GetUserRole(null);
        account = await AccountService.GetAccount(AccountID);
        entitlement = await ProductService.GetEMSEntitlement(AccountID, EntitlementKey);
        ReplaceConcurrent(entitlement);

        releaseUserMessage = GetReleaseUserMessage(entitlement);

        editContext = new EditContext(entitlement);

        StateHasChanged();
    }

    /// <summary>
    /// Rewrites product names in place, ignoring case, so "Concurrent Seat" becomes "Connected
    /// Seat"; the product table shows and sorts by these rewritten names.
    /// </summary>
    private void ReplaceConcurrent(EMSEntitlement entitlement)
    {
        if (entitlement == null || entitlement.Products == null)
        {
            return;
        }

        foreach (EMSProduct product in entitlement.Products)
        {
            product.Name = product.Name.Replace("Concurrent", "Connected", StringComparison.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Returns the text for the releases field and sets releaseUserExceeded as a side effect. With
    /// max 3: no count, no last time or a count of 0 gives "0 Of 3"; a count of 1 gives "1 Of 3
    /// Until" a date; a count of 3 gives "ExceededUntil" that date. The words are localized.
    /// </summary>
    private string GetReleaseUserMessage(EMSEntitlement entitlement)
    {
        // Reset on each call so a value from an earlier load doesn't carry over.
        releaseUserExceeded = false;

        // Matches when the entitlement is null or has no maximum.
        if (entitlement is not { MaxReleaseSingleUserCount: not null })
        {
            return null;
        }

        if (entitlement.ReleaseSingleUserCount == null || entitlement.LastReleaseSingleUserTime == null || entitlement.ReleaseSingleUserCount == 0)
        {
            return $"0 {Loc["Of"]} {entitlement.MaxReleaseSingleUserCount}";
        }

        // Releases become available again one year after the last release, shown in the current
        // culture's short date format.
        var releaseAvailableDate = entitlement.LastReleaseSingleUserTime.Value.AddYears(1).ToShortDateString();

        // Also true when the count is above the maximum, e.g. 4 of 3 after the maximum was
        // lowered.
        if (entitlement.ReleaseSingleUserCount >= entitlement.MaxReleaseSingleUserCount)
        {
            releaseUserExceeded = true;
            return $"{Loc["ExceededUntil"]} {releaseAvailableDate}";
        }

        return $"{entitlement.ReleaseSingleUserCount} {Loc["Of"]} {entitlement.MaxReleaseSingleUserCount} {Loc["Until"]} {releaseAvailableDate}";
    }

    /// <summary>
    /// OnValidSubmit handler. By now InputNumber has written the edited number into entitlement, so
    /// the new maximum is what gets sent; Show then reloads the stored state.
    /// </summary>
    protected async Task UpdateReleaseSingleUserCount(EditContext editContext)
    {
        await ProductService.UpdateMaxReleaseSingleUserCount(entitlement.Key, entitlement.MaxReleaseSingleUserCount.Value);

        Show(); // Refresh
    }

    /// <summary>
    /// Asks ProductService to reset the count for this key, then reloads so the message and the
    /// Reset button match the new count.
    /// </summary>
    protected async Task ResetReleaseSingleUserCount()
    {
        await ProductService.ResetReleaseSingleUserCount(entitlement.Key);

        Show(); // Refresh
    }

    /// <summary>
    /// Only hides and re-renders; the loaded data stays until the next Show replaces it.
    /// </summary>
    public void Close()
    {
        ShowDialog = false;

        StateHasChanged();
    }

    /// <summary>
    /// Sequence numbers are fixed constants tied to their place in the code, so the diff can match
    /// frames between renders; they must not be computed at runtime. Regions let the helper
    /// builders start their own numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!ShowDialog)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "role", "dialog");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-md modal-dialog-scrollable");
        builder.AddAttribute(6, "style", "margin-right: 0;margin-bottom: 0 !important;margin-top: 0 !important;");
        builder.AddAttribute(7, "role", "document");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-content");
        builder.AddAttribute(10, "style", "background: #F7F7F7;height: 100%;min-height: 100vh;");

        // Entitlement is still loading, so only the progress indicator is shown.
        if (entitlement == null)
        {
            builder.OpenComponent<Progress>(11);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenRegion(12);
            BuildHeader(builder);
            builder.CloseRegion();

            builder.OpenRegion(13);
            BuildBody(builder);
            builder.CloseRegion();
        }

        // Closes modal-content, modal-dialog and the outer modal div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-header");
        builder.AddAttribute(2, "style", "background: #F7F7F7;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-header-text");
        builder.AddContent(5, Loc["ProductKeyInfo"].Value);
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "close-button d-flex flex-column justify-content-center");
        // Close only hides this component.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(9, "<i class=\"ds-icon-default-close\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Expects both account and entitlement to be loaded. Each optional field keeps its own fixed
    /// sequence number even when it is skipped, so hiding one field doesn't shift the others.
    /// Created is the only entitlement field that is always shown.
    /// </summary>
    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-body");
        builder.AddAttribute(2, "style", "background: #F7F7F7;");

        AddReadOnlyField(builder, 3, Loc["Customer"], account.Name);
        AddReadOnlyField(builder, 4, LocProductKeys["ProductKey"], entitlement.Key);

        if (!string.IsNullOrEmpty(entitlement.ProductName))
        {
            AddReadOnlyField(builder, 5, LocProductKeys["ProductName"], entitlement.ProductName);
        }

        if (!string.IsNullOrEmpty(entitlement.SerialNumber))
        {
            AddReadOnlyField(builder, 6, LocProductKeys["SerialNumber"], entitlement.SerialNumber);
        }

        if (!string.IsNullOrEmpty(entitlement.ContractType))
        {
            AddReadOnlyField(builder, 7, LocProductKeys["ContractType"], entitlement.ContractType);
        }

        if (!string.IsNullOrEmpty(entitlement.LicenseType))
        {
            // LicenseType is used as a localization key; IStringLocalizer gives back the key
            // itself when no resource matches.
            AddReadOnlyField(builder, 8, LocProductKeys["LicenceType"], LocProductKeys[entitlement.LicenseType].Value);
        }

        if (!string.IsNullOrEmpty(entitlement.Tenant))
        {
            AddReadOnlyField(builder, 9, Loc["Tenant"], entitlement.Tenant);
        }

        // A negative limit hides the field; 0 is still shown.
        if (entitlement.ConcurrencyLimit >= 0)
        {
            AddReadOnlyField(builder, 10, LocProductKeys["UserLimit"], entitlement.ConcurrencyLimit);
        }

        // DateTime.MaxValue means the key never expires, so the field is left out; the product
        // table treats it the same way.
        if (entitlement.ExpiryDate != DateTime.MaxValue)
        {
            AddReadOnlyField(builder, 11, LocProductKeys["Expires"], entitlement.ExpiryDate.ToLocalTime().ToShortDateString());
        }

        if (!string.IsNullOrEmpty(entitlement.SingleUserName))
        {
            builder.OpenRegion(12);
            BuildSingleUserName(builder);
            builder.CloseRegion();
        }

        if (releaseUserMessage != null)
        {
            builder.OpenRegion(13);
            BuildSingleUserReleases(builder);
            builder.CloseRegion();
        }

        // Needs both a maximum to edit and an admin role.
        if (entitlement.MaxReleaseSingleUserCount.HasValue && CanManageReleases)
        {
            builder.OpenRegion(14);
            BuildMaxReleasesForm(builder);
            builder.CloseRegion();
        }

        if (!string.IsNullOrEmpty(entitlement.FingerprintName))
        {
            AddReadOnlyField(builder, 15, Loc["FingerprintName"], entitlement.FingerprintName);
        }

        if (entitlement.LatestActivationDate.HasValue)
        {
            AddReadOnlyField(builder, 16, Loc["LatestRefresh"], entitlement.LatestActivationDate.Value.ToLocalTime().ToShortDateString());
        }

        AddReadOnlyField(builder, 17, Loc["Created"], entitlement.KeyCreated.ToString());

        if (entitlement.ShowKeyInfoProducts)
        {
            builder.OpenRegion(18);
            BuildProductTable(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the assigned user's name in a disabled input, with a Release button when allowed.
    /// </summary>
    private void BuildSingleUserName(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");

        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "col-form-label");
        builder.AddContent(3, Loc["SingleUserName"].Value);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row m-0");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-md p-0");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "style", "width: 100%");
        builder.AddAttribute(10, "value", entitlement.SingleUserName);
        builder.AddAttribute(11, "disabled", "disabled");
        builder.CloseElement();
        builder.CloseElement();

        // E.g. at 3 of 3 releases, releaseUserExceeded is true: a plain user gets no button but an
        // Admin still does. CanReleaseSingleUser must hold in every case.
        if (entitlement.CanReleaseSingleUser && (!releaseUserExceeded || CanManageReleases))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-md-auto");
            builder.AddAttribute(14, "style", "padding-left: 10px;padding-right: 0;");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "ds default dark");
            builder.AddAttribute(17, "style", "margin-top: 5px;height: 40px;");
            // Leaves this dialog for the release page, passing account, key and user name as path
            // segments.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Navigation.NavigateTo($"/releasesingleuser/{AccountID}/{entitlement.Key}/{entitlement.SingleUserName}")));
            builder.AddContent(19, Loc["Release"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows releaseUserMessage in a disabled input.
    /// </summary>
    private void BuildSingleUserReleases(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");

        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "col-form-label");
        builder.AddContent(3, LocProductKeys["SingleUserReleases"].Value);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row m-0");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-md p-0");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "style", "width: 100%");
        builder.AddAttribute(10, "value", releaseUserMessage);
        builder.AddAttribute(11, "disabled", "disabled");
        builder.CloseElement();
        builder.CloseElement();

        // These are the cases where GetReleaseUserMessage reports a real count, not "0 Of", so
        // Reset appears only when there is something to reset.
        if (entitlement.LastReleaseSingleUserTime.HasValue &&
            entitlement.ReleaseSingleUserCount.HasValue &&
            entitlement.ReleaseSingleUserCount.Value > 0 &&
            CanManageReleases)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-md-auto");
            builder.AddAttribute(14, "style", "padding-left: 10px;padding-right: 0;");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "ds default dark");
            builder.AddAttribute(17, "style", "margin-top: 5px;height: 40px;");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetReleaseSingleUserCount));
            builder.AddContent(19, Loc["Reset"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The DataAnnotationsValidator checks the entitlement's annotations, and only a valid submit
    /// reaches UpdateReleaseSingleUserCount. ChildContent is a RenderFragment&lt;EditContext&gt;
    /// with its own builder, so its sequence numbers start again at 0.
    /// </summary>
    private void BuildMaxReleasesForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddAttribute(1, "EditContext", editContext);
        builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, UpdateReleaseSingleUserCount));
        builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            formBuilder.OpenComponent<DataAnnotationsValidator>(0);
            formBuilder.CloseComponent();

            formBuilder.OpenElement(1, "label");
            // Matches the id given to the InputNumber below, so clicking the label focuses it.
            formBuilder.AddAttribute(2, "for", "maxCancelSessions");
            formBuilder.AddAttribute(3, "class", "col-form-label");
            formBuilder.AddContent(4, LocProductKeys["MaxSingleUserReleases"].Value);
            formBuilder.CloseElement();

            formBuilder.OpenElement(5, "div");
            formBuilder.AddAttribute(6, "class", "row m-0");

            formBuilder.OpenElement(7, "div");
            formBuilder.AddAttribute(8, "class", "col-md p-0");

            formBuilder.OpenComponent<InputNumber<int?>>(9);
            formBuilder.AddAttribute(10, "id", "maxCancelSessions");
            formBuilder.AddAttribute(11, "style", "width: 100%");
            formBuilder.AddAttribute(12, "Value", entitlement.MaxReleaseSingleUserCount);
            // Writes edits straight into the entitlement.
            formBuilder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => entitlement.MaxReleaseSingleUserCount = value));
            // Names the bound field for EditContext field tracking; InputNumber throws if it is
            // missing.
            formBuilder.AddAttribute(14, "ValueExpression", (Expression<Func<int?>>)(() => entitlement.MaxReleaseSingleUserCount));
            formBuilder.CloseComponent();

            formBuilder.OpenComponent<ValidationMessage<int?>>(15);
            // Must point at the same field as ValueExpression, or its messages won't show.
            formBuilder.AddAttribute(16, "For", (Expression<Func<int?>>)(() => entitlement.MaxReleaseSingleUserCount));
            formBuilder.CloseComponent();

            formBuilder.CloseElement();

            formBuilder.OpenElement(17, "div");
            formBuilder.AddAttribute(18, "class", "col-md-auto");
            formBuilder.AddAttribute(19, "style", "padding-left: 10px;padding-right: 0;");
            formBuilder.OpenElement(20, "button");
            formBuilder.AddAttribute(21, "type", "submit");
            formBuilder.AddAttribute(22, "style", "margin-top: 5px;height: 40px;");
            formBuilder.AddAttribute(23, "class", "ds default dark");
            formBuilder.AddContent(24, Loc["Update"].Value);
            formBuilder.CloseElement();
            formBuilder.CloseElement();

            formBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Expects entitlement.Products to be set. Rows have no keys, so across renders the diff
    /// matches them by position; the fixed numbers 12 to 18 repeat for each row.
    /// </summary>
    private void BuildProductTable(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p></p>");

        builder.OpenElement(1, "table");
        builder.AddAttribute(2, "class", "table");

        builder.OpenElement(3, "thead");
        builder.OpenElement(4, "tr");
        builder.OpenElement(5, "th");
        builder.AddContent(6, LocProductKeys["Product"].Value);
        builder.CloseElement();
        builder.OpenElement(7, "th");
        builder.AddContent(8, LocProductKeys["ExternalID"].Value);
        builder.CloseElement();
        builder.OpenElement(9, "th");
        builder.AddContent(10, LocProductKeys["Expires"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "tbody");
        // Sorts by the names already rewritten by ReplaceConcurrent.
        foreach (EMSProduct product in entitlement.Products.OrderBy(o => o.Name))
        {
            builder.OpenElement(12, "tr");

            builder.OpenElement(13, "td");
            builder.AddContent(14, product.Name);
            builder.CloseElement();

            builder.OpenElement(15, "td");
            builder.AddContent(16, product.ExternalID);
            builder.CloseElement();

            builder.OpenElement(17, "td");
            // A product with no expiry, marked by DateTime.MaxValue, gets a blank cell.
            builder.AddContent(18, product.ExpiryDate == DateTime.MaxValue
                ? string.Empty
                : product.ExpiryDate.ToLocalTime().ToShortDateString());
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps each field in a region at the caller's sequence number so that numbers 0 to 6 inside
    /// can be reused for every field. The value is any object and is set as the value attribute;
    /// disabled makes the field read-only.
    /// </summary>
    private static void AddReadOnlyField(RenderTreeBuilder builder, int sequence, string label, object value)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "col-form-label");
        builder.AddContent(2, label);
        builder.CloseElement();

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "style", "width: 100%");
        builder.AddAttribute(5, "value", value);
        builder.AddAttribute(6, "disabled", "disabled");
        builder.CloseElement();

        builder.CloseRegion();
    }
}
