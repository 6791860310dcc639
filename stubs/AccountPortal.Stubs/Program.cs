// Stand-ins for the two servers the Account Portal talks to, on https://localhost:5001:
// the backend API (Backend.cs) and the Azure AD B2C sign-in (SignIn.cs).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AccountPortal.Stubs;

var builder = WebApplication.CreateBuilder(args);
// A self-signed certificate made at start: MSAL.js only accepts an https authority.
using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
builder.WebHost.ConfigureKestrel(o => o.ListenLocalhost(5001, l => l.UseHttps(certificate)));
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

var app = builder.Build();
app.UseCors();
var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
// One request at a time: the store is plain lists in memory.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(); } finally { gate.Release(); }
});
SignIn.Map(app, store);
Backend.Map(app, store);
app.Run();
