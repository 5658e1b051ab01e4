/*
 * Imports one parsed test into a subject inside a single write-locked transaction. It allocates
 * new ids from the current table maxima, writes the test row, parent and child questions with
 * their answers, and the part slices. If this is the subject's first test, it points the subject's
 * candidates at it. Helpers count a subject's questions, build per-subject candidate-number keys,
 * hand out the next unused sequence number, and release a semaphore exactly once.
 */
using System.Data.Common;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Packaging;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // ---------------------------------------------------------------- import
    public async Task<(int TestId, int Count)> ImportSubjectTestAsync(int subjectId, ImportTest parsed,
        string? testName = null, CancellationToken ct = default, string? examDir = null)
    {
        // The ids below come from MAX(id) and are then incremented locally, so no other writer may
        // insert between these reads and the inserts; the lock is held until the method returns.
        using var gate = await WriteLockAsync(ct);
        await using var conn = await OpenAsync(ct);
        // Disposing the transaction without reaching CommitAsync rolls back every insert, so a
        // failure part-way leaves no half-imported test.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);

        // The number of tests already in the subject sets this test's ordinal: with 2 existing
        // tests it becomes ordinal 3, code "DE03", and fallback name "Đề 3".
        var existing = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM test WHERE subject_id=@sid;", new { sid = subjectId }, transaction: tx);
        var ordinal = existing + 1;
        // qid and aid hold the last used ids and are pre-incremented before each insert; testId is
        // already the next free id.
        var qid = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;", transaction: tx);
        var aid = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;", transaction: tx);
        var testId = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM test;", transaction: tx);
        var name = !string.IsNullOrWhiteSpace(testName) ? testName.Trim()
            : !string.IsNullOrWhiteSpace(parsed.Name) ? parsed.Name.Trim() : $"Đề {ordinal}";
        // Move the test's media to the scope of its final test id. Done BEFORE the insert
        // because the scope has to be baked into question/answer HTML right here.
        if (examDir != null && !string.IsNullOrEmpty(parsed.AssetScope))
        {
            // The rename result replaces AssetScope, so the test row stores the scope derived from
            // testId.
            parsed.AssetScope = TestAssetScope.Rename(
                parsed, examDir, parsed.AssetScope, TestAssetScope.ScopeOfTest(testId));
        }
        await conn.ExecuteAsync(
            "INSERT INTO test(id, code, subject_id, name, asset_scope, timing_scope, part_times, question_sec) "
            + "VALUES(@id, @code, @sid, @name, @ascope, @scope, @pt, @qs);",
            new { id = testId, code = $"DE{ordinal:00}", sid = subjectId, name, ascope = parsed.AssetScope,
                  scope = parsed.TimingScope, pt = parsed.PartTimes, qs = parsed.QuestionSec }, transaction: tx);

        var order = 0;
        var total = 0;

        foreach (var q in parsed.Questions)
        {
            // A parent is inserted before its children so that each child's parent_id refers to an
            // existing row.
            var parentId = ++qid;
            await conn.ExecuteAsync(
                "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mix_children,mixable) "
                + "VALUES(@id,@t,@h,@s,@ac,NULL,@code,@dt,@cc,@grp,@note,@kids,@mix,@mixable);",
                new { id = parentId, t = q.QuestionType, h = q.HtmlContent, s = (double)q.Score, ac = q.AllowedChoices,
                      code = q.Code, dt = q.DisplayType, cc = q.ChildCols, grp = q.QuestionGroup, note = q.Note,
                      kids = q.InverseParent.Count, mix = q.MixChildren ? 1 : 0, mixable = q.Mixable ? 1 : 0 }, transaction: tx);
            // Answer ids come from the shared aid counter through the closure, so they stay unique
            // across every question in this import.
            await InsertAnswersAsync(conn, tx, parentId, q.Answers, () => ++aid);
            total++;
            // Children get child_count 0 and no mix_children column, and they never get a
            // test_question row of their own.
            foreach (var child in q.InverseParent)
            {
                var childId = ++qid;
                await conn.ExecuteAsync(
                    "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mixable) "
                    + "VALUES(@id,@t,@h,@s,@ac,@p,@code,@dt,@cc,@grp,@note,0,@mixable);",
                    new { id = childId, t = child.QuestionType, h = child.HtmlContent, s = (double)child.Score,
                          ac = child.AllowedChoices, p = parentId, code = child.Code, dt = child.DisplayType,
                          cc = child.ChildCols, grp = child.QuestionGroup, note = child.Note, mixable = child.Mixable ? 1 : 0 }, transaction: tx);
                await InsertAnswersAsync(conn, tx, childId, child.Answers, () => ++aid);
                total++;
            }
            // Only parents are linked to the test, in source order from 0, while total counts
            // parents plus children.
            await conn.ExecuteAsync(
                "INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);",
                new { t = testId, q = parentId, d = order++ }, transaction: tx);
        }

        // Header rows become test_part slices.
        for (var i = 0; i < parsed.Parts.Count; i++)
        {
            var part = parsed.Parts[i];
            await conn.ExecuteAsync(
                "INSERT INTO test_part(test_id,display_index,group_key,html,score,duration,question_type,layout_cols,fixed_order) "
                + "VALUES(@t,@di,@gk,@h,@sc,@dur,@qt,@lc,@fo);",
                new { t = testId, di = i, gk = part.GroupKey, h = part.Html, sc = part.Score,
                      dur = part.Duration, qt = part.QuestionType, lc = part.LayoutCols,
                      fo = part.FixedOrder ? 1 : 0 }, transaction: tx);
        }

        // Candidates are assigned only when the first test of a subject is imported; later imports
        // leave their test_id alone.
        if (existing == 0)
        {
            await conn.ExecuteAsync("UPDATE candidate SET test_id=@t WHERE subject_id=@sid;",
                new { t = testId, sid = subjectId }, transaction: tx);
        }

        await tx.CommitAsync(ct);
        return (testId, total);
    }

    private static async Task InsertAnswersAsync(SqliteConnection conn, SqliteTransaction tx, int questionId,
        List<ImportAnswer> answers, Func<int> nextId)
    {
        var di = 0;
        foreach (var a in answers)
        {
            // Each answer's display_index restarts at 0 for every question, and background styling
            // is stripped from its HTML before storage.
            await conn.ExecuteAsync(
                "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,fill_options) "
                + "VALUES(@id,@q,@h,@d,@c,@f,@sc,@note,@fo);",
                new { id = nextId(), q = questionId, h = AnswerHtml.RemoveBackgrounds(a.HtmlContent), d = di++, c = a.IsCorrected ? 1 : 0, f = a.IsFixed ? 1 : 0,
                      sc = (double)a.Score, note = a.Note, fo = a.FillOptions }, transaction: tx);
        }
    }

    /// <summary>Câu mỗi thí sinh = tổng test_question của các đề thuộc môn (count; 0 nếu chưa có đề).</summary>
    public async Task<int> SubjectQuestionCountAsync(int subjectId, CancellationToken ct = default)
    {
        // No write lock is taken here, and only linked parent questions are counted, not their
        // children.
        await using var conn = await OpenAsync(ct);
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM test_question tq JOIN test t ON t.id=tq.test_id WHERE t.subject_id=@sid;", new { sid = subjectId });
    }

    /// <summary>Khóa SBD theo môn + mã (bỏ khoảng trắng, không phân biệt hoa thường).</summary>
    internal static string GeneratedSbdKey(int subjectId, string code)
        => subjectId + "\u0001" + code.Trim().ToLowerInvariant();

    /// <summary>
    /// Creates the subject's case-insensitive set on first use and stores it in c, so later calls
    /// get the same set.
    /// </summary>
    private static HashSet<string> UsedSet(int sid, ref Ctx c)
    {
        if (!c.usedSbd.TryGetValue(sid, out var set)) c.usedSbd[sid] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return set;
    }

    /// <summary>
    /// Counts upward from the subject's stored maximum until the set accepts a new string. For
    /// example, with maximum 0 and "1" and "2" already used, it tries 1 and 2, adds "3", and stores
    /// 3.
    /// </summary>
    private static string NextUnused(int sid, ref Ctx c)
    {
        var n = c.maxSeq.TryGetValue(sid, out var m) ? m : 0;
        string cand;
        // Add returns false for a number already taken, so the loop skips any value in use
        // regardless of case.
        do { cand = (++n).ToString(); } while (!UsedSet(sid, ref c).Add(cand));
        c.maxSeq[sid] = n;
        return cand;
    }

    private sealed class GateReleaser : IDisposable
    {
        private SemaphoreSlim? _gate;

        public GateReleaser(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Exchange swaps the field to null atomically, so repeated or concurrent Dispose calls
            // release the semaphore only once.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }
}
