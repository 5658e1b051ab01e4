/*
 * Copies a source question's fields, answers and child questions onto its clone inside one
 * transaction, matching clone rows to source rows through their source id columns. Answers are
 * updated or inserted in source order, clone answers without a live source are deleted, and
 * display slots come from a shared order or from PlaceAnswers. Children that already have a clone
 * recurse, new ones go through CloneQuestionAsync, and clone children whose source child is gone
 * are removed with their answers. The returned slot array lets siblings under an option-sharing
 * parent reuse one order.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using System.Data;
using ZalbeTra.Shared;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Aligns a variable tree with its source: children by source, answers by source.</summary>
    private static async Task<int[]> SyncQuestionRecursiveAsync(
        SqliteConnection c, SqliteTransaction tx, int rootQid, int varQid,
        bool answersShuffled, bool questionsShuffled, Random rnd,
        Func<int> nextQid, Func<int> nextAid, int[]? sharedOrder = null)
    {
        // Dapper's QuerySingleAsync throws unless exactly one row matches, so the source question
        // must exist.
        var rq = await c.QuerySingleAsync(
            @"SELECT type, html, score, allowed_choices, code, display_type, child_cols, question_group, note, child_count, mix_children, mixable FROM question WHERE id=@id;",
            new { id = rootQid }, tx);
        // Null display_type, child_cols, child_count and mix_children become 0 on the clone, and a
        // null mixable becomes 1.
        await c.ExecuteAsync(
            @"UPDATE question SET type=@t, html=@h, score=@s, allowed_choices=@ac, code=@code, display_type=@dt, child_cols=@cc, question_group=@grp, note=@note, child_count=@kids, mix_children=@mix, mixable=@mixable WHERE id=@id;",
            new
            {
                t = (long)rq.type, h = (string)rq.html, s = (double)rq.score,
                ac = (long)rq.allowed_choices, code = (string)rq.code,
                dt = (long?)rq.display_type ?? 0L, cc = (long?)rq.child_cols ?? 0L,
                grp = (string)rq.question_group, note = (string)rq.note,
                kids = (long?)rq.child_count ?? 0L, mix = (long?)rq.mix_children ?? 0L,
                mixable = (long?)rq.mixable ?? 1L, id = varQid
            }, tx);

        // answers
        var rootAns = (await c.QueryAsync(
            @"SELECT id, html, is_corrected, is_fixed, score, note, fill_options FROM answer WHERE question_id=@q ORDER BY display_index;",
            new { q = rootQid }, tx)).ToList();
        var vAns = (await c.QueryAsync(
            @"SELECT id, source_answer_id, display_index FROM answer WHERE question_id=@q;",
            new { q = varQid }, tx)).ToList();
        // Maps each source answer id to the clone answer and its current slot; TryAdd keeps only
        // the first clone answer per source id.
        var bySource = new Dictionary<int, (int id, int disp)>();
        foreach (var a in vAns)
            if (a.source_answer_id != null) bySource.TryAdd((int)a.source_answer_id, ((int)a.id, (int)a.display_index));

        var rootIds = rootAns.Select(a => (int)a.id).ToHashSet();
        // An answer is stale when it has no source id or its source no longer belongs to the
        // source question.
        var varStale = vAns.Where(a => a.source_answer_id == null || !rootIds.Contains((int)a.source_answer_id)).Select(a => (int)a.id).ToList();
        if (varStale.Count > 0)
            await c.ExecuteAsync(@"DELETE FROM answer WHERE id IN @ids;", new { ids = varStale }, tx);

        int an = rootAns.Count;
        // varIds[i] holds the clone answer for source answer i, so it follows the source's
        // display_index order.
        var varIds = new int[an];
        for (int i = 0; i < an; i++)
        {
            var a = rootAns[i];
            var pa = (int)a.id;
            var ph = (string)a.html; var iscorr = (long)a.is_corrected; var isfix = (long)a.is_fixed;
            double sc = a.score != null ? (double)a.score : 0; var note = (string)a.note; var fo = (string)a.fill_options;
            if (bySource.TryGetValue(pa, out var m))
            {
                varIds[i] = m.id;
                await c.ExecuteAsync(
                    @"UPDATE answer SET html=@h, is_corrected=@c, is_fixed=@f, score=@sc, note=@note, fill_options=@fo WHERE id=@id;",
                    new { id = m.id, h = ph, c = iscorr, f = isfix, sc, note, fo }, tx);
            }
            else
            {
                // New answers start at display_index 0; their real slot is written by the loop
                // below.
                varIds[i] = nextAid();
                await c.ExecuteAsync(
                    @"INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,source_answer_id,fill_options) VALUES(@id,@q,@h,0,@c,@f,@sc,@note,@src,@fo);",
                    new { id = varIds[i], q = varQid, h = ph, c = iscorr, f = isfix, sc, note, src = pa, fo }, tx);
            }
        }

        // answer slot order — identical across every synced clone when shared, else re-shuffled per exam
        var aLocked = rootAns.Select(a => (long)a.is_fixed != 0).ToList();
        // A shared order is used only when its length equals the answer count: with 4 answers, an
        // array of length 3 falls back to PlaceAnswers, which gets the fixed flags and each
        // matched answer's current slot, or null for a new answer.
        var target = sharedOrder != null && sharedOrder.Length == an ? sharedOrder
            : PlaceAnswers(aLocked, rootAns.Select(a => bySource.TryGetValue((int)a.id, out var ma) ? ma.disp : (int?)null).ToList(), answersShuffled, rnd);
        // Slot target[i] goes to the clone answer paired with source answer i.
        for (int i = 0; i < an; i++)
            await c.ExecuteAsync(@"UPDATE answer SET display_index=@d WHERE id=@id;", new { id = varIds[i], d = target[i] }, tx);

        // children
        long rtype = (long)rq.type;
        long rdt = (long?)rq.display_type ?? 0L;
        // SharesOptions decides from type and display type whether all children must use one
        // answer order.
        bool sharedOpts = SharesOptions(rtype, rdt);
        var rootKids = (await c.QueryAsync<long>(@"SELECT id FROM question WHERE parent_id=@p ORDER BY id;", new { p = rootQid }, tx)).Select(x => (int)x).ToList();
        var varKids = (await c.QueryAsync(@"SELECT id, source_question_id FROM question WHERE parent_id=@p;", new { p = varQid }, tx)).ToList();
        var kidBySource = new Dictionary<int, int>();
        foreach (var k in varKids)
            if (k.source_question_id != null) kidBySource.TryAdd((int)k.source_question_id, (int)k.id);

        var rootKidSet = rootKids.ToHashSet();
        int[]? kidOrder = null;
        // kidOrder starts null, so the first matched child computes its own order; that order is
        // then passed to every later sibling, e.g. three children of 4 answers all get the same
        // slots.
        foreach (var rk in rootKids.Where(kidBySource.ContainsKey))
        {
            var o = await SyncQuestionRecursiveAsync(c, tx, rk, kidBySource[rk], answersShuffled, questionsShuffled, rnd, nextQid, nextAid, sharedOpts ? kidOrder : null);
            if (sharedOpts && kidOrder == null) kidOrder = o;
        }
        foreach (var rk in rootKids.Where(k => !kidBySource.ContainsKey(k)))
            await CloneQuestionAsync(c, tx, rk, varQid, answersShuffled && !sharedOpts, rnd, nextQid, nextAid, sharedOpts ? kidOrder : null);

        var dropKids = varKids.Where(k => k.source_question_id != null && !rootKidSet.Contains((int)k.source_question_id))
                              .Select(k => (int)k.id).ToList();
        if (dropKids.Count > 0)
        {
            // Answers of dropped children are deleted before the questions themselves.
            await c.ExecuteAsync(@"DELETE FROM answer WHERE question_id IN @ids;", new { ids = dropKids }, tx);
            await c.ExecuteAsync(@"DELETE FROM question WHERE id IN @ids;", new { ids = dropKids }, tx);
        }
        // Callers pass this back as sharedOrder for the next sibling.
        return target;
    }
}
