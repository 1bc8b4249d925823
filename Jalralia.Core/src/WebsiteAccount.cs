/*
 * Prepares and checks the data for linking a website profile. ProfileLinkChallenge creates a
 * random verifier, its hash-based challenge and a verification link, and checks verifiers and
 * service origins. WebsiteProfile holds a returned profile and decides whether it is usable.
 * Create validates the origin before building anything from it.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalralia.Core;

// Proof-of-possession material for the website sign-in. The verifier stays local; only its
// SHA-256 hex digest is sent as the challenge. The short code is the first eight hex characters
// of the challenge, grouped in fours.
public sealed record ProfileLinkChallenge(string Verifier, string Challenge, Uri VerificationUri)
{
    public string Code => Challenge[..4].ToUpperInvariant() + "-" + Challenge.Substring(4, 4).ToUpperInvariant();
    public static string Hash(string verifier) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
    /// <summary>
    /// Accepts exactly the shape Create produces, 64 lowercase hex characters, so uppercase digits
    /// are rejected.
    /// </summary>
    public static bool ValidVerifier(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static void ValidateOrigin(Uri origin)
    {
        // Requiring the path to be exactly "/" makes the relative "link?challenge=..." in Create
        // resolve to /link on that host.
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length > 0 || origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0) throw new ArgumentException("The profile service must use a trusted HTTPS origin.");
    }
    public static ProfileLinkChallenge Create(Uri origin)
    {
        ValidateOrigin(origin);
        string verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        string challenge = Hash(verifier);
        return new ProfileLinkChallenge(verifier, challenge, new(origin, "link?challenge=" + challenge));
    }
}

public sealed class WebsiteProfile
{
    public string Status { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Valid only when the id is a non-empty GUID, the name is non-blank and at most 40 characters,
    /// and the expiry is still ahead of the current UTC time. Status is not checked.
    /// </summary>
    public bool IsValid =>
        Guid.TryParse(ProfileId, out var id) && id != Guid.Empty &&
        !string.IsNullOrWhiteSpace(DisplayName) && DisplayName.Length <= 40 &&
        ExpiresAt > DateTimeOffset.UtcNow;
}
