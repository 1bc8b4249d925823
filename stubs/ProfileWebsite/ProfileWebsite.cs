// Stand-in for the profile website, a sign-in service that is not had here. It serves the
// profile-link endpoints that Jalralia.Core.ProfileLinkClient and the app's ProfileLinkWindow
// call, keeping approved links in memory, so they last only as long as the process.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs;

public static class ProfileWebsite
{
    /// <summary>One approved link, keyed by its challenge, the SHA-256 hex of the verifier.</summary>
    private sealed record Link(string ProfileId, string DisplayName, DateTimeOffset ExpiresAt)
    {
        public bool Revoked { get; set; }
    }

    private sealed record ClaimRequest(string? Verifier);

    /// <summary>
    /// Usage: ProfileWebsite [port], 5443 by default. The certificate is made on the first start
    /// and kept beside the program, so it needs to be trusted only once.
    /// </summary>
    public static async Task Main(string[] args)
    {
        string pfx = Path.Combine(AppContext.BaseDirectory, "profile-website.pfx"), cer = Path.ChangeExtension(pfx, ".cer");
        if (!File.Exists(pfx))
        {
            using X509Certificate2 made = Certificate("CN=Jalralia profile website stand-in");
            File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
            File.WriteAllBytes(cer, made.Export(X509ContentType.Cert));
        }
        var (app, origin) = await Start(X509CertificateLoader.LoadPkcs12FromFile(pfx, null), args.Length > 0 ? int.Parse(args[0]) : 5443);
        Console.WriteLine($"Profile website stand-in at {origin}");
        Console.WriteLine($"Trust {cer} (Windows: certutil -user -addstore Root \"{cer}\") and set JALRALIA_PROFILE_ORIGIN={origin}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// A self-signed server certificate for localhost and 127.0.0.1. It is exported and loaded
    /// again so that its key is usable by TLS on Windows too, which refuses ephemeral keys.
    /// </summary>
    public static X509Certificate2 Certificate(string subject)
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Builds and starts the website over HTTPS on 127.0.0.1; port 0 picks a free port. Returns the
    /// running app, to stop it, and its origin.
    /// </summary>
    public static async Task<(WebApplication App, Uri Origin)> Start(X509Certificate2 certificate, int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        WebApplication app = builder.Build();
        ConcurrentDictionary<string, Link> links = new();

        // The approval page: the browser opens it with the challenge; approving records a profile.
        app.MapGet("/link", (string? challenge) => ValidHex(challenge)
            ? Results.Content(Page($"<p>Check that Jalralia shows this code:</p><h1>{Code(challenge!)}</h1>"
                + "<form method=\"post\"><label>Display name <input name=\"displayName\" maxlength=\"40\" required></label> <button>Approve</button></form>"), "text/html")
            : Results.BadRequest());
        app.MapPost("/link", async (string? challenge, HttpRequest request) =>
        {
            string name = (await request.ReadFormAsync())["displayName"].ToString().Trim();
            if (!ValidHex(challenge) || name.Length is 0 or > 40) return Results.BadRequest();
            Link link = new(Guid.NewGuid().ToString(), name, DateTimeOffset.UtcNow.AddDays(90));
            return links.TryAdd(challenge!, link)
                ? Results.Content(Page($"<p>Approved for {WebUtility.HtmlEncode(name)}. Return to Jalralia.</p>"), "text/html")
                : Results.Conflict();
        });

        // Not approved yet is 409, which the client polls again.
        app.MapPost("/api/profile/claim", (ClaimRequest body) =>
            !ValidHex(body.Verifier) ? Results.BadRequest()
            : !links.TryGetValue(Hash(body.Verifier!), out Link? link) ? Results.Conflict()
            : Profile(link));
        app.MapGet("/api/profile/me", (HttpRequest request) =>
            Bearer(request, links) is Link link ? Profile(link) : Results.Unauthorized());
        app.MapDelete("/api/profile/link", (HttpRequest request) =>
        {
            if (Bearer(request, links) is not Link link) return Results.Unauthorized();
            link.Revoked = true;
            return Results.NoContent();
        });

        await app.StartAsync();
        return (app, new Uri(app.Urls.First()));
    }

    private static IResult Profile(Link link) => link.Revoked || link.ExpiresAt <= DateTimeOffset.UtcNow
        ? Results.Unauthorized()
        : Results.Json(new { status = "linked", profileId = link.ProfileId, displayName = link.DisplayName, expiresAt = link.ExpiresAt });

    /// <summary>The live link for the bearer verifier, or null when it is unknown or revoked.</summary>
    private static Link? Bearer(HttpRequest request, ConcurrentDictionary<string, Link> links)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && ValidHex(header[7..])
            && links.TryGetValue(Hash(header[7..]), out Link? link) && !link.Revoked ? link : null;
    }

    private static bool ValidHex(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static string Hash(string verifier) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
    private static string Code(string challenge) => challenge[..4].ToUpperInvariant() + "-" + challenge[4..8].ToUpperInvariant();
    private static string Page(string body) => $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Link Jalralia</title></head><body>{body}</body></html>";
}
