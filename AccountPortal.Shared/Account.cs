/*
 * Plain data types for accounts, their members, search text and test results, passed between the
 * web app and the backend as JSON.
 */
namespace AccountPortal.Shared;

public class Account
{
    public string ID { get; set; }
    public string Name { get; set; }
    public string Region { get; set; }
    public string ParentID { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedTime { get; set; }
}

/// <summary>
/// A member of an account. Password and ForceChangePassword carry a new directory user to
/// AzureADUser/RegisterAccountUser.
/// </summary>
public class AccountUser
{
    public string AccountID { get; set; }
    public string Account { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool IsAdmin { get; set; }
    public string CreatedBy { get; set; }
    /// <summary>
    /// Nullable here, unlike Account.CreatedTime, so a member can arrive with no creation or login
    /// time.
    /// </summary>
    public DateTime? CreatedTime { get; set; }
    public DateTime? LastLoginTime { get; set; }
    /// <summary>
    /// AzureADUser.ToAccountUser fills this when a member is created along with its directory user.
    /// </summary>
    public string Password { get; set; }
    public bool ForceChangePassword { get; set; }
}

public class SearchParameters
{
    public string Text { get; set; }
}

public class TestResult
{
    public string Name { get; set; }
    public bool Passed { get; set; }
    public string Message { get; set; }
}
