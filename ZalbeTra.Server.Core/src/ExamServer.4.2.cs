/*
 * Gates asset requests, rebuilds the per-subject asset manifests from the loaded catalog and
 * pushes version changes to clients over SignalR. Serves those manifests, plus encrypted downloads
 * that honour byte ranges, to students who hold a bearer prefetch token. Also accepts relayed
 * client telemetry batches, and builds subject analysis and candidate detail reports by re-grading
 * stored answers one question at a time with ExamGrader. The manifest holder is the shared state:
 * the asset gate and both prefetch routes read whatever RebuildAssetManifests last stored, which
 * is the empty set until a catalog and database path exist.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Prefetch;
using ZalbeTra.Telemetry;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Host phòng thi: nạp đề (catalog từ .db), phục vụ HTTP/WSS, persist.
/// </summary>
public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Chỉ /assets, và chỉ với file "công khai".</summary>
    private bool IsAssetRequestAllowed(HttpContext ctx)
    {
        // Loopback callers pass without further checks. Any other caller may reach only paths
        // under /assets/ whose unescaped remainder AssetGate reports public for the current
        // manifest and catalog.
        var remote = ctx.Connection.RemoteIpAddress;
        if (remote != null && System.Net.IPAddress.IsLoopback(remote)) return true;
        var path = ctx.Request.Path.Value ?? "";
        if (!path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase)) return false;
        // The remainder is unescaped before the check, so "a%20b.png" is tested as "a b.png". A
        // bare "/assets/" leaves an empty remainder and is refused.
        var rel = Uri.UnescapeDataString(path["/assets/".Length..]);
        return rel.Length > 0
            && ZalbeTra.Server.Core.Prefetch.AssetGate.IsPublic(_manifestHolder.Current, _catalogHolder.Current, rel);
    }

    /// <summary>Danh mục tài nguyên hiện hành (rỗng nếu chưa nạp đề).</summary>
    public ZalbeTra.Server.Core.Prefetch.AssetManifestSet AssetManifests => _manifestHolder.Current;

    /// <summary>Dựng lại danh mục tài nguyên theo đề đang nạp; báo máy khách môn nào đổi phiên bản.</summary>
    private void RebuildAssetManifests()
    {
        var catalog = _catalogHolder.Current;
        // Without a catalog or database path there is no asset folder to index. The set is cleared
        // and no change notification is sent.
        if (catalog == null || string.IsNullOrEmpty(DbPath))
        {
            _manifestHolder.Current = AssetManifestSet.Empty;
            return;
        }
        // The previous set is kept so the comparison afterwards can find which subjects got a new
        // version.
        var before = _manifestHolder.Current;
        try
        {
            _manifestHolder.Current = AssetManifestBuilder.Build(catalog, AssetRoot, _assetHashes);
        }
        catch (Exception ex)
        {
            // After a failed build the prefetch routes see no subjects, and no notifications go
            // out.
            _manifestHolder.Current = AssetManifestSet.Empty;
            State.Log("Không dựng được danh mục tài nguyên: " + ex.Message);
            return;
        }
        NotifyChangedManifests(before, _manifestHolder.Current);
    }

    /// <summary>
    /// Acts on every subject in the new set whose version is new or differs from the old one. It
    /// resets the stored prefetch progress of that subject's candidates and broadcasts
    /// AssetManifestChanged with the subject id and version. Subjects dropped from the new set
    /// trigger nothing, and the send task is discarded without being awaited.
    /// </summary>
    private void NotifyChangedManifests(AssetManifestSet before, AssetManifestSet after)
    {
        var catalog = _catalogHolder.Current;
        foreach (var (subjectId, manifest) in after.BySubject)
        {
            if (before.BySubject.TryGetValue(subjectId, out var old) && old.Version == manifest.Version) continue;
            if (catalog != null)
                State.ResetPrefetchPercent(catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId).Select(c => c.Id));
            if (_hubContext != null)
                _ = _hubContext.Clients.All.SendAsync("AssetManifestChanged", subjectId, manifest.Version);
        }
    }

    /// <summary>
    /// Both routes need the bearer token and a subject query parameter. They only serve subjects in
    /// which the token's student has a candidate record.
    /// </summary>
    private void MapPrefetchEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/prefetch/manifest", IResult (HttpContext ctx) =>
        {
            if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
            if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var error)) return error;
            // A subject without a manifest gets a well-formed empty answer with version "empty"
            // and no files, rather than 404.
            if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var manifest))
                return Results.Json(new { SubjectId = subjectId, Version = "empty", TotalBytes = 0L, Files = Array.Empty<object>() });
            return Results.Json(new
            {
                manifest.SubjectId,
                manifest.Version,
                manifest.TotalBytes,
                Files = manifest.Files.Select(f => new { f.Name, f.Size, f.Sha256, Tier = (int)f.Tier }),
            });
        });

        app.MapGet("/prefetch/asset", async Task<IResult> (HttpContext ctx) =>
        {
            if (!TryPrefetchAuth(ctx, out var studentId)) return Results.Unauthorized();
            if (!TryAuthorizeSubject(studentId, ctx, out var subjectId, out var error)) return error;
            string? name = ctx.Request.Query["name"];
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("Thiếu name.");
            if (!_manifestHolder.Current.BySubject.TryGetValue(subjectId, out var manifest)) return Results.NotFound();
            // Only names listed in that subject's manifest can be fetched; matching ignores case.
            var entry = manifest.Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return Results.NotFound();

            var path = Path.Combine(AssetRoot, entry.Name);
            // The root ends with a separator, so a sibling folder such as "assets2" fails the
            // prefix test. Any name resolving outside the asset root gets 403.
            var root = Path.GetFullPath(AssetRoot + Path.DirectorySeparatorChar);
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return Results.StatusCode(403);
            if (!File.Exists(path)) return Results.NotFound();

            // The range is checked against the size recorded in the manifest, not the file's
            // current length.
            long size = entry.Size;
            if (!RangeHeader.TryParse(ctx.Request.Headers.Range.ToString(), size, out var from, out var to))
            {
                ctx.Response.Headers.ContentRange = $"bytes */{size}";
                return Results.StatusCode(416);
            }
            // For size 1000 and bytes=100-199, from is 100 and to is 199. That gives 206 with
            // Content-Range "bytes 100-199/1000" and Content-Length 100. A range of 0-999 gives
            // 200.
            bool partial = from > 0 || to < size - 1;
            ctx.Response.StatusCode = partial ? 206 : 200;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers.AcceptRanges = "bytes";
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.ContentLength = to - from + 1;
            if (partial)
                ctx.Response.Headers.ContentRange = $"bytes {from}-{to}/{size}";

            // The key depends on the subject id and the file's hash, and the nonce on the hash
            // alone. The null-forgiving operator assumes export keys were set up before this route
            // runs.
            var key = _exportKeys!.DeriveAssetKey(subjectId, entry.Sha256);
            var nonce = AssetCipher.NonceFor(entry.Sha256);
            await StreamEncryptedAsync(path, from, to, key, nonce, ctx.Response.Body, ctx.RequestAborted);
            // The body is already written, so nothing more may go into the response.
            return Net6Compat.EmptyResult;
        });
    }

    /// <summary>
    /// Encrypts the inclusive span from..to while copying it to the output. The cipher is given the
    /// start offset, so a range is transformed from that position in the file rather than from its
    /// start.
    /// </summary>
    private static async Task StreamEncryptedAsync(string path, long from, long to, byte[] key, byte[] nonce, Stream output, CancellationToken ct)
    {
        using var cipher = new AssetCipher(key, nonce, from);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        fs.Seek(from, SeekOrigin.Begin);
        var buffer = new byte[65536];
        long remaining = to - from + 1;
        // Stops early on cancellation or if the file ends before the span is done. In that case
        // fewer bytes than Content-Length are sent.
        while (remaining > 0 && !ct.IsCancellationRequested)
        {
            // Each read is capped at the buffer or the bytes left. For example, 100,000 remaining
            // reads 65,536 and then 34,464.
            int want = (int)Math.Min(buffer.Length, remaining);
            int read = await fs.ReadAsync(buffer.AsMemory(0, want), ct);
            if (read <= 0) break;
            cipher.Transform(buffer.AsSpan(0, read));
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            remaining -= read;
        }
    }

    /// <summary>
    /// A missing or non-integer subject gives 400, no loaded catalog gives 503, and a subject the
    /// student has no candidate in gives 403.
    /// </summary>
    private bool TryAuthorizeSubject(int studentId, HttpContext ctx, out int subjectId, out IResult error)
    {
        subjectId = 0;
        error = null!;
        if (!int.TryParse((string?)ctx.Request.Query["subject"], out subjectId))
        {
            error = Results.BadRequest("Thiếu subject.");
            return false;
        }
        var catalog = _catalogHolder.Current;
        if (catalog == null)
        {
            error = Results.StatusCode(503);
            return false;
        }
        // Copied into a local because an out parameter cannot be captured by the lambda.
        int sid = subjectId;
        if (!catalog.CandidatesForStudent(studentId).Any(c => c.SubjectId == sid))
        {
            error = Results.StatusCode(403);
            return false;
        }
        return true;
    }

    private bool TryPrefetchAuth(HttpContext ctx, out int studentId)
    {
        studentId = 0;
        var auth = ctx.Request.Headers.Authorization.ToString();
        // The "Bearer " prefix matches in any case. The trimmed token is resolved by State to a
        // student id.
        if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        return State.TryResolvePrefetchToken(auth["Bearer ".Length..].Trim(), out studentId);
    }

    /// <summary>
    /// Returns null without a catalog. Otherwise it reports only candidates with status "AW" or
    /// "FI", re-grading their answers per part and pooling the part results into cohort
    /// percentages.
    /// </summary>
    public async Task<StudentAnalysisDto?> BuildStudentAnalysisAsync(int subjectId)
    {
        if (_catalog == null) return null;
        var subj = _catalog.Subjects.GetValueOrDefault(subjectId);
        var finished = _catalog.CandidatesById.Values
            .Where(c => c.SubjectId == subjectId && (c.Status == "AW" || c.Status == "FI")).ToList();

        // số lần đổi phương án từ nhật ký thi (db) — không cần máy thi đang chạy
        var partOrder = new List<string>();
        // Parts are recorded in first-seen order across all candidates, which fixes the column
        // order for rows and cohort.
        var partSeen = new HashSet<string>();
        var changeByCand = new Dictionary<long, int>();
        if (_repo != null)
        {
            var changes = await _repo.LoadAnswerChangeCountsAsync(finished.Select(c => c.Id).ToList());
            // Only changes beyond the first count: change counts of 3 and 1 on two entries add 2.
            // The middle tuple element is ignored.
            foreach (var (cid, _, c) in changes) changeByCand[cid] = changeByCand.GetValueOrDefault(cid) + Math.Max(0, c - 1);
        }

        var cohortCorrect = new Dictionary<string, int>();
        var cohortTotal = new Dictionary<string, int>();
        var rows = new List<StudentAnalysisRow>();
        var answersByCand = await AnswersForReportAsync(finished);
        foreach (var c in finished)
        {
            var answers = answersByCand.TryGetValue(c.Id, out var dict) ? dict : EmptyAnswers;
            var pc = new Dictionary<string, int>();
            var pt = new Dictionary<string, int>();
            int blank = 0;
            // Questions whose part weight is zero or less are skipped and count nowhere, not even
            // as blank.
            void put(QuestionRecord q, string partKey, double w)
            {
                if (w <= 0) return;
                if (!partSeen.Contains(partKey)) { partSeen.Add(partKey); partOrder.Add(partKey); }
                pt[partKey] = pt.GetValueOrDefault(partKey) + 1;
                answers.TryGetValue(q.Idx, out var o);
                // The label keeps only the last two digits of the index, so index 1207 gives "D7".
                // It does not affect the outcome.
                var tr = ExamGrader.MakeRow("D" + (q.Idx % 100), null, q.Type, q, o ?? "", w);
                cohortTotal[partKey] = cohortTotal.GetValueOrDefault(partKey) + 1;
                // Blank counts only answers that are not correct and are empty or whitespace.
                if (tr.Outcome == "correct") { pc[partKey] = pc.GetValueOrDefault(partKey) + 1; cohortCorrect[partKey] = cohortCorrect.GetValueOrDefault(partKey) + 1; }
                else if (string.IsNullOrWhiteSpace(o)) blank++;
            }
            // Ungrouped questions fall under "Toàn bài". The part key uses the trimmed group, but
            // the weight is looked up with the group as stored.
            foreach (var q in _catalog.QuestionsFor(c))
                put(q, string.IsNullOrWhiteSpace(q.Group) ? "Toàn bài" : q.Group.Trim(), _catalog.PartScoreFor(c.TestId, q.Group));

            // A part with no questions for this candidate yields 0 instead of dividing by zero.
            double pct(string p) => pt.GetValueOrDefault(p) > 0 ? pc.GetValueOrDefault(p) * 100.0 / pt[p] : 0;
            var parts = partOrder.Where(pt.ContainsKey).Select(p => new StudentPartDto(p, pc.GetValueOrDefault(p), pt[p], pct(p))).ToList();
            string strong = "", weak = "";
            // Strong and weak parts are named only when there are at least two parts. On ties, the
            // earliest part in order wins because the sorts are stable.
            if (parts.Count > 1)
            {
                strong = parts.OrderByDescending(x => x.Percent).First().Part;
                weak = parts.OrderBy(x => x.Percent).First().Part;
            }

            int? study = null;
            // Working time in seconds, set only when both timestamps exist and finish is after
            // start.
            if (c.StartUtc is { } s0 && c.FinishedUtc is { } f0 && f0 > s0) study = (int)(f0 - s0).TotalSeconds;

            rows.Add(new StudentAnalysisRow(c.Sbd, c.FullName, c.Score, parts, strong, weak, changeByCand.GetValueOrDefault(c.Id), blank, study));
        }
        var cohort = new Dictionary<string, double>();
        foreach (var p in partOrder) cohort[p] = cohortTotal.GetValueOrDefault(p) > 0 ? cohortCorrect.GetValueOrDefault(p) * 100.0 / cohortTotal[p] : 0;
        // Rows are ranked by score, highest first; a missing score sorts as 0.
        rows = rows.OrderByDescending(r => r.Score ?? 0).ToList();
        return new StudentAnalysisDto(subj?.Title ?? "", finished.Count, partOrder, cohort, rows);
    }

    /// <summary>
    /// The asset folder is "assets" next to the database file, or under the app base directory when
    /// no parent directory can be taken.
    /// </summary>
    private string AssetRoot => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DbPath)) ?? AppContext.BaseDirectory, "assets");

    /// <summary>
    /// Created once, on first use. It receives AssetRoot as a delegate, so it reads the current
    /// folder each time instead of a fixed path.
    /// </summary>
    private PracticalTemplateSource TemplateSource =>
        _templateSource ??= new PracticalTemplateSource(() => AssetRoot, _assetHashes);

    /// <summary>Chuẩn hoá đường dẫn tương đối: bỏ "." và "..", thay ký tự không hợp lệ bằng '_'.</summary>
    private static string? SanitizeRelPath(string? relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath)) return null;
        // ".." segments are dropped, not resolved: "a/../b/./c.png" becomes "a/b/c.png".
        // Backslashes are treated as separators first.
        var parts = relPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var keep = new List<string>();
        foreach (var p in parts)
        {
            var seg = p.Trim();
            if (seg is "." or "..") continue;
            if (seg.Length == 0) continue;
            if (seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                seg = new string(seg.Select(ch => Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch).ToArray());
            if (seg.Length > 0) keep.Add(seg);
        }
        // Null when no segment survives, for example for "../..".
        return keep.Count == 0 ? null : string.Join('/', keep);
    }

    private void MapTelemetryEndpoint(IEndpointRouteBuilder app)
    {
        // Nhận sự kiện telemetry do máy khách chuyển tiếp.
        app.MapPost("/telemetry/client", async (HttpContext ctx) =>
        {
            try
            {
                // Body parse failures and ingest errors fall to the catch below. That reply is ok
                // false with no ids.
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                var root = doc.RootElement;
                if (!root.TryGetProperty("events", out var arr) || arr.ValueKind != JsonValueKind.Array)
                    return Results.Json(new { ok = true, eventIds = Array.Empty<string>() });

                var rows = new List<TelemetryRow>();
                var accepted = new List<string>();
                foreach (var e in arr.EnumerateArray())
                {
                    var id = Str(e, "event_id");
                    var type = Str(e, "type");
                    // Events lacking an id or type are skipped and left out of the returned ids,
                    // so only listed ids count as received.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) continue;
                    accepted.Add(id);
                    // Defaults apply when fields are missing: app "client", count 1, date part 0,
                    // and props "{}" unless props is a JSON object. The license key is always left
                    // null here.
                    rows.Add(new TelemetryRow
                    {
                        EventId = id, Type = type,
                        App = Str(e, "app") ?? "client",
                        Version = Str(e, "version") ?? "",
                        Os = Str(e, "os") ?? "",
                        MachineId = Str(e, "machine_id") ?? "",
                        LicenseKey = null,
                        TsLocal = Str(e, "ts_local") ?? "",
                        DatePart = Int(e, "date_part") ?? 0,
                        Count = Int(e, "count") ?? 1,
                        PropsJson = e.TryGetProperty("props", out var pp) && pp.ValueKind == JsonValueKind.Object ? pp.GetRawText() : "{}",
                    });
                }
                ZalbeTra.Telemetry.Track.IngestRelayed(rows);
                return Results.Json(new { ok = true, eventIds = accepted });
            }
            catch { return Results.Json(new { ok = false, eventIds = Array.Empty<string>() }); }
        });
    }

    /// <summary>
    /// Null when the element is not an object, the key is absent, or the value is not a string.
    /// </summary>
    private static string? Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Null also when the number does not fit in a 32-bit integer.
    /// </summary>
    private static int? Int(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Returns null without a catalog or for an unknown id. Each question is re-graded with its
    /// part weight. Max adds the weight of every row whose outcome is not "na", and answered counts
    /// correct rows.
    /// </summary>
    public CandidateDetailDto? CandidateDetail(long id)
    {
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(id, out var c)) return null;
        var subj = _catalog.SubjectFor(c);
        string scode = c.StudentCode; string? bday = null;
        // The linked student record supplies the code and birthday. Without one, the candidate's
        // own code is used and the birthday stays null.
        if (c.StudentId is { } sid && _catalog.Students.TryGetValue(sid, out var st)) { scode = st.Code; bday = st.Birthday; }
        var room = c.RoomId is { } rid && _catalog.Rooms.TryGetValue(rid, out var rm) ? rm.Name : null;
        var slot = c.SlotId is { } slid && _catalog.Slots.TryGetValue(slid, out var sl) ? sl.Name : null;
        var test = _catalog.TestNames.TryGetValue(c.TestId, out var tn) ? tn : "";
        var answers = AnswersForView(State, _repo, id);
        var qs = _catalog.QuestionsFor(c);
        double total = 0, max = 0; int answered = 0, leafCount = 0;
        var items = new List<CandidateDetailItem>();
        // điểm từng câu chính xác bằng lưới chấm — mọi dạng câu đều thống nhất
        void forQ(QuestionRecord q)
        {
            double w = _catalog.PartScoreFor(c.TestId, q.Group);
            answers.TryGetValue(q.Idx, out var o);
            var tr = ExamGrader.MakeRow("D" + (q.Idx % 100), null, q.Type, q, o ?? "", w);
            if (tr.Outcome != "na") { max += w; leafCount++; }
            if (tr.Outcome == "correct") { total += w; answered++; }
            items.Add(new CandidateDetailItem(tr.No, ZalbeTra.Shared.Exam.QuestionTypes.Label(q.Type, q.TfKind), string.Join(" | ", tr.StudentAnswer),
                string.Join(" | ", tr.CorrectParts), tr.Outcome == "correct",
                ZalbeTra.Shared.Exam.OptionFormat.Strip(tr.Text).Trim(), ZalbeTra.Shared.Exam.OptionFormat.ToStructuredJson(tr.ImageUrl),
                string.Join(" | ", tr.ValueParts.Select(ZalbeTra.Shared.Exam.OptionFormat.Strip)),
                null, null, Math.Round(tr.Score, 2)));
        }
        foreach (var q in qs) forQ(q);
        // Shows two digits when the subject is unknown. The displayed score and the scaled max
        // come from ScoreFormula only when the subject exists; otherwise the raw score and max are
        // used.
        int dd = subj == null ? 2 : ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(subj.RoundRule, subj.RoundDigit);
        double? disp = subj != null ? ZalbeTra.Server.Core.Scoring.ScoreFormula.FinalScore(c, subj) : c.Score;
        return new CandidateDetailDto(c.Id, c.Sbd, c.FullName, scode, bday, subj?.Title ?? "", room, slot, c.SeatNo, test, c.Status, c.Score, max, answered, leafCount,
            items, dd, c.Penalty, c.PenaltyReason, disp, State.IsOnline(c.Id), subj == null ? max : ZalbeTra.Server.Core.Scoring.ScoreFormula.Scale(subj, max));
    }
}
