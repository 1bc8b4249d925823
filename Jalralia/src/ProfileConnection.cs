namespace Jalralia;

/// <summary>
/// What a linked website profile leaves on this computer: the verifier, which is the only
/// credential, and the profile the website last returned for it.
/// </summary>
public sealed class ProfileConnection
{
    public string Verifier { get; set; } = "";
    public Jalralia.Core.WebsiteProfile Profile { get; set; } = new();
}
