using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Client.Core.Prefetch;

/// <summary>
/// Client tải trước cả môn: lấy danh mục, tải tuần tự từng tệp mã hoá vào <see cref="PrefetchStore"/>,
/// tiếp tục tệp dở bằng Range, báo tiến độ theo tệp.
/// </summary>
public sealed class PrefetchDownloader : IDisposable
{
    private readonly HttpClient _http;
    private readonly PrefetchStore _store;
    private readonly Random _rng;
    private readonly Action<string>? _log;

    public PrefetchDownloader(string serverBaseUrl, string ticket, PrefetchStore store, Action<string>? log = null, Random? rng = null)
    {
        _store = store;
        _log = log;
        _rng = rng ?? Random.Shared;
        // One connection per server keeps downloads strictly sequential, so several clients in a
        // room put less load on the server.
        _http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = 1 })  // tuần tự một kết nối
        {
            BaseAddress = new Uri(serverBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(5),
        };
        // The ticket is sent as a Bearer token on every request, including the manifest and every
        // asset request.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ticket);
    }

    /// <summary>Báo tiến độ sau mỗi tệp.</summary>
    public event Action<PrefetchProgress>? Progress;

    /// <summary>Lấy manifest — null nếu lỗi hoặc không kết nối (đã log). Không tải gì.</summary>
    public async Task<SubjectAssetManifest?> FetchManifestAsync(int subjectId, CancellationToken ct = default)
    {
        try
        {
            var dto = await _http.GetFromJsonAsync<ManifestDto>($"prefetch/manifest?subject={subjectId}", ct);
            // A missing file list is treated the same as a failed fetch, so callers see null
            // rather than an empty manifest.
            if (dto?.Files is null) return null;
            return new SubjectAssetManifest(dto.SubjectId, dto.Version ?? "",
                dto.Files.Select(f => new AssetEntry(f.Name ?? "", f.Size, f.Sha256 ?? "", (AssetTier)f.Tier)).ToList(),
                dto.TotalBytes);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"Tải trước: không lấy được danh mục môn {subjectId} — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tải cả môn — theo thứ tự tầng, các tệp trong cùng tầng xáo trộn. Jitter khởi động 0–N.
    /// Đã có trên đĩa → bỏ qua; mỗi tệp xong gọi Progress.
    /// </summary>
    public async Task<PrefetchProgress> RunAsync(int subjectId, TimeSpan jitter, CancellationToken ct = default)
    {
        // thời trễ ngẫu nhiên 0–N trước khi bắt đầu
        if (jitter > TimeSpan.Zero)
        {
            // The upper bound is inclusive: for a 3-second jitter, Next(3001) gives a delay
            // between 0 and 3000 ms.
            var wait = TimeSpan.FromMilliseconds(_rng.Next((int)jitter.TotalMilliseconds + 1));
            // Cancelling during the start delay returns an empty result instead of throwing.
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { return new PrefetchProgress(0, 0, 0, 0); }
        }

        var manifest = await FetchManifestAsync(subjectId, ct);
        if (manifest is null || manifest.Files.Count == 0) return new PrefetchProgress(0, 0, 0, 0);

        // xáo trộn trong mỗi tầng, các tầng giữ thứ tự tăng dần
        var ordered = ShuffleWithinTier(manifest.Files);
        long bytesDone = 0;
        int done = 0;
        foreach (var entry in ordered)
        {
            // Cancellation stops between files, so the returned totals count only the files that
            // finished.
            if (ct.IsCancellationRequested) break;
            // Only files present on disk count toward done and bytesDone, so a failed file leaves
            // a gap and the percentage stays below 100.
            if (await EnsureAsync(subjectId, entry, ct)) { done++; bytesDone += entry.Size; }
            Progress?.Invoke(new PrefetchProgress(done, manifest.Files.Count, bytesDone, manifest.TotalBytes));
        }
        var final = new PrefetchProgress(done, manifest.Files.Count, bytesDone, manifest.TotalBytes);
        // A shortfall here means cancellation or failed files, not an error, so it is logged and
        // not thrown.
        _log?.Invoke(done == manifest.Files.Count
            ? $"Tải trước môn {subjectId}: xong {done} tệp ({bytesDone / 1024.0 / 1024.0:F1} MB)."
            : $"Tải trước môn {subjectId}: KHÔNG KỊP — {done}/{manifest.Files.Count} tệp ({final.Percent:F0}%).");
        return final;
    }

    /// <summary>Xáo trộn mỗi tầng — nhóm theo Tier (tăng dần), Fisher–Yates trong nhóm.</summary>
    internal IReadOnlyList<AssetEntry> ShuffleWithinTier(IReadOnlyList<AssetEntry> files)
    {
        var ordered = new List<AssetEntry>(files.Count);
        // Tiers are downloaded in ascending order, so every tier-0 file comes before any tier-1
        // file.
        foreach (var group in files.GroupBy(f => f.Tier).OrderBy(g => g.Key))
        {
            var list = group.ToList();
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Picking j from 0..i, with i included, gives every order the same chance; picking
                // from 0..i-1 would bias the shuffle.
                int j = _rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            ordered.AddRange(list);
        }
        return ordered;
    }

    private async Task<bool> EnsureAsync(int subjectId, AssetEntry entry, CancellationToken ct)
    {
        // Without a hash there is no file name on disk and no way to check the file, so the entry
        // is skipped and never counted.
        if (string.IsNullOrEmpty(entry.Sha256) || entry.Size <= 0) return false;
        if (_store.HasEncrypted(entry.Sha256, entry.Size)) return true;   // đã có đúng kích thước → bỏ qua

        try
        {
            long have = _store.PartialLength(entry.Sha256);      // partial tiếp bằng Range
            // A partial file that is already full length or longer cannot be resumed with a Range
            // request, so it is deleted first.
            if (have >= entry.Size) { _store.Discard(entry.Sha256); have = 0; } // partial dài hơn dự kiến — bắt đầu lại
            var url = $"prefetch/asset?subject={subjectId}&name={Uri.EscapeDataString(entry.Name)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The Range starts at the partial length, so the server sends only the missing tail,
            // for example bytes 4096 onward of a 10000-byte file.
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Server không trả 206 cho yêu cầu Range → bỏ partial, ghi lại từ đầu.
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) _store.Discard(entry.Sha256);
            if (!resp.IsSuccessStatusCode) return false;
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;

            // The body is appended to the partial, so a cancelled or broken copy leaves a prefix
            // that the next run can resume.
            await using (var body = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = _store.OpenAppend(entry.Sha256))
                await body.CopyToAsync(dst, ct);
            // The size check is the only check here; the hash is checked after decryption.
            return _store.CompleteEncrypted(entry.Sha256, entry.Size);
        }
        catch (OperationCanceledException)   { return false; }
        catch (Exception ex)                 { _log?.Invoke($"Tải trước: lỗi tệp {entry.Name} — {ex.Message}"); return false; }
    }

    public void Dispose() => _http.Dispose();

    // ---- DTO tối thiểu (khớp dạng server GET /prefetch/manifest) ----
    private sealed class ManifestDto
    {
        [JsonPropertyName("subjectId")] public int SubjectId { get; set; }
        [JsonPropertyName("version")]   public string? Version { get; set; }
        [JsonPropertyName("totalBytes")] public long TotalBytes { get; set; }
        [JsonPropertyName("files")]     public List<FileDto>? Files { get; set; }
    }
    private sealed class FileDto
    {
        [JsonPropertyName("name")]   public string? Name { get; set; }
        [JsonPropertyName("size")]   public long Size { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("tier")]   public int Tier { get; set; }
    }
}
