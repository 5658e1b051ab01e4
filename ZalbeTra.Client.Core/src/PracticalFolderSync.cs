using System.IO.Enumeration;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.Core;

/// <summary>
/// Thi thực hành trên máy thí sinh: mỗi câu nộp tệp một thư mục làm bài (tên FolderName) dưới <see cref="Root"/>,
/// mẫu đề tải về một lần (kiểm Sha256), và mỗi lần <see cref="SyncAsync"/> gửi tệp mới hoặc đã đổi lên
/// POST /practical/file (bỏ mẫu loại trừ, tệp quá MaxFileMb bị từ chối như máy chủ).
/// </summary>
public sealed class PracticalFolderSync : IDisposable
{
    private readonly PracticalSessionDto _session;
    private readonly HttpClient _http;
    private readonly Action<string>? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // (câu, đường dẫn tương đối) → (cỡ, giờ ghi) lần gửi cuối, và của mẫu đề chưa sửa (không gửi, không đếm).
    private readonly Dictionary<(int, string), (long Size, DateTime Utc)> _sent = new(), _templates = new();

    public PracticalFolderSync(string serverBaseUrl, PracticalSessionDto session, string root, Action<string>? log = null)
    {
        _session = session;
        _log = log;
        Root = root;
        _http = new HttpClient { BaseAddress = new Uri(serverBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
    }

    /// <summary>Thư mục chứa các thư mục câu.</summary>
    public string Root { get; }

    public int AutosaveSec => _session.AutosaveSec > 0 ? _session.AutosaveSec : 60;

    /// <summary>Thư mục bài làm mặc định của một thí sinh: %LocalAppData%/ZalbeTraExam/practical/&lt;thí sinh&gt;.</summary>
    public static string DefaultRoot(long candidateId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTraExam", "practical", candidateId.ToString());

    /// <summary>Thư mục làm bài của câu; null nếu câu không phải câu thực hành của phiên.</summary>
    public string? FolderOf(int questionId) =>
        _session.Folders.FirstOrDefault(f => f.QuestionId == questionId) is { } f ? Path.Combine(Root, f.FolderName) : null;

    /// <summary>Tạo thư mục từng câu và tải mẫu đề còn thiếu; mẫu đã có và chưa sửa không bị gửi lên.</summary>
    public async Task PrepareAsync(CancellationToken ct = default)
    {
        foreach (var folder in _session.Folders)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Root, folder.FolderName)).FullName;
            foreach (var t in folder.Templates)
            {
                var path = Path.Combine(dir, Path.GetFileName(t.Name));
                try
                {
                    if (!File.Exists(path))
                    {
                        var bytes = await _http.GetByteArrayAsync(t.Url.TrimStart('/'), ct);
                        if (!Sha(bytes).Equals(t.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            _log?.Invoke($"Mẫu đề {t.Name} tải về bị sai lệch — bỏ qua.");
                            continue;
                        }
                        await File.WriteAllBytesAsync(path, bytes, ct);
                    }
                    if (Sha(await File.ReadAllBytesAsync(path, ct)).Equals(t.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        var fi = new FileInfo(path);
                        lock (_sent) _templates[(folder.QuestionId, fi.Name)] = (fi.Length, fi.LastWriteTimeUtc);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
                {
                    _log?.Invoke($"Không tải được mẫu đề {t.Name}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Gửi tệp mới/đã đổi của mọi câu, xoá trên máy chủ tệp đã xoá ở máy. Trả số tệp bài làm của từng câu
    /// (không kể tệp bị loại trừ, quá cỡ, mẫu đề chưa sửa).
    /// </summary>
    public async Task<IReadOnlyDictionary<int, int>> SyncAsync(CancellationToken ct = default)
    {
        var counts = new Dictionary<int, int>();
        await _gate.WaitAsync(ct);
        try
        {
            var maxBytes = (long)(_session.MaxFileMb > 0 ? _session.MaxFileMb : 50) * 1024 * 1024;
            foreach (var folder in _session.Folders)
            {
                var dir = Path.Combine(Root, folder.FolderName);
                var present = new HashSet<string>(StringComparer.Ordinal);
                var n = 0;
                foreach (var file in Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories) : Array.Empty<string>())
                {
                    var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
                    if (IsIgnored(rel)) continue;
                    var fi = new FileInfo(file);
                    if (fi.Length > maxBytes)
                    {
                        _log?.Invoke($"Tệp {rel} vượt {maxBytes / 1024 / 1024} MB — không nộp được.");
                        continue;
                    }
                    present.Add(rel);
                    var key = (folder.QuestionId, rel);
                    (long, DateTime) stamp = (fi.Length, fi.LastWriteTimeUtc);
                    bool template, known;
                    lock (_sent)
                    {
                        template = _templates.TryGetValue(key, out var t) && t == stamp;
                        known = _sent.TryGetValue(key, out var last) && last == stamp;
                    }
                    if (template) continue;
                    if (!known && await UploadAsync(folder.QuestionId, rel, file, ct))
                        lock (_sent) _sent[key] = stamp;
                    lock (_sent) if (_sent.ContainsKey(key)) n++;
                }
                List<string> gone;
                lock (_sent) gone = _sent.Keys.Where(k => k.Item1 == folder.QuestionId && !present.Contains(k.Item2)).Select(k => k.Item2).ToList();
                foreach (var rel in gone)
                    if (await DeleteAsync(folder.QuestionId, rel, ct))
                        lock (_sent) _sent.Remove((folder.QuestionId, rel));
                counts[folder.QuestionId] = n;
            }
        }
        finally { _gate.Release(); }
        return counts;
    }

    private async Task<bool> UploadAsync(int questionId, string rel, string file, CancellationToken ct)
    {
        try
        {
            await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var res = await _http.PostAsync($"practical/file?qid={questionId}&path={Uri.EscapeDataString(rel)}", new StreamContent(fs), ct);
            if (res.StatusCode == HttpStatusCode.RequestEntityTooLarge) _log?.Invoke($"Máy chủ từ chối tệp {rel}: quá cỡ cho phép.");
            else if (!res.IsSuccessStatusCode) _log?.Invoke($"Chưa nộp được tệp {rel}: {(int)res.StatusCode}.");
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            _log?.Invoke($"Chưa nộp được tệp {rel}: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> DeleteAsync(int questionId, string rel, CancellationToken ct)
    {
        try
        {
            using var res = await _http.DeleteAsync($"practical/file?qid={questionId}&path={Uri.EscapeDataString(rel)}", ct);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    // Như máy chủ: "a/*" bỏ mọi thứ trong thư mục a ở bất kỳ cấp nào; mẫu khác khớp tên tệp hoặc cả đường dẫn.
    private bool IsIgnored(string rel) => _session.IgnorePatterns.Any(raw => raw.Trim() is { Length: > 0 } pat && (pat.EndsWith("/*")
        ? rel.StartsWith(pat[..^1], StringComparison.OrdinalIgnoreCase) || rel.Contains("/" + pat[..^1], StringComparison.OrdinalIgnoreCase)
        : FileSystemName.MatchesSimpleExpression(pat, Path.GetFileName(rel)) || FileSystemName.MatchesSimpleExpression(pat, rel)));

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}
