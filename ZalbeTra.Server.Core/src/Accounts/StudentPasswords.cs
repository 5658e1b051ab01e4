using System.Security.Cryptography;
using System.Text;

namespace ZalbeTra.Server.Core.Accounts;

/// <summary>
/// Student login passwords. A password is stored as plain text (set in the app) or as a PBKDF2
/// hash brought by the web's online-exam accounts: <c>pbkdf2$iterations$salt$hash</c> (Base64,
/// SHA-256) or <c>$pbkdf2-sha256$iterations$salt$hash</c> (adapted Base64).
/// </summary>
public static class StudentPasswords
{
    private const string Prefix = "pbkdf2$";
    private const string PrefixSha256 = "$pbkdf2-sha256$";

    /// <summary>True when the stored value is in one of the hash formats (not necessarily well formed).</summary>
    public static bool IsHash(string? stored) =>
        stored != null && (stored.StartsWith(Prefix, StringComparison.Ordinal) || stored.StartsWith(PrefixSha256, StringComparison.Ordinal));

    /// <summary>True when the stored value is a hash that can be checked.</summary>
    public static bool IsValidHash(string stored) => TryParse(stored, out _, out _, out _);

    /// <summary>Checks a typed password against the stored value: plain text compares as is,
    /// a hash is recomputed and compared in constant time. A broken hash never matches.</summary>
    public static bool Verify(string? stored, string password)
    {
        password ??= "";
        if (!IsHash(stored)) return string.Equals(stored ?? "", password, StringComparison.Ordinal);
        if (!TryParse(stored!, out var iterations, out var salt, out var hash)) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, hash.Length);
        return CryptographicOperations.FixedTimeEquals(actual, hash);
    }

    private static bool TryParse(string stored, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0; salt = hash = Array.Empty<byte>();
        bool adapted = stored.StartsWith(PrefixSha256, StringComparison.Ordinal);
        if (!adapted && !stored.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var parts = stored[(adapted ? PrefixSha256 : Prefix).Length..].Split('$');
        if (parts.Length != 3 || !int.TryParse(parts[0], out iterations) || iterations <= 0) return false;
        return TryBase64(parts[1], adapted, out salt) && TryBase64(parts[2], adapted, out hash) && hash.Length > 0;
    }

    private static bool TryBase64(string s, bool adapted, out byte[] bytes)
    {
        if (adapted) s = s.Replace('.', '+');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        bytes = new byte[s.Length];
        if (!Convert.TryFromBase64String(s, bytes, out var n)) { bytes = Array.Empty<byte>(); return false; }
        bytes = bytes[..n];
        return true;
    }
}
