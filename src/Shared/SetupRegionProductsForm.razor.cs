/*
 * Renders a two-part editor for per-region product settings: the first form picks a region and one
 * of its products, and the second form edits that product's launch, buy and trial URLs and its
 * description. On init it loads the regions for the current UI culture, then preselects the first
 * region and that region's first product. The select handlers reload or swap SelectedProduct as
 * the choices change. Each time SelectedProduct is replaced, productEditContext is rebuilt over
 * the new object so the inputs and validation follow it. Both forms submit through
 * ValidFormSubmitted, which sends the current SelectedProduct to ProductService.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AccountPortal.WebApp.Shared
{
    [Authorize]
    public class SetupRegionProductsForm : ComponentBase
    {
        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private IStringLocalizer<SetupRegionProductsForm> Loc { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        public RegionService RegionService { get; set; }

        [Inject]
        public ProductService ProductService { get; set; }
        
        
        /// <summary>
        /// Context for the first form, built once over SelectedRegion; that object is never
        /// replaced afterwards, only its ID changes, so this context stays attached to it.
        /// </summary>
        private EditContext regionEditContext;
        private EditContext productEditContext;
        /// <summary>
        /// Both arrays stay null until their service call returns, and the option builders show a
        /// Progress component while they are null.
        /// </summary>
        Region[]? regions;
        RegionProduct[]? regionProducts;

        private Region SelectedRegion { get; set; }
        private RegionProduct SelectedProduct { get; set; }

        protected override async Task OnInitializedAsync()
        {
            SelectedRegion = new();
            regionEditContext = new(SelectedRegion);
            SelectedProduct = new();
            // This context is built over the blank product created here. Each later assignment
            // that replaces SelectedProduct builds a new context over the new object.
            productEditContext = new(SelectedProduct);

            // Regions are requested with the current UI culture's name, and the first entry
            // becomes the default selection.
            regions = await RegionService.GetRegions(System.Globalization.CultureInfo.CurrentUICulture.Name, true);
            if (regions.Any())
            {
                // Defaul to first region
                SelectedProduct.Region = SelectedRegion.ID = regions[0].ISOCode;
                // The chained assignment above sets both the region selection and the blank
                // product's Region to the first ISO code. With no regions, nothing loads here and
                // regionProducts stays null, so the product select keeps showing Progress.
                regionProducts = await ProductService.GetRegionProducts(regions[0].ISOCode);
                if (regionProducts.Any())
                {
                    // Default to first product in the region
                    SelectedProduct = regionProducts[0];
                    // A new context is needed because the existing one still wraps the blank
                    // product created above.
                    productEditContext = new(SelectedProduct);
                }
            }
        }

        /// <summary>
        /// Event when selecting a new region
        /// </summary>
        private async Task OnRegionChanged(string region)
        {
            // Only the ID is mutated, so regionEditContext keeps wrapping the same SelectedRegion
            // object.
            SelectedRegion.ID = region;
            regionProducts = await ProductService.GetRegionProducts(region);
            if (regionProducts.Any())
            {
                // Default to first product in the region
                SelectedProduct = regionProducts[0];
            }
            else {
                // This region has no products -- create a blank one
                SelectedProduct = new() { Region = region};
            }
            // Rebuilt after both branches because SelectedProduct is a different object in each.
            // For example, switching to a region with no products yields a blank product whose
            // Region is that region's code, so a later update still carries the chosen region.
            productEditContext = new(SelectedProduct);
        }

        /// <summary>
        /// Event when selecting a new product
        /// </summary>
        private async Task OnProductChanged(string product)
        {
            // Looks up the chosen key among the products currently loaded for the selected region;
            // if keys repeat, the first match wins.
            SelectedProduct = regionProducts.FirstOrDefault(p => p.ProductKey == product);
            productEditContext = new(SelectedProduct);
        }

        /// <summary>
        /// Shared by both forms. The passed context is not used, so whichever form is submitted,
        /// the current SelectedProduct is what gets saved.
        /// </summary>
        protected async Task ValidFormSubmitted(EditContext editContext)
        {
            await ProductService.UpdateRegionProduct(SelectedProduct);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Two sibling EditForms: the first holds the region and product selects, and the
            // second holds the product fields and the submit button.
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "EditContext", regionEditContext);
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
            // The lambda ignores the form's context argument and returns the method group, which
            // converts to a RenderFragment.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => BuildRegionFormContent));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenComponent<EditForm>(5);
            // The field is read at render time, so a context rebuilt by a handler is picked up on
            // the next render.
            builder.AddAttribute(6, "EditContext", productEditContext);
            builder.AddAttribute(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
            builder.AddAttribute(8, "ChildContent", (RenderFragment<EditContext>)(context => BuildProductFormContent));
            builder.CloseComponent();
        }

        private void BuildRegionFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\r\n    ");
            AddLabel(builder, 2, "region", Loc["Country"].Value);
            builder.AddMarkupContent(3, "\r\n    ");
            // The expression lets InputSelect identify the bound field for validation, while the
            // separate value argument supplies what is shown. Changes go to OnRegionChanged
            // instead of writing the field directly.
            AddSelect(builder, 4, "region", () => SelectedRegion.ID, SelectedRegion.ID, OnRegionChanged, BuildRegionOptions);
            builder.AddMarkupContent(5, "\r\n    ");
            AddLabel(builder, 6, "products", Loc["Products"].Value);
            builder.AddMarkupContent(7, "\r\n    ");
            // This select sits in the region form even though it binds SelectedProduct.ProductKey.
            // Picking a product swaps SelectedProduct through OnProductChanged.
            AddSelect(builder, 8, "products", () => SelectedProduct.ProductKey, SelectedProduct.ProductKey, OnProductChanged, BuildProductOptions);
        }

        private void BuildRegionOptions(RenderTreeBuilder builder)
        {
            if (regions == null)
            {
                builder.OpenComponent<Progress>(0);
                builder.CloseComponent();
                return;
            }
            // Sequence numbers 1 to 3 repeat on every iteration because they mark positions in the
            // source, not individual items.
            foreach (Region region in regions)
            {
                builder.OpenElement(1, "option");
                builder.AddAttribute(2, "value", region.ISOCode);
                builder.AddContent(3, region.DisplayName);
                builder.CloseElement();
            }
        }

        private void BuildProductOptions(RenderTreeBuilder builder)
        {
            if (regionProducts == null)
            {
                builder.OpenComponent<Progress>(0);
                builder.CloseComponent();
                return;
            }
            foreach (RegionProduct product in regionProducts)
            {
                // Each option's value is the product key, and that key is what OnProductChanged
                // receives to look the product up again.
                builder.OpenElement(1, "option");
                builder.AddAttribute(2, "value", product.ProductKey);
                builder.AddContent(3, product.ProductName);
                builder.CloseElement();
            }
        }

        private void BuildProductFormContent(RenderTreeBuilder builder)
        {
            AddLabel(builder, 0, "launchURL", Loc["LaunchURL"].Value);
            builder.AddMarkupContent(1, "\r\n    ");
            // Each input gets the current value, a setter that writes back into SelectedProduct,
            // and an expression over the same property for validation lookup.
            AddTextInput<InputText>(builder, 2, "launchURL", SelectedProduct.LaunchURL, value => SelectedProduct.LaunchURL = value, () => SelectedProduct.LaunchURL);
            builder.AddMarkupContent(3, "\r\n    ");
            AddLabel(builder, 4, "buyURL", Loc["SalesURL"].Value);
            builder.AddMarkupContent(5, "\r\n    ");
            AddTextInput<InputText>(builder, 6, "buyURL", SelectedProduct.BuyURL, value => SelectedProduct.BuyURL = value, () => SelectedProduct.BuyURL);
            builder.AddMarkupContent(7, "\r\n    ");
            AddLabel(builder, 8, "trialURL", Loc["TrialURL"].Value);
            builder.AddMarkupContent(9, "\r\n    ");
            AddTextInput<InputText>(builder, 10, "trialURL", SelectedProduct.TrialURL, value => SelectedProduct.TrialURL = value, () => SelectedProduct.TrialURL);
            builder.AddMarkupContent(11, "\r\n    ");
            AddLabel(builder, 12, "description", Loc["Description"].Value);
            builder.AddMarkupContent(13, "\r\n    ");
            AddTextInput<InputTextArea>(builder, 14, "description", SelectedProduct.Description, value => SelectedProduct.Description = value, () => SelectedProduct.Description);
            builder.AddMarkupContent(15, "\r\n    <p></p>\r\n    ");
            // This submit button is the only one rendered, and it sits inside the product form, so
            // it submits that form.
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "submit");
            builder.AddAttribute(18, "class", "ds default dark");
            builder.AddContent(19, Loc["Update"].Value);
            builder.CloseElement();
        }

        private static void AddLabel(RenderTreeBuilder builder, int sequence, string forId, string text)
        {
            // Opening a region gives the helper its own sequence space starting at 0, so each
            // caller reserves only one sequence number per helper call.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", forId);
            builder.AddAttribute(2, "class", "col-form-label");
            builder.AddContent(3, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void AddSelect(RenderTreeBuilder builder, int sequence, string id, Expression<Func<string>> valueExpression, string value, Func<string, Task> onChanged, RenderFragment options)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<InputSelect<string>>(0);
            builder.AddAttribute(1, "id", id);
            builder.AddAttribute(2, "style", "width: 100%");
            builder.AddAttribute(3, "ValueExpression", valueExpression);
            builder.AddAttribute(4, "Value", value);
            // Wrapping the async handler in an EventCallback tied to this component makes the
            // component re-render after the handler's task completes.
            builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
            builder.AddAttribute(6, "ChildContent", options);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The constraint limits TInput to string-valued input components such as InputText and
        /// InputTextArea.
        /// </summary>
        private void AddTextInput<TInput>(RenderTreeBuilder builder, int sequence, string id, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
            where TInput : InputBase<string>
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TInput>(0);
            builder.AddAttribute(1, "id", id);
            builder.AddAttribute(2, "style", "width: 100%");
            builder.AddAttribute(3, "Value", value);
            // The Action setter becomes an EventCallback bound to this component, so an edited
            // value is written into SelectedProduct and also triggers a re-render.
            builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddAttribute(5, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
