/*
 * A directory user as the app exchanges it, with a password check and a copy into an AccountUser
 * for one account.
 */
namespace AccountPortal.Shared;

public class AzureADUser
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Password { get; set; }
    public string ConfirmedPassword { get; set; }
    public bool ForceChangePassword { get; set; }
    public string LoginProvider { get; set; }

    /// <summary>
    /// Azure AD B2C's rule: 8 to 64 characters and at least three of lower case, upper case,
    /// digit and symbol.
    /// </summary>
    public bool ValidatePassword()
    {
        if (Password == null || Password.Length < 8 || Password.Length > 64)
            return false;
        // Each kind counts once however often it appears, and a space counts as a symbol:
        // "abcdEFGH" has two kinds and fails, while "abcd EF1" has four and passes.
        int kinds = (Password.Any(char.IsLower) ? 1 : 0) + (Password.Any(char.IsUpper) ? 1 : 0)
            + (Password.Any(char.IsDigit) ? 1 : 0) + (Password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        return kinds >= 3;
    }

    public AccountUser ToAccountUser(string accountID)
    {
        // ConfirmedPassword and LoginProvider are not carried over, and IsAdmin stays false.
        return new AccountUser
        {
            AccountID = accountID,
            Email = Email,
            FirstName = FirstName,
            LastName = LastName,
            Password = Password,
            ForceChangePassword = ForceChangePassword
        };
    }
}
