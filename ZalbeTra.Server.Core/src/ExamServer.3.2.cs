/*
 * Covers several connected jobs: saving manual marks, regrading candidates who have already
 * submitted, applying an offline submission, serving and storing file-upload ("practical") answers
 * over HTTP, building a one-question practice test from files, deciding auto-print, and exporting
 * a subject's uploads and essays to a zip. Grading methods read candidates from `_catalog` and
 * change them in place. Lasting changes go through `_queue`, so with no queue only memory changes.
 * Uploaded files live under `PracticalRoot/<subject>/<candidate>/q<question>`. After each change
 * to that folder, `PersistManifest` turns the folder listing into JSON and stores it as the
 * candidate's answer for that question.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using ZalbeTra.Shared.Offline;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Export;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Lưu điểm chấm tay xuống DB + RAM, rồi chấm lại các thí sinh đã nộp vừa đổi điểm.
    /// Điểm được kẹp vào [0, điểm tối đa của câu]; điểm <c>null</c> = xoá điểm chấm tay.</summary>
    public async Task SaveManualScoresAsync(IReadOnlyList<(long CandidateId, int QuestionId, double? Score)> marks)
    {
        // With no repository or catalog, the call returns without saving anything or logging.
        if (_repo == null || _catalog == null) return;

        // Kẹp điểm vào [0, câu tối đa] TRƯỚC khi ghi DB + cập nhật catalog (không tin giá trị sửa tay).
        // "Xoá điểm" (Score = null) giữ nguyên null.
        var accepted = new List<(long CandidateId, int QuestionId, double? Score)>();
        // A mark is dropped without a message if its candidate is unknown or the question is not
        // among that candidate's manual leaves, so `accepted` can be shorter than `marks`.
        foreach (var (candidateId, question, score) in marks)
        {
            if (!_catalog.CandidatesById.TryGetValue(candidateId, out var cand)) continue;
            var leaf = ManualLeaves(cand).FirstOrDefault(x => x.Item1.Id == question);
            if (leaf.Item1 == null) continue;
            // `Math.Max(0, …)` keeps the clamp range valid, because `Math.Clamp` throws when min >
            // max. With a leaf max of 2, a score of 3.5 becomes 2 and -1 becomes 0.
            var max = Math.Max(0, _catalog.LeafMaxScore(cand.TestId, leaf.Item1));
            accepted.Add((candidateId, question, score.HasValue ? Math.Clamp(score.Value, 0, max) : null));
        }

        // The database write comes before the in-memory update. If it throws, the catalog stays
        // unchanged and no regrade runs.
        await _repo.SaveManualScoresAsync(accepted);
        // 1. Cập nhật điểm chấm tay trong catalog.
        foreach (var (candidateId, question, score) in accepted)
        {
            // A null score removes the manual mark rather than storing zero.
            if (score is double s)
                _catalog.ManualScores[(candidateId, question)] = s;
            else
                _catalog.ManualScores.TryRemove((candidateId, question), out _);
        }
        // 2. Chấm lại mỗi TS bị ảnh hưởng và báo lại máy thí sinh.
        foreach (var cid in accepted.Select(x => x.CandidateId).Distinct())
            await RegradeFinishedAsync(cid);
        // The count logged is the number of accepted marks, not the number of marks passed in.
        State.Log($"Lưu {accepted.Count} điểm chấm tay.");
    }

    /// <summary>Chấm lại 1 TS <i>đã nộp</i> theo catalog hiện tại; nếu chấm lại được thì báo máy thí sinh.</summary>
    async Task RegradeFinishedAsync(long candidateId)
    {
        // The candidate's machine is only notified when the regrade actually ran.
        if (RegradeFinished(candidateId))
            await NotifyMySubjectsChangedAsync(candidateId);
    }

    /// <summary>Chấm lại các TS đã nộp khớp <paramref name="match"/>, rồi báo máy thí sinh của từng TS.
    /// Trả về số TS đã chấm lại.</summary>
    async Task<int> RegradeFinishedWhereAsync(Func<CandidateRecord, bool> match)
    {
        if (_catalog == null) return 0;
        // Only candidates in status Finished or Suspension are passed to `match`.
        var ids = _catalog.CandidatesById.Values
            .Where(c => c.Status is "Finished" or "Suspension" && match(c))
            .Select(c => c.Id).ToList();
        // `ToList` runs the synchronous regrade exactly once per id. A lazy sequence would regrade
        // again each time it was enumerated, here by both the loop and `Count`.
        var regraded = ids.Where(RegradeFinished).ToList();
        foreach (var id in regraded)
        {
            // A failed notification is logged and the loop continues; that candidate's regrade is
            // already applied.
            try { await NotifyMySubjectsChangedAsync(id); }
            catch (Exception ex) { State.Log($"Đã chấm lại nhưng báo máy thí sinh #{id} lỗi: {ex.Message}"); }
        }
        if (regraded.Count > 0) State.Log($"Chấm lại {regraded.Count} bài đã nộp theo đề/công thức điểm mới.");
        return regraded.Count;
    }

    /// <summary>Chấm lại đồng bộ 1 TS đã nộp (Finished/Suspension), cập nhật điểm trong catalog và đưa
    /// vào hàng đợi ghi DB. Trả <c>false</c> nếu bỏ qua (không tìm thấy / chưa nộp / không có môn).</summary>
    bool RegradeFinished(long candidateId)
    {
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return false;
        // The status is checked again because this method is also called directly with a single
        // id.
        if (c.Status is not ("Finished" or "Suspension")) return false;
        var subj = _catalog.SubjectFor(c);
        if (subj == null) return false;
        // The raw score and maximum come from `GradeCurrent`, so manual marks saved just before
        // are included.
        var (score, max) = GradeCurrent(c);
        c.RawScore = score; c.RawMax = max;
        // Percent and the converted score are both derived from the same fresh raw pair.
        c.Percent  = ScoreFormula.Percent(score, max);
        // Quy đổi điểm thô sang thang điểm của môn.
        c.Score    = ScoreFormula.Converted(score, max, subj);

        // The existing penalty, reason, status and finish time are sent unchanged along with the
        // new scores.
        _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, c.Penalty, c.PenaltyReason, c.Status,
            true, c.Score, score, max, c.Percent, c.FinishedUtc));
        return true;
    }

    /// <summary>Ghi đáp án của 1 bài nộp offline vào RAM + hàng đợi, chấm điểm và đánh dấu TS đã nộp.</summary>
    OfflineImportResult ApplyOfflineLocked(CandidateRecord c, SubjectRecord subj, OfflinePayload payload, int attempt)
    {
        // Stored answers for the candidate are loaded into State before the payload answers are
        // merged over them.
        HydrateAnswers(State, _repo, c.Id);
        foreach (var ans in payload.Answers)
        {
            // An answer is only queued when the second item of the upsert result is true;
            // otherwise it is skipped.
            if (!State.UpsertAnswer(c.Id, ans.QuestionId, ans.AnswersText, ans.ClientSeq).Item2) continue;
            var now = DateTime.UtcNow;
            _queue?.TryEnqueue(new AnswerUpserted(c.Id, ans.QuestionId, ans.AnswersText, ans.ClientSeq, now));
            // Each accepted answer produces two queue entries: the current value, and a log record
            // tagged with `attempt`.
            _queue?.TryEnqueue(new AnswerLogged(c.Id, ans.QuestionId, ans.AnswersText, ans.ClientSeq, attempt, now));
        }
        // Grading uses the merged answer view, so answers already on the server that the payload
        // omits still count.
        var answers = AnswersForView(State, _repo, c.Id);
        var (total, max) = ScoringService.GradeAll(c, answers, _catalog);
        var (scoreVal, scaleMax, pct) = ScoreFormula.Evaluate(total, max, subj);
        var fin = DateTime.UtcNow;

        // The candidate becomes Finished whatever its status was before, and all score fields are
        // overwritten.
        c.Status = "Finished"; c.Score = scoreVal; c.RawScore = total; c.RawMax = max;
        c.Percent = pct;
        c.FinishedUtc = fin;
        _queue?.TryEnqueue(new CandidateFinished(c.Id, scoreVal, fin, total, max, pct));
        State.NotifyFinalized(c.Id);
        // `answered` counts only payload entries with non-blank text, while the total is every
        // payload entry.
        var answered = payload.Answers.Count(a => !string.IsNullOrWhiteSpace(a.AnswersText));
        State.Log($"NHẬP FILE NỘP OFFLINE: {c.Sbd} — {c.FullName} (môn {subj.Title}): {answered}/{payload.Answers.Count} câu, " +
                  $"quy đổi {scoreVal}/{scaleMax} (thô {total}/{max}).");
        return new(true, "OK", c.Sbd, c.FullName, subj.Title, scoreVal, scaleMax, total, max, answered);
    }

    // ---- Misc config ----

    string PracticalRoot => Path.Combine(Path.GetDirectoryName(DbPath) ?? AppContext.BaseDirectory, "practical");
    /// <summary>
    /// Folder for one candidate's question. With subject 3, candidate 42 and question 7, it is
    /// `&lt;db folder&gt;/practical/3/42/q7`. When `DbPath` has no directory part,
    /// `AppContext.BaseDirectory` is used instead.
    /// </summary>
    string QuestionDir(int subjectId, long candidateId, int questionId)
        => Path.Combine(PracticalRoot, subjectId.ToString(), candidateId.ToString(), "q" + questionId);

    // ---- Practical (bài làm thực hành) ----

    // Máy thi gọi qua HTTP, xác thực bằng token tải lên (Authorization: Bearer).
    void MapPracticalEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/practical/config", PracticalConfig);

        // Máy thi tải tệp mẫu thứ i của câu thực hành.
        app.MapGet("/practical/template", (HttpContext ctx) =>
        {
            // The candidate comes from the bearer token, never from the query string.
            if (!TryAuth(ctx, out var candidateId, out _)) return Results.Unauthorized();
            if (!int.TryParse(ctx.Request.Query["qid"].ToString(), out var qid)
                || !int.TryParse(ctx.Request.Query["i"].ToString(), out var index))
                return Results.BadRequest("Thiếu qid hoặc i.");
            // Returns 403 when the question is not one of this candidate's practical leaves.
            if (!IsFileQuestionOf(candidateId, qid)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var catalog = _catalogHolder.Current;
            if (catalog == null || !catalog.CandidatesById.TryGetValue(candidateId, out var cand)
                || !catalog.Questions.TryGetValue(qid, out var question))
                return Results.NotFound();
            var entries = TemplateSource.ListFor(catalog, cand, question);
            // `i` is a zero-based index into the template list; anything outside it gives 404.
            if (index < 0 || index >= entries.Count) return Results.NotFound();
            // The file is read from `AssetRoot` by its asset name but downloaded under the entry's
            // display name.
            return Results.File(Path.GetFullPath(Path.Combine(AssetRoot, entries[index].AssetName)), "application/octet-stream",
                entries[index].Name);
        });

        // Máy thi nộp file (câu thực hành).
        app.MapPost("/practical/file", UploadPracticalFileAsync);

        app.MapDelete("/practical/file", (HttpContext ctx) =>
        {
            if (!TryAuth(ctx, out var candidateId, out var subjectId)) return Results.Unauthorized();
            if (!int.TryParse(ctx.Request.Query["qid"].ToString(), out var qid)) return Results.BadRequest("Thiếu qid.");
            if (!IsFileQuestionOf(candidateId, qid)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // `SanitizeRelPath` returns null for a rejected path, and that gives a 400 response.
            var rel = SanitizeRelPath(ctx.Request.Query["path"].ToString());
            if (rel == null) return Results.BadRequest("Đường dẫn không hợp lệ.");
            var file = Path.Combine(QuestionDir(subjectId, candidateId, qid), rel);
            // Delete failures are swallowed, and a missing file is not an error; the endpoint
            // still rebuilds the manifest and reports ok.
            try { if (File.Exists(file)) File.Delete(file); }
            catch { }
            // Rebuilding the manifest makes the stored answer match the folder after the delete.
            PersistManifest(candidateId, subjectId, qid);
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>Tạo 1 đề "tiết thực hành" gồm 1 câu nộp file: nội dung là hướng dẫn + liên kết tới các tệp đề.
    /// Trả về id đề mới (0 nếu chưa có CSDL).</summary>
    public async Task<int> AddPracticeLessonTestAsync(int subjectId, string title, string instructions, IReadOnlyList<string> filePaths)
    {
        // Without a database nothing is created and 0 is returned.
        if (_repo == null) return 0;
        // A fresh asset scope gives the copied files their own folder and link prefix.
        var scope = TestAssetScope.NewImportScope();
        var assetDir = TestAssetScope.DirOf(ExamDir, scope);
        Directory.CreateDirectory(assetDir);
        var html = new StringBuilder();
        // Text is split on `\n` and trimmed, which also strips `\r`, and blank lines are dropped.
        // So "a\r\n\r\nb" becomes `<p>a</p><p>b</p>`, with each line HTML-encoded.
        foreach (var line in (instructions ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>");
        // The set is case-insensitive, so names differing only in letter case still get distinct
        // stored names.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var src in filePaths)
        {
            var name = MediaFileName.SafeUnique(Path.GetFileName(src), usedNames);
            File.Copy(src, Path.Combine(assetDir, name), true);
            // The link target uses the stored unique name, URL-escaped, while the visible text is
            // the original file name, HTML-encoded.
            html.Append("<p>Tệp đề: <a href=\"").Append(TestAssetScope.PrefixOf(scope)).Append('/')
                .Append(Uri.EscapeDataString(name)).Append("\">")
                .Append(WebUtility.HtmlEncode(Path.GetFileName(src))).Append("</a></p>");
        }
        var test = new ImportTest { AssetScope = scope };
        // The test holds a single question worth 10 points, whose content is the built HTML.
        test.Questions.Add(new ImportQuestion { QuestionType = 4, DisplayType = 5, Score = 10f, HtmlContent = html.ToString() });
        var (testId, _) = await _repo.ImportSubjectTestAsync(subjectId, test, title, default, ExamDir);
        // The catalog is reloaded so the new test is visible before its id is returned.
        await ReloadAsync();
        State.Log($"Tạo tiết thực hành '{title}': {filePaths.Count} tệp đề.");
        return testId;
    }

    public bool SubjectHasPracticalQuestions(int subjectId)
    {
        if (_catalog == null || !_catalog.TestsBySubject.TryGetValue(subjectId, out var testIds)) return false;
        // True if any test of the subject contains at least one practical question.
        return testIds.Any(t => _catalog.QuestionsOf(t).Any(IsPracticalQuestion));
    }

    /// <summary>Mặc định tự in: bật theo cấu hình ứng dụng, trừ môn có câu thực hành.</summary>
    public bool DefaultAutoPrint(int subjectId, bool appEnabled)
        => appEnabled && !SubjectHasPracticalQuestions(subjectId);

    public bool ShouldAutoPrint(long candidateId, bool appEnabled)
    {
        // An unknown candidate or a missing catalog falls back straight to the app setting.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return appEnabled;
        var autoPrint = _catalog.SubjectFor(cand)?.AutoPrint;
        // A subject's own AutoPrint value wins when set. When it is null, the default applies: app
        // on with no practical questions gives true, and a subject with practical questions gives
        // false.
        return autoPrint ?? DefaultAutoPrint(cand.SubjectId, appEnabled);
    }

    /// <summary>
    /// Only checks that the subject folder exists; an empty folder still counts.
    /// </summary>
    public bool HasPracticalSubmissions(int subjectId)
        => Directory.Exists(Path.Combine(PracticalRoot, subjectId.ToString()));

    public IReadOnlyList<PracticalFileDto> PracticalFilesFor(int subjectId, long candidateId, int questionId)
    {
        var dir = QuestionDir(subjectId, candidateId, questionId);
        if (!Directory.Exists(dir)) return Array.Empty<PracticalFileDto>();
        var list = new List<PracticalFileDto>();
        try
        {
            foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files ending in `.uploading` are skipped, so they do not appear in the list.
                if (path.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                long size;
                // A file that cannot be read after enumeration, for example one deleted meanwhile,
                // is left out.
                try { size = new FileInfo(path).Length; }
                catch { continue; }
                // Names are paths relative to the question folder with forward slashes, e.g.
                // `src/main.c`.
                var rel = Path.GetRelativePath(dir, path).Replace('\\', '/');
                list.Add(new PracticalFileDto(rel, size));
            }
        }
        catch (Exception ex)
        {
            // An enumeration error is logged and whatever was collected so far is still returned.
            State.Log($"Liệt kê bài thực hành lỗi (TS #{candidateId}, câu #{questionId}): {ex.Message}");
        }
        // Sorted by name, ignoring case, so the order is stable across calls.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public void OpenPracticalFolder(long candidateId, int questionId)
    {
        // The subject is taken from the catalog because the folder path needs it.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return;
        OpenPracticalFolder(cand.SubjectId, candidateId, questionId);
    }

    public void OpenPracticalFolder(int subjectId, long candidateId, int questionId)
    {
        var dir = QuestionDir(subjectId, candidateId, questionId);
        if (!Directory.Exists(dir)) return;
        // Shell execute opens the folder with the operating system's default handler; failures are
        // only logged.
        try { Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true }); }
        catch (Exception ex) { State.Log("Không mở được thư mục thực hành: " + ex.Message); }
    }

    // ---- Practical answers export (Bước E) ----

    /// <summary>Gói bài nộp file thực hành + bài tự luận (.docx, lỗi thì .html) của cả môn vào 1 tệp zip,
    /// mỗi thí sinh 1 thư mục. Trả về (số thí sinh, số tệp nộp, số bài tự luận).</summary>
    public async Task<(int Candidates, int Files, int Essays)> ExportPracticalAsync(int subjectId, string outPath)
    {
        var subjRoot = Path.Combine(PracticalRoot, subjectId.ToString());
        var catalog = _catalogHolder.Current;
        if (catalog == null) return (0, 0, 0);
        // Candidates are ordered by Sbd, so the folders are written into the zip in that order.
        var cands = catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId).OrderBy(c => c.Sbd).ToList();
        // Answers are loaded before the background work starts, so the zip loop does no async
        // database reads.
        var answersByCand = await AnswersForReportAsync(cands);
        var subjectTitle = Subject(subjectId)?.Title ?? "";
        int candCount = 0, fileCount = 0, essayCount = 0;
        await Task.Run(() =>
        {
            // An existing output file is deleted first, because `Create` mode writes a new
            // archive.
            if (File.Exists(outPath)) File.Delete(outPath);
            using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
            foreach (var c in cands)
            {
                // Each candidate folder is named `Sbd_FullName` with invalid file-name characters
                // replaced.
                var folder = SafeName(c.Sbd + "_" + c.FullName);
                var any = false;
                var candDir = Path.Combine(subjRoot, c.Id.ToString());
                if (Directory.Exists(candDir))
                {
                    // Maps question id to a label such as `Cau3`. Question folders with no match
                    // keep their own name, e.g. `q7`.
                    var labels = new Dictionary<int, string>();
                    foreach (var (leaf, number) in catalog.PracticalLeavesFor(c))
                        labels[leaf.Id] = $"Cau{number}";
                    foreach (var qDir in Directory.EnumerateDirectories(candDir))
                    {
                        var dirName = Path.GetFileName(qDir);
                        // Only folders named `q` followed by an integer are exported.
                        if (!dirName.StartsWith('q') || !int.TryParse(dirName.AsSpan(1), out var qid)) continue;
                        var label = labels.TryGetValue(qid, out var known) ? known : dirName;
                        foreach (var file in Directory.EnumerateFiles(qDir, "*", SearchOption.AllDirectories))
                        {
                            if (file.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                            var rel = Path.GetRelativePath(qDir, file).Replace('\\', '/');
                            // Entry path is `candidate/label/relative path`; subfolders inside the
                            // question folder are kept.
                            zip.CreateEntryFromFile(file, $"{folder}/{label}/{rel}", CompressionLevel.Optimal);
                            fileCount++;
                            any = true;
                        }
                    }
                }
                var answers = answersByCand.TryGetValue(c.Id, out var found) ? found : null;
                foreach (var (question, number) in catalog.EssayEditorLeavesFor(c))
                {
                    var answer = answers != null && answers.TryGetValue(question.Id, out var text) ? text : null;
                    // Questions without essay content produce no entry.
                    if (!EssayHtml.HasContent(answer)) continue;
                    var doc = EssayHtml.BuildDocument(subjectTitle, c.Sbd, c.FullName, number, question.Html, answer);
                    byte[] docx;
                    // If building the .docx throws, the same document is stored as UTF-8 .html
                    // instead and still counted as an essay.
                    try { docx = HtmlToWordHelper.ToDocx(doc, false, false); }
                    catch (Exception ex)
                    {
                        State.Log($"Xuất bài tự luận {c.Sbd} câu {number}: không tạo được .docx ({ex.Message}) — gói bản .html.");
                        using (var htmlStream = zip.CreateEntry($"{folder}/Cau{number}/{SafeName(c.Sbd)}_Cau{number}.html").Open())
                            htmlStream.Write(Encoding.UTF8.GetBytes(doc));
                        essayCount++;
                        any = true;
                        continue;
                    }
                    using (var docxStream = zip.CreateEntry($"{folder}/Cau{number}/{SafeName(c.Sbd)}_Cau{number}.docx",
                               CompressionLevel.Optimal).Open())
                        docxStream.Write(docx, 0, docx.Length);
                    essayCount++;
                    any = true;
                }
                // A candidate is counted only when at least one file or essay was written for
                // them.
                if (any) candCount++;
            }
        });
        State.Log($"Xuất bài thực hành/tự luận môn #{subjectId}: {candCount} thí sinh, {fileCount} tệp nộp, {essayCount} bài tự luận → {outPath}");
        return (candCount, fileCount, essayCount);
    }

    static string SafeName(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes `_` and the result is trimmed; null or blank input gives
        // `_`.
        var name = new string((raw ?? "").Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(name) ? "_" : name;
    }

    bool TryAuth(HttpContext ctx, out long candidateId, out int subjectId)
    {
        // Both out values are zero whenever authentication fails.
        candidateId = 0;
        subjectId = 0;
        var header = ctx.Request.Headers.Authorization.ToString();
        // The `Bearer` scheme is matched ignoring case. Any other scheme, or no header, fails.
        if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        var token = header.Substring("Bearer ".Length).Trim();
        // The token alone decides both the candidate and the subject.
        return State.TryResolveUploadToken(token, out candidateId, out subjectId);
    }

    bool IsFileQuestionOf(long candidateId, int questionId)
    {
        var catalog = _catalogHolder.Current;
        if (catalog == null || !catalog.CandidatesById.TryGetValue(candidateId, out var cand)) return false;
        foreach (var leaf in catalog.PracticalLeavesFor(cand))
        {
            // Matching is by leaf question id among the candidate's practical leaves.
            if (leaf.Item1.Id == questionId) return true;
        }
        return false;
    }

    /// <summary>Liệt kê file trong thư mục câu thực hành thành JSON rồi lưu làm đáp án của câu đó.</summary>
    void PersistManifest(long candidateId, int subjectId, int questionId)
    {
        var key = (candidateId, questionId);
        // One lock per candidate and question keeps concurrent uploads and deletes from
        // interleaving their listing and upsert.
        lock (_manifestLocks.GetOrAdd(key, _ => new object()))
        {
            var dir = QuestionDir(subjectId, candidateId, questionId);
            var files = new List<object>();
            if (Directory.Exists(dir))
            {
                foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // In-progress `.uploading` files are not listed, so the manifest only shows
                    // completed uploads.
                    if (path.EndsWith(".uploading", StringComparison.OrdinalIgnoreCase)) continue;
                    long size;
                    DateTime modified;
                    try
                    {
                        var info = new FileInfo(path);
                        size = info.Length;
                        modified = info.LastWriteTimeUtc;
                    }
                    catch { continue; }
                    var rel = Path.GetRelativePath(dir, path).Replace('\\', '/');
                    files.Add(new { name = rel, size, modified = modified.ToString("o") });
                }
            }
            // The stored answer is JSON with `kind`, `questionId`, `count`, `files` (name, size,
            // ISO modified time) and `savedUtc`.
            var json = JsonSerializer.Serialize(new
            {
                kind = "files", questionId, count = files.Count, files, savedUtc = DateTime.UtcNow.ToString("o")
            });
            // The sequence rises on every call for the same key: the current ticks, or the
            // previous value + 1 if the clock has not moved past it. With a previous value of 1000
            // and current ticks of 900, the result is 1001.
            var seq = _manifestSeq.AddOrUpdate(key, DateTime.UtcNow.Ticks,
                (_, prev) => Math.Max(DateTime.UtcNow.Ticks, prev + 1));
            State.UpsertAnswer(candidateId, questionId, json, seq);
            // The same JSON and sequence are queued so the database gets the manifest as the
            // answer.
            _queue?.TryEnqueue(new AnswerUpserted(candidateId, questionId, json, seq, DateTime.UtcNow));
        }
    }
}
