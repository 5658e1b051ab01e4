/*
 * Exports an exam database to a zip package and imports it back. Export loads the catalog through
 * ExamRepository, flattens it into PackageData, serializes it to JSON, optionally encrypts it,
 * then writes manifest.json, the data entry and every file under the exam folder's assets
 * directory as assets/ entries. Import reverses the path: the manifest says whether data and
 * assets are encrypted, the data goes into the target repository first, then the assets are
 * restored beside the target database. Encrypt and Decrypt share the salt, IV and ciphertext
 * layout, so a change to one must be matched in the other.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.Packaging;

/// <summary>Exam package: a zip carrying the exam data plus its assets, optionally encrypted with a password.</summary>
public static class ExamPackage
{
    private const string Version = "1";

    /// <summary>Exports the exam currently loaded in <paramref name="dbPath"/> to a package file.</summary>
    public static async Task ExportAsync(string dbPath, string outPath, string? password = null)
    {
        using var repo = new ExamRepository(dbPath);
        await repo.InitializeAsync();
        var catalog = await repo.LoadCatalogAsync();

        // The folder holding the database names the exam, so a dbPath of exams/Physics/exam.db
        // gives the name Physics, and "Exam" is used when there is no folder name.
        var examDir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        var data = BuildFromCatalog(catalog, Path.GetFileName(examDir) ?? "Exam");
        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        var payload = password is null ? json : Encrypt(json, password);

        var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // ZipArchiveMode.Create opens the file with FileMode.CreateNew, which throws if the file
        // already exists, so any old package is removed first.
        if (File.Exists(outPath)) File.Delete(outPath);

        using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
        // The manifest is never encrypted, so import can read the Encrypted flag before it asks
        // for a password.
        var manifest = JsonSerializer.Serialize(new ManifestDto(data.ExamName, password is not null, Version));
        await WriteEntry(zip, "manifest.json", Encoding.UTF8.GetBytes(manifest));
        await WriteEntry(zip, "data", payload);

        // Assets are stored under assets/…, encrypted as well when a password is given.
        var assetsDir = examDir == null ? null : Path.Combine(examDir, "assets");
        if (assetsDir != null && Directory.Exists(assetsDir))
            foreach (var file in Directory.EnumerateFiles(assetsDir, "*", SearchOption.AllDirectories))
            {
                // Backslashes become forward slashes so entry names match the "assets/" prefix
                // test on import.
                var rel = Path.GetRelativePath(assetsDir, file).Replace('\\', '/');
                var bytes = await File.ReadAllBytesAsync(file);
                // Each asset is encrypted separately with its own salt and IV, so each file pays
                // the full key-derivation cost.
                if (password is not null) bytes = Encrypt(bytes, password);
                await WriteEntry(zip, "assets/" + rel, bytes);
            }
    }

    /// <summary>Unpacks a package into <paramref name="targetDbPath"/> and returns (examName, subjects, candidates) imported.</summary>
    public static async Task<(string ExamName, int Subjects, int Candidates)> ImportAsync(string packagePath, string targetDbPath, string? password = null)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var manifest = JsonSerializer.Deserialize<ManifestDto>(ReadEntry(zip, "manifest.json"))
                       ?? throw new InvalidDataException("Gói thiếu manifest.");
        byte[] blob = ReadEntry(zip, "data");
        // An encrypted package with no password throws here. A wrong password usually fails at the
        // padding check in Decrypt or when the JSON is deserialized.
        byte[] json = manifest.Encrypted
            ? Decrypt(blob, password ?? throw new InvalidDataException("Gói được mã hóa — cần mật khẩu."))
            : blob;
        var data = JsonSerializer.Deserialize<PackageData>(json) ?? throw new InvalidDataException("Gói hỏng.");

        using var repo = new ExamRepository(targetDbPath);
        await repo.InitializeAsync();
        // The data is written before any asset, so a failure while restoring assets leaves the
        // data already imported.
        await repo.WritePackageAsync(data);

        // Restore assets (the zip keeps them under assets/…).
        var examDir = Path.GetDirectoryName(Path.GetFullPath(targetDbPath));
        if (examDir != null)
        {
            var assetsRoot = Path.GetFullPath(Path.Combine(examDir, "assets"));
            foreach (var entry in zip.Entries)
            {
                // Directory entries end in '/' and have an empty Name, so they are skipped.
                if (!entry.FullName.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
                var rel = entry.FullName["assets/".Length..];
                var dest = Path.GetFullPath(Path.Combine(assetsRoot, rel));
                // Entries whose resolved path falls outside the assets folder, for example through
                // "..", are skipped without error.
                if (!dest.StartsWith(assetsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var bytes = ReadEntryBytes(entry);
                // The password is non-null here because the encrypted case already threw when it
                // was missing.
                if (manifest.Encrypted) bytes = Decrypt(bytes, password!);
                await File.WriteAllBytesAsync(dest, bytes);
            }
        }
        return (data.ExamName, data.Subjects.Count, data.Candidates.Count);
    }

    // --- build / helpers ---

    private static PackageData BuildFromCatalog(ExamCatalog c, string examName) => new(
        examName,
        Subjects: c.Subjects.Values.Select(s => new PkgSubject(s.Id, s.Title, (byte)s.Time.Mode, s.Time.DurationSec, s.Time.ScheduledStartUtc?.ToString("o"), s.Time.ScheduledEndUtc?.ToString("o"), s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc?.ToString("o"))).ToList(),
        Rooms: c.Rooms.Values.Select(r => new PkgRoom(r.Id, r.Name, r.Capacity, r.Password)).ToList(),
        Tests: c.Tests.Values.Select(t => new PkgTest(t.TestId, t.QuestionIds.ToList(), c.TestsBySubject.Where(kv => kv.Value.Contains(t.TestId)).Select(kv => (int?)kv.Key).FirstOrDefault(),
            c.TestNames.GetValueOrDefault(t.TestId), c.TestParent.GetValueOrDefault(t.TestId))).ToList(),
        Questions: c.Questions.Values.Select(q => new PkgQuestion(q.Id, (byte)q.Type, q.Html, q.Score, q.AllowedChoices, q.ParentId, q.Answers.Select(a => new PkgAnswer(a.Id, a.Html, a.DisplayIndex, a.IsCorrected, a.IsFixed)).ToList())).ToList(),
        Candidates: c.CandidatesById.Values.Select(cd => new PkgCandidate(cd.Id, cd.Sbd, cd.FullName, cd.SubjectId, cd.TestId, cd.RoomId, cd.StudentId, cd.SlotId)).ToList(),
        Students: c.Students.Values.Select(st => new PkgStudent(st.Id, st.Code, st.FullName, st.Password, st.Birthday, st.Gender)).ToList());

    private static async Task WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        // Optimal compression matters mostly for plain JSON. Encrypted bytes barely compress.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // Disposing the stream completes the entry, so it must close before the next CreateEntry.
        await using var s = entry.Open();
        await s.WriteAsync(bytes);
    }

    /// <summary>
    /// A missing entry is reported as InvalidDataException, the same type as other package errors.
    /// </summary>
    private static byte[] ReadEntry(ZipArchive zip, string name)
        => ReadEntryBytes(zip.GetEntry(name) ?? throw new InvalidDataException($"Gói thiếu '{name}'."));

    /// <summary>
    /// The whole entry is read into memory, so the largest asset sets the peak memory use.
    /// </summary>
    private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>PBKDF2-SHA256 key + AES-256, salt(16)+IV(16)+ciphertext.</summary>
    private static byte[] Encrypt(byte[] plain, string password)
    {
        // A new 16-byte salt on each call means the same input and password never encrypt to the
        // same bytes. PBKDF2 runs 100,000 SHA-256 iterations to give a 32-byte AES-256 key.
        var salt = RandomNumberGenerator.GetBytes(16);
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = kdf.GetBytes(32);
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        // Aes defaults to CBC with PKCS7 padding, so a 20-byte input becomes 32 bytes of
        // ciphertext and a 64-byte result.
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        return [.. salt, .. aes.IV, .. cipher];
    }

    private static byte[] Decrypt(byte[] blob, string password)
    {
        // A blob shorter than 32 bytes makes these ranges throw before any decryption. The
        // iteration count and key size must stay equal to Encrypt's.
        var salt = blob[..16];
        var iv = blob[16..32];
        var cipher = blob[32..];
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = kdf.GetBytes(32);
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(cipher, 0, cipher.Length);
    }

    private sealed record ManifestDto(string ExamName, bool Encrypted, string Version);
}
