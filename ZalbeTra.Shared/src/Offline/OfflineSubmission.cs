/*
 * Builds and reads answer exchange packages: a ZIP holding a plain JSON manifest and an
 * AES-GCM-encrypted JSON answers blob. Pack serializes both, encrypts the answers with the
 * manifest bytes as associated data, and zips them. Unpack reverses this, so any change to the
 * stored manifest bytes makes decryption fail. ReadManifest reads the manifest without a key.
 * DeriveSessionKey produces the 32-byte key from a master secret plus candidate, subject and
 * attempt numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalbeTra.Shared.Offline;

/// <summary>
/// Decrypted answers payload.
/// </summary>
public sealed record OfflinePayload(
    IReadOnlyList<OfflineAnswer> Answers);

/// <summary>
/// Package codec for answer exchange files.
///
/// Package layout: UTF-8 JSON manifest (manifest.json, unencrypted) + encrypted
/// answer blob (answers.enc) inside a ZIP container.
///
/// Cipher: AES-256-GCM with a session key derived via
/// HKDF-SHA256(masterSecret, info = "stsub|cand=&lt;CandidateId&gt;|subj=&lt;SubjectId&gt;|att=&lt;Attempt&gt;")
/// Empty salt; AAD = manifest bytes.
/// </summary>
public static class OfflineSubmissionCodec
{
    public const string FileExtension = ".stsub";
    public const int CurrentVersion = 1;

    private const string ManifestEntry = "manifest.json";
    private const string AnswersEntry = "answers.enc";

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading; Pack and Unpack must share
    /// these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Pack(OfflineManifest manifest, OfflinePayload payload, byte[] key)
    {
        // These exact bytes are both the stored manifest entry and the AAD, so decryption
        // authenticates the bytes as stored rather than a re-serialization.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var sealedBlob = Encrypt(plain, key, manifestBytes);

        using var output = new MemoryStream();
        // leaveOpen is true, so disposing the archive, which writes the central directory, does
        // not close output. ToArray must run only after this block ends.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            WriteEntry(zip, ManifestEntry, manifestBytes);
            WriteEntry(zip, AnswersEntry, sealedBlob);
        }

        return output.ToArray();
    }

    /// <summary>Reads only the manifest (before a key is available).</summary>
    public static OfflineManifest ReadManifest(byte[] package)
    {
        using var input = new MemoryStream(package);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);

        return DeserializeManifest(ReadEntry(zip, ManifestEntry));
    }

    public static OfflinePayload Unpack(byte[] package, byte[] key, out OfflineManifest manifest)
    {
        using var input = new MemoryStream(package);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);

        var manifestBytes = ReadEntry(zip, ManifestEntry);
        manifest = DeserializeManifest(manifestBytes);

        var plain = Decrypt(ReadEntry(zip, AnswersEntry), key, manifestBytes);
        return JsonSerializer.Deserialize<OfflinePayload>(plain, Json)
            ?? throw new InvalidDataException("Nội dung đáp án trong gói bị hỏng.");
    }

    /// <summary>
    /// HKDF-SHA256(master, info = "stsub|cand={CandidateId}|subj={SubjectId}|att={attempt}")
    /// → 32-byte AES-256 session key.
    /// </summary>
    public static byte[] DeriveSessionKey(byte[] masterSecret, long candidateId, int subjectId, int attempt)
    {
        var info = Encoding.UTF8.GetBytes($"stsub|cand={candidateId}|subj={subjectId}|att={attempt}");
        // Deterministic: the same secret and numbers always give the same 32 bytes, so both sides
        // can derive the key independently. For example, candidate 5, subject 3, attempt 1 gives
        // info "stsub|cand=5|subj=3|att=1".
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, masterSecret, 32, info: info);
    }

    /// <summary>
    /// Creates an <see cref="AesGcm"/> instance with an explicit authentication tag size.
    /// </summary>
    private static AesGcm CreateAesGcm(byte[] key, int tagSize) => new AesGcm(key, tagSize);

    private static byte[] Encrypt(byte[] plain, byte[] key, byte[] aad)
    {
        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        // The MaxSize values are a 12-byte nonce and a 16-byte tag. A fresh random nonce is drawn
        // for each package.
        var tagSize = AesGcm.TagByteSizes.MaxSize;

        var nonce = RandomNumberGenerator.GetBytes(nonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[tagSize];
        using var gcm = CreateAesGcm(key, tagSize);
        gcm.Encrypt(nonce, plain, cipher, tag, aad);

        // The layout is nonce, tag, ciphertext, and Decrypt slices at the same offsets; a 100-byte
        // plaintext gives 12 + 16 + 100 = 128 bytes.
        var blob = new byte[nonceSize + tagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonceSize);
        Buffer.BlockCopy(tag, 0, blob, nonceSize, tagSize);
        Buffer.BlockCopy(cipher, 0, blob, nonceSize + tagSize, cipher.Length);

        return blob;
    }

    private static byte[] Decrypt(byte[] blob, byte[] key, byte[] aad)
    {
        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        var tagSize = AesGcm.TagByteSizes.MaxSize;

        // Anything shorter than 28 bytes cannot hold a nonce and tag; an empty ciphertext is still
        // accepted.
        if (blob.Length < nonceSize + tagSize)
        {
            throw new InvalidDataException("Dữ liệu mã hoá hỏng.");
        }

        ReadOnlySpan<byte> nonce = blob.AsSpan(0, nonceSize);
        ReadOnlySpan<byte> tag = blob.AsSpan(nonceSize, tagSize);
        ReadOnlySpan<byte> cipher = blob.AsSpan(nonceSize + tagSize);

        var plain = new byte[cipher.Length];
        using var gcm = CreateAesGcm(key, tagSize);
        // A wrong key, an altered manifest or an altered blob makes this throw a
        // CryptographicException instead of returning data.
        gcm.Decrypt(nonce, cipher, tag, plain, aad);

        return plain;
    }

    private static OfflineManifest DeserializeManifest(byte[] bytes) =>
        JsonSerializer.Deserialize<OfflineManifest>(bytes, Json)
        ?? throw new InvalidDataException("Gói nộp thiếu manifest hợp lệ.");

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        // The entry stream is disposed before the next CreateEntry, since a create-mode archive
        // allows only one open entry at a time.
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        // A missing entry raises InvalidDataException, the same type used for an unreadable
        // manifest or payload.
        var entry = zip.GetEntry(name)
            ?? throw new InvalidDataException($"Gói nộp thiếu mục '{name}'.");
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);

        return buffer.ToArray();
    }
}
