/*
 * Loads the entitlements of one account, optionally narrowed to one product, and renders them as a
 * table with a progress indicator while loading. OnParametersSetAsync clears the page state,
 * resolves the user's role, loads the account name for some roles, builds a product-name-to-icon
 * map and fetches the entitlements; BuildRenderTree only reads those fields. Clicking a row opens
 * a key information dialog, and super admins also get buttons to add a key or go to the account
 * deletion page. When the add-key dialog closes and reports a customer, a yes/no box asks for
 * confirmation; a yes registers the key and reruns the whole load.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Components;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AccountPortal.WebApp.Pages
{
    /// <summary>
    /// AccountID is required, while Product and EntitlementKey may be left out of the URL; a
    /// Product of "*" means every product.
    /// </summary>
    [Authorize]
    [Layout(typeof(AccountLayout))]
    [Route("/account/productkeys/{AccountID}/{Product?}/{EntitlementKey?}")]
    public class ProductKeys: ComponentBase
    {
        /// <summary>
        /// Receives the current account ID on every parameter set, and the account name lookup
        /// reads it back from here.
        /// </summary>
        [Inject]
        private AppState AppState { get; set; }


        [Inject]
        public ProductService ProductService { get; set; }

        [Inject]
        public UserService UserService { get; set; }
        
        [Inject]
        public AccountService AccountService { get; set; }
        [Parameter]
        public string AccountID { get; set; }

        [Parameter]
        public string Product { get; set; }

        [Parameter]
        public string EntitlementKey { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }

        [Inject] private IStringLocalizer<AccountLayout> LocLay { get; set; }
        [Inject] private IStringLocalizer<NavMenu> LocNav { get; set; }

        [Inject] private IStringLocalizer<ProductKeys> Loc { get; set; }

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree, so it is null until the first
        /// render has finished.
        /// </summary>
        private ProductKeyInfoDialog ProductKeyInfoDialog { get; set; }

        private ProductKeyDialog ProductKeyDialog { get; set; }
        /// <summary>
        /// Shown only after the add-key dialog closes with at least one customer name.
        /// </summary>
        protected YesNoMessageBox VerifyCustomerQuestion { get; set; }

        /// <summary>
        /// Maps each product name to its icon source. ToDictionary throws if two products share a
        /// name.
        /// </summary>
        private Dictionary<string, string> productIcons;
        /// <summary>
        /// Null while a load is in progress or after a result was discarded; BuildRenderTree shows
        /// the progress indicator in that state.
        /// </summary>
        private EMSEntitlement[] entitlements = null;
        private EMSEntitlement selectedEntitlement = null;
        /// <summary>
        /// A Product route value equal to this is sent to the service as null, so no product filter
        /// is applied.
        /// </summary>
        private const string ShowAll = "*";
        private string accountName;
        /// <summary>
        /// Decides whether the admin buttons are rendered, and through the account name lookup
        /// whether the Account column appears.
        /// </summary>
        private UserRole role;

        /// <summary>
        /// Clears the fields first, so any render during the awaits below shows the progress
        /// indicator rather than data from the previous route. Also called directly after a key is
        /// registered, to reload the table.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            entitlements = null;
            selectedEntitlement = null;
            accountName = null;
            // Kept to tell whether the route moved on while this load was awaiting.
            string loadingAccountID = AccountID, loadingProduct = Product;
            AppState.AccountID = AccountID;
            role = await UserService.GetUserRole(AccountID);
            // Other roles leave accountName null, and the Account column is then left out of both
            // the header and the rows.
            if (role == UserRole.SuperAdmin || role == UserRole.Customer)
            {
                accountName = await AccountService.GetAccountName(AppState.AccountID);
            }

            
            var products =  await ProductService.GetProducts();
            productIcons = products.ToDictionary(p=>p.Name, p=>p.Icon);
            // For example, the route segment "*" sends null and returns all products, while a
            // product name sends that name as the filter.
            var result = await ProductService.GetEMSEntitlements(AccountID, Product == ShowAll ? null : Product);
            // If the route changed from account A to account B while A's request was awaiting, A's
            // result is dropped here, and B's own pass fills the table.
            if (loadingAccountID == AccountID && loadingProduct == Product)
                entitlements = result; 
        }

        /// <summary>
        /// Called from a row click; passes the account and the clicked key into the captured dialog
        /// before showing it.
        /// </summary>
        void ShowProductKeyInfo(string key)
        {
            ProductKeyInfoDialog.AccountID = AccountID;
            ProductKeyInfoDialog.EntitlementKey = key;
            ProductKeyInfoDialog.Show();
        }

        /// <summary>
        /// Reachable only through the super admin button. Hands the currently loaded entitlements
        /// to the dialog along with the account.
        /// </summary>
        async void AddKey()
        {
            ProductKeyDialog.Entitlements = entitlements;
            ProductKeyDialog.AccountID = AccountID;
            ProductKeyDialog.Show();
        }

        public async void ProductKeyInfoDialog_OnDialogClose()
        {
            StateHasChanged();
        }
        /// <summary>
        /// The first customer name from the dialog decides whether the confirmation is needed. With
        /// no names nothing more happens, and the key is not registered from this path.
        /// </summary>
        public async void ProductKeyDialog_OnDialogClose()
        {
            StateHasChanged();
            var customerName = ProductKeyDialog.Customers.FirstOrDefault();
            if (customerName != null)
            {
                // The message is the localized text around the customer name, for example
                // "<KeyAssociatedWithCompany> Acme. <AreYouSure>".
                VerifyCustomerQuestion.Message = $"{Loc["KeyAssociatedWithCompany"]} {customerName}. {Loc["AreYouSure"]}";
                VerifyCustomerQuestion.Show();
            }
            
        }

        /// <summary>
        /// A yes clears the table so progress shows, registers the key typed into the add-key
        /// dialog, and then reloads. A no only re-renders.
        /// </summary>
        public async Task VerifyCustomer_CloseDialog(bool isValidSubmit)
        {
            if (isValidSubmit)
            {
                entitlements = null;
                await AccountService.RegisterKey(this.AccountID, this.ProductKeyDialog.Input.ProductKey);
                // The route values have not changed, so the stale-result check in the load passes
                // and the new list is stored.
                await OnParametersSetAsync();
            }
            StateHasChanged();
        }

        /// <summary>
        /// Each sequence number is a fixed constant for its source position, which the renderer's
        /// diffing relies on. New elements need their own unique numbers, even inside loops and
        /// branches.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
            {
                title.AddContent(2, LocLay["ProductKeys"]);
                title.AddContent(3, " - ");
                title.AddContent(4, LocNav["Account"]);
                title.AddContent(5, " - Garbelio");
            }));
            builder.CloseComponent();

            // Both fields start out null on every load, so this branch is the loading state.
            if (entitlements == null && selectedEntitlement == null)
            {
                builder.OpenComponent<Progress>(6);
                builder.CloseComponent();
            }
            else if (entitlements != null)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "page-header");
                // Only super admins get the add-key and delete-account buttons; other roles get an
                // empty header div.
                if (role == UserRole.SuperAdmin)
                {
                    builder.OpenElement(9, "div");
                    builder.AddAttribute(10, "class", "row");

                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "col-md-auto");
                    builder.OpenElement(13, "button");
                    builder.AddAttribute(14, "class", "ds fab default dark d-flex align-items-center pe-4");
                    builder.AddAttribute(15, "style", "height:38px;");
                    builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddKey));
                    builder.AddMarkupContent(17, "<i class=\"ds-icon-default-add px-2\"></i>\r\n                            ");
                    builder.AddContent(18, Loc["AddKey"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(19, "\r\n                    ");

                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "col");
                    builder.OpenElement(22, "button");
                    builder.AddAttribute(23, "class", "ds fab default default d-flex align-items-center pe-4");
                    builder.AddAttribute(24, "style", "height:38px;");
                    // Leaves this page for the deletion page of the same account.
                    builder.AddAttribute(25, "onclick", new Action(() => Navigation.NavigateTo("/deleteaccount/" + AccountID)));
                    builder.AddMarkupContent(26, "<i class=\"ds-icon-default-close px-2\"></i>\r\n                            ");
                    builder.AddContent(27, Loc["DeleteAccount"]);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n        ");

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "table-container");
                builder.OpenElement(31, "table");
                builder.AddAttribute(32, "class", "table");

                // These flags are computed over the whole list, so the header and every row agree
                // on which columns exist. If even one row has a serial number, the column appears
                // and rows without one get an empty cell.
                bool hasSerialNumbers = entitlements.Any(e => !string.IsNullOrEmpty(e.SerialNumber));
                // DateTime.MaxValue is treated as no expiry date, and a negative concurrency limit
                // as no user limit; both render as empty cells.
                bool hasExpiryDates = entitlements.Any(e => e.ExpiryDate != DateTime.MaxValue);
                bool hasUserLimits = entitlements.Any(e => e.ConcurrencyLimit >= 0);

                builder.OpenElement(33, "thead");
                builder.OpenElement(34, "tr");
                builder.AddMarkupContent(35, "<th></th>");
                if (!string.IsNullOrEmpty(accountName))
                {
                    builder.OpenElement(36, "th");
                    builder.AddContent(37, Loc["Account"]);
                    builder.CloseElement();
                }
                builder.OpenElement(38, "th");
                builder.AddContent(39, Loc["ProductName"]);
                builder.CloseElement();
                builder.AddMarkupContent(40, "                        \r\n                        ");
                builder.OpenElement(41, "th");
                builder.AddContent(42, Loc["ProductKey"]);
                builder.CloseElement();
                if (hasSerialNumbers)
                {
                    builder.OpenElement(43, "th");
                    builder.AddContent(44, Loc["SerialNumber"]);
                    builder.CloseElement();
                }
                builder.OpenElement(45, "th");
                builder.AddContent(46, Loc["ContractType"]);
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n                        ");
                builder.OpenElement(48, "th");
                builder.AddContent(49, Loc["LicenceType"]);
                builder.CloseElement();
                if (hasUserLimits)
                {
                    builder.OpenElement(50, "th");
                    builder.AddContent(51, Loc["UserLimit"]);
                    builder.CloseElement();
                }
                if (hasExpiryDates)
                {
                    builder.OpenElement(52, "th");
                    builder.AddContent(53, Loc["Expires"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n                ");

                builder.OpenElement(55, "tbody");
                // Rows are ordered by product name, then serial number, then licence type, then
                // key. For example, two keys of one product with the same serial number and
                // licence type are listed in key order.
                var sortedEntitlements = entitlements
                    .OrderBy(o => o.ProductName)
                    .ThenBy(o => o.SerialNumber)
                    .ThenBy(o => o.LicenseType)
                    .ThenBy(o => o.Key);
                foreach (var entitlement in sortedEntitlements)
                {
                    builder.OpenElement(56, "tr");
                    // Each row's handler captures its own entitlement, because a foreach variable
                    // is scoped to its iteration.
                    builder.AddAttribute(57, "onclick", new Action(() => ShowProductKeyInfo(entitlement.Key)));
                    builder.AddAttribute(58, "style", "cursor: pointer;");

                    builder.OpenElement(59, "td");
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "product-icon");
                    // Products without an entry in the icon map get a generic question-mark icon
                    // instead of an image.
                    if (productIcons.ContainsKey(entitlement.ProductName))
                    {
                        builder.OpenElement(62, "img");
                        builder.AddAttribute(63, "src", productIcons[entitlement.ProductName]);
                        builder.AddAttribute(64, "class", "img-fluid rounded-start");
                        builder.AddAttribute(65, "alt", entitlement.ProductName);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(66, "<i class=\"ds-icon-default-circle-question\" style=\"font-size: 74px;\"></i>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    if (!string.IsNullOrEmpty(accountName))
                    {
                        builder.OpenElement(67, "td");
                        builder.AddContent(68, accountName);
                        builder.CloseElement();
                    }
                    builder.OpenElement(69, "td");
                    builder.AddAttribute(70, "style", "font-weight: bold;");
                    builder.AddContent(71, entitlement.ProductName);
                    builder.CloseElement();
                    builder.AddMarkupContent(72, "\r\n                            ");
                    builder.OpenElement(73, "td");
                    builder.AddContent(74, entitlement.Key);
                    builder.CloseElement();
                    if (hasSerialNumbers)
                    {
                        builder.OpenElement(75, "td");
                        builder.AddContent(76, entitlement.SerialNumber);
                        builder.CloseElement();
                    }
                    builder.OpenElement(77, "td");
                    builder.AddContent(78, entitlement.ContractType);
                    builder.CloseElement();
                    builder.AddMarkupContent(79, "\r\n                            ");
                    builder.OpenElement(80, "td");
                    // The licence type is used as a localization key, so the text shown depends on
                    // the resource entries.
                    builder.AddContent(81, Loc[entitlement.LicenseType]);
                    builder.CloseElement();
                    if (hasUserLimits)
                    {
                        // The empty cell keeps this row aligned with the header when the column
                        // exists for other rows.
                        if (entitlement.ConcurrencyLimit < 0)
                        {
                            builder.AddMarkupContent(82, "<td></td>");
                        }
                        else
                        {
                            builder.OpenElement(83, "td");
                            builder.AddContent(84, entitlement.ConcurrencyLimit);
                            builder.CloseElement();
                        }
                    }
                    if (hasExpiryDates)
                    {
                        if (entitlement.ExpiryDate == DateTime.MaxValue)
                        {
                            builder.AddMarkupContent(85, "<td></td>");
                        }
                        else
                        {
                            builder.OpenElement(86, "td");
                            // ToShortDateString formats the date in the current culture.
                            builder.AddContent(87, entitlement.ExpiryDate.ToShortDateString());
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The dialogs are rendered outside the branches, so their references are captured even
            // while the table is still loading.
            builder.OpenComponent<ProductKeyInfoDialog>(88);
            builder.AddAttribute(89, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, ProductKeyInfoDialog_OnDialogClose));
            builder.AddComponentReferenceCapture(90, value => ProductKeyInfoDialog = (ProductKeyInfoDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(91, "\r\n");

            builder.OpenComponent<ProductKeyDialog>(92);
            builder.AddAttribute(93, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, ProductKeyDialog_OnDialogClose));
            builder.AddComponentReferenceCapture(94, value => ProductKeyDialog = (ProductKeyDialog)value);
            builder.CloseComponent();
            builder.AddMarkupContent(95, "\r\n");

            builder.OpenComponent<YesNoMessageBox>(96);
            builder.AddAttribute(97, "Caption", Loc["VerifyCustomer"].Value);
            builder.AddAttribute(98, "CloseEventCallback", EventCallback.Factory.Create<bool>(this, VerifyCustomer_CloseDialog));
            builder.AddComponentReferenceCapture(99, value => VerifyCustomerQuestion = (YesNoMessageBox)value);
            builder.CloseComponent();
        }
    }
}
