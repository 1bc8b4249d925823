using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalralia;

/// <summary>
/// Keeps the website connection in the Data folder, encrypted with DPAPI for the current Windows
/// user, because the verifier alone lets anyone act for the linked profile.
/// </summary>
public sealed class ProfileCredentials
{
    private readonly Store store;
    public ProfileCredentials(Store store) { this.store = store; }
    private string FilePath => Path.Combine(store.DataPath, "profile-link.bin");

    /// <summary>
    /// Written through a temporary file and a move (ProjectFiles.AtomicFile), so a failed write
    /// leaves the previous connection intact. Failures are left to the caller.
    /// </summary>
    public void Save(ProfileConnection connection)
    {
        byte[] data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(connection), null, DataProtectionScope.CurrentUser);
        ProjectFiles.AtomicFile(FilePath, stream => stream.Write(data));
    }

    /// <summary>
    /// Returns null, meaning not linked, when the file is missing, cannot be decrypted by this
    /// Windows user or does not hold a valid verifier.
    /// </summary>
    public ProfileConnection? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            ProfileConnection? connection = JsonSerializer.Deserialize<ProfileConnection>(data);
            return connection?.Profile is not null && Jalralia.Core.ProfileLinkChallenge.ValidVerifier(connection.Verifier) ? connection : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { return null; }
    }

    public void Forget() => File.Delete(FilePath);
}
