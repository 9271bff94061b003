/*
 * Turns a password into a self-describing hash string and checks a password against such a string.
 * CreateMetadata joins version, algorithm, iteration count, Base64 salt and Base64 hash with '$'.
 * Verify splits the same five fields, recomputes the hash with the stored settings and compares.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RetailManager.Desktop;

public static class PasswordProtection
{
    public const int MinimumLength = 8;
    private const int Iterations = 600_000;
    private const int SaltLength = 16;
    private const int HashLength = 32;
    private const string Version = "v1"; private const string Algorithm = "PBKDF2-SHA256";
    /// <summary>
    /// Whitespace-only input fails, and length counts UTF-16 chars: "abcdefgh" (8) passes,
    /// "abcdefg" (7) fails.
    /// </summary>
    public static bool IsValidNewPassword(string password) => !string.IsNullOrWhiteSpace(password) && password.Length >= MinimumLength;
    public static string CreateMetadata(string password)
    {
        if (!IsValidNewPassword(password)) throw new ArgumentException("Password does not meet the minimum length.", nameof(password));
        // A fresh random 16-byte salt on each call, so the same password gives different metadata
        // every time.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashLength);
        return string.Join('$', Version, Algorithm, Iterations.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }
    public static bool Verify(string password, string metadata)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(metadata)) return false;
        var parts = metadata.Split('$');
        // The iteration count is read from the string rather than the constant, so stored counts
        // from 100,000 up still verify; a lower count or a wrong prefix returns false.
        if (parts.Length != 5 || parts[0] != Version || parts[1] != Algorithm || !int.TryParse(parts[2], out var iterations) || iterations < 100_000) return false;
        try
        {
            var salt = Convert.FromBase64String(parts[3]); var expected = Convert.FromBase64String(parts[4]);
            if (salt.Length < SaltLength || expected.Length != HashLength) return false;
            // The derived length follows the stored hash, and FixedTimeEquals compares every byte
            // instead of stopping at the first difference.
            return CryptographicOperations.FixedTimeEquals(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expected.Length), expected);
        }
        catch (FormatException) { return false; }
    }
}
