using AccountPortal.Shared;

namespace AccountPortal.WebApp;

/// <summary>
/// The open account and the user's role, shared by the pages and the nav menu. OnChange is raised
/// when either changes.
/// </summary>
public class AppState
{
    private string accountID;
    private UserRole? role;

    public event Action OnChange;

    public string AccountID
    {
        get => accountID;
        set
        {
            if (accountID == value)
                return;
            accountID = value;
            OnChange?.Invoke();
        }
    }

    public UserRole? Role
    {
        get => role;
        set
        {
            if (role == value)
                return;
            role = value;
            OnChange?.Invoke();
        }
    }
}
