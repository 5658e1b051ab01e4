using System.Security.Cryptography;
using System.Text;
using ZalbeTra.Shared.Offline;

namespace ZalbeTra.Server.Core.Offline;

/// <summary>
/// Server-side derivation of the offline export container key from a per-exam secret
/// stored in the exam folder.
/// </summary>
public sealed class ExportKeyProvider
{
    private readonly byte[] _secret;
    private ExportKeyProvider(byte[] secret) => _secret = secret;

    public byte[] DeriveKey(long candidateId, int subjectId, int attempt)
        => OfflineSubmissionCodec.DeriveSessionKey(_secret, candidateId, subjectId, attempt);

    /// <summary>Per-subject asset container key (HKDF, same secret), bound to the asset's hash.</summary>
    public byte[] DeriveAssetKey(int subjectId, string sha256)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 32, info: Encoding.UTF8.GetBytes($"asset|subj={subjectId}|sha={sha256}"));

    /// <summary>Subject release PIN: a fixed 4-digit code derived from the secret, stable for a
    /// given subject. Domain-separated from the other derivations so no output collides.</summary>
    public string DeriveReleasePin(int subjectId)
    {
        var bytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 4, info: Encoding.UTF8.GetBytes($"release-pin|subj={subjectId}"));
        // BitConverter uses machine byte order, and "D4" zero-pads, so 42 becomes "0042".
        return (BitConverter.ToUInt32(bytes) % 10000u).ToString("D4");
    }

    /// <summary>
    /// Scope-bound operate code: a deterministic function of the scope and its generation,
    /// derived from the secret. A code for one scope or generation never matches another.
    /// </summary>
    public string DeriveOperateCode(string scope, int generation)
    {
        var bytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 8, info: Encoding.UTF8.GetBytes($"operate|{scope}|gen={generation}"));
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // OperateCodes.Alphabet
        var sb = new char[bytes.Length];
        // The mask gives 0–31, one index per symbol of the 32-character alphabet; 8 bytes give an
        // 8-character code, matching OperateCodes.Length.
        for (var i = 0; i < bytes.Length; i++) sb[i] = alphabet[bytes[i] & 31];
        return new string(sb);
    }

    /// <summary>Load the per-exam secret, creating it on first export
    /// (rewritten if the stored one is too short).</summary>
    public static ExportKeyProvider LoadOrCreate(string examDir)
    {
        Directory.CreateDirectory(examDir);
        var path = Path.Combine(examDir, ".export-secret");
        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            // A shorter file is overwritten with a new secret, which changes every key, PIN and
            // operate code derived from it.
            if (existing.Length >= 32) return new ExportKeyProvider(existing);
        }
        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, secret);
        // A failure to set the hidden attribute is ignored; the secret is already written.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { /* best effort */ }
        return new ExportKeyProvider(secret);
    }
}
