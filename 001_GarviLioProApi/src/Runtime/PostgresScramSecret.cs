/*
 * Builds and checks SCRAM-SHA-256 verifiers. Create derives the keys from a fresh 16-byte salt at
 * 4096 iterations, and Matches re-derives them using the stored verifier's own salt and iteration
 * count, then compares both keys.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarviLio.Pro.Api.Runtime;

/// <summary>
/// PostgreSQL's SCRAM-SHA-256 password verifier, "SCRAM-SHA-256$iterations:salt$StoredKey:ServerKey"
/// (RFC 5802/7677). Passwords here are ASCII, for which PostgreSQL's SASLprep changes nothing.
/// </summary>
internal static class PostgresScramSecret
{
    internal static string Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var (stored, server) = Keys(password, salt, 4096);
        return $"SCRAM-SHA-256$4096:{Convert.ToBase64String(salt)}${Convert.ToBase64String(stored)}:{Convert.ToBase64String(server)}";
    }

    /// <summary>
    /// False for any verifier that is not a well-formed SCRAM-SHA-256 secret (an MD5 hash, say).
    /// </summary>
    internal static bool Matches(string password, string scramVerifier)
    {
        var parts = scramVerifier.Split('$');
        if (parts.Length != 3 || parts[0] != "SCRAM-SHA-256") return false;
        var head = parts[1].Split(':');
        var keys = parts[2].Split(':');
        // The iteration count must be plain digits from 1 to 1,000,000, which bounds the work a
        // stored value can demand.
        if (head.Length != 2 || keys.Length != 2 || !int.TryParse(head[0], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations is < 1 or > 1_000_000) return false;
        try
        {
            // Bad Base64 in the salt or in either key ends in the FormatException catch below.
            var (stored, server) = Keys(password, Convert.FromBase64String(head[1]), iterations);
            // The non-short-circuit & makes both keys compare in fixed time, whichever one
            // differs.
            return CryptographicOperations.FixedTimeEquals(stored, Convert.FromBase64String(keys[0]))
                & CryptographicOperations.FixedTimeEquals(server, Convert.FromBase64String(keys[1]));
        }
        catch (FormatException) { return false; }
    }

    private static (byte[] Stored, byte[] Server) Keys(string password, byte[] salt, int iterations)
    {
        var salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
        // StoredKey is the SHA-256 of HMAC(salted, "Client Key") and ServerKey is HMAC(salted,
        // "Server Key"); the salted password is zeroed afterwards.
        try { return (SHA256.HashData(HMACSHA256.HashData(salted, "Client Key"u8)), HMACSHA256.HashData(salted, "Server Key"u8)); }
        finally { CryptographicOperations.ZeroMemory(salted); }
    }
}
