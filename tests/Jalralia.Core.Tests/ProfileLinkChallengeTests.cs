namespace Jalralia.Core.Tests;

public sealed class ProfileLinkChallengeTests
{
    [Fact]
    public void CreateSendsOnlyTheVerifierHash()
    {
        var challenge = ProfileLinkChallenge.Create(new Uri("https://profiles.example"));
        Assert.True(ProfileLinkChallenge.ValidVerifier(challenge.Verifier));
        Assert.Equal(ProfileLinkChallenge.Hash(challenge.Verifier), challenge.Challenge);
        Assert.Equal("https://profiles.example/link?challenge=" + challenge.Challenge, challenge.VerificationUri.AbsoluteUri);
        Assert.NotEqual(challenge.Verifier, ProfileLinkChallenge.Create(new Uri("https://profiles.example/")).Verifier);
    }

    [Fact]
    public void HashIsLowercaseSha256AndCodeTakesEightCharacters()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ProfileLinkChallenge.Hash("abc"));
        Assert.Equal("3FA9-C1D2", new ProfileLinkChallenge("", "3fa9c1d2e5", new Uri("https://profiles.example/")).Code);
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg", false)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde", false)]
    [InlineData(null, false)]
    public void VerifierMustBeSixtyFourLowercaseHex(string? value, bool valid) => Assert.Equal(valid, ProfileLinkChallenge.ValidVerifier(value));

    [Theory]
    [InlineData("http://profiles.example/")]
    [InlineData("https://user:secret@profiles.example/")]
    [InlineData("https://profiles.example/api/")]
    [InlineData("https://profiles.example/?next=1")]
    [InlineData("https://profiles.example/#top")]
    [InlineData("/relative")]
    public void OriginMustBeABareHttpsRoot(string origin)
    {
        Assert.Throws<ArgumentException>(() => ProfileLinkChallenge.Create(new Uri(origin, UriKind.RelativeOrAbsolute)));
    }
}
