using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

// Vytvára permutované verzie testu. Otázky sa miešajú len v rámci súvislých úsekov
// s rovnakou obsahovou skupinou (question_group). Skupiny s fixed_order v test_part
// si zachovajú poradie a otázky s pevnou pozíciou zostávajú na svojom mieste.
public sealed partial class ExamRepository
{
    // Vygeneruje `count` permutovaných kópií testu. Vráti (nové test_id, kód).
    public async Task<IReadOnlyList<(int TestId, string Code)>> PermuteTestAsync(
        int sourceTestId,
        int count,
        bool shuffleQuestions = true,
        bool shuffleAnswers = true,
        CancellationToken ct = default)
    {
        if (count <= 0) return Array.Empty<(int, string)>();

        // The write lock is held until the method returns. New ids come from MAX(id) read once and
        // incremented in memory, so no other insert may land between those reads and the inserts
        // below.
        using var gate = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);

        // Predmet zdroja — nové verzie patria do toho istého predmetu.
        var subjId = await c.ExecuteScalarAsync<int?>(
            "SELECT subject_id FROM test WHERE id=@id;", new { id = sourceTestId }, tx);

        // Top-level otázky a ich obsahová skupina (question.question_group) v poradí.
        var rows = (await c.QueryAsync(
            "SELECT tq.question_id, q.question_group FROM test_question tq " +
            "JOIN question q ON q.id = tq.question_id " +
            "WHERE tq.test_id=@t ORDER BY tq.display_index;",
            new { t = sourceTestId }, tx)).ToList();
        // A source without questions yields no versions, and the uncommitted transaction writes
        // nothing.
        if (rows.Count == 0) return Array.Empty<(int, string)>();
        // SQLite integers come back as long through dynamic, so unbox to long before narrowing.
        var parentQids = rows.Select(r => (int)(long)r.question_id).ToList();

        // Rozsahy = súvislé úseky otázok s rovnakou obsahovou skupinou v poradí displeja.
        var partRanges = new List<List<int>>();   // otázky (parentQids) v poradí displeja
        var rangeGroups = new List<string>();     // group_key daného rozsahu
        string? curRange = null;
        for (var i = 0; i < rows.Count; i++)
        {
            var g = (string?)rows[i].question_group;
            // Blank and null groups become "" and names are trimmed to match FixedPartGroupsAsync.
            // That method drops blank keys, so ungrouped ranges are never treated as fixed.
            g = string.IsNullOrWhiteSpace(g) ? "" : g!.Trim();
            // A new range starts whenever the group differs from the previous question's, so a
            // group that reappears later forms its own range: groups A,A,B,A give ranges
            // [0,1],[2],[3].
            if (partRanges.Count == 0 || curRange != g) { partRanges.Add(new List<int>()); rangeGroups.Add(g); curRange = g; }
            // Ranges hold indexes into rows and parentQids, not question ids.
            partRanges[^1].Add(i);
        }
        var fixedGroups = await FixedPartGroupsAsync(c, tx, sourceTestId);
        var (fixedQids, kidCount) = await FixedPositionQuestionsAsync(c, tx, sourceTestId);

        // Existujúce check kódy v predmete (vrátane zdroja) — nové musia byť unikátne.
        var usedCodes = (await c.QueryAsync<string>(
            "SELECT code FROM test WHERE subject_id=@sid AND code IS NOT NULL;",
            new { sid = subjId }, tx))
            .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToHashSet();
        // COALESCE turns an empty table into 0, so the first id handed out is 1.
        int qidMax  = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;", transaction: tx);
        int aidMax  = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;", transaction: tx);
        int tidMax  = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM test;", transaction: tx);

        var rnd = new Random();
        var results = new List<(int, string)>();

