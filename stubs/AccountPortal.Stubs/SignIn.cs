// Stand-in for the Azure AD B2C sign-in service (the app's AzureAdB2C:Authority). It serves only
// what MSAL.js needs: the discovery document, an email and password form, the token endpoint and
// the logout redirect. Passwords are checked against the stand-in's directory users; tokens are
// unsigned JWTs, which MSAL.js does not check.
using System.Buffers.Text;
using System.Net;
using System.Text.Json;
using AccountPortal.Shared;

namespace AccountPortal.Stubs;

public static class SignIn
{
    private const string TenantID = "7d1c9a52-3f4e-4b8a-9e21-5c6f0a2b8d34";
    private static readonly Dictionary<string, (string Email, string Nonce, string ClientID)> codes = new();
    private static readonly Dictionary<string, (string Email, string ClientID)> refreshTokens = new();

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("{tenant}/{policy}/v2.0/.well-known/openid-configuration", (HttpContext context, string tenant, string policy) =>
        {
            string authority = $"https://{context.Request.Host}/{tenant}/{policy}";
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = Issuer(context),
                ["authorization_endpoint"] = $"{authority}/oauth2/v2.0/authorize",
                ["token_endpoint"] = $"{authority}/oauth2/v2.0/token",
                ["end_session_endpoint"] = $"{authority}/oauth2/v2.0/logout",
                ["jwks_uri"] = $"{authority}/discovery/v2.0/keys",
                ["response_modes_supported"] = new[] { "query", "fragment", "form_post" },
                ["scopes_supported"] = new[] { "openid" }
            });
        });

        // Unlike Azure AD B2C, which keeps a sign-in session, this stub keeps none, so every
        // authorize request shows the form; it also takes any tenant and policy in the path.
        app.MapGet("{tenant}/{policy}/oauth2/v2.0/authorize", () => Form(null));

        app.MapPost("{tenant}/{policy}/oauth2/v2.0/authorize", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var query = context.Request.Query;
            var user = store.Users.FirstOrDefault(u => Store.Same(u.Email, form["email"]) && u.Password == form["password"]);
            if (user == null)
                return Form("Wrong email or password.");

            string code = Guid.NewGuid().ToString("N");
            codes[code] = (user.Email, query["nonce"], query["client_id"]);
            string separator = query["response_mode"] == "query" ? "?" : "#";
            // The redirect_uri and client_id are used as sent; Azure AD B2C only redirects to a
            // reply URL registered for that application.
            return Results.Redirect($"{query["redirect_uri"]}{separator}code={code}&state={Uri.EscapeDataString(query["state"].ToString())}&client_info={ClientInfo(user.Email)}");
        });

        app.MapPost("{tenant}/{policy}/oauth2/v2.0/token", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            string email, nonce = null, clientID;
            // This stub ignores the PKCE code_verifier, which Azure AD B2C checks against the
            // code_challenge sent to authorize; codes here are single use but never expire, and
            // refresh tokens never expire either.
            if (form["grant_type"] == "authorization_code" && codes.Remove(form["code"].ToString(), out var grant))
                (email, nonce, clientID) = grant;
            else if (form["grant_type"] == "refresh_token" && refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var refresh))
                (email, clientID) = refresh;
            else
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

            var user = store.Users.FirstOrDefault(u => Store.Same(u.Email, email));
            if (user == null)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object>
            {
                ["iss"] = Issuer(context), ["sub"] = Oid(user.Email), ["oid"] = Oid(user.Email), ["tid"] = TenantID,
                ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
                ["name"] = $"{user.FirstName} {user.LastName}", ["given_name"] = user.FirstName, ["family_name"] = user.LastName,
                ["emails"] = new[] { user.Email }
            };
            var idClaims = new Dictionary<string, object>(claims) { ["aud"] = clientID, ["ver"] = "1.0" };
            if (!string.IsNullOrEmpty(nonce))
                idClaims["nonce"] = nonce;
            var accessClaims = new Dictionary<string, object>(claims) { ["aud"] = "accountportal", ["scp"] = "API.Access" };

            string refreshToken = Guid.NewGuid().ToString("N");
            refreshTokens[refreshToken] = (user.Email, clientID);
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["scope"] = form["scope"].ToString(),
                ["expires_in"] = 3600,
                ["ext_expires_in"] = 3600,
                ["id_token"] = Jwt(idClaims),
                ["access_token"] = Jwt(accessClaims),
                ["refresh_token"] = refreshToken,
                ["client_info"] = ClientInfo(user.Email)
            });
        });

        // As an OpenID provider does, the logout hands the state back with the redirect.
        app.MapGet("{tenant}/{policy}/oauth2/v2.0/logout", (string post_logout_redirect_uri, string state) =>
            Results.Redirect(state == null ? post_logout_redirect_uri : $"{post_logout_redirect_uri}?state={Uri.EscapeDataString(state)}"));
    }

    /// <summary>
    /// The caller's email from a bearer access token that this stand-in issued, or null.
    /// </summary>
    public static string Caller(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        string[] parts = header.StartsWith("Bearer ") ? header[7..].Split('.') : Array.Empty<string>();
        if (parts.Length != 3)
            return null;
        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            // Only exp is checked here; ASP.NET Core JWT bearer validation also checks the
            // signature, issuer, audience and nbf.
            if (payload.RootElement.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return payload.RootElement.GetProperty("emails")[0].GetString();
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException)
        {
            return null;
        }
    }

    private static IResult Form(string message)
    {
        string error = message == null ? string.Empty : $"<p id=\"error\" style=\"color: red;\">{WebUtility.HtmlEncode(message)}</p>";
        return Results.Content($"""
            <!DOCTYPE html>
            <html lang="en"><head><meta charset="utf-8" /><title>Sign in - Garbelio</title></head>
            <body>
            <h1>Sign in</h1>
            {error}
            <form method="post">
            <p><label for="email">Email</label> <input id="email" name="email" type="email" /></p>
            <p><label for="password">Password</label> <input id="password" name="password" type="password" /></p>
            <button id="next" type="submit">Sign in</button>
            </form>
            </body></html>
            """, "text/html");
    }

    private static string Issuer(HttpContext context) => $"https://{context.Request.Host}/{TenantID}/v2.0/";

    /// <summary>
    /// The ID comes from the lower-cased email, so one email always gets the same ID, whereas Azure
    /// AD B2C gives each new user a fresh object ID.
    /// </summary>
    private static string Oid(string email) => new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).ToString();

    private static string ClientInfo(string email) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { uid = Oid(email), utid = TenantID }));

    private static string Jwt(Dictionary<string, object> claims) =>
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = "stand-in" }))
        + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".c3RhbmQtaW4";
}
