// The data of the backend stand-in (Backend.cs), held in memory and seeded at start from
// seed.json, with the operations that its routes and its Test routes share.
using System.Globalization;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using AccountPortal.Shared;

namespace AccountPortal.Stubs;

/// <summary>
/// A product key with what the store keeps beside it: the account holding it (null when free),
/// the companies it belongs to, its features and open sessions.
/// </summary>
public class StoredKey : EMSEntitlement
{
    public string AccountID { get; set; }
    public string[] Companies { get; set; }
    public EMSFeature[] Features { get; set; }
    public List<EMSSession> Sessions { get; set; } = new();
}

public class Store
{
    public List<Region> Regions { get; set; } = new();
    public List<RegionContact> Contacts { get; set; } = new();
    public List<RegionLink> Links { get; set; } = new();
    public List<Product> Products { get; set; } = new();
    public List<RegionProduct> RegionProducts { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<AccountUser> Members { get; set; } = new();
    /// <summary>The directory: users with their passwords.</summary>
    public List<AzureADUser> Users { get; set; } = new();
    public List<AdminUser> Admins { get; set; } = new();
    public List<StoredKey> Keys { get; set; } = new();

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } });

    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static bool Has(string text, string part) => text != null && text.Contains(part, StringComparison.OrdinalIgnoreCase);

    public UserRole Role(string email, string accountID)
    {
        var admin = Admins.FirstOrDefault(a => Same(a.Email, email));
        if (admin != null)
            return admin.Role;
        var memberships = Members.Where(m => Same(m.Email, email) && (accountID == null || m.AccountID == accountID)).ToList();
        return memberships.Any(m => m.IsAdmin) ? UserRole.Customer : memberships.Any() ? UserRole.User : UserRole.Consumer;
    }

    public Account Account(string accountID) => Accounts.FirstOrDefault(a => a.ID == accountID);

    public AzureADUser User(string email) => Users.FirstOrDefault(u => Same(u.Email, email));

    /// <summary>The country code of a region ID, so a sub-region shares its country's data.</summary>
    public string Iso(string regionID) => Regions.FirstOrDefault(r => r.ID == regionID)?.ISOCode ?? regionID;

    public Account CreateAccount(string name, string region, string creator)
    {
        var account = new Account { ID = Guid.NewGuid().ToString("N"), Name = name, Region = region, CreatedBy = creator, CreatedTime = DateTime.UtcNow };
        account.ParentID = account.ID;
        Accounts.Add(account);
        return account;
    }

    public int UpdateAccount(Account changed)
    {
        var account = Account(changed.ID);
        if (account == null)
            return 404;
        if (string.IsNullOrWhiteSpace(changed.Name))
            return 400;
        account.Name = changed.Name;
        account.Region = changed.Region;
        return 200;
    }

    public void DeleteAccount(string accountID)
    {
        Accounts.RemoveAll(a => a.ID == accountID);
        Members.RemoveAll(m => m.AccountID == accountID);
        foreach (var key in Keys.Where(k => k.AccountID == accountID))
            key.AccountID = null;
    }

    public Account[] SearchAccounts(string text) => Accounts.Where(a => Has(a.Name, text)).ToArray();

    public AccountUser[] SearchMembers(string text) => Members
        .Where(m => Has(m.Email, text) || Has($"{m.FirstName} {m.LastName}", text))
        .Select(m => { m.Account = Account(m.AccountID)?.Name; return m; }).ToArray();

    public (int Status, AccountUser Member) AddMember(string accountID, string email, bool isAdmin, string creator)
    {
        var user = User(email);
        if (Account(accountID) == null || user == null)
            return (404, null);
        if (Members.Any(m => m.AccountID == accountID && Same(m.Email, email)))
            return (409, null);
        var member = new AccountUser { AccountID = accountID, Email = user.Email, FirstName = user.FirstName, LastName = user.LastName, IsAdmin = isAdmin, CreatedBy = creator, CreatedTime = DateTime.UtcNow };
        Members.Add(member);
        return (200, member);
    }

    public bool DeleteMember(string accountID, string email) => Members.RemoveAll(m => m.AccountID == accountID && Same(m.Email, email)) > 0;

    public int RegisterUser(AzureADUser user)
    {
        if (!MailAddress.TryCreate(user.Email, out _) || !user.ValidatePassword())
            return 400;
        if (User(user.Email) != null)
            return 409;
        Users.Add(new AzureADUser { Email = user.Email.Trim(), FirstName = user.FirstName, LastName = user.LastName, Password = user.Password, ForceChangePassword = user.ForceChangePassword, LoginProvider = "https://garbelio.onmicrosoft.com/" });
        return 200;
    }

    public int ResetPassword(AzureADUser changed)
    {
        var user = User(changed.Email);
        if (user == null)
            return 409;
        user.Password = changed.Password;
        return 200;
    }

    public AzureADUser[] SearchUsers(string text) => Users
        .Where(u => Has(u.Email, text) || Has($"{u.FirstName} {u.LastName}", text))
        .Select(WithoutPassword).ToArray();

    public static AzureADUser WithoutPassword(AzureADUser user) =>
        new AzureADUser { Email = user.Email, FirstName = user.FirstName, LastName = user.LastName, LoginProvider = user.LoginProvider };

    public RegionContact ContactsOf(string regionCode) => Contacts.FirstOrDefault(c => c.Region == regionCode) ?? new RegionContact { Region = regionCode };

    public RegionLink[] LinksOf(string regionCode) => Links.Where(l => l.Region == regionCode).OrderBy(l => l.Order).ToArray();

    /// <summary>Catalog products the account holds keys for, each with its region's details.</summary>
    public Product[] AccountProducts(string accountID)
    {
        string iso = Iso(Account(accountID)?.Region);
        return Products.Where(p => Keys.Any(k => k.AccountID == accountID && k.ProductName == p.Name))
            .Select(p => new Product { Key = p.Key, Name = p.Name, Icon = p.Icon, AllowCancelSessions = p.AllowCancelSessions, RegionProduct = RegionProducts.FirstOrDefault(r => r.Region == iso && r.ProductKey == p.Key) })
            .ToArray();
    }

    /// <summary>One RegionProduct per catalog product: the stored one or a blank one.</summary>
    public RegionProduct[] RegionProductsOf(string regionCode) => Products
        .Select(p => RegionProducts.FirstOrDefault(r => r.Region == regionCode && r.ProductKey == p.Key) ?? new RegionProduct { Region = regionCode, ProductKey = p.Key, ProductName = p.Name })
        .ToArray();

    public Region Named(Region region) => new Region
    {
        ID = region.ID,
        ISOCode = region.ISOCode,
        SubRegion = region.SubRegion,
        DisplayName = new RegionInfo(region.ISOCode).EnglishName + (string.IsNullOrEmpty(region.SubRegion) ? string.Empty : " - " + region.SubRegion)
    };
}
