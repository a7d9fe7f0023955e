using System.Security.Cryptography;
using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Linkable only inside the local Analysis corpus. Only a pseudonym crosses the boundary,
/// never this key or the unmanaged path.
/// </summary>
public sealed class ProfilePseudonyms
{
    private readonly byte[] key;

    public ProfilePseudonyms(IPrivateState state)
    {
        // The secret is generated once and persisted, so pseudonyms stay stable across runs for
        // the same user.
        var secret = state.Read<Secret>("profile-secret.json");
        if (secret is null)
        {
            secret = new Secret { Value = Wire.RandomId() };
            state.Write("profile-secret.json", secret);
        }
        AdministrationRules.Hash(secret.Value);
        key = Encoding.ASCII.GetBytes(secret.Value);
    }

    public string ForPath(string path)
    {
        // Normalizing to a full path, no trailing separator and upper case maps spellings of one
        // folder to one pseudonym; output keeps 32 hex characters, 128 of the 256 bits.
        using var hmac = new HMACSHA256(key);
        return Wire.Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Substring(0, 32);
    }

    private sealed class Secret
    {
        public string Value { get; set; } = "";
    }
}
