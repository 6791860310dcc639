/*
 * Runs an authorized form for editing one product at a time. It loads all products, selects the
 * first one and lets the user switch products by key. A valid submit sends the selected product to
 * ProductService and sets either a localized success message or an error taken from the response.
 * Both message fields are cleared whenever the product changes and before each submit result is
 * written, so after a submit at most one of them is non-empty.
 */
#pragma warning disable 1591

namespace AccountPortal.WebApp.Shared
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.Extensions.Localization;
    using AccountPortal.Shared;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components.Routing;
    using AccountPortal.WebApp.Services;

    [Authorize]
    public partial class SetupProductsForm
    {
        // product select validation
        private EditContext selectContext;

        // product validation
        private EditContext productEditContext;

        // products
        private Product[] products;

        // Inject services
        [Inject] public ProductService ProductService { get; set; }

        //local properties
        private Product SelectedProduct { get; set; }
        /// <summary>
        /// Holds the localized text from Loc after a successful update.
        /// </summary>
        private string validationOKMessage;
        /// <summary>
        /// Holds the response's reason phrase, or its status code if there is no reason phrase.
        /// </summary>
        private string validationErrorMessage;

        // initialize
        protected override async Task OnInitializedAsync() 
        {
            // init
            validationOKMessage = string.Empty;

            // init our edit context
            SelectedProduct = new Product();
            // Both contexts are built around the same blank Product instance.
            productEditContext = new EditContext(SelectedProduct);
            selectContext = new EditContext(SelectedProduct);

            // get our products
            products = await ProductService.GetProducts();

            // select first one
            if (products.Any())
            {
                // If no products are returned, the blank Product created above stays selected.
                SelectedProduct = products[0];
            }
        }


        // product change
        private async Task OnProductChanged(string product)
        {
            // set new value
            SelectedProduct = products.FirstOrDefault(p => p.Key == product);

            // reset validation messages
            validationErrorMessage = validationOKMessage = string.Empty;
        }

        // Submit
        protected async Task ValidFormSubmitted(EditContext editContext) 
        { 
            var responseMessage = await ProductService.UpdateProduct(SelectedProduct);
            // Clearing both fields first keeps a message from an earlier submit from being shown
            // with the new one.
            validationErrorMessage = validationOKMessage = string.Empty;

            // For example, a 404 response with no reason phrase leaves validationErrorMessage set
            // to NotFound.
            if (responseMessage.IsSuccessStatusCode)
            {
                // success!
                validationOKMessage = Loc["UpdatedSuccessfully"];
            }
            else
            {
                // fail
                validationErrorMessage = responseMessage.ReasonPhrase ?? responseMessage.StatusCode.ToString();

            }
        }
    }
}
