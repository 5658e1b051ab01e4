using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>Thiếu hoặc sai mật khẩu gói .epk — view hỏi lại mật khẩu.</summary>
public sealed class EpkPasswordException : Exception
{
    public EpkPasswordException(string message) : base(message) { }
}

/// <summary>Ruột một gói .epk đã mở: zip, exams.json và manifest.json (nếu có).</summary>
public sealed class EpkContent : IDisposable
{
    internal EpkContent(ZipArchive zip, EpkExam exam, EpkManifest? manifest) { Zip = zip; Exam = exam; Manifest = manifest; }
    public ZipArchive Zip { get; }
    public EpkExam Exam { get; }
    public EpkManifest? Manifest { get; }
    public void Dispose() => Zip.Dispose();
}

/// <summary>
/// Mở gói .epk: một zip (manifest.json, exams.json, files/, attachments/), để trần hoặc bọc trong vỏ mã hoá
/// của <see cref="TpkCrypto"/> khi có mật khẩu.
/// </summary>
public static class EpkReader
{
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static EpkContent Open(string epkPath, string password, string workDir)
    {
        string zipPath;
        try { zipPath = TpkCrypto.DecryptToZip(epkPath, password, workDir); }
        catch (InvalidDataException ex) when (ex.Message.Contains("mật khẩu"))
        {
            throw new EpkPasswordException(string.IsNullOrEmpty(password)
                ? "Gói .epk có mật khẩu — hãy nhập mật khẩu." : "Sai mật khẩu gói .epk.");
        }
        catch (CryptographicException) { throw new EpkPasswordException("Sai mật khẩu gói .epk."); }

        var zip = ZipFile.OpenRead(zipPath);
        try
        {
            var manifest = Read<EpkManifest>(zip, "manifest.json");
            var exam = Read<EpkExam>(zip, "exams.json")
                       ?? throw new InvalidDataException("Gói .epk thiếu exams.json.");
            return new EpkContent(zip, exam, manifest);
        }
        catch { zip.Dispose(); throw; }
    }

    private static T? Read<T>(ZipArchive zip, string name) where T : class
    {
        var e = zip.GetEntry(name);
        if (e is null) return null;
        using var s = e.Open();
        return JsonSerializer.Deserialize<T>(s, JsonOpts);
    }
}
