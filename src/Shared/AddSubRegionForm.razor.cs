/*
 * Renders a form where the user picks a country, sees that country's existing sub-regions and
 * registers a new sub-region for it through RegionService. OnInitializedAsync wires an EditContext
 * around the private model, hooks a custom validation handler and loads two lists for the current
 * UI culture: the countries and the sub-regions. On submit, EditForm raises validation, and
 * HandleValidationRequested checks the typed name. ValidFormSubmitted runs only when no messages
 * were stored; it then registers, reloads the sub-regions and selects the new entry. HTTP failures
 * from registration become messages on the new-name field.
 */
using AccountPortal.Shared;
using AccountPortal.Shared.Utilities;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using System.Net;

namespace AccountPortal.WebApp.Shared;


[Authorize]
public class AddSubRegionForm : ComponentBase
{
    /// <summary>
    /// Form model: the selected country code, the selected existing sub-region's ID and the typed
    /// new name.
    /// </summary>
    private InputText Input { get; set; }
    private EditContext editContext;
    /// <summary>
    /// Messages added here are what ValidationMessage shows and what makes EditForm treat the form
    /// as invalid.
    /// </summary>
    private ValidationMessageStore messageStore;
    [Inject] private AppState AppState { get; set; }
    [Inject] public RegionService RegionService { get; set; }
    [Inject] private IStringLocalizer<AddSubRegionForm> Loc { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }

    /// <summary>
    /// Both arrays stay null until loaded; the dropdowns render Progress until then.
    /// </summary>
    private Region[] regions;
    private Region[] subRegions;

    protected override async Task OnInitializedAsync()
    {
        Input = new();
        // Created before the first await, so the render Blazor performs while the regions load
        // already has an EditContext for EditForm.
        editContext = new(Input);
        editContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new ValidationMessageStore(editContext);

        regions = await RegionService.GetRegions(System.Globalization.CultureInfo.CurrentUICulture.Name, false);

        // Preselects the first country so the sub-region dropdown can filter at once instead of
        // showing Progress for a null ISORegion.
        Input.ISORegion = regions[0].ISOCode;

        // Loaded with true, unlike the country list above; the sub-region dropdown filters this
        // list per country.
        subRegions = await RegionService.GetRegions(System.Globalization.CultureInfo.CurrentUICulture.Name, true);
    }

    void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        // Clearing first stops messages from earlier attempts, including server errors from
        // ValidFormSubmitted, from lingering.
        messageStore?.Clear();

