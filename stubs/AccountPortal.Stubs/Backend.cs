// Stand-in for the Account Portal backend API (the app's ServerBaseUrl): every route that the
// app's services call, working on the Store in memory. The caller is known from the bearer access
// token that the sign-in stand-in issues; only OpenService's two routes answer without one.
using System.Globalization;
using AccountPortal.Shared;
using AccountPortal.Shared.Utilities;

namespace AccountPortal.Stubs;

public static class Backend
{
    private const string TestEmail = "portal.test@garbelio.test";
    private static string testAccountID;

    public static void Map(WebApplication app, Store store)
    {
        // OpenService: the login page calls these before sign-in.
        app.MapGet("Region/RegionContacts/{code}", (string code) => store.ContactsOf(code));
        app.MapGet("Region/{code}/{language}", (string code, string language) =>
            store.Regions.FirstOrDefault(r => r.ID == code) is Region region ? Results.Ok(store.Named(region)) : Results.NotFound());

        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            SignIn.Caller(context.HttpContext) == null ? Results.Unauthorized() : await next(context));
        MapUsers(api, store);
        MapAccounts(api, store);
        MapEntitlements(api, store);
        MapProducts(api, store);
        MapRegions(api, store);
        MapTests(api, store);
    }

    private static void MapUsers(RouteGroupBuilder api, Store store)
    {
        api.MapGet("User/Register", (HttpContext context) =>
        {
            string caller = SignIn.Caller(context);
            foreach (var member in store.Members.Where(m => Store.Same(m.Email, caller)))
                member.LastLoginTime = DateTime.UtcNow;
            return true;
        });
        api.MapGet("User/Role/{accountID?}", (HttpContext context, string accountID) => store.Role(SignIn.Caller(context), accountID));
        api.MapGet("User/SuperAdmins", () => store.Admins);
        api.MapGet("User/HasTestAccess", (HttpContext context) => store.Role(SignIn.Caller(context), null) == UserRole.SuperAdmin);

        api.MapGet("AzureADUser", (HttpContext context) => Public(store.User(SignIn.Caller(context))));
        api.MapGet("AzureADUser/{email}", (string email) => Public(store.User(email)));
        api.MapGet("AzureADUser/SearchUsers/{text}", (string text) => store.SearchUsers(text));
        api.MapPost("AzureADUser/Register", (AzureADUser user) => Results.StatusCode(store.RegisterUser(user)));
        api.MapPost("AzureADUser/RegisterAccountUser", (HttpContext context, AccountUser user) =>
        {
            if (store.Account(user.AccountID) == null)
                return Results.NotFound();
            int status = store.RegisterUser(new AzureADUser { Email = user.Email, FirstName = user.FirstName, LastName = user.LastName, Password = user.Password, ForceChangePassword = user.ForceChangePassword });
            if (status == 200)
                store.AddMember(user.AccountID, user.Email, user.IsAdmin, SignIn.Caller(context));
            return Results.StatusCode(status);
        });
        api.MapPost("AzureADUser/ResetPassword", (AzureADUser user) => Results.StatusCode(store.ResetPassword(user)));
    }

    private static void MapAccounts(RouteGroupBuilder api, Store store)
    {
        api.MapGet("Account", (HttpContext context) =>
        {
            string caller = SignIn.Caller(context);
            return store.Role(caller, null) is UserRole.SuperAdmin or UserRole.Admin or UserRole.Support
                ? store.Accounts.ToArray()
                : store.Accounts.Where(a => store.Members.Any(m => m.AccountID == a.ID && Store.Same(m.Email, caller))).ToArray();
        });
        api.MapGet("Account/{accountID}", (string accountID) => store.Account(accountID) is Account account ? Results.Ok(account) : Results.NotFound());
        api.MapGet("Account/Name/{accountID}", (string accountID) => store.Account(accountID) is Account account ? Results.Ok(account.Name) : Results.NotFound());
        api.MapPost("Account/Update", (Account account) => Results.StatusCode(store.UpdateAccount(account)));
        api.MapGet("Account/Delete/{accountID}", (string accountID) =>
        {
            store.DeleteAccount(accountID);
            return true;
        });
        api.MapPost("Account/Search", (SearchParameters search) => store.SearchAccounts(search.Text));
        api.MapPost("Account/SearchProductKey", (SearchParameters search) =>
            store.Accounts.Where(a => store.Keys.Any(k => k.AccountID == a.ID && Store.Has(k.Key, search.Text))).ToArray());
        api.MapPost("Account/SearchAccountUser", (SearchParameters search) => store.SearchMembers(search.Text));

        api.MapGet("Account/Verify/{key}/{accountID?}", (string key) =>
            FreeKey(store, key, out var stored) ?? Results.Ok(stored.Companies ?? Array.Empty<string>()));
        api.MapGet("Account/RegisterKey/{accountID}/{key}", (string accountID, string key) =>
        {
            if (store.Account(accountID) == null)
                return Results.NotFound();
            var refused = FreeKey(store, key, out var stored);
            if (refused != null)
                return refused;
            stored.AccountID = accountID;
            return Results.Ok(true);
        });
        api.MapGet("Account/RegisterAccount/{key}/{cultureName}", (HttpContext context, string key, string cultureName) =>
        {
            var refused = FreeKey(store, key, out var stored);
            if (refused != null)
                return refused;
            string caller = SignIn.Caller(context);
            string region = cultureName.Contains('-') ? cultureName[(cultureName.LastIndexOf('-') + 1)..].ToUpperInvariant() : null;
            var account = store.CreateAccount(stored.Companies?.FirstOrDefault() ?? stored.Key, region, caller);
            store.AddMember(account.ID, caller, true, caller);
            stored.AccountID = account.ID;
            return Results.Ok(account);
        });

        api.MapGet("Account/Users/{accountID}", (string accountID) => store.Members.Where(m => m.AccountID == accountID).ToArray());
        api.MapGet("Account/RegisterUser/{accountID}/{user}/{isAdmin}", (HttpContext context, string accountID, string user, bool isAdmin) =>
        {
            var (status, member) = store.AddMember(accountID, user, isAdmin, SignIn.Caller(context));
            return status == 200 ? Results.Ok(member) : Results.StatusCode(status);
        });
        api.MapGet("Account/DeleteUser/{accountID}/{user}", (string accountID, string user) => store.DeleteMember(accountID, user));
    }

    private static void MapEntitlements(RouteGroupBuilder api, Store store)
    {
        api.MapGet("Product/EMS/{accountID}/{product?}", (string accountID, string product) =>
        {
            string name = store.Products.FirstOrDefault(p => p.Key == product)?.Name ?? product;
            return store.Keys.Where(k => k.AccountID == accountID && (product == null || k.ProductName == name)).ToArray<EMSEntitlement>();
        });
        api.MapGet("Product/EMSEntitlement/{accountID}/{key}", (string accountID, string key) =>
            AccountKey(store, accountID, key) is StoredKey stored ? Results.Ok<EMSEntitlement>(stored) : Results.NotFound());
        api.MapGet("Product/EMSProducts/{accountID}/{key}", (string accountID, string key) =>
            AccountKey(store, accountID, key) is StoredKey stored ? Results.Ok(stored.Products ?? Array.Empty<EMSProduct>()) : Results.NotFound());
        api.MapGet("Product/EMSFeatures/{accountID}/{key}", (string accountID, string key) =>
            AccountKey(store, accountID, key) is StoredKey stored ? Results.Ok(stored.Features ?? Array.Empty<EMSFeature>()) : Results.NotFound());
        api.MapGet("Product/EMSSessions/{accountID}", (string accountID) =>
            store.Keys.Where(k => k.AccountID == accountID).SelectMany(k => k.Sessions).ToArray());
        api.MapGet("Product/CancelSessions/{accountID}/{key}/{user}", (string accountID, string key, string user) =>
            AccountKey(store, accountID, key) is StoredKey stored ? Results.Ok(stored.Sessions.RemoveAll(s => Store.Same(s.User, user)) > 0) : Results.NotFound());
        api.MapGet("Product/ReleaseSingleUser/{accountID}/{key}/{user}", (HttpContext context, string accountID, string key, string user) =>
        {
            var stored = AccountKey(store, accountID, key);
            if (stored == null)
                return Results.NotFound();
            bool releasesRemain = (stored.ReleaseSingleUserCount ?? 0) < (stored.MaxReleaseSingleUserCount ?? 0);
            bool manager = store.Role(SignIn.Caller(context), accountID) is UserRole.SuperAdmin or UserRole.Admin;
            if (!Store.Same(stored.SingleUserName, user) || !(releasesRemain || manager))
                return Results.StatusCode(500);
            stored.SingleUserName = null;
            stored.ReleaseSingleUserCount = (stored.ReleaseSingleUserCount ?? 0) + 1;
            stored.LastReleaseSingleUserTime = DateTime.UtcNow;
            return Results.Ok(true);
        });
        api.MapGet("Product/UpdateMaxReleaseSingleUserCount/{key}/{maxCount}", (string key, int maxCount) =>
        {
            var stored = store.Keys.FirstOrDefault(k => k.Key == key);
            if (stored == null)
                return Results.NotFound();
            stored.MaxReleaseSingleUserCount = maxCount;
            return Results.Ok(true);
        });
        api.MapGet("Product/ResetReleaseSingleUserCount/{key}", (string key) =>
        {
            var stored = store.Keys.FirstOrDefault(k => k.Key == key);
            if (stored == null)
                return Results.NotFound();
            stored.ReleaseSingleUserCount = 0;
            return Results.Ok(true);
        });
    }

    private static void MapProducts(RouteGroupBuilder api, Store store)
    {
        api.MapGet("Product", () => store.Products);
        api.MapPost("Product/UpdateProduct", (Product changed) =>
        {
            var product = store.Products.FirstOrDefault(p => p.Key == changed.Key);
            if (product == null)
                return Results.NotFound();
            product.Name = changed.Name;
            product.Icon = changed.Icon;
            product.AllowCancelSessions = changed.AllowCancelSessions;
            return Results.Ok();
        });
        api.MapGet("Product/{accountID}", (string accountID) => store.AccountProducts(accountID));
        api.MapGet("Product/RegionProducts/{code}", (string code) => store.RegionProductsOf(code));
        api.MapPost("Product/UpdateRegionProduct", (RegionProduct product) =>
        {
            store.RegionProducts.RemoveAll(r => r.Region == product.Region && r.ProductKey == product.ProductKey);
            store.RegionProducts.Add(product);
        });
    }

    private static void MapRegions(RouteGroupBuilder api, Store store)
    {
        api.MapGet("Region/GetAll/{language}/{includeSubRegions}", (string language, bool includeSubRegions) =>
            store.Regions.Where(r => includeSubRegions || string.IsNullOrEmpty(r.SubRegion)).Select(store.Named).ToArray());
        api.MapGet("Region/AccountRegionContacts/{accountID}", (string accountID) => store.ContactsOf(store.Iso(store.Account(accountID)?.Region)));
        api.MapPost("Region/UpdateRegionContacts", (RegionContact contact) =>
        {
            store.Contacts.RemoveAll(c => c.Region == contact.Region);
            store.Contacts.Add(contact);
        });
        api.MapGet("Region/Register/{iso}/{subRegion?}", (string iso, string subRegion) =>
        {
            iso = iso.ToUpperInvariant();
            if (subRegion == null)
            {
                if (iso.Length != 2 || !KnownRegion(iso))
                    return Results.BadRequest();
                if (store.Regions.Any(r => r.ID == iso))
                    return Results.Conflict();
                store.Regions.Add(new Region { ID = iso, ISOCode = iso });
                return Results.Ok(true);
            }
            if (!store.Regions.Any(r => r.ID == iso) || !subRegion.IsRowKeyValid())
                return Results.BadRequest();
            if (store.Regions.Any(r => r.ISOCode == iso && Store.Same(r.SubRegion, subRegion)))
                return Results.Conflict();
            store.Regions.Add(new Region { ID = $"{iso}-{subRegion}", ISOCode = iso, SubRegion = subRegion });
            return Results.Ok(true);
        });
        api.MapGet("Region/RegionLinks/{code}", (string code) => store.LinksOf(code));
        api.MapGet("Region/AccountRegionLinks/{accountID}", (string accountID) => store.LinksOf(store.Iso(store.Account(accountID)?.Region)));
        api.MapPost("Region/UpdateRegionLink", (RegionLink link) =>
        {
            if (store.Links.RemoveAll(l => l.ID == link.ID) == 0)
                link.ID = Guid.NewGuid().ToString("N");
            store.Links.Add(link);
        });
        api.MapPost("Region/DeleteRegionLink", (RegionLink link) => store.Links.RemoveAll(l => l.ID == link.ID) > 0);
    }

    /// <summary>
    /// The backend's own checks: each runs the store's operations on a test account and a test
    /// directory user that Start makes and End removes.
    /// </summary>
    private static void MapTests(RouteGroupBuilder api, Store store)
    {
        api.MapGet("Test/Start", (HttpContext context) =>
        {
            store.RegisterUser(new AzureADUser { Email = TestEmail, FirstName = "Portal", LastName = "Test", Password = "Test-Passw0rd" });
            testAccountID = store.CreateAccount("Portal test account", "GB", SignIn.Caller(context)).ID;
            return true;
        });
        api.MapGet("Test/UserTests", (HttpContext context) => new[]
        {
            Run("Add account user", () => store.AddMember(testAccountID, TestEmail, false, SignIn.Caller(context)).Status == 200),
            Run("Role of account user", () => store.Role(TestEmail, testAccountID) == UserRole.User),
            Run("Search directory users", () => store.SearchUsers(TestEmail).Length == 1),
            Run("Reset password", () => store.ResetPassword(new AzureADUser { Email = TestEmail, Password = "Test-Passw0rd2" }) == 200),
            Run("Delete account user", () => store.DeleteMember(testAccountID, TestEmail))
        });
        api.MapGet("Test/AccountTests", () => new[]
        {
            Run("Rename account", () => store.UpdateAccount(new Account { ID = testAccountID, Name = "Portal test account 2", Region = "GB" }) == 200
                && store.Account(testAccountID).Name == "Portal test account 2"),
            Run("Refuse an empty name", () => store.UpdateAccount(new Account { ID = testAccountID, Name = "" }) == 400),
            Run("Search accounts", () => store.SearchAccounts("Portal test account").Any(a => a.ID == testAccountID))
        });
        api.MapGet("Test/ProductTests", () => new[]
        {
            Run("Product catalog", () => store.Products.Count > 0),
            Run("Region products", () => store.RegionProductsOf("GB").Length == store.Products.Count),
            Run("Account products", () => store.AccountProducts(testAccountID).Length == 0)
        });
        api.MapGet("Test/End", () =>
        {
            store.DeleteAccount(testAccountID);
            store.Users.RemoveAll(u => Store.Same(u.Email, TestEmail));
            return true;
        });
    }

    private static TestResult Run(string name, Func<bool> operation)
    {
        try
        {
            bool passed = operation();
            return new TestResult { Name = name, Passed = passed, Message = passed ? "OK" : "Unexpected result" };
        }
        catch (Exception e)
        {
            return new TestResult { Name = name, Passed = false, Message = e.Message };
        }
    }

    /// <summary>Null when the key is free to register; else 404 (unknown) or 409 (held).</summary>
    private static IResult FreeKey(Store store, string key, out StoredKey stored)
    {
        stored = store.Keys.FirstOrDefault(k => Store.Same(k.Key, key));
        return stored == null ? Results.NotFound() : stored.AccountID != null ? Results.Conflict() : null;
    }

    private static bool KnownRegion(string iso)
    {
        try
        {
            return new RegionInfo(iso) != null;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static StoredKey AccountKey(Store store, string accountID, string key) => store.Keys.FirstOrDefault(k => k.AccountID == accountID && k.Key == key);

    private static IResult Public(AzureADUser user) => user == null ? Results.NotFound() : Results.Ok(Store.WithoutPassword(user));
}
