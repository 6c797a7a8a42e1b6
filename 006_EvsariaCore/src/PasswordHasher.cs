/*
 * Hashes passwords with PBKDF2-SHA256 and a fresh 32-byte salt, stored as four '$'-separated
 * fields: scheme tag, iteration count, base64 salt and base64 key. Verify splits that string back,
 * refuses malformed input or counts outside 100,000–5,000,000 before deriving anything, then
 * re-derives with the stored salt and count.
 */
using System.Security.Cryptography;

namespace Evsaria.Core;

/// <summary>PBKDF2-SHA256 hashing with a random salt: no external dependency, constant-time comparison.</summary>
public static class PasswordHasher
{
    private const int Iterations = 600_000;

    public static string Hash(string password) => Hash(password, Iterations);

    public static string Hash(string password, int iterations)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        // Storing the count lets Verify check hashes made with any count, such as 600000 from the
        // one-argument Hash.
        return $"pbkdf2-sha256${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>A malformed or weakened hash (iterations outside the accepted window) is refused without costing much.</summary>
    public static bool Verify(string password, string? stored)
    {
        var parts = (stored ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out var iterations)
            || iterations < 100_000 || iterations > 5_000_000)
        {
            return false;
        }
        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // Deriving expected.Length bytes matches whatever key length was stored.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
