/*
 * Hashes and verifies passwords with PBKDF2 over SHA-256 and stores the result as a
 * self-describing string. Verify takes the iteration count, salt and hash length from the stored
 * string, not from the constants, so hashes made with other settings still verify.
 */
using System.Security.Cryptography;
using SmartManagement.Application.Ports;

namespace SmartManagement.Infrastructure.Security;

/// <summary>
/// Hachage PBKDF2 (HMAC-SHA256, sel aléatoire de 16 octets, 100 000 itérations). Le hachage est stocké
/// sous la forme <c>PBKDF2$itérations$sel$hachage</c> (sel et hachage en Base64).
/// </summary>
public sealed class Pbkdf2PasswordService : IPasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"PBKDF2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string hash, string password)
    {
        var parts = hash.Split('$');
        // A string without four $-separated parts, the PBKDF2 tag and an integer count is treated
        // as a mismatch.
        if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out var iterations))
            return false;

        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        // The comparison takes the same time however many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
