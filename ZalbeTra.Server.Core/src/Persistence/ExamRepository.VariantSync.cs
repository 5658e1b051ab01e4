/*
 * Propagates changes in a root test's top-level questions to each of its variant tests inside one
 * transaction. For each variant it deletes questions whose source left the root, re-syncs changed
 * ones, clones missing ones with new ids, and rewrites the variant's test_question rows in the
 * order computed by ArrangeVariantOrder. Whether a variant counts as shuffled is read from its
 * current question and answer order, and that decides whether new material follows root order or
 * lands at random positions.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using System.Text.Json;
using System.Data.Common;
using ZalbeTra.Shared;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    public async Task SyncVariantQuestionsAsync(int rootTestId, IReadOnlyList<int> changedRootQids, CancellationToken ct = default)
    {
        // The lock scope covers the whole transaction, including reading the MAX ids that later
        // allocations increment from.
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var variantTestIds = (await c.QueryAsync<long>("SELECT id FROM test WHERE parent_id=@r;", new { r = rootTestId }, tx)).Select(x => (int)x).ToList();
            // With no variants there is nothing to sync, but the empty transaction is still
            // committed before returning.
            if (variantTestIds.Count == 0) { await tx.CommitAsync(ct); return; }
            var rootTop = (await c.QueryAsync(
                "SELECT tq.question_id, q.question_group FROM test_question tq JOIN question q ON q.id=tq.question_id WHERE tq.test_id=@t ORDER BY tq.display_index;",
                new { t = rootTestId }, tx)).Select(r => ((int)(long)r.question_id, ((string?)r.question_group)?.Trim() ?? "")).ToList();
            var rootIndex = new Dictionary<int, int>();
            // Maps each root question id to its root position, which is what variant order is
            // compared against; a repeated id would keep its later position.
            for (int i = 0; i < rootTop.Count; i++) rootIndex[rootTop[i].Item1] = i;
            // grupy i pytania na stałych pozycjach, dokładnie jak w korzeniu
            var fixedGroups = await FixedPartGroupsAsync(c, tx, rootTestId);
            var fixedRoots = (await FixedPositionQuestionsAsync(c, tx, rootTestId)).Item1;
            // New ids come from incrementing these maxima through the closures below; with
            // MAX(id)=40 the first clone gets 41, and an empty table starts from 1.
            int qidMax = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM question;", transaction: tx);
            int aidMax = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM answer;", transaction: tx);
            var rnd = new Random();
            foreach (var vt in variantTestIds)
            {
                var variantTop = (await c.QueryAsync(
                    "SELECT tq.question_id, q.source_question_id FROM test_question tq JOIN question q ON q.id=tq.question_id WHERE tq.test_id=@vt ORDER BY tq.display_index;",
                    new { vt = vt }, tx)).Select(r => ((int)(long)r.question_id, r.source_question_id is null ? null : (int?)(int)(long)r.source_question_id)).ToList();
                // wariant bez powiązania pytania z jądrem - pomijamy
                if (variantTop.Any(v => v.Item2 == null)) continue;
                // Answers count as shuffled if any answer under the variant's questions, child
                // questions included via parent_id, has a different display_index from its source
                // answer.
                bool answersShuffled = await c.ExecuteScalarAsync<long>("SELECT EXISTS(SELECT 1 FROM answer va JOIN answer ra ON ra.id=va.source_answer_id JOIN question vq ON vq.id=va.question_id JOIN test_question tq ON tq.question_id=COALESCE(vq.parent_id, vq.id) WHERE tq.test_id=@vt AND va.display_index<>ra.display_index);", new { vt = vt }, tx) != 0;
                // Variant questions whose source no longer appears in the root are deleted with
                // their dependents before anything is rebuilt.
                var removedTops = variantTop.Where(v => !rootIndex.ContainsKey(v.Item2!.Value)).Select(v => v.Item1).ToList();
                if (removedTops.Count > 0) await DeleteQuestionsCascadeAsync(c, tx, removedTops);
                var kept = variantTop.Where(v => rootIndex.ContainsKey(v.Item2 ?? 0)).ToList();
                // If two variant questions share one source, only the first in display order is
                // used.
                var varBySrc = kept.GroupBy(v => v.Item2!.Value).ToDictionary(g => g.Key, g => g.First().Item1);
                // Compares root positions of neighbouring kept questions: indices 0,2,1 contain
                // the pair 2>1, so the variant is treated as shuffled; fewer than two kept
                // questions means not shuffled.
                bool questionsShuffled = kept.Select(v => rootIndex[v.Item2!.Value]).Zip(kept.Skip(1).Select(v => rootIndex[v.Item2!.Value])).Any(p => p.First > p.Second);
                foreach (var qid in changedRootQids)
                    if (varBySrc.TryGetValue(qid, out int vq))
                        await SyncQuestionRecursiveAsync(c, tx, qid, vq, answersShuffled, questionsShuffled, rnd, () => ++qidMax, () => ++aidMax, null);
                var added = new Dictionary<int, int>();
                // Root questions with no counterpart are cloned and keyed by root id so
                // ArrangeVariantOrder can place them.
                foreach (var t in rootTop) if (!varBySrc.ContainsKey(t.Item1)) added[t.Item1] = await CloneTopQuestionAsync(c, tx, t.Item1, questionsShuffled, answersShuffled, rnd, () => ++qidMax, () => ++aidMax);
                var order = ArrangeVariantOrder(rootTop, kept.Select(v => (v.Item1, v.Item2!.Value)).ToList(), added, questionsShuffled, fixedGroups, fixedRoots, rnd);
                // The link rows are wiped and refilled so display_index runs from 0 to n-1 without
                // gaps.
                await c.ExecuteAsync("DELETE FROM test_question WHERE test_id=@vt;", new { vt = vt }, tx);
                for (int i = 0; i < order.Count; i++) await c.ExecuteAsync("INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);", new { t = vt, q = order[i], d = i }, tx);
            }
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Ułożenie pytań wariantu: grupy kolejno jak w korzeniu; przy tasowaniu zachowana dotychczasowa kolejność wariantu, nowe pytania wstawiane losowo, a pytania o stałych pozycjach na swoich miejscach.</summary>
    private static List<int> ArrangeVariantOrder(IReadOnlyList<(int, string)> rootTop, IReadOnlyList<(int, int)> kept, IReadOnlyDictionary<int, int> added, bool shuffled, IReadOnlySet<string> fixedGroups, IReadOnlySet<int> fixedRoots, Random rnd)
    {
        var posOfSrc = new Dictionary<int, int>();
        var varOfSrc = new Dictionary<int, int>();
        for (int i = 0; i < kept.Count; i++)
            if (!posOfSrc.ContainsKey(kept[i].Item2)) { posOfSrc[kept[i].Item2] = i; varOfSrc[kept[i].Item2] = kept[i].Item1; }
        // Cloned questions take precedence; every root id is either kept or added, so one of the
        // lookups matches.
        int VarOf(int src) => added.TryGetValue(src, out int v) ? v : varOfSrc[src];
        var order = new List<int>(rootTop.Count);
        int i0 = 0;
        while (i0 < rootTop.Count)
        {
            int j = i0;
            while (j + 1 < rootTop.Count && rootTop[j + 1].Item2 == rootTop[i0].Item2) j++;
            var top = rootTop.Skip(i0).Take(j - i0 + 1).Select(r => r.Item1).ToList();
            List<int> result;
            if (!shuffled || fixedGroups.Contains(rootTop[i0].Item2)) result = top.Select(r => VarOf(r)).ToList(); else
            {
                // Kept questions retain their current relative order within the group.
                result = top.Where(posOfSrc.ContainsKey).OrderBy(r => posOfSrc[r]).Select(r => varOfSrc[r]).ToList();
                // Each new question goes to a random slot including the end, so with two kept
                // items it may land at index 0, 1 or 2.
                foreach (var r in top.Where(added.ContainsKey)) result.Insert(rnd.Next(result.Count + 1), added[r]);
                var fixedPlaced = top.Select((id, p) => (id, p)).Where(x => fixedRoots.Contains(x.id)).ToList();
                foreach (var f in fixedPlaced) result.Remove(VarOf(f.id));
                // Fixed questions are removed and reinserted at their root offset in the group, in
                // ascending order and clamped to the list length; for root A,B,C with B fixed and
                // shuffled c,a,b the result is c,b,a.
                foreach (var f in fixedPlaced) result.Insert(Math.Min(f.p, result.Count), VarOf(f.id));
            }
            order.AddRange(result);
            i0 = j + 1;
        }
        return order;
    }
}
