/*
 * Talks to one profile website over HTTP to claim, refresh and remove a link between the app and a
 * website profile, identified by a verifier string. Claim sends the verifier in a JSON body, while
 * Refresh and Disconnect send it as a bearer token built by Request. Claim and Refresh pass the
 * response to Read, which turns 401, 410 and other error statuses into user-facing
 * InvalidOperationException messages and parses a size-limited JSON body into a WebsiteProfile.
 * One HttpClient, bound to the origin checked at construction, serves every call until Dispose.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Jalralia.Core;
public sealed class ProfileLinkClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient http;
    public ProfileLinkClient(Uri origin)
    {
        ProfileLinkChallenge.ValidateOrigin(origin);
        // Redirects are turned off, so a 3xx reply is not followed away from the checked origin;
        // it reaches the callers as a non-success status instead.
        http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Jalralia/0.7.1");
    }
    /// <summary>
    /// Null means the link is not ready yet: either the website answered 409 Conflict or the
    /// profile status is "pending". A profile is returned only when its status is "linked" and
    /// IsValid holds; any other status throws.
    /// </summary>
    public async Task<WebsiteProfile?> Claim(string verifier, CancellationToken cancellation)
    {
        if (!ProfileLinkChallenge.ValidVerifier(verifier)) throw new ArgumentException("Invalid linking proof.");
        using var body = new StringContent(JsonSerializer.Serialize(new { verifier }), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("api/profile/claim", body, cancellation);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict) return null;
        var profile = await Read(response, cancellation);
        if (profile.Status == "pending") return null;
        if (profile.Status != "linked" || !profile.IsValid) throw new InvalidOperationException("The website returned an invalid profile. Start a new connection.");
        return profile;
    }
    /// <summary>
    /// Unlike Claim, there is no pending case here: anything but a valid "linked" profile means the
    /// connection is no longer usable.
    /// </summary>
    public async Task<WebsiteProfile> Refresh(string verifier, CancellationToken cancellation)
    {
        using var request = Request(HttpMethod.Get, "api/profile/me", verifier);
        using var response = await http.SendAsync(request, cancellation);
        var profile = await Read(response, cancellation);
        if (profile.Status != "linked" || !profile.IsValid) throw new InvalidOperationException("This connection is no longer active. Link your profile again.");
        return profile;
    }
    public async Task Disconnect(string verifier, CancellationToken cancellation)
    {
        using var request = Request(HttpMethod.Delete, "api/profile/link", verifier);
        using var response = await http.SendAsync(request, cancellation);
        // 401 and 410 mean the link is already gone on the website, so disconnection counts as
        // done rather than as an error.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Gone) return;
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The website could not confirm disconnection. Try again or disconnect all apps from My profile on the website.");
    }
    /// <summary>
    /// Shared by Refresh and Disconnect so the verifier is checked before it is placed in the
    /// Authorization header.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string path, string verifier)
    {
        if (!ProfileLinkChallenge.ValidVerifier(verifier)) throw new ArgumentException("Invalid local connection.");
        return new(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", verifier) } };
    }
    private static async Task<WebsiteProfile> Read(HttpResponseMessage response, CancellationToken cancellation)
    {
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Gone)
            throw new InvalidOperationException("This connection has expired or was revoked. Start a new connection from Jalralia.");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The profile website is unavailable. You can keep using Jalralia offline and try again later.");
        // The declared length is checked first; when the header is absent the comparison with null
        // is false, and the streaming loop below enforces the same 8 KiB limit.
        if (response.Content.Headers.ContentLength > 8 * 1024) throw new InvalidOperationException("Unexpected profile response.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream(); var bytes = new byte[1024]; int read;
        while ((read = await stream.ReadAsync(bytes, cancellation)) > 0)
        {
            // Checked before writing, so the buffer never holds more than 8192 bytes: after eight
            // full 1024-byte reads it holds exactly 8192, and any further byte throws.
            if (buffer.Length + read > 8 * 1024) throw new InvalidOperationException("Unexpected profile response.");
            buffer.Write(bytes, 0, read);
        }
        // A body of literal JSON null yields null and is reported as an empty response; property
        // names match case-insensitively through the shared options.
        return JsonSerializer.Deserialize<WebsiteProfile>(buffer.ToArray(), Json) ?? throw new InvalidOperationException("Empty profile response.");
    }
    public void Dispose() => http.Dispose();
}
