using System.Security.Cryptography.X509Certificates;
using Jalralia.Core;
using Microsoft.AspNetCore.Builder;
using Stubs;

namespace Jalralia.Core.Tests;

/// <summary>
/// Runs ProfileLinkClient against the profile website stand-in, started in this process over HTTPS
/// with a certificate trusted for the current user only while the test runs.
/// </summary>
public sealed class ProfileLinkTests : IAsyncLifetime
{
    // A unique subject, so no other certificate of the same name shadows it during chain building.
    private readonly X509Certificate2 certificate = ProfileWebsite.Certificate("CN=Jalralia profile test " + Guid.NewGuid());
    private X509Certificate2 trusted = null!;
    private WebApplication site = null!;
    private Uri origin = null!;

    public async Task InitializeAsync()
    {
        trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using (X509Store root = new(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(trusted); }
        (site, origin) = await ProfileWebsite.Start(certificate, 0);
    }

    public async Task DisposeAsync()
    {
        await site.DisposeAsync();
        using (X509Store root = new(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Remove(trusted); }
    }

    [Fact]
    public async Task LinksAfterApprovalThenRefreshesAndDisconnects()
    {
        var challenge = ProfileLinkChallenge.Create(origin);
        using ProfileLinkClient client = new(origin);
        Assert.Null(await client.Claim(challenge.Verifier, default));

        // Approves as the browser would: the page shows the code and its form posts back to it.
        using HttpClient browser = new();
        Assert.Contains(challenge.Code, await browser.GetStringAsync(challenge.VerificationUri));
        using var approved = await browser.PostAsync(challenge.VerificationUri, new FormUrlEncodedContent([new("displayName", "Ada")]));
        approved.EnsureSuccessStatusCode();

        WebsiteProfile? linked = await client.Claim(challenge.Verifier, default);
        Assert.Equal("Ada", linked?.DisplayName);
        Assert.Equal(linked!.ProfileId, (await client.Refresh(challenge.Verifier, default)).ProfileId);

        await client.Disconnect(challenge.Verifier, default);
        var revoked = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Refresh(challenge.Verifier, default));
        Assert.Contains("expired or was revoked", revoked.Message);
        // A link that is already gone counts as disconnected.
        await client.Disconnect(challenge.Verifier, default);
    }

    [Fact]
    public async Task RefusesAnInvalidVerifierAndANonHttpsOrigin()
    {
        using ProfileLinkClient client = new(origin);
        string upper = new('A', 64);
        await Assert.ThrowsAsync<ArgumentException>(() => client.Claim(upper, default));
        await Assert.ThrowsAsync<ArgumentException>(() => client.Refresh(upper, default));
        Assert.Throws<ArgumentException>(() => new ProfileLinkClient(new UriBuilder(origin) { Scheme = "http" }.Uri));
    }
}
