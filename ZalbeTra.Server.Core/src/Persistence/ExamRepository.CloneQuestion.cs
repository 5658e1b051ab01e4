/*
 * Copies one question row and its answers inside the caller's connection and transaction, taking
 * new ids from the caller's nextQid and nextAid counters so several clones in one transaction stay
 * distinct. Each answer copy gets a freshly computed display position. Passing the same
 * answerOrder to several clones gives them the same answer layout when its length matches the
 * answer count.
 */
using Dapper;
using Microsoft.Data.Sqlite;
namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    // ── 题目克隆 ──


    // ═══ 题目克隆：用于混合试卷同卷 ═══
    // 拷贝源题目，新建 question/answer 行，打乱选项顺序。
    // 返回新题目 id。source_question_id 字段记录溯源关系。
    private static async Task<int> CloneQuestionAsync(SqliteConnection c, SqliteTransaction tx,
        int srcQid, int? parentId, bool shuffleAnswers, Random rnd,
        Func<int> nextQid, Func<int> nextAid, int[]? answerOrder = null)
    {
        // QuerySingleAsync fails unless exactly one question row has this id, so a missing source
        // stops the method before anything is inserted.
        var q = await c.QuerySingleAsync(
            "SELECT type, html, score, allowed_choices, code, display_type, child_cols, question_group, note, child_count, mix_children, mixable FROM question WHERE id=@id;",
            new { id = srcQid }, tx);
        int newQid = nextQid();
        // Null layout and count columns are stored as 0, while a null mixable becomes 1.
        await c.ExecuteAsync(
            "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mix_children,source_question_id,mixable) VALUES(@id,@t,@h,@s,@ac,@p,@code,@dt,@cc,@grp,@note,@kids,@mix,@src,@mixable);",
            new
            {
                id = newQid,
                t = (long)q.type,
                h = (string)q.html,
                s = (double)q.score,
                ac = (long)q.allowed_choices,
                p = parentId,
                code = (string?)q.code,
                dt = ((long?)q.display_type).GetValueOrDefault(),
                cc = ((long?)q.child_cols).GetValueOrDefault(),
                grp = (string?)q.question_group,
                note = (string?)q.note,
                kids = ((long?)q.child_count).GetValueOrDefault(),
                mix = ((long?)q.mix_children).GetValueOrDefault(),
                src = srcQid,
                mixable = ((long?)q.mixable).GetValueOrDefault(1L)
            }, tx);
        // Ordering by display_index makes index i the i-th displayed answer, which is what target
        // is indexed by.
        var ans = (await c.QueryAsync(
            "SELECT id, html, display_index, is_corrected, is_fixed, score, note, fill_options FROM answer WHERE question_id=@q ORDER BY display_index;",
            new { q = srcQid }, tx)).ToList();
        int n = ans.Count;
        // target[i] is the new display position of answer i; positions run 0..n-1 rather than
        // reusing the old display_index values.
        var target = new int[n];
        // A caller order is used only when its length equals the answer count, otherwise the order
        // is computed here.
        if (answerOrder != null && answerOrder.Length == n)
        {
            // 预计算 order
            for (int k = 0; k < n; k++) target[k] = answerOrder[k];
        }
        else
        {
            var free = new List<int>();
            // Fixed answers keep their own position and only the free positions are permuted among
            // themselves; e.g. four answers with answer 2 fixed give free=[0,1,3], and a perm of
            // [3,0,1] yields target=[3,0,2,1].
            for (int i = 0; i < n; i++) { if ((long)ans[i].is_fixed != 0) target[i] = i; else free.Add(i); }
            var perm = new List<int>(free);
            if (shuffleAnswers) Shuffle(perm, rnd);
            for (int k = 0; k < free.Count; k++) target[free[k]] = perm[k];
        }
        for (int i = 0; i < n; i++)
        {
            // Each copy records its source answer id, and a null score is stored as 0.
            await c.ExecuteAsync(
                "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,source_answer_id,fill_options) VALUES(@id,@q,@h,@d,@c,@f,@sc,@note,@src,@fo);",
                new
                {
                    id = nextAid(),
                    q = newQid,
                    h = (string)ans[i].html,
                    d = target[i],
                    c = (long)ans[i].is_corrected,
                    f = (long)ans[i].is_fixed,
                    sc = ans[i].score != null ? (double)ans[i].score : 0d,
                    note = (string?)ans[i].note,
                    src = (int)(long)ans[i].id,
                    fo = (string?)ans[i].fill_options,
                }, tx);
        }
        return newQid;
    }
}
