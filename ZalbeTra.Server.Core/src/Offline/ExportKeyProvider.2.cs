using System.Security.Cryptography;
using System.Text;
using ZalbeTra.Shared.Offline;

namespace ZalbeTra.Server.Core.Offline;

/// <summary>
/// Derives per-session / per-subject keys from a stored secret, so the same
/// inputs always yield the same key (deterministic reassembly).
/// </summary>
public sealed class ExportKeyProvider
{
    private readonly byte[] _secret;

    private ExportKeyProvider(byte[] secret) => _secret = secret;

    /// <summary>Session key.</summary>
    public byte[] DeriveKey(long candidateId, int subjectId, int attempt)
        => OfflineSubmissionCodec.DeriveSessionKey(_secret, candidateId, subjectId, attempt);

    /// <summary>
    /// Subject-shared key for an encrypted image. Keyed by (subject, sha256) so two
    /// sessions of the same test decrypt the same bytes — assets that were unique
    /// per candidate would never dedup, and dedup is what keeps the zip small.
    /// </summary>
    public byte[] DeriveAssetKey(int subjectId, string sha256)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 32,
            info: Encoding.UTF8.GetBytes($"asset|subj={subjectId}|sha={sha256}"));

    /// <summary>
    /// 4-digit release PIN for a subject. Attempt-independent so every candidate of
    /// the subject shares one client view.
    /// </summary>
    public string DeriveReleasePin(int subjectId)
    {
        uint v = BitConverter.ToUInt32(HKDF.DeriveKey(
            HashAlgorithmName.SHA256, _secret, 4,
            info: Encoding.UTF8.GetBytes($"release-pin|subj={subjectId}")));
        // The remainder keeps the PIN in 0..9999 and D4 zero-pads it, so 42 becomes "0042" and
        // 4294967295 becomes "7295".
        return (v % 10_000).ToString("D4");
    }

    /// <summary>
    /// Loads the 32-byte secret from <c>&lt;examDir&gt;/.export-secret</c>, creating it
    /// on first use. Keeping it with the exam data means a library migration that
    /// moves <c>examDir</c> keeps the same derived keys.
    /// </summary>
    public static ExportKeyProvider LoadOrCreate(string examDir)
    {
        // Must exist before the secret can be written; it does nothing when the folder is already
        // there.
        Directory.CreateDirectory(examDir);
        var path = Path.Combine(examDir, ".export-secret");
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            // A file shorter than 32 bytes falls through and is overwritten with a new secret,
            // which changes every key and PIN derived before. Longer files are used whole.
            if (bytes.Length >= 32) return new ExportKeyProvider(bytes);
        }
        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, secret);
        // The secret is still returned when the hidden flag cannot be set.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch { /* not supported on every platform */ }
        return new ExportKeyProvider(secret);
    }
}