        if (string.IsNullOrEmpty(Input.NewSubRegion))
        {
            messageStore?.Add(() => Input.NewSubRegion, "Sub region is empty");
        }
        else
        {
            // A name that is present but fails IsRowKeyValid gets a message naming the characters
            // it may not contain.
            if (!Input.NewSubRegion.IsRowKeyValid())
                messageStore?.Add(() => Input.NewSubRegion, "Sub region cannot contain characters: | / \\ ? # % ' + \"");
        }
    }

    private async Task OnRegionChanged(string region)
    {
        // Changing ISORegion makes the next render refilter the sub-region dropdown to the new
        // country; SubRegion is left as it was.
        Input.ISORegion = region;
    }

    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        try
        {
            // Only HttpRequestException is caught below; any other exception propagates out of the
            // submit handler.
            await RegionService.RegisterRegion(Input.ISORegion, Input.NewSubRegion);

            subRegions = await RegionService.GetRegions(System.Globalization.CultureInfo.CurrentUICulture.Name, true);

            // Picks the new entry by country and name: with ISORegion "DE" and NewSubRegion
            // "North", the ID of the row with ISOCode "DE" and SubRegion "North" is selected. If
            // no row matches, FirstOrDefault yields null and nothing is selected.
            Input.SubRegion = subRegions.Where(s => s.ISOCode == Input.ISORegion && s.SubRegion == Input.NewSubRegion).Select(s => s.ID).FirstOrDefault();
        }
        catch (HttpRequestException exc)
        {
            messageStore?.Clear();
            // Status 400 maps to an invalid code, 409 to a duplicate, and any other status, or
            // none, to a generic failure.
            if (exc.StatusCode == HttpStatusCode.BadRequest)
            {
                messageStore?.Add(() => Input.NewSubRegion, "Invalid region code");
            }
            else if(exc.StatusCode == HttpStatusCode.Conflict)
            {
                messageStore?.Add(() => Input.NewSubRegion, "Sub region already exists");
            }
            else
            {
                messageStore?.Add(() => Input.NewSubRegion, "Sub region could not be created");
            }
        }

        
    }

    public void Dispose()
    {
        // Detaches the handler so the EditContext no longer holds a reference to this component.
        if (editContext is not null)
        {
            editContext.OnValidationRequested -= HandleValidationRequested;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders; keep
    /// them constant when editing rather than computing them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddAttribute(1, "EditContext", editContext);
        builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
        builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
        {
            // The model's properties carry no validation attributes, so the field messages come
            // from HandleValidationRequested.
            formBuilder.OpenComponent<DataAnnotationsValidator>(4);
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(5, "\r\n    ");

            formBuilder.OpenElement(6, "label");
            formBuilder.AddAttribute(7, "for", "region");
            formBuilder.AddAttribute(8, "class", "col-form-label");
            formBuilder.AddContent(9, Loc["Country"]);
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(10, "\r\n    ");

            formBuilder.OpenComponent<InputSelect<string>>(11);
            formBuilder.AddAttribute(12, "id", "region");
            formBuilder.AddAttribute(13, "style", "width: 100%");
            // ValueExpression identifies the bound field for validation state; changes go through
            // OnRegionChanged rather than being assigned directly.
            formBuilder.AddAttribute(14, "ValueExpression", (Expression<Func<string>>)(() => Input.ISORegion));
            formBuilder.AddAttribute(15, "Value", Input.ISORegion);
            formBuilder.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<string>(this, OnRegionChanged));
            formBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(optionBuilder =>
            {
                if (regions == null)
                {
                    optionBuilder.OpenComponent<Progress>(18);
                    optionBuilder.CloseComponent();
                    return;
                }
                foreach (var region in regions)
                {
                    optionBuilder.OpenElement(19, "option");
                    optionBuilder.AddAttribute(20, "value", region.ISOCode);
                    optionBuilder.AddContent(21, region.DisplayName);
                    optionBuilder.CloseElement();
                }
            }));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(22, "\r\n    ");

            formBuilder.OpenElement(23, "label");
            formBuilder.AddAttribute(24, "for", "subregion");
            formBuilder.AddAttribute(25, "class", "col-form-label");
            formBuilder.AddContent(26, Loc["ExistingSubRegions"]);
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(27, "\r\n    ");

            formBuilder.OpenComponent<InputSelect<string>>(28);
            formBuilder.AddAttribute(29, "id", "subregion");
            formBuilder.AddAttribute(30, "style", "width: 100%");
            formBuilder.AddAttribute(31, "Value", Input.SubRegion);
            formBuilder.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.SubRegion = value));
            formBuilder.AddAttribute(33, "ValueExpression", (Expression<Func<string>>)(() => Input.SubRegion));
            formBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(optionBuilder =>
            {
                // Shows Progress until both lists are loaded and a country is selected.
                if (subRegions == null || regions == null || Input.ISORegion == null)
                {
                    optionBuilder.OpenComponent<Progress>(35);
                    optionBuilder.CloseComponent();
                    return;
                }
                // Only rows for the selected country with a non-empty SubRegion are listed; each
                // option's value is the ID, which is what Input.SubRegion stores.
                foreach (var subRegion in subRegions.Where(s => s.ISOCode == Input.ISORegion && !string.IsNullOrEmpty(s.SubRegion)))
                {
                    optionBuilder.OpenElement(36, "option");
                    optionBuilder.AddAttribute(37, "value", subRegion.ID);
                    optionBuilder.AddContent(38, subRegion.DisplayName);
                    optionBuilder.CloseElement();
                }
            }));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(39, "\r\n    ");

            formBuilder.OpenElement(40, "label");
            formBuilder.AddAttribute(41, "for", "newsubregion");
            formBuilder.AddAttribute(42, "class", "col-form-label");
            formBuilder.AddContent(43, Loc["NewSubRegion"]);
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(44, "\r\n    ");

            // Fully qualified because the nested InputText model class shadows the Forms component
            // of the same name.
            formBuilder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(45);
            formBuilder.AddAttribute(46, "id", "newsubregion");
            formBuilder.AddAttribute(47, "style", "width: 100%");
            formBuilder.AddAttribute(48, "Value", Input.NewSubRegion);
            formBuilder.AddAttribute(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.NewSubRegion = value));
            formBuilder.AddAttribute(50, "ValueExpression", (Expression<Func<string>>)(() => Input.NewSubRegion));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(51, "\r\n    ");

            // Shows both validation messages and the server errors added in ValidFormSubmitted.
            formBuilder.OpenComponent<ValidationMessage<string>>(52);
            formBuilder.AddAttribute(53, "For", (Expression<Func<string>>)(() => Input.NewSubRegion));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(54, "\r\n    <p></p>\r\n    ");

            formBuilder.OpenElement(55, "button");
            formBuilder.AddAttribute(56, "type", "submit");
            formBuilder.AddAttribute(57, "class", "ds default dark");
            formBuilder.AddContent(58, Loc["Add"]);
            formBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    private class InputText
    {
        public string ISORegion { get; set; }
        public string SubRegion { get; set; }
        public string NewSubRegion { get; set; }
    }
}
