/*
 * Backs a super-admin search page that finds accounts by name or by product key, or finds users,
 * with the search kind and text taken from the route. Each of three forms validates its own field
 * and, on submit, navigates to the route with the escaped text. OnParametersSetAsync then reruns
 * the search from the route values, fills either accounts or users, and jumps straight to an
 * account's product keys when exactly one account comes back. The loaded arrays and the
 * region-name map feed two CSV exports, which build semicolon-separated text in memory and pass it
 * to a JavaScript download function.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using AccountPortal.WebApp.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Web;

namespace AccountPortal.WebApp.Pages
{
    [Authorize]
    [Layout(typeof(SuperAdminLayout))]
    [Route("/superadmin/search/{SearchType?}/{SearchText?}")]
    public partial class SearchAccount : ComponentBase
    {
        /// <summary>
        /// Used only by the account export, to turn stored licence type values into localized text.
        /// </summary>
        [Inject]
        private IStringLocalizer<ProductKeys> ProductKeyLoc { get; set; }

        [Inject]
        private IStringLocalizer<SuperAdminLayout> LocLay { get; set; }
        [Inject]
        private IStringLocalizer<NavMenu> LocNav { get; set; }
        [Inject]
        private IStringLocalizer<SearchAccount> Loc { get; set; }

        [Inject]
        public AccountService AccountService { get; set; }

        [Inject]
        public RegionService RegionService { get; set; }

        [Inject]
        public ProductService ProductService { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Parameter]
        public string SearchType { get; set; }

        [Parameter]
        public string SearchText { get; set; }

        /// <summary>
        /// Three edit contexts share the one Input model, and each has its own message store, so
        /// clearing one form's messages leaves the other forms untouched.
        /// </summary>
        private EditContext accountEditContext;
        private ValidationMessageStore accountMessageStore;
        private EditContext keyEditContext;
        private EditContext userEditContext;
        private ValidationMessageStore userMessageStore;
        private Account[] accounts;
        private AccountUser[] users;
        private ValidationMessageStore keyMessageStore;
        /// <summary>
        /// Maps region ID to display name in the current UI culture; it is refilled on every search
        /// and read by the account export.
        /// </summary>
        private Dictionary<string, string> regionNames;
        /// <summary>
        /// SearchType is compared with case-sensitive ordinal Equals, so a route segment such as
        /// "account" matches none of these and no search runs.
        /// </summary>
        private const string AccountSearchType = "Account";
        private const string ProductKeySearchType = "ProductKey";
        private const string UserSearchType = "User";
        private bool IncludeExtendedProperties { get; set; }
        /// <summary>
        /// True while ExportAccountsCSVFile runs, from its start until the download call returns.
        /// </summary>
        private bool isExportingCSV = false;
        private InputText Input { get; set; }
        /// <summary>
        /// One text per search kind; the route handler clears the two fields that don't belong to
        /// the current search type.
        /// </summary>
        class InputText
        {
            public string Account { get; set; }
            public string ProductKey { get; set; }
            public string User { get; set; }
        }

        protected override async Task OnInitializedAsync()
        {          
            Input = new InputText();
            accountEditContext = new EditContext(Input);
            accountEditContext.OnValidationRequested += HandleAccountValidationRequested;
            keyEditContext = new EditContext(Input);
            keyEditContext.OnValidationRequested += HandleKeyValidationRequested;
            userEditContext = new EditContext(Input);
            userEditContext.OnValidationRequested += HandleUserValidationRequested;

            accountMessageStore = new ValidationMessageStore(accountEditContext);
            keyMessageStore = new ValidationMessageStore(keyEditContext);
            userMessageStore = new ValidationMessageStore(userEditContext);
        }

        protected override async Task OnParametersSetAsync()
        {
            // Results are reset on every parameter change, so a route missing either segment, or a
            // failed request, leaves both arrays null.
            accounts = null;
            users = null;

            if (!string.IsNullOrEmpty(SearchType) && !string.IsNullOrEmpty(SearchText))
            {
                var regions = await RegionService.GetRegions(CultureInfo.CurrentUICulture.Name, true);
                regionNames = regions.ToDictionary(r => r.ID, r => r.DisplayName);

                // Clearing the other two fields leaves only the active form showing the searched
                // text.
                if (SearchType.Equals(AccountSearchType))
                {
                    Input.User = null;
                    Input.ProductKey = null;

                    var response = await AccountService.Search(new SearchParameters { Text = SearchText });
                    // A non-success status is not reported, and accounts stays null.
                    if (response.IsSuccessStatusCode)
                    {
                        accounts = await response.Content.ReadFromJsonAsync<Account[]>();
                    }
                }
                else if (SearchType.Equals(ProductKeySearchType))
                {
                    Input.User = null;
                    Input.Account = null;

                    var response = await AccountService.SearchProductKey(new SearchParameters { Text = SearchText });
                    if (response.IsSuccessStatusCode)
                    {
                        accounts = await response.Content.ReadFromJsonAsync<Account[]>();
                    }
                }
                else if (SearchType.Equals(UserSearchType))
                {
                    Input.Account = null;
                    Input.ProductKey = null;

                    var response = await AccountService.SearchAccountUser(new SearchParameters { Text = SearchText });
                    if (response.IsSuccessStatusCode)
                    {
                        users = await response.Content.ReadFromJsonAsync<AccountUser[]>();
                    }
                }

                // One match from an account or product key search skips the list and opens that
                // account's product keys through ParentID. A user search never sets accounts, so
                // it never redirects here.
                if (accounts?.Length == 1)
                {
                    Navigation.NavigateTo("/account/productkeys/" + accounts[0].ParentID);
                }
            }
        }

        /// <summary>
        /// Stores the chosen account in the shared AppState before navigating; results from a user
        /// search open the account's users page, and any other search type opens its product keys.
        /// </summary>
        private void NavigateToAccount(string accountID)
        {
            AppState.AccountID = accountID;
            if(SearchType.Equals(UserSearchType))
            {
                Navigation.NavigateTo("/account/users/" + accountID);
                return;
            }

            Navigation.NavigateTo("/account/productkeys/" + accountID);
        }

        /// <summary>
        /// Clearing first drops the message from an earlier attempt; a null or empty Input.Account
        /// then adds the localized required message, which marks the account form invalid.
        /// </summary>
        private void HandleAccountValidationRequested(object sender,
            ValidationRequestedEventArgs args)
        {
            accountMessageStore?.Clear();

            if (string.IsNullOrEmpty(Input.Account))
            {
                accountMessageStore?.Add(() => Input.Account, Loc["SearchTextRequired"]);
            }
        }

        private void HandleKeyValidationRequested(object sender,
            ValidationRequestedEventArgs args)
        {
            keyMessageStore?.Clear();

            if (string.IsNullOrEmpty(Input.ProductKey))
            {
                keyMessageStore?.Add(() => Input.ProductKey, Loc["SearchTextRequired"]);
            }
        }
        private void HandleUserValidationRequested(object sender,
           ValidationRequestedEventArgs args)
        {
            userMessageStore?.Clear();

            if (string.IsNullOrEmpty(Input.User))
            {
                userMessageStore?.Add(() => Input.User, Loc["SearchTextRequired"]);
            }
        }

        /// <summary>
        /// Searching by navigation means the search itself runs in OnParametersSetAsync, so the URL
        /// alone reproduces it. EscapeDataString keeps slashes in the text from splitting the
        /// route, e.g. "a/b" becomes "a%2Fb".
        /// </summary>
        protected async Task OnSearchAccount(EditContext editContext)
        {
            Navigation.NavigateTo($"/superadmin/search/{AccountSearchType}/" + Uri.EscapeDataString(Input.Account));
        }

        protected async Task OnSearchProductKey(EditContext editContext)
        {
            Navigation.NavigateTo($"/superadmin/search/{ProductKeySearchType}/" + Uri.EscapeDataString(Input.ProductKey));
        }

        protected async Task OnSearchUsers(EditContext editContext)
        {
            Navigation.NavigateTo($"/superadmin/search/{UserSearchType}/" + Uri.EscapeDataString(Input.User));
        }

        /// <summary>
        /// With IncludeExtendedProperties set, entitlements are fetched first, one request per
        /// account in name order, and each account then gets one line per entitlement; otherwise
        /// each account gets one line.
        /// </summary>
        protected async Task ExportAccountsCSVFile()
        {
            isExportingCSV = true;

            var stream = new MemoryStream();
            // The text is written as UTF-16, and the leading "Sep=;" line tells spreadsheet
            // programs such as Excel to split on semicolons.
            var writer = new StreamWriter(stream, Encoding.Unicode);
            
            var columns = "Sep=;\n" + "Namn;Region;Created By;Created Time";

            // Each dictionary maps account ID to the values of one extended column, in the order
            // the entitlements came back.
            Dictionary<string, List<string>> serialNumbers = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> contractTypes = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> licenceTypes = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> userLimits = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> expiryDates = new Dictionary<string, List<string>>();

            if (IncludeExtendedProperties)
            {
                columns += ";Serial Number;Contract Type;Licence Type;User Limit;Expiry Date\n";

                foreach (var o in accounts.OrderBy(o => o.Name))
                {
                    try
                    {
                        var entitlements = await ProductService.GetEMSEntitlements(o.ID, null);
                        foreach (var e in entitlements)
                        {
                            AddEntitlementItem(serialNumbers, o.ID, e.SerialNumber);
                            AddEntitlementItem(contractTypes, o.ID, e.ContractType);
                            AddEntitlementItem(licenceTypes, o.ID, e.LicenseType);
                            AddEntitlementItem(userLimits, o.ID, e.ConcurrencyLimit.ToString());
                            AddEntitlementItem(expiryDates, o.ID, e.ExpiryDate.ToString());
                        }

                    }
                    catch (HttpRequestException e)
                    {
                        // A failed fetch for one account does not stop the export: the HTTP
                        // status, or an unknown-error marker when no status is set, is stored as
                        // that account's serial number, so the error appears in that column. Other
                        // exception types propagate.
                        if (serialNumbers.ContainsKey(o.ID))
                        {
                            serialNumbers[o.ID].Add(e.StatusCode is null ? "<Unknown error>" : $"<Error: {e.StatusCode}>");
                            continue;
                        }

                        serialNumbers.Add(o.ID, new List<string> { e.StatusCode is null ? "<Unknown error>" : $"<Error: {e.StatusCode}>" });
                    }
                }
            }
            else
            {
                // Without extended columns the header line still needs its terminator.
                columns += "\n";
            }

            writer.Write(columns);

            foreach (var o in accounts.OrderBy(o => o.Name))
            {
                // An account with no region, or with a region ID missing from regionNames, gets an
                // empty region cell.
                var regionName = o.Region != null && regionNames.ContainsKey(o.Region) ? regionNames[o.Region] : string.Empty;
                string rowData = $"{o.Name};{regionName};{o.CreatedBy};{o.CreatedTime.ToLocalTime()}";

                if (IncludeExtendedProperties)
                {
                    // licenceTypes is passed both in the array and on its own so
                    // WriteEntitlementData can recognize that column by reference.
                    WriteEntitlementData(writer, new[] {serialNumbers, contractTypes, licenceTypes, userLimits, expiryDates}, rowData, o.ID, licenceTypes);

                }
                else
                {
                    writer.Write(rowData + "\n");
                }
            }

            // Flush moves buffered text into the stream, and the position is reset so the download
            // reads from the start.
            writer.Flush();

            stream.Position = 0;
            // The using declaration disposes the reference once the method ends, after the
            // JavaScript call has returned.
            using var streamRef = new DotNetStreamReference(stream: stream);

            await JS.InvokeVoidAsync("downloadFileFromStream", "GarbelioAccounts.csv", streamRef);

            isExportingCSV = false;
        }

        /// <summary>
        /// Appends item to the list for id and creates that list on first use. Null or empty items
        /// are dropped, so one column's list for an account can be shorter than the others.
        /// </summary>
        private void AddEntitlementItem(Dictionary<string, List<string>> list, string id, string item)
        {
            if (!string.IsNullOrEmpty(item))
            {
                if (list.ContainsKey(id))
                {
                    list[id].Add(item);
                    return;
                }

                list.Add(id, new List<string>() { item });
            }
        }

        /// <summary>
        /// Repeats rowData once per line, and the line count is the longest of the account's five
        /// lists. Line i appends ";" plus the i-th value of each list, or a bare ";" where that
        /// list is shorter. Example: 2 serial numbers and 1 of everything else give two lines, and
        /// the second line has a serial number followed by four empty cells. An account with no
        /// stored values gets one row with five empty cells.
        /// </summary>
        private void WriteEntitlementData(StreamWriter writer, Dictionary<string, List<string>>[] lists, string rowData, string id, Dictionary<string, List<string>> licenseTypesList)
        {
            var maxEntitlements = GetEntitlementItemMaxCount(lists, id);

            if (maxEntitlements > 0)
            {
                for (int i = 0; i < maxEntitlements; i++)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var list in lists)
                    {
                        if (list.ContainsKey(id) && i < list[id].Count )
                        {
                            // This is a reference comparison: only the licence type dictionary is
                            // run through ProductKeyLoc, and a key with no resource entry comes
                            // back as the key itself.
                            if (list == licenseTypesList)
                            {
                                sb.Append($";{ProductKeyLoc[list[id][i]]}");
                            }
                            else
                            {
                                sb.Append($";{list[id][i]}");
                            }
                        }
                        else
                        {
                            sb.Append(";");
                        }
                    }

                    writer.Write($"{rowData}{sb}\n");
                }
            }
            else
            {
                writer.Write(rowData + ";;;;;\n");
            }
        }

        /// <summary>
        /// Returns 0 when id is absent from every list, which makes the caller write the empty-cell
        /// row.
        /// </summary>
        private int GetEntitlementItemMaxCount(Dictionary<string, List<string>>[] lists, string id)
        {
            int maxEntitlements = 0;
            foreach (var list in lists)
            {
                if (list.ContainsKey(id) && list[id].Count > maxEntitlements)
                {
                    maxEntitlements = list[id].Count;
                }
            }

            return maxEntitlements;
        }

        /// <summary>
        /// Works like the account export, with one row per user sorted by email. A null created or
        /// login time gives null from the null-conditional call, and null interpolates as an empty
        /// cell.
        /// </summary>
        protected async Task ExportUsersCSVFile()
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream, Encoding.Unicode);

            writer.Write("Sep=;\n" + "Account;Email;First Name;Last Name;Created By;Created Time;Last Login Time\n");
            
            foreach (var o in users.OrderBy(o => o.Email))
            {
                writer.Write($"{o.Account};{o.Email};{o.FirstName};{o.LastName};{o.CreatedBy};{o.CreatedTime?.ToLocalTime()};{o.LastLoginTime?.ToLocalTime()}\n");               
            }

            writer.Flush();

            stream.Position = 0;
            using var streamRef = new DotNetStreamReference(stream: stream);

            await JS.InvokeVoidAsync("downloadFileFromStream", "GarbelioUsers.csv", streamRef);
        }

        /// <summary>
        /// Detaches the three validation handlers, and each null check skips a context that was
        /// never created.
        /// </summary>
        public void Dispose()
        {
            if (accountEditContext != null)
            {
                accountEditContext.OnValidationRequested -= HandleAccountValidationRequested;
            }
            if (keyEditContext != null)
            {
                keyEditContext.OnValidationRequested -= HandleKeyValidationRequested;
            }
            if (userEditContext != null)
            {
                userEditContext.OnValidationRequested -= HandleUserValidationRequested;
            }
        }
    }
}
