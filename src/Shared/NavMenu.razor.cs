/*
 * Renders the signed-in navigation bar as a hand-built render tree whose links, support phone and
 * account name come from the shared AppState and from fields loaded after rendering. OnInitialized
 * subscribes StateHasChanged to AppState.OnChange so changes made elsewhere redraw the menu, and
 * Dispose removes that handler. After each render, OnAfterRenderAsync loads the region contact and
 * account name when AppState's account ID differs from the last one loaded. It also fetches the
 * user role when none is set and the user is authenticated. BuildAuthorizedContent then reads
 * those cached fields and AppState.Role to decide which list items appear.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Text.RegularExpressions;

namespace AccountPortal.WebApp.Shared
{
    [Authorize]
    public class NavMenu : ComponentBase, IDisposable
    {
        /// <summary>
        /// Starts true, so on narrow screens the menu stays collapsed until the toggler is clicked.
        /// </summary>
        private bool collapseNavMenu = true;
        /// <summary>
        /// Account ID whose contact info and name are currently loaded. It is compared with
        /// AppState.AccountID after every render, so the lookups run only when the account changes.
        /// </summary>
        string accountID;
        string accountName;
        
        /// <summary>
        /// Null until the first lookup finishes; while null, the support-phone block is not
        /// rendered.
        /// </summary>
        RegionContact contactInfo;

        /// <summary>
        /// When the menu is collapsed this yields null, and concatenating null leaves only the base
        /// classes on the element.
        /// </summary>
        private string NavBarCssClass => !collapseNavMenu ? "show" : null;
        private string NavButtonCssClass => collapseNavMenu ? "collapsed" : null;
        /// <summary>
        /// Wired to both the toggler button and the collapsible div, so clicking a link inside the
        /// expanded menu collapses it again.
        /// </summary>
        private void ToggleNavMenu()
        {
            collapseNavMenu = !collapseNavMenu;
        }

        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private AuthenticationStateProvider StateProvider { get; set; }

        [Inject]
        public AccountService AccountService { get; set;}

        [Inject]
        public RegionService RegionService { get; set;}

        [Inject]
        public UserService UserService { get; set;}
        protected override void OnInitialized()
        {
            // Any AppState change now re-renders this menu. The event source keeps a reference to
            // the component until Dispose removes the handler.
            AppState.OnChange += StateHasChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render, not only the first, and the ID comparison stops repeated
            // fetches. Example: AppState.AccountID moves from "A" to "B"; "A" differs from "B", so
            // both lookups run once. StateHasChanged then triggers another render, where "B"
            // equals "B" and this block is skipped.
            if (!string.IsNullOrEmpty(AppState.AccountID) && accountID != AppState.AccountID)
            {
                // Recorded before the awaits, so a render that happens during the lookups sees
                // this ID as already handled.
                accountID = AppState.AccountID;
                contactInfo = await RegionService.GetAccountRegionContacts(AppState.AccountID);
                accountName = await AccountService.GetAccountName(AppState.AccountID);
                // OnAfterRenderAsync does not re-render by itself. Without this call, the loaded
                // phone and name would appear only on the next unrelated render.
                StateHasChanged();
            }     

            var authState = await StateProvider.GetAuthenticationStateAsync();
            // The role is requested only while AppState.Role is unset, so once it is set no
            // further calls are made. AppState.AccountID is passed as it stands, even when it is
            // null or empty.
            if(!AppState.Role.HasValue && authState.User.Identity != null && authState.User.Identity.IsAuthenticated)
            {
                AppState.Role = await UserService.GetUserRole(AppState.AccountID);
            }

            await base.OnAfterRenderAsync(firstRender);
        }
        public void Dispose()
        {
            AppState.OnChange -= StateHasChanged;
        }
        [Inject]
        private IStringLocalizer<NavMenu> Loc { get; set; }

        /// <summary>
        /// Wrapping the content in AuthorizeView means nothing renders for an unauthenticated user;
        /// the authentication-state context argument is not used.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => BuildAuthorizedContent));
            builder.CloseComponent();
        }

        private void BuildAuthorizedContent(RenderTreeBuilder builder)
        {
            // An empty string when no account is selected, so the first link's href is empty and
            // the user link becomes "user/".
            string accountLink = AppState.AccountID ?? string.Empty;

            // Sequence numbers are fixed per source position so the diffing algorithm can match
            // elements between renders; they must stay constant literals.
            builder.OpenElement(2, "nav");
            builder.AddAttribute(3, "class", "navbar navbar-expand-md navbar-light bg-white border border-top-0");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "container");
            builder.AddMarkupContent(6, "<a class=\"navbar-brand\" href=\"/\"><img class=\"d-inline-block\" src=\"https://assets.example/logos/company-logo-secondary.svg\" alt=\"Logo\" height=\"32\"></a>");

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "navbar-toggler " + NavButtonCssClass);
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "aria-controls", "navbarCollapse");
            builder.AddAttribute(11, "aria-label", "Toggle navigation");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddMarkupContent(13, "<span class=\"navbar-toggler-icon\"></span>");
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "collapse navbar-collapse " + NavBarCssClass);
            builder.AddAttribute(17, "id", "navbarCollapse");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));

            builder.OpenElement(19, "ul");
            builder.AddAttribute(20, "class", "navbar-nav me-auto");

            builder.OpenElement(21, "li");
            builder.AddAttribute(22, "class", "nav-item");
            builder.OpenComponent<NavLink>(23);
            builder.AddAttribute(24, "class", "nav-link");
            builder.AddAttribute(25, "href", accountLink);
            builder.AddAttribute(26, "Match", NavLinkMatch.All);
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(content => content.AddContent(28, Loc["Overview"])));
            builder.CloseComponent();
            builder.CloseElement();

            // The product-keys item needs an account ID and a known role other than User, so it
            // stays hidden while the role is still loading.
            if (AppState.AccountID != null && AppState.Role.HasValue && AppState.Role != UserRole.User)
            {
                string productKeysLink = "account/productkeys/" + AppState.AccountID;
                builder.OpenElement(29, "li");
                builder.AddAttribute(30, "class", "nav-item");
                builder.OpenComponent<NavLink>(31);
                builder.AddAttribute(32, "class", "nav-link");
                builder.AddAttribute(33, "href", productKeysLink);
                builder.AddAttribute(34, "Match", NavLinkMatch.Prefix);
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, Loc["Account"])));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // A null role fails both comparisons. The link text is the enum member's name, for
            // example "Admin".
            if (AppState.Role == UserRole.SuperAdmin || AppState.Role == UserRole.Admin)
            {
                builder.OpenElement(37, "li");
                builder.AddAttribute(38, "class", "nav-item");
                builder.OpenComponent<NavLink>(39);
                builder.AddAttribute(40, "class", "nav-link");
                builder.AddAttribute(41, "href", "superadmin/accounts");
                builder.AddAttribute(42, "Match", NavLinkMatch.Prefix);
                builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, AppState.Role.ToString())));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Shown only after a lookup returned a contact with a non-empty support phone.
            if (contactInfo != null && !string.IsNullOrEmpty(contactInfo.SupportPhone))
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "d-flex justify-content-end");
                builder.AddAttribute(47, "style", "margin-right: 4px;");
                builder.AddContent(48, Loc["CallSupport"]);
                builder.CloseElement();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "d-flex justify-content-end");
                builder.AddAttribute(52, "style", "font-weight: bold;margin-right: 16px;");
                builder.AddContent(53, contactInfo.SupportPhone);
                builder.CloseElement();
            }

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "d-flex justify-content-end");
            builder.OpenElement(56, "a");
            builder.AddAttribute(57, "class", "user-icon");
            builder.AddAttribute(58, "href", "user/" + accountLink);
            builder.AddMarkupContent(59, "<i class=\"ds-icon-default-user\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // The account name block stays hidden until the lookup fills it with a non-empty
            // value.
            if (!string.IsNullOrEmpty(accountName))
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "d-flex justify-content-end");
                builder.AddAttribute(62, "style", "margin-right: 4px;");
                builder.AddContent(63, accountName);
                builder.CloseElement();
            }

            // These close, in order, the collapsible div, the container div and the nav element
            // opened above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
