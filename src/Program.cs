/*
 * Starts the Blazor WebAssembly client by mounting root components, registering localization,
 * typed HTTP clients and shared state, and setting up Azure AD B2C sign-in through MSAL before
 * running the host. Configuration supplies the server base address and the B2C authority, and one
 * API scope is derived from the authority. That scope is used both by the token handlers and by
 * the sign-in options. Every typed client except OpenService sends its requests through a handler
 * that attaches an access token for that scope.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Authentication.WebAssembly.Msal.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AccountPortal.WebApp;

internal class Program
{
    private static async Task Main(string[] args)
    {
        WebAssemblyHostBuilder builder = WebAssemblyHostBuilder.CreateDefault(args);
        // App renders into the element whose id is app, and HeadOutlet is inserted after the head
        // element.
        builder.RootComponents.Add<App>("#app");
        builder.RootComponents.Add<HeadOutlet>("head::after");
        builder.Services.AddLocalization(options =>
        {
            options.ResourcesPath = "Resources";
        });
        string serverBaseUrl = builder.Configuration.GetValue<string>("ServerBaseUrl");
        // The Uri constructor throws if the AzureAdB2C:Authority setting is missing or is not an
        // absolute URI.
        Uri uri = new(builder.Configuration.GetValue<string>("AzureAdB2C:Authority"));
        string tokenAPIScope = "https://" + uri.Segments[1] + "accountportal/API.Access";
        // The handler adds tokens only to requests whose URI lies under serverBaseUrl.
        builder.Services.AddHttpClient<AccountService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        builder.Services.AddHttpClient<UserService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        builder.Services.AddHttpClient<AzureADUserService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        builder.Services.AddHttpClient<ProductService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        builder.Services.AddHttpClient<RegionService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        builder.Services.AddHttpClient<TestService>(client => client.BaseAddress = new Uri(serverBaseUrl))
            .AddHttpMessageHandler(sp => sp.GetRequiredService<AuthorizationMessageHandler>()
                .ConfigureHandler(authorizedUrls: new[] { serverBaseUrl },
                    scopes: new[] { tokenAPIScope }));
        // OpenService has no authorization handler, so its requests carry no access token.
        builder.Services.AddHttpClient<OpenService>(client => client.BaseAddress = new Uri(serverBaseUrl));
        // A single AppState instance is shared by all components for the life of the app.
        builder.Services.AddSingleton<AppState>();
        builder.Services.AddMsalAuthentication(options =>
        {
            builder.Configuration.Bind("AzureAdB2C", options.ProviderOptions.Authentication);
            options.ProviderOptions.DefaultAccessTokenScopes.Add("openid");
            options.ProviderOptions.DefaultAccessTokenScopes.Add("offline_access");
            // Requesting the API scope at sign-in lets the handlers obtain tokens for it without a
            // further consent prompt.
            options.ProviderOptions.DefaultAccessTokenScopes.Add(tokenAPIScope);
            options.ProviderOptions.LoginMode = "redirect";
        });
        await builder.Build().RunAsync();
    }
}
