using System.Text.Json;

namespace ZalbeTra.Client.Core.Online;

/// <summary>
/// Manifest thi trực tuyến: trang, các đường dẫn bài thi, các host được phép và verifier PBKDF2
/// của mã thoát (salt:iterations:hash, xem OnlineExamProtocol.VerifyExitCode).
/// </summary>
public sealed record OnlineExamManifest(string Site, IReadOnlyList<string> ExamPaths, IReadOnlyList<string> AllowedHosts, string? ExitCodeVerifier = null)
{
    public static OnlineExamManifest? Parse(string json)
    {
        try
        {
            var w = JsonSerializer.Deserialize<Wire>(json, JsonOptions);
            // Without exam paths the manifest is useless, so it is rejected outright; a missing
            // site or host list is allowed.
            if (w?.ExamPaths is not { Length: > 0 } paths) return null;      // examPaths rỗng -> null
            return new OnlineExamManifest(w.Site ?? "", paths, w.AllowedHosts ?? Array.Empty<string>(), w.ExitCodeVerifier);
        }
        catch (JsonException) { return null; }   // JSON lỗi -> null
    }

    /// <summary>
    /// Case-insensitive matching lets both examPaths and ExamPaths bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Wire(string? Site, string[]? ExamPaths, string[]? AllowedHosts, string? ExitCodeVerifier);
}
