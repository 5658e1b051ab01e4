using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Xóa đề + câu hỏi + answer/test_question + link phòng-thi. Trả danh sách asset_scope mồ côi (không đề nào khác dùng)
    /// để UI dọn thư mục asset sau khi xóa thành công.</summary>
    public async Task<IReadOnlyList<string>> DeleteTestCascadeAsync(int testId, CancellationToken ct = default)
    {
        // The write lock is held for the whole transaction, so no other writer in this repository
        // can add a test to a scope between the scope check and the deletes.
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // Thu thập đề + các bản con của đề để xóa theo cả cây,
            // tránh mồ côi bản con khi xóa đề gốc.
            var targets = (await c.QueryAsync<long>(
                "SELECT id FROM test WHERE id=@id OR parent_id=@id;", new { id = testId }, tx)).ToList();
            // With no matching test the empty transaction is committed and an empty list returned;
            // nothing is deleted.
            if (targets.Count == 0) { await tx.CommitAsync(ct); return Array.Empty<string>(); }

            // Thu thập asset_scope của các đề sắp xoá — sau khi xoá ta sẽ kiểm tra từng scope
            // xem còn đề nào cùng scope không; nếu không thì trả lại để UI xoá thư mục asset.
            var assetScopesRaw = await c.QueryAsync<string>(
                "SELECT asset_scope FROM test WHERE id IN @t AND asset_scope IS NOT NULL;",
                new { t = targets }, tx);
            var scopes = assetScopesRaw.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s).Distinct().ToList();
            if (scopes.Count > 0)
            {
                // Bỏ scope còn dùng bởi đề KHÁC đề sắp xoá (vẫn tồn tại) — không được đụng asset của đề ấy.
                var stillUsed = (await c.QueryAsync<string>(
                    "SELECT DISTINCT asset_scope FROM test WHERE asset_scope IN @s AND id NOT IN @t;",
                    new { s = scopes, t = targets }, tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The set compares case-insensitively, so a scope that differs from a surviving
                // test's scope only in letter case is also kept and not returned.
                scopes.RemoveAll(stillUsed.Contains);
            }

            // Question ids must be read before the test_question rows are deleted, because those
            // link rows are the only path from the tests to their questions.
            var parents = (await c.QueryAsync<long>(
                "SELECT question_id FROM test_question WHERE test_id IN @t;", new { t = targets }, tx)).ToList();
            if (parents.Count > 0)
            {
                // Answers go first, for both the linked questions and their child questions
                // (parent_id), so no answer is left pointing at a removed question.
                await c.ExecuteAsync("DELETE FROM answer WHERE question_id IN (SELECT id FROM question WHERE id IN @q OR parent_id IN @q);",
                    new { q = parents }, tx);
                await c.ExecuteAsync("DELETE FROM question WHERE id IN @q OR parent_id IN @q;", new { q = parents }, tx);
            }
            await c.ExecuteAsync("DELETE FROM test_question WHERE test_id IN @t;", new { t = targets }, tx);
            await c.ExecuteAsync("DELETE FROM test_part WHERE test_id IN @t;", new { t = targets }, tx);
            await c.ExecuteAsync("DELETE FROM test_slot WHERE test_id IN @t;", new { t = targets }, tx);
            await c.ExecuteAsync("DELETE FROM test WHERE id IN @t;", new { t = targets }, tx);
            await tx.CommitAsync(ct);
            // The scopes are returned only after the commit succeeds; if any delete or the commit
            // throws, the caller gets no list and the asset folders stay.
            return scopes;
        }
    }

    /// <summary>Đổi tên đề thi (chỉ cập nhật cột name).</summary>
    public async Task RenameTestAsync(int testId, string name, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE test SET name=@n WHERE id=@id;", new { id = testId, n = name });
        }
    }

    // Câu "vị trí cố định" (code bắt đầu '#') / dòng Part vẫn ở chỗ cũ; câu khác tráo quanh chúng. Range chỉ tráo trong phạm vi.
    private static async Task<(HashSet<int> fixedIds, Dictionary<int, int> rangeSize)> FixedPositionQuestionsAsync(
        SqliteConnection c, SqliteTransaction tx, int testId)
    {
        var rows = await c.QueryAsync("SELECT q.id, q.code, (SELECT COUNT(*) FROM question k WHERE k.parent_id=q.id) AS kids FROM test_question tq JOIN question q ON q.id=tq.question_id WHERE tq.test_id=@t;", new { t = testId }, tx);
        var fixedIds = new HashSet<int>(); var rangeSize = new Dictionary<int, int>();
        foreach (var r in rows)
        {
            var id = (int)(long)r.id;
            // TrimStart lets leading spaces before '#' still mark the question fixed; a null code
            // is never fixed.
            if (((string?)r.code)?.TrimStart().StartsWith("#") == true) fixedIds.Add(id);
            // Size is the child-question count, with a floor of 1: a plain question is 1, a group
            // with 3 children is 3.
            rangeSize[id] = Math.Max(1, (int)(long)r.kids);
        }
        return (fixedIds, rangeSize);
    }

    // Tráo ngẫu nhiên nhưng chỉ đổi chỗ giữa các mục KHÔNG cố định: slot i bị cố định thì giữ nguyên item của nó.
    internal static void ShuffleAroundFixed<T>(IList<T> items, Func<T,bool> isFixed, Func<T,int> size, Random rnd)
    {
        // chỉ tráo giữa các mục thường có cùng kích thước (số câu con)
        foreach (var blocks in Enumerable.Range(0, items.Count).Where(i => !isFixed(items[i]))
                                        .GroupBy(i => size(items[i])).Select(g => g.ToList()).ToList())
        {
            // Items swap only within a group of the same size; for sizes [1, 3, 1, fixed, 1],
            // indexes 0, 2 and 4 shuffle among themselves, index 1 stays as the only size-3 item,
            // and index 3 is never touched.
            var pool = blocks.Select(i => items[i]).ToList(); Shuffle(pool, rnd);
            for (int k = 0; k < blocks.Count; k++) items[blocks[k]] = pool[k];
        }
    }
    private static void Shuffle<T>(IList<T> list, Random rnd)
    {
        // rnd.Next(i + 1) picks from 0 to i inclusive, so an element may stay put; this keeps
        // every order equally likely.
        for (int i = list.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); (list[i], list[j]) = (list[j], list[i]); }
    }
    private static string NextCode(HashSet<string> used, Random rnd)
    {
        // Adding to used also reserves the code in the caller's set. Random three-digit codes
        // (100–999) are tried first; after 10000 misses, codes count up from 1000 until a free one
        // is found.
        for (int tries = 0; tries < 10000; tries++) { var code = rnd.Next(100, 1000).ToString(); if (used.Add(code)) return code; }
        for (int n = 1000; ; n++) { var code = n.ToString(); if (used.Add(code)) return code; }
    }

    public async Task UpdateRoomGridAsync(int roomId, int rows, int cols, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE room SET rows=@r, cols=@c WHERE id=@id;", new { id = roomId, r = rows, c = cols });
        }
    }

    public async Task SaveCandidateAssignmentsAsync(IReadOnlyList<(long Id, int RoomId, string Seat, int TestId, int? SlotId)> items, CancellationToken ct = default)
    {
        // An empty list returns before taking the write lock.
        if (items.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            // All updates share one transaction, so either every candidate is changed or none is.
            await using var c = await OpenAsync(ct); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var it in items)
                await c.ExecuteAsync("UPDATE candidate SET room_id=@room, seat_no=@seat, test_id=@test, slot_id=@slot WHERE id=@id;",
                    new { id = it.Id, room = it.RoomId, seat = it.Seat, test = it.TestId, slot = it.SlotId }, tx);
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Gán/đổi đề cho một or nhiều thí sinh (giữ nguyên mã TS + phòng/số báo danh đã có).</summary>
    public async Task SetCandidatesTestsAsync(IReadOnlyList<(long Id, int TestId)> items, CancellationToken ct = default)
    {
        if (items.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var it in items)
                await c.ExecuteAsync("UPDATE candidate SET test_id=@t WHERE id=@id;", new { id = it.Id, t = it.TestId }, tx);
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Gán hoặc thu hồi khung giờ cho một or nhiều thí sinh. <c>slotId=null</c> = Chưa có khung giờ.</summary>
    public async Task SetCandidatesSlotAsync(IReadOnlyList<long> ids, int? slotId, CancellationToken ct = default)
    {
        if (ids.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            // A null slotId clears the slot for every listed candidate in a single statement.
            await c.ExecuteAsync("UPDATE candidate SET slot_id=@s WHERE id IN @ids;", new { s = slotId, ids });
        }
    }

    /// <summary>Xếp một or nhiều thí sinh vào phòng + khung giờ. <c>slotId=null</c> = Chưa có khung giờ.</summary>
    public async Task SetCandidatesRoomSlotAsync(IReadOnlyList<(long Id, int RoomId, int? SlotId)> items, CancellationToken ct = default)
    {
        if (items.Count == 0) return;
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var it in items)
                await c.ExecuteAsync("UPDATE candidate SET room_id=@room, slot_id=@slot WHERE id=@id;",
                    new { id = it.Id, room = it.RoomId, slot = it.SlotId }, tx);
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Lưu khung giờ thi cho các đề: xóa liên kết đề–khung giờ cũ của các đề trong <c>rootTestIds</c>
    /// rồi chèn các cặp (đề, khung giờ) mới vào bảng <c>test_slot</c>, trong một transaction.</summary>
    public async Task SaveTestSlotsForSubjectAsync(IReadOnlyList<int> rootTestIds, IReadOnlyList<(int TestId, int SlotId)> links, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // With no root ids nothing is removed and the links are only added.
            if (rootTestIds.Count > 0)
                await c.ExecuteAsync("DELETE FROM test_slot WHERE test_id IN @ids;", new { ids = rootTestIds }, tx);
            foreach (var (testId, slotId) in links)
                await c.ExecuteAsync("INSERT OR IGNORE INTO test_slot(test_id, slot_id) VALUES(@t, @s);", new { t = testId, s = slotId }, tx);
            await tx.CommitAsync(ct);
        }
    }

    // ---------- Settings (key/value) ----------
    private static async Task EnsureSettingTableAsync(SqliteConnection c) =>
        await c.ExecuteAsync("CREATE TABLE IF NOT EXISTS setting(key TEXT PRIMARY KEY, value TEXT);");

    public async Task<string?> GetSettingAsync(string key, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The table is created on reads too, so a read before any write returns null instead of
        // failing on a missing table.
        await EnsureSettingTableAsync(c);
        return await c.ExecuteScalarAsync<string?>("SELECT value FROM setting WHERE key=@k;", new { k = key });
    }

    public async Task SetSettingAsync(string key, string value, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var c = await OpenAsync(ct);
            await EnsureSettingTableAsync(c);
            // Upsert keeps one row per key; a later value replaces the earlier one.
            await c.ExecuteAsync("INSERT INTO setting(key, value) VALUES(@k, @v) ON CONFLICT(key) DO UPDATE SET value=@v;", new { k = key, v = value });
        }
    }
}
