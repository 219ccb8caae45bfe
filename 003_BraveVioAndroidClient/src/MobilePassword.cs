/*
 * Hashes passwords with PBKDF2-SHA256 into a self-describing string, and checks a password against
 * either that format or an unprefixed stored value.
 */
using System.Security.Cryptography;
using System.Text;
namespace BraveVio.AndroidClient;
/// <summary>Shared PBKDF2 hash/verification; stores no plaintext and accepts legacy local records for migration.</summary>
internal static class MobilePassword
{
    /// <summary>
    /// The output has the form prefix:iterations:base64 salt:base64 key, with a fresh 16-byte salt
    /// and a 32-byte key on each call.
    /// </summary>
    internal static string Hash(string password) { var salt = RandomNumberGenerator.GetBytes(16); var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 150_000, HashAlgorithmName.SHA256, 32); return "pbkdf2-sha256:150000:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(key); }
    internal static bool Verify(string password, string expected)
    {
        // Stored values without the prefix are compared byte for byte in fixed time.
        if (!expected.StartsWith("pbkdf2-sha256:")) return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(expected));
        // Iterations and salt are read back from the stored string; malformed parts throw, and the
        // catch returns false.
        try { var parts = expected.Split(':'); var key = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), int.Parse(parts[1]), HashAlgorithmName.SHA256, 32); return CryptographicOperations.FixedTimeEquals(key, Convert.FromBase64String(parts[3])); }
        catch { return false; }
    }
}
