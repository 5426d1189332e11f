/*
 * Derives PBKDF2-SHA256 hashes with a random 16-byte salt and stores them as four '$'-separated
 * fields. Verify re-derives the hash from those fields and compares the two in fixed time.
 */
using System.Security.Cryptography;

namespace Seldazo.Core.Security;

/// <summary>هاش كلمات السر — PBKDF2-SHA256 بدون مكتبات خارجية (الصيغة: PBKDF2$الدورات$ملح$هاش).</summary>
public static class PasswordHasher
{
    private const int Iterations = 120_000;

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"PBKDF2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        // A stored string without exactly four fields, the PBKDF2 tag or a numeric count returns
        // false.
        if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out var iterations))
            return false;
        byte[] salt = Convert.FromBase64String(parts[2]);
        byte[] expected = Convert.FromBase64String(parts[3]);
        // Taking the count and the hash length from the stored string lets hashes made with a
        // different Iterations value still verify.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