        for (var v = 0; v < count; v++)
        {
            var newTestId = ++tidMax;
            var code = NextCode(usedCodes, rnd);

            // A new version is named by its code.
            await c.ExecuteAsync(
                "INSERT INTO test(id, code, subject_id, name, parent_id) VALUES(@id,@code,@sid,@name,@pid);",
                new { id = newTestId, code, sid = subjId, name = code, pid = sourceTestId }, tx);

            // Zloženie skladby pre novú verziu: top-level otázky v poradí rozsahov,
            // vnútri každého rozsahu premiešané. Skupiny s fixed_order sa nemiešajú;
            // ak rozsah obsahuje otázku s pevnou pozíciou, permutuje sa okolo nej.
            var topParents = new List<int>(parentQids.Count);
            for (var ri = 0; ri < partRanges.Count; ri++)
            {
                // Shuffle a copy, so every version starts from the source display order.
                var range = new List<int>(partRanges[ri]);
                if (shuffleQuestions && !fixedGroups.Contains(rangeGroups[ri]))
                {
                    // A question without a kidCount entry counts as 1.
                    if (range.Any(i => fixedQids.Contains(parentQids[i])))
                        ShuffleAroundFixed(range, i => fixedQids.Contains(parentQids[i]),
                                           i => kidCount.GetValueOrDefault(parentQids[i], 1), rnd);
                    else
                        Shuffle(range, rnd);
                }
                topParents.AddRange(range);
            }

            // Display indexes restart at 0 for every version.
            var di = 0;
            foreach (var idx in topParents)
            {
                var clone = await CloneTopQuestionAsync(c, tx, parentQids[idx],
                    shuffleQuestions, shuffleAnswers, rnd,
                    () => Interlocked.Increment(ref qidMax),
                    () => Interlocked.Increment(ref aidMax));

                await c.ExecuteAsync(
                    "INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);",
                    new { t = newTestId, q = clone, d = di++ }, tx);
            }

            results.Add((newTestId, code));
        }

        // All versions commit together; an exception or cancellation before this point leaves none
        // of them stored.
        await tx.CommitAsync(ct);
        return results;
    }

    // group_key rozsahov, ktorých poradie sa pri permutácii má zachovať (fixed_order≠0).
    private static async Task<HashSet<string>> FixedPartGroupsAsync(SqliteConnection c, SqliteTransaction tx, int testId)
        => (await c.QueryAsync<string>(
                "SELECT group_key FROM test_part WHERE test_id=@t AND fixed_order<>0;",
                new { t = testId }, tx))
            .Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g!.Trim()).ToHashSet();

    // Otázky, ktorých podotázky zdieľajú spoločné možnosti odpovedí.
    private static bool SharesOptions(long type, long displayType)
        => type == 5 || (type == 6 && displayType == 9);

    // Klonuje top-level otázku aj jej podotázky. Poradie podotázok sa mieša len
    // ak mix_children≠0. Vráti nové parent id.
    private static async Task<int> CloneTopQuestionAsync(
        SqliteConnection c, SqliteTransaction tx, int srcParent,
        bool shuffleQuestions, bool shuffleAnswers, Random rnd, Func<int> nextQid, Func<int> nextAid)
    {
        var newParent = await CloneQuestionAsync(c, tx, srcParent, null,
            shuffleAnswers, rnd, nextQid, nextAid, null);

        var srcChildIds = await c.QueryAsync<long>(
            "SELECT id FROM question WHERE parent_id=@p ORDER BY id;", new { p = srcParent }, tx);
        var children = srcChildIds.Select(x => (int)x).ToList();

        dynamic row = await c.QuerySingleAsync(
            "SELECT type, display_type, mix_children FROM question WHERE id=@id;",
            new { id = srcParent }, tx);
        var type = (long)row.type;
        // A null display_type counts as 0.
        bool sharedOptions = SharesOptions(type, ((long?)row.display_type).GetValueOrDefault());

        // Podotázky so zdieľanými možnosťami sa nepreskladajú.
        if (shuffleQuestions && !sharedOptions && (long)row.mix_children != 0)
            Shuffle(children, rnd);

        // Zdieľané možnosti: jedno spoločné poradie odpovedí pre všetky podotázky;
        // null = odpovede sa nemiešajú.
        int[]? sharedOrder = null;
        if (sharedOptions && shuffleAnswers && children.Count > 0)
        {
            // The shared order is sized by the first child's answer count and applied to every
            // child.
            var pc = await c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM answer WHERE question_id=@q;", new { q = children[0] }, tx);
            // With zero or one answer there is nothing to reorder, so sharedOrder stays null.
            if (pc > 1) { var n = Enumerable.Range(0, pc).ToList(); Shuffle(n, rnd); sharedOrder = n.ToArray(); }
        }

        foreach (var src in children)
        {
            // These children get the shared order instead of shuffling their answers on their own.
            await CloneQuestionAsync(c, tx, src, newParent,
                shuffleAnswers && !sharedOptions, rnd, nextQid, nextAid,
                sharedOptions ? sharedOrder : null);
        }
        return newParent;
    }
}
