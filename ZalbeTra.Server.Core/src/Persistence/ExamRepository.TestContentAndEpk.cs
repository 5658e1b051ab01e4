/*
 * Keeps exam content in SQLite: it rewrites one test's question tree, answers, question order and
 * parts by matching incoming ids against stored rows, imports a whole .epk plan into an empty exam
 * database, and looks up package ids afterwards. Each write method holds WriteLockAsync and works
 * inside one transaction, so an exception before CommitAsync leaves the transaction disposed
 * without committing. New question and answer ids come from counters seeded from the current
 * MAX(id) and passed down as closures, so recursive inserts share one sequence. PlaceAnswers is a
 * standalone helper that computes answer positions.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable {
    /// <summary>
    /// Xếp vị trí đáp án. Đáp án cố định giữ nguyên vị trí; các đáp án còn lại được xếp
    /// vào các vị trí không cố định.
    /// </summary>
    public static int[] PlaceAnswers(IReadOnlyList<bool> isFixed,
        IReadOnlyList<int?> currentPos, bool shuffled, Random rnd) {
        // result[j] is the target slot of answer j. Example, shuffled with isFixed=[F,T,F,F] and
        // currentPos=[2,null,0,null]: regular=[0,2,3], order starts [2,0], and 3 is inserted at a
        // random index, say the end, giving [2,0,3]. pos=[0,2,3], so the result is [2,1,0,3]. When
        // shuffled, currentPos must have at least n entries.
        int n = isFixed.Count;
        var regular = Enumerable.Range(0, n).Where(j => !isFixed[j]).ToList();
        List<int> order;
        // Unshuffled, the free answers keep their list order in the free slots, so the result is
        // the identity.
        if (!shuffled) { order = regular; }
        else {
            // Stored positions are only compared, never used as slots, so answers that were placed
            // before keep their relative order even if the numbers have gaps.
            order = regular.Where(j => currentPos[j].HasValue)
                .OrderBy(j => currentPos[j]).ToList();
            // rnd.Next(Count+1) can return Count, so an unplaced answer may land at the end as
            // well as anywhere before it.
            foreach (var j in regular.Where(j => !currentPos[j].HasValue))
                order.Insert(rnd.Next(order.Count + 1), j);
        }
        var result = new int[n];
        // Free slots in ascending order. It has the same length as order because both come from
        // the non-fixed indices.
        var pos = Enumerable.Range(0, n).Where(j => !isFixed[j]).ToList();
        // Fixed answers map to their own index and never enter order.
        for (int j = 0; j < n; j++) if (isFixed[j]) result[j] = j;
        for (int k = 0; k < order.Count; k++) result[order[k]] = pos[k];
        return result;
    }
    public async Task SaveTestContentAsync(
        int testId, ImportTest model, CancellationToken ct = default) {
        // The lock is held until the method returns, so this whole rewrite runs after or before
        // any other write that takes WriteLockAsync.
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);

        // The test's current top-level ids decide whether each incoming question is updated in
        // place or inserted as new.
        var oldTopIds = (await c.QueryAsync<long>(
            "SELECT question_id FROM test_question WHERE test_id=@t ORDER BY display_index;",
            new { t = testId }, tx)).Select(x => (int)x).ToList();
        var oldTopSet = oldTopIds.ToHashSet();

        // ++qidMax increments before returning, so the first new id is MAX+1. For example, MAX 40
        // gives 41, then 42. On an empty table COALESCE yields 0, so the first id is 1. The
        // closures share these locals across all nested calls.
        int qidMax = await c.ExecuteScalarAsync<int>(
            "SELECT COALESCE(MAX(id),0) FROM question;", transaction: tx);
        int aidMax = await c.ExecuteScalarAsync<int>(
            "SELECT COALESCE(MAX(id),0) FROM answer;", transaction: tx);

        var newTopOrder = new List<int>(model.Questions.Count);
        var keptTopIds = new HashSet<int>();

        foreach (var q in model.Questions) {
            int qid;
            // Only an id already linked to this test is updated. An id of zero or below, or one
            // that belongs elsewhere, sends the whole subtree to InsertQuestionTreeAsync with
            // fresh ids, and the incoming Id is ignored.
            if (q.Id > 0 && oldTopSet.Contains(q.Id)) {
                qid = q.Id;
                await UpdateQuestionAsync(c, tx, qid, q);
                await ReconcileAnswersAsync(c, tx, qid, q.Answers, () => ++aidMax);
                await ReconcileChildrenAsync(c, tx, qid, q.InverseParent,
                    () => ++qidMax, () => ++aidMax);
                keptTopIds.Add(qid);
            }
            else {
                qid = await InsertQuestionTreeAsync(c, tx, q, null, () => ++qidMax, () => ++aidMax);
            }
            newTopOrder.Add(qid);
        }

        // Old top-level questions that are absent from the model are deleted along with their
        // child questions and answers.
        var removed = oldTopIds.Where(id => !keptTopIds.Contains(id)).ToList();
        if (removed.Count > 0) await DeleteQuestionsCascadeAsync(c, tx, removed);

        // The link rows are rebuilt rather than patched. display_index is the position in
        // model.Questions, starting at 0, for kept and new questions alike.
        await c.ExecuteAsync("DELETE FROM test_question WHERE test_id=@t;", new { t = testId }, tx);
        for (int j = 0; j < newTopOrder.Count; j++) {
            await c.ExecuteAsync(
                "INSERT INTO test_question(test_id,question_id,display_index) VALUES(@t,@q,@d);",
                new { t = testId, q = newTopOrder[j], d = j }, tx);
        }

        // Parts are replaced wholesale. Their display_index comes from p.DisplayIndex, not from
        // the loop counter.
        await c.ExecuteAsync("DELETE FROM test_part WHERE test_id=@t;", new { t = testId }, tx);
        for (int j = 0; j < model.Parts.Count; j++) {
            var p = model.Parts[j];
            await c.ExecuteAsync(
                "INSERT INTO test_part(test_id,display_index,group_key,html,score,duration,question_type,layout_cols,fixed_order) " +
                "VALUES(@t,@di,@gk,@h,@sc,@du,@qt,@lc,@fo);",
                new {
                    t = testId,
                    di = p.DisplayIndex,
                    gk = p.GroupKey,
                    h = p.Html,
                    sc = p.Score,
                    du = p.Duration,
                    qt = p.QuestionType,
                    lc = p.LayoutCols,
                    fo = p.FixedOrder ? 1 : 0
                }, tx);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Overwrites every content column but leaves parent_id as it is. child_count is the size of
    /// InverseParent, and the booleans are stored as 1 or 0.
    /// </summary>
    private static async Task UpdateQuestionAsync(
        SqliteConnection c, SqliteTransaction tx, int qid, ImportQuestion q) {
        await c.ExecuteAsync(
            "UPDATE question SET type=@t, html=@h, score=@s, allowed_choices=@ac, code=@code, " +
            "display_type=@dt, child_cols=@cc, question_group=@grp, note=@note, child_count=@kids, mix_children=@mix, mixable=@mixable WHERE id=@id;",
            new {
                id = qid,
                t = q.QuestionType,
                h = q.HtmlContent,
                s = q.Score,
                ac = q.AllowedChoices,
                code = q.Code,
                dt = q.DisplayType,
                cc = q.ChildCols,
                grp = q.QuestionGroup,
                note = q.Note,
                kids = q.InverseParent.Count,
                mix = q.MixChildren ? 1 : 0,
                mixable = q.Mixable ? 1 : 0
            }, tx);
    }

    /// <summary>
    /// Uses the same keep/insert/delete pattern as the top level, scoped to one question.
    /// display_index is the list position i, so the stored order follows the incoming list. An id
    /// belonging to another question counts as new and gets nextAid().
    /// </summary>
    private static async Task ReconcileAnswersAsync(
        SqliteConnection c, SqliteTransaction tx,
        int qid, List<ImportAnswer> answers, Func<int> nextAid) {
        var oldIds = (await c.QueryAsync<long>(
            "SELECT id FROM answer WHERE question_id=@q;", new { q = qid }, tx))
            .Select(x => (int)x).ToHashSet();
        var keep = new HashSet<int>();
        for (int i = 0; i < answers.Count; i++) {
            var a = answers[i];
            if (a.Id > 0 && oldIds.Contains(a.Id)) {
                await c.ExecuteAsync(
                    "UPDATE answer SET html=@h, display_index=@d, is_corrected=@c, is_fixed=@f, score=@sc, note=@note, " +
                    "fill_options=@fo WHERE id=@id;",
                    new { id = a.Id, h = a.HtmlContent, d = i, c = a.IsCorrected ? 1 : 0,
                          f = a.IsFixed ? 1 : 0, sc = a.Score, note = a.Note, fo = a.FillOptions }, tx);
                keep.Add(a.Id);
            }
            else {
                await c.ExecuteAsync(
                    "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,fill_options) " +
                    "VALUES(@id,@q,@h,@d,@c,@f,@sc,@note,@fo);",
                    new { id = nextAid(), q = qid, h = a.HtmlContent, d = i,
                          c = a.IsCorrected ? 1 : 0, f = a.IsFixed ? 1 : 0, sc = a.Score, note = a.Note, fo = a.FillOptions }, tx);
            }
        }
        // Stored answers not matched by the input are deleted, so an empty list removes all
        // answers of the question.
        var removedAnswers = oldIds.Where(id => !keep.Contains(id)).ToList();
        if (removedAnswers.Count > 0)
            await c.ExecuteAsync("DELETE FROM answer WHERE id IN @ids;", new { ids = removedAnswers }, tx);
    }

    /// <summary>
    /// Works one level down. Matched children are updated and their answers reconciled, while
    /// unmatched children go through InsertQuestionTreeAsync, which inserts their full subtree
    /// under parentId.
    /// </summary>
    private static async Task ReconcileChildrenAsync(
        SqliteConnection c, SqliteTransaction tx, int parentId,
        List<ImportQuestion> children, Func<int> nextQid, Func<int> nextAid) {
        var oldChildIds = (await c.QueryAsync<long>(
            "SELECT id FROM question WHERE parent_id=@p;", new { p = parentId }, tx))
            .Select(x => (int)x).ToHashSet();
        var keep = new HashSet<int>();
        foreach (var ch in children) {
            if (ch.Id > 0 && oldChildIds.Contains(ch.Id)) {
                await UpdateQuestionAsync(c, tx, ch.Id, ch);
                await ReconcileAnswersAsync(c, tx, ch.Id, ch.Answers, nextAid);
                keep.Add(ch.Id);
            }
            else {
                await InsertQuestionTreeAsync(c, tx, ch, parentId, nextQid, nextAid);
            }
        }
        var removed = oldChildIds.Where(id => !keep.Contains(id)).ToList();
        if (removed.Count > 0) await DeleteQuestionsCascadeAsync(c, tx, removed);
    }

    /// <summary>
    /// Inserts in pre-order: the question's id is drawn and its row written before its answers and
    /// children, so each child row can carry the parent's id. For example, with the counter at 100,
    /// a question with two leaf children gets 101 and the children get 102 and 103.
    /// </summary>
    private static async Task<int> InsertQuestionTreeAsync(
        SqliteConnection c, SqliteTransaction tx, ImportQuestion q, int? parentId,
        Func<int> nextQid, Func<int> nextAid) {
        int id = nextQid();
        await c.ExecuteAsync(
            "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,question_group,note,child_count,mix_children,mixable) " +
            "VALUES(@id,@t,@h,@s,@ac,@p,@code,@dt,@cc,@grp,@note,@kids,@mix,@mixable);",
            new {
                id,
                t = q.QuestionType,
                h = q.HtmlContent,
                s = q.Score,
                ac = q.AllowedChoices,
                p = parentId,
                code = q.Code,
                dt = q.DisplayType,
                cc = q.ChildCols,
                grp = q.QuestionGroup,
                note = q.Note,
                kids = q.InverseParent.Count,
                mix = q.MixChildren ? 1 : 0,
                mixable = q.Mixable ? 1 : 0
            }, tx);

        await InsertAnswersAsync(c, tx, id, q.Answers, nextAid);

        foreach (var child in q.InverseParent)
            await InsertQuestionTreeAsync(c, tx, child, id, nextQid, nextAid);

        return id;
    }

    /// <summary>
    /// Gathers the given ids plus their direct children, then deletes answers before questions. For
    /// example, topIds [5] with children 6 and 7 give all = [5,6,7].
    /// </summary>
    private static async Task DeleteQuestionsCascadeAsync(
        SqliteConnection c, SqliteTransaction tx, IReadOnlyList<int> topIds) {
        // With an empty list it returns before running any query.
        if (topIds.Count == 0) return;
        var all = new List<int>(topIds);
        var children = await c.QueryAsync<long>(
            "SELECT id FROM question WHERE parent_id IN @ids;", new { ids = topIds }, tx);
        all.AddRange(children.Select(x => (int)x));

        await c.ExecuteAsync("DELETE FROM answer WHERE question_id IN @ids;", new { ids = all }, tx);

        await c.ExecuteAsync("DELETE FROM question WHERE id IN @ids;", new { ids = all }, tx);
    }
    /// <summary>
    /// Nhập gói .epk vào DB hiện tại của kỳ thi. Chỉ được nạp vào kỳ thi MỚI: các bảng
    /// subject, test, question, candidate phải trống; đồng thời ghi map localId→packageId
    /// vào package_source_id (tra cứu sau khi nhập).
    /// </summary>
    public async Task WriteEpkAsync(EpkWritePlan plan, CancellationToken ct = default) {
        // Uses the shared write connection, which must have been set up by InitializeAsync first.
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        using var _ = await WriteLockAsync(ct);
        // A single row in any of subject, test, question or candidate rejects the import. The
        // check runs under the write lock but before the transaction begins.
        long existing = await _writeConn.ExecuteScalarAsync<long>(
            "SELECT (SELECT COUNT(*) FROM subject) + (SELECT COUNT(*) FROM test) + " +
            "(SELECT COUNT(*) FROM question) + (SELECT COUNT(*) FROM candidate);");
        if (existing > 0)
            throw new InvalidOperationException("Kỳ thi đã có dữ liệu — gói .epk chỉ nạp vào một kỳ thi mới.");
        await using var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        // Dapper runs each INSERT once per element of the passed collection, and an empty
        // collection inserts nothing. Every subject starts with status 'Prepare' and 0 extra
        // seconds.
        await _writeConn.ExecuteAsync(
            "INSERT INTO subject(id,title,time_mode,duration_sec,scheduled_start_utc,scheduled_end_utc,"
          + "status,extra_seconds,latest_join_utc,max_score,pass_score,round_rule,round_digit,view_score) "
          + "VALUES(@Id,@Title,@TimeMode,@DurationSec,@SchedStart,@SchedEnd,'Prepare',0,@LatestJoin,"
          + "@MaxScore,@PassScore,@RoundRule,@RoundDigit,@ViewScore);", plan.Subjects, tx);
        await _writeConn.ExecuteAsync("INSERT INTO room(id,name,capacity,password) VALUES(@Id,@Name,@Capacity,@Password);", plan.Rooms, tx);
        await _writeConn.ExecuteAsync("INSERT INTO slot(id,name,slot_date,slot_time) VALUES(@Id,@Name,@SlotDate,@SlotTime);", plan.Slots, tx);
        await _writeConn.ExecuteAsync("INSERT INTO schedule(id,subject_id,room_id,slot_id,password) VALUES(@Id,@SubjectId,@RoomId,@SlotId,@Password);", plan.Schedules, tx);
        await _writeConn.ExecuteAsync(
            "INSERT INTO test(id,code,subject_id,name,parent_id,asset_scope,timing_scope,part_times,question_sec) "
          + "VALUES(@Id,@Code,@SubjectId,@Name,@ParentId,@AssetScope,@TimingScope,@PartTimes,@QuestionSec);", plan.Tests, tx);
        // Questions are written before answers and test_question rows, and subject, room and slot
        // before schedule, so the referenced rows already exist when later rows are inserted.
        await _writeConn.ExecuteAsync(
            "INSERT INTO question(id,type,html,score,allowed_choices,parent_id,code,display_type,child_cols,"
          + "question_group,note,child_count,mix_children,mixable,source_question_id) VALUES(@Id,@Type,@Html,"
          + "@Score,@AllowedChoices,@ParentId,@Code,@DisplayType,@ChildCols,@QuestionGroup,@Note,@ChildCount,@MixChildren,@Mixable,@SourceQuestionId);", plan.Questions, tx);
        await _writeConn.ExecuteAsync(
            "INSERT INTO answer(id,question_id,html,display_index,is_corrected,is_fixed,score,note,"
          + "fill_options,source_answer_id) VALUES(@Id,@QuestionId,@Html,@DisplayIndex,@IsCorrected,@IsFixed,"
          + "@Score,@Note,@FillOptions,@SourceAnswerId);", plan.Answers, tx);
        await _writeConn.ExecuteAsync("INSERT INTO test_question(test_id,question_id,display_index) VALUES(@TestId,@QuestionId,@DisplayIndex);", plan.TestQuestions, tx);
        await _writeConn.ExecuteAsync(
            "INSERT INTO test_part(test_id,display_index,group_key,html,score,duration,question_type,layout_cols,fixed_order) "
          + "VALUES(@TestId,@DisplayIndex,@GroupKey,@Html,@Score,@Duration,@QuestionType,@LayoutCols,@FixedOrder);", plan.Parts, tx);
        await _writeConn.ExecuteAsync("INSERT INTO test_slot(test_id,slot_id) VALUES(@TestId,@SlotId);", plan.TestSlots, tx);
        await _writeConn.ExecuteAsync("INSERT INTO student(id,code,full_name,password,birthday,gender) VALUES(@Id,@Code,@FullName,@Password,@Birthday,@Gender);", plan.Students, tx);
        // Every candidate starts with status 'NotLogin', whatever the plan holds.
        await _writeConn.ExecuteAsync(
            "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,extra_seconds,room_id,seat_no,"
          + "student_id,slot_id) VALUES(@Id,@Sbd,@FullName,@SubjectId,@TestId,'NotLogin',@ExtraSeconds,@RoomId,@SeatNo,@StudentId,@SlotId);", plan.Candidates, tx);
        // Records the local-id to package-id map that GetPackageIdAsync reads back.
        await _writeConn.ExecuteAsync(
            "INSERT INTO package_source_id(kind,local_id,package_id) VALUES(@Kind,@LocalId,@PackageId);", plan.SourceIds, tx);
        // INSERT OR REPLACE means a key already in package_meta is overwritten.
        foreach (var (key, value) in plan.Meta)
            await _writeConn.ExecuteAsync("INSERT OR REPLACE INTO package_meta(key,value) VALUES(@key,@value);", new { key, value }, tx);
        await tx.CommitAsync(ct);
    }

    /// <summary>Tra package id đã cấp cho một thực thể theo id GỐC trong gói.</summary>
    public async Task<long?> GetPackageIdAsync(string kind, long localId, CancellationToken ct = default) {
        // Opens its own connection from _connectionString, so it needs neither the write lock nor
        // _writeConn. The result is null when no mapping row matches kind and localId.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return await conn.ExecuteScalarAsync<long?>(
            "SELECT package_id FROM package_source_id WHERE kind=@kind AND local_id=@localId;", new { kind, localId });
    }
}
