/*
 * User roles, the admin list entry, and a helper giving the given_name claim, or null for a null
 * user or missing claim.
 */
using System.Security.Claims;

namespace AccountPortal.Shared;

public enum UserRole
{
    SuperAdmin,
    Admin,
    Support,
    Customer,
    User,
    Consumer
}

public class AdminUser
{
    public string Email { get; set; }
    public UserRole Role { get; set; }
}

public static class User
{
    public static string GetFirstName(ClaimsPrincipal user)
    {
        return user?.FindFirst("given_name")?.Value;
    }
}
