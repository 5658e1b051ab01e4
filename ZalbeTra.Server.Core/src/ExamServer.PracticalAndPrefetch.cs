using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using ZalbeTra.Shared;
using ZalbeTra.Server.Core.Export;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Shared.Prefetch;
using ZalbeTra.Telemetry;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Thêm một tiết thực hành (một câu nộp tệp, kèm các tệp đề) vào môn; trả TestId
    /// mới (0 nếu chưa mở kho dữ liệu).</summary>
    public async Task<int> AddPracticeLessonTestAsync(int subjectId, string title,
        string instructions, IReadOnlyList<string> filePaths)
    {
        // Returns before any folder is created when there is no repository.
        if (_repo is null) return 0;
        var scope = TestAssetScope.NewImportScope();
        var scopeDir = TestAssetScope.DirOf(ExamDir, scope);
        Directory.CreateDirectory(scopeDir);
        var html = new System.Text.StringBuilder();
        // Each non-blank, trimmed line of the instructions becomes its own encoded paragraph.
        foreach (var line in (instructions ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            html.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(line)).Append("</p>");
        // The set ignores case, so task files whose names differ only in case are treated as the
        // same name.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fp in filePaths)
        {
            var name = MediaFileName.SafeUnique(Path.GetFileName(fp), used);
            File.Copy(fp, Path.Combine(scopeDir, name), overwrite: true);
            // The link uses the escaped stored name, and the visible text is the original file
            // name, HTML-encoded.
            html.Append("<p>Tệp đề: <a href=\"").Append(TestAssetScope.PrefixOf(scope)).Append('/')
                .Append(Uri.EscapeDataString(name)).Append("\">")
                .Append(System.Net.WebUtility.HtmlEncode(Path.GetFileName(fp))).Append("</a></p>");
        }
        var import = new ImportTest { AssetScope = scope };
        import.Questions.Add(new ImportQuestion { QuestionType = 4, DisplayType = 5, Score = 10,
            HtmlContent = html.ToString() });
        var (testId, _) = await _repo.ImportSubjectTestAsync(subjectId, import, title, examDir: ExamDir);
        // Reloaded so the catalog includes the new test.
        await ReloadAsync();
        State.Log($"Tạo tiết thực hành '{title}': {filePaths.Count} tệp đề.");
        return testId;
    }

    /// <summary>Có câu thực hành nào trong môn?</summary>
    public bool SubjectHasPracticalQuestions(int subjectId)
    {
        if (_catalog is null || !_catalog.TestsBySubject.TryGetValue(subjectId, out var testIds)) return false;
        return testIds.Any(t => _catalog.QuestionsOf(t).Any(q => q.IsPracticalQuestion));
    }

    /// <summary>Mặc định in tự động của môn: bật trong ứng dụng AND môn không có câu thực hành.</summary>
    public bool DefaultAutoPrint(int subjectId, bool appEnabled)
        => appEnabled && !SubjectHasPracticalQuestions(subjectId);

    /// <summary>Cờ in thực tế của thí sinh: cờ môn = Luôn in / Không in trả về ngay;
    /// Theo mặc định ⇒ Auto = app AND không thực hành. Không tìm thấy thí sinh ⇒ cờ của ứng dụng.</summary>
    public bool ShouldAutoPrint(long candidateId, bool appEnabled)
    {
        // An unknown candidate, or no catalog, falls back to the application flag.
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return appEnabled;
        var auto = _catalog.SubjectFor(cand)?.AutoPrint;
        // A subject flag of true or false wins outright; null means follow the default.
        return auto ?? DefaultAutoPrint(cand.SubjectId, appEnabled);
    }

    /// <summary>Có thí sinh nào của môn đã nộp bài thực hành chưa?</summary>
    public bool HasPracticalSubmissions(int subjectId) => Directory.Exists(Path.Combine(PracticalRoot, subjectId.ToString()));

    /// <summary>Danh sách tệp đã nộp của một (thí sinh, câu) — rỗng nếu chưa nộp gì.</summary>
    public IReadOnlyList<PracticalFileDto> PracticalFilesFor(int subjectId, long candidateId, int questionId)
    {
        var dir = QuestionDir(subjectId, candidateId, questionId);
        // A question with no folder yet returns an empty list, not an error.
        if (!Directory.Exists(dir)) return Array.Empty<PracticalFileDto>();
        var files = new List<PracticalFileDto>();
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files still carrying the ".uploading" suffix are skipped, as in the manifest and
                // export, so half-received uploads never show.
                if (f.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                long size;
                // A file removed between enumeration and stat is skipped, not reported.
                try { size = new FileInfo(f).Length; } catch { continue; }
                var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                files.Add(new PracticalFileDto(rel, size));
            }
        }
        catch (Exception ex) { State.Log($"Liệt kê bài thực hành lỗi (TS #{candidateId}, câu #{questionId}): {ex.Message}"); }
        // Results are ordered by relative path, ignoring case.
        files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return files;
    }

    /// <summary>Mở thư mục lưu bài thực hành của (thí sinh, câu) trong File Explorer.</summary>
    public void OpenPracticalFolder(long candidateId, int questionId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return;
        OpenPracticalFolder(cand.SubjectId, candidateId, questionId);
    }

    public void OpenPracticalFolder(int subjectId, long candidateId, int questionId)
    {
        var dir = QuestionDir(subjectId, candidateId, questionId);
        if (!Directory.Exists(dir)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex) { State.Log("Không mở được thư mục thực hành: " + ex.Message); }
    }

    /// <summary>Xuất một gói zip bài thực hành và bài tự luận của môn để gửi giảng viên. Cây bên trong:
    /// `SBD_HọTên/CauN/tệp đã nộp` và `SBD_HọTên/SBD_TuLuan.docx` (bản .html nếu không tạo được .docx).
    /// Tên thư mục đi qua <see cref="SafeName"/>.
    /// Trả (số thí sinh có bài, số tệp, số bài tự luận).</summary>
    public async Task<(int candidates, int files, int essays)> ExportPracticalAsync(int subjectId, string outPath)
    {
        var subjRoot = Path.Combine(PracticalRoot, subjectId.ToString());
        // One catalog snapshot is used for the whole export so candidates and question numbering
        // stay consistent.
        var catalog = _catalogHolder.Current;
        if (catalog is null) return (0, 0, 0);
        var cands = catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId)
            .OrderBy(c => c.Sbd).ToList();
        // Answers are loaded before the synchronous zip work starts on the thread pool.
        var answersByCand = await AnswersForReportAsync(cands);
        var subjectTitle = Subject(subjectId)?.Title ?? "";
        int candCount = 0, fileCount = 0, essayCount = 0;
        await Task.Run(() =>
        {
            // ZipFile.Open in Create mode refuses an existing file, so an earlier export is
            // removed first.
            if (File.Exists(outPath)) File.Delete(outPath);
            using var archive = ZipFile.Open(outPath, ZipArchiveMode.Create);
            foreach (var c in cands)
            {
                // Họ tên có thể chứa ký tự cấm trong tên thư mục — làm sạch trước khi ghi vào entry zip.
                var cand = SafeName(c.Sbd + "_" + c.FullName);
                bool hasSubmittedFile = false;
                var candDir = Path.Combine(subjRoot, c.Id.ToString());
                if (Directory.Exists(candDir))
                {
                    var byQid = new Dictionary<int, string>();
                    foreach (var (q, n) in catalog.PracticalLeavesFor(c))
                        byQid[q.Id] = $"Cau{n}";
                    foreach (var qDir in Directory.EnumerateDirectories(candDir))
                    {
                        var name = Path.GetFileName(qDir);
                        // Only folders named 'q' plus digits count: "q12" gives question 12, and
                        // anything else is skipped.
                        if (!name.StartsWith('q') || !int.TryParse(name.AsSpan(1), out var qid)) continue;
                        // Câu không còn trong đề thì vẫn đưa vào gói, đặt tên = thư mục.
                        var qFolder = byQid.TryGetValue(qid, out var nice) ? nice : name;
                        foreach (var f in Directory.EnumerateFiles(qDir, "*", SearchOption.AllDirectories))
                        {
                            if (f.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                            var rel = Path.GetRelativePath(qDir, f).Replace('\\', '/');
                            // Example entry: "001_Nguyen Van A/Cau2/bai/main.cpp".
                            archive.CreateEntryFromFile(f, $"{cand}/{qFolder}/{rel}", CompressionLevel.Optimal);
                            fileCount++;
                            hasSubmittedFile = true;
                        }
                    }
                }
                // Các bài tự luận của thí sinh gộp thành một tài liệu trong cùng thư mục.
                var essayAnswers = answersByCand.TryGetValue(c.Id, out var aList) ? aList : null;
                var essayHtml = new List<Export.EssayHtml.Essay>();
                foreach (var (q, n) in catalog.EssayEditorLeavesFor(c))
                {
                    var raw = essayAnswers is not null && essayAnswers.TryGetValue(q.Id, out var v) ? v : null;
                    if (!Export.EssayHtml.HasContent(raw)) continue;
                    essayHtml.Add(new Export.EssayHtml.Essay(n, q.Html!, raw!));
                }
                if (essayHtml.Count > 0)
                {
                    var doc = Export.EssayHtml.BuildDocument(subjectTitle, c.Sbd, c.FullName,
                        essayHtml.OrderBy(e => e.QuestionNumber));
                    // Entry .docx để giảng viên mở bằng Word; chuyển lỗi thì vẫn gói bản .html.
                    var entryName = $"{cand}/{SafeName(c.Sbd)}_TuLuan";
                    try
                    {
                        // Conversion runs before the entry is created, so a conversion failure
                        // leaves no partial .docx in the archive.
                        var docx = Export.HtmlToWordHelper.ToDocx(Export.HtmlAssets.EmbedImages(doc, ExamDir), false, false);
                        using var es = archive.CreateEntry(entryName + ".docx", CompressionLevel.Optimal).Open();
                        es.Write(docx, 0, docx.Length);
                    }
                    catch (Exception ex)
                    {
                        State.Log($"Xuất bài tự luận {c.Sbd}: không tạo được .docx ({ex.Message}) — "
                            + "gói bản .html.");
                        using var es = archive.CreateEntry(entryName + ".html").Open();
                        es.Write(Encoding.UTF8.GetBytes(doc));
                    }
                    essayCount++;
                    hasSubmittedFile = true;
                }
                // A candidate counts only with at least one submitted file or one non-empty essay.
                if (hasSubmittedFile) candCount++;
            }
        });
        State.Log($"Xuất bài thực hành/tự luận môn #{subjectId}: {candCount} thí sinh, {fileCount} tệp nộp, "
            + $"{essayCount} bài tự luận → {outPath}");
        return (candCount, fileCount, essayCount);
    }

    // <summary>Tên thư mục an toàn từ một nhãn tự do (họ tên có thể chứa ký tự cấm của Windows).</summary>
    public static string SafeName(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes '_'. If the result is blank, "_"
        // is returned so the folder name is never empty.
        var clean = new string((raw ?? "").Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "_" : clean;
    }


    bool TryAuth(HttpContext ctx, out long candidateId, out int subjectId)
    {
        // Outputs stay zero whenever authentication fails.
        candidateId = 0; subjectId = 0;
        var auth = ctx.Request.Headers.Authorization.ToString();
        // The "Bearer " scheme is matched ignoring case, and surrounding spaces are trimmed from
        // the token.
        if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        var token = auth["Bearer ".Length..].Trim();
        return State.TryResolveUploadToken(token, out candidateId, out subjectId);
    }

    /// <summary>Câu có phải câu nộp tệp của thí sinh này không. Kiểm bằng danh mục đề trên máy.</summary>
    bool IsFileQuestionOf(long candidateId, int questionId)
    {
        var catalog = _catalogHolder.Current;
        if (catalog is null || !catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return false;
        foreach (var (q, _) in catalog.PracticalLeavesFor(cand))
            if (q.Id == questionId) return true;
        return false;
    }

    /// <summary>Ghi manifest các tệp đã nộp của (thí sinh, câu) thành đáp án JSON rồi đưa vào hàng đợi lưu.
    /// Mọi lần ghi cho cùng cặp chạy tuần tự dưới một khóa.</summary>
    void PersistManifest(long candidateId, int subjectId, int questionId)
    {
        var key = (candidateId, questionId);
        // Only one lock object is kept per (candidate, question), so concurrent rebuilds for the
        // same pair cannot interleave their seq and upsert. The subject is not part of the key.
        lock (_manifestLocks.GetOrAdd(key, _ => new object()))
        {
            var dir = QuestionDir(subjectId, candidateId, questionId);
            var files = new List<object>();
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (f.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                    long size; DateTime wtime;
                    try { var fi = new FileInfo(f); size = fi.Length; wtime = fi.LastWriteTimeUtc; }
                    catch { continue; }
                    var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                    files.Add(new { path = rel, size, utc = wtime.ToString("o") });
                }
            }
            // This JSON is stored as the answer text of the file question, so its shape is what
            // readers of that answer see.
            var json = JsonSerializer.Serialize(new
            {
                kind = "files",
                qid = questionId,
                count = files.Count,
                files,
                syncedUtc = DateTime.UtcNow.ToString("o"),
            });
            // Số thứ tự tăng đơn điệu theo cặp — đồng hồ hệ thống lùi cũng không làm số nhỏ hơn lần trước.
            var seq = _manifestSeq.AddOrUpdate(key,
                _ => DateTime.UtcNow.Ticks, (_, prev) => Math.Max(DateTime.UtcNow.Ticks, prev + 1));
            // The in-memory answer is updated first. When there is no queue, the manifest lives
            // only in State.
            State.UpsertAnswer(candidateId, questionId, json, seq);
            _queue?.TryEnqueue(new AnswerUpserted(candidateId, questionId, json, seq, DateTime.UtcNow));
        }
    }

    /// <summary>Làm sạch đường dẫn tương đối: bỏ đoạn rỗng, "." và "..", thay ký tự cấm bằng '_';
    /// null nếu không còn đoạn nào.</summary>
    static string? SanitizeRelPath(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath)) return null;
        // Backslashes are turned into '/' first, so both separators split segments.
        var parts = relPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var safe = new List<string>();
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var p in parts)
        {
            var s = p.Trim();
            if (s == "." || s == "..") continue;
            if (s.Length == 0) continue;
            // ".." is dropped rather than resolved: "a/../b//c.txt" becomes "a/b/c.txt", not
            // "b/c.txt".
            if (s.IndexOfAny(invalid) >= 0) s = new string(s.Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
            if (s.Length == 0) continue;
            safe.Add(s);
        }
        return safe.Count > 0 ? string.Join('/', safe) : null;
    }

    #region Tài nguyên tiền tải

    /// <summary>Bản kê tài nguyên hiện hành.</summary>
    public AssetManifestSet AssetManifests => _manifestHolder.Current;

    PracticalTemplateSource TemplateSource =>
        _templateSource ??= new PracticalTemplateSource(() => AssetRoot, _assetHashes);

    /// <summary>Thư mục assets/ nằm cạnh tệp cơ sở dữ liệu.</summary>
    string AssetRoot => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(DbPath)) ?? AppContext.BaseDirectory, "assets");

    /// <summary>Dựng lại bản kê tài nguyên theo danh mục hiện hành rồi báo các môn có thay đổi.
    /// Lỗi dựng ⇒ bản kê rỗng.</summary>
    void RebuildAssetManifests()
    {
        var cat = _catalogHolder.Current;
        if (cat is null || string.IsNullOrEmpty(DbPath))
        {
            _manifestHolder.Current = AssetManifestSet.Empty;
            return;
        }
        // The previous set is kept so only subjects whose version changed are notified.
        var prev = _manifestHolder.Current; // snapshot trước khi thay
        try
        {
            _manifestHolder.Current = AssetManifestBuilder.Build(cat, AssetRoot, _assetHashes);
        }
        catch (Exception ex)
        {
            // A build failure leaves an empty set and skips notification.
            _manifestHolder.Current = AssetManifestSet.Empty;
            State.Log("Không dựng được danh mục tài nguyên: " + ex.Message);
            return;
        }
        NotifyChangedManifests(prev, _manifestHolder.Current);
    }

    /// <summary>Môn mới hoặc đổi phiên bản tài nguyên → đặt lại tiến độ tải của thí sinh môn đó
    /// và báo mọi máy qua SignalR.</summary>
    void NotifyChangedManifests(AssetManifestSet before, AssetManifestSet after)
    {
        var cat = _catalogHolder.Current;
        foreach (var (subjectId, dto) in after.BySubject)
        {
            // Unchanged versions are skipped. Subjects that exist only in `before` raise no event.
            if (before.BySubject.TryGetValue(subjectId, out var old) && old.Version == dto.Version) continue;
            if (cat is not null)
                State.ResetPrefetchPercent(cat.CandidatesById.Values
                    .Where(c => c.SubjectId == subjectId).Select(c => c.Id));
            _hubContext?.Clients.All.SendAsync("AssetManifestChanged", subjectId, dto.Version);
        }
    }

    /// <summary>Truy cập /assets/: máy chủ (loopback) được tất cả; máy khác chỉ được
    /// tài nguyên công khai.</summary>
    bool IsAssetRequestAllowed(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        // Loopback callers bypass the public-asset check.
        if (ip is not null && System.Net.IPAddress.IsLoopback(ip)) return true;
        var path = ctx.Request.Path.Value ?? "";
        if (!path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase)) return false;
        // The path is unescaped before the check, and an empty remainder is refused.
        var rel = Uri.UnescapeDataString(path["/assets/".Length..]);
        return rel.Length > 0 && AssetGate.IsPublic(_manifestHolder.Current, _catalogHolder.Current, rel);
    }

    /// <summary>Hai endpoint tiền tải: bản kê (JSON) và byte tệp theo tên trong bản kê.</summary>
    void MapPrefetchEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/prefetch/manifest", (HttpContext ctx) =>
        {
            if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
            if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var err)) return err!;
            if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var m))
                return Results.Json(new { subjectId, version = "empty", totalBytes = 0L, files = Array.Empty<object>() });
            return Results.Json(new
            {
                subjectId = m.SubjectId,
                version = m.Version,
                totalBytes = m.TotalBytes,
                files = m.Files.Select(f => new { name = f.Name, size = f.Size, sha256 = f.Sha256, tier = (int)f.Tier }),
            });
        });

        // Đọc theo TÊN trong bản kê (không nhận đường dẫn tự do), hỗ trợ một đoạn Range.
        // Mọi byte gửi ra đều được mã hóa; nonce theo sha256 của tệp nên tải tiếp vẫn khớp.
        app.MapGet("/prefetch/asset", async (HttpContext ctx) =>
        {
            if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
            if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var err)) return err!;
            var name = (string?)ctx.Request.Query["name"];
            if (string.IsNullOrWhiteSpace(name))
                return Results.BadRequest("Thiếu name.");
            if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var m))
                return Results.NotFound();
            // Only names listed in the subject's manifest are served, matched without regard to
            // case. The path is built from the manifest's name, never from the query string.
            var entry = m.Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return Results.NotFound();
            var full = Path.Combine(AssetRoot, entry.Name);
            // An entry name that is rooted or climbs out with ".." resolves outside AssetRoot and
            // gets 403. Adding the trailing separator also stops a sibling folder such as
            // "assets2" from passing the prefix test.
            if (!Path.GetFullPath(full).StartsWith(
                    Path.GetFullPath(AssetRoot + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!File.Exists(full)) return Results.NotFound();

            // The Range is checked against the size in the manifest, not the file's current length
            // on disk.
            var size = entry.Size;
            if (!RangeHeader.TryParse(ctx.Request.Headers.Range.ToString(), size, out var from, out var to))
            {
                ctx.Response.Headers.ContentRange = $"bytes */{size}";
                return Results.StatusCode(StatusCodes.Status416RangeNotSatisfiable);
            }
            // A Range that covers the whole file is answered as a plain 200 with no Content-Range.
            // For size 1000, "bytes=0-999" gives 200, while "bytes=500-" gives from 500, to 999
            // and a 206.
            var partial = from > 0 || to < size - 1;
            ctx.Response.StatusCode = partial ? StatusCodes.Status206PartialContent : StatusCodes.Status200OK;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers.AcceptRanges = "bytes";
            ctx.Response.Headers.CacheControl = "no-store";
            // Length is inclusive of both ends: from 500 to 999 sends 500 bytes.
            ctx.Response.ContentLength = to - from + 1;
            if (partial) ctx.Response.Headers.ContentRange = $"bytes {from}-{to}/{size}";
            // Khóa theo môn; nonce theo nội dung (sha256) để tải tiếp vẫn đúng.
            var key = _exportKeys!.DeriveAssetKey(subjectId, entry.Sha256);
            var nonce = AssetCipher.NonceFor(entry.Sha256);
            await StreamEncryptedAsync(full, from, to, key, nonce, ctx.Response.Body, ctx.RequestAborted);
            return Net6Compat.EmptyResult;
        });
    }

    /// <summary>Đọc [from..to], mã hóa qua <see cref="AssetCipher"/> bắt đầu từ vị trí from rồi ghi ra
    /// output theo từng khối 64 KB, không giữ cả tệp trên RAM.</summary>
    static async Task StreamEncryptedAsync(string path, long from, long to,
        byte[] key, byte[] nonce, Stream output, CancellationToken ct)
    {
        // The cipher starts at offset `from`, not at zero, so a byte at a given offset is
        // encrypted the same way whether it comes in a full download or a resumed range.
        using var cipher = new AssetCipher(key, nonce, from);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        fs.Seek(from, SeekOrigin.Begin);
        var buf = new byte[64 * 1024];
        long remaining = to - from + 1;
        // Cancellation ends the loop early, leaving the response shorter than its Content-Length.
        while (remaining > 0 && !ct.IsCancellationRequested)
        {
            // The cast is safe because n never exceeds the 64 KB buffer.
            var n = (int)Math.Min(buf.Length, remaining);
            var read = await fs.ReadAsync(buf.AsMemory(0, n), ct);
            if (read <= 0) break; // EOF giữa chừng (file đổi)
            cipher.Transform(buf.AsSpan(0, read));
            await output.WriteAsync(buf.AsMemory(0, read), ct);
            remaining -= read;
        }
    }

    /// <summary>?subject= bắt buộc hợp lệ và là môn của chính thí sinh đó. Thiếu danh mục ⇒ 503.</summary>
    bool TryAuthorizeSubject(int studentId, HttpContext ctx, out int subjectId, out IResult? error)
    {
        subjectId = 0;
        error = null;
        // A missing or non-numeric subject yields 400.
        if (!int.TryParse((string?)ctx.Request.Query["subject"], out subjectId))
        { error = Results.BadRequest("Thiếu subject."); return false; }
        var cat = _catalogHolder.Current;
        if (cat is null) { error = Results.StatusCode(StatusCodes.Status503ServiceUnavailable); return false; }
        // Out parameters cannot be captured by a lambda, hence the local copy.
        var sid = subjectId;
        // The subject must belong to one of the student's own candidate records; otherwise 403.
        if (!cat.CandidatesForStudent(studentId).Any(c => c.SubjectId == sid))
        { error = Results.StatusCode(StatusCodes.Status403Forbidden); return false; }
        return true;
    }

    #endregion
}
