/*
 * Builds a subject's manual-scoring sheet, its room seat grids, and its seat and test-code
 * arrangement, each from one read of the live catalog. ArrangeSubjectAsync writes each seat as a
 * "row,col" string, saves it through the repository and reloads the catalog. SubjectSeating and
 * ExportSeating then read those seat strings back against the same grid from GridOf. The room list
 * comes from SubjectRooms. Without an open catalog, the public methods return empty results or do
 * nothing.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Seating;

namespace ZalbeTra.Server.Core;

/// <summary>Bảng chấm tay, sơ đồ chỗ ngồi và xếp chỗ/mã đề cho một môn.</summary>
public sealed partial class ExamServer
{
    /// <summary>Mỗi thí sinh của môn có câu chấm tay (tự luận/nộp tệp) một dòng, mỗi câu một ô.</summary>
    public IReadOnlyList<ManualScoreRow> ManualScoreSheet(int subjectId)
    {
        if (_catalog is not { } cat) return Array.Empty<ManualScoreRow>();
        var rows = new List<ManualScoreRow>();
        // Candidates come in case-insensitive SBD order, so the sheet rows follow that order.
        foreach (var c in cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId).OrderBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase))
        {
            var answers = AnswersForView(State, _repo, c.Id);
            var cells = ManualLeaves(c).OrderBy(x => x.Item2).Select(x =>
            {
                var (leaf, order, isFile) = x;
                // A file question counts as having work when any practical file is stored for it,
                // and a text question when its answer is not blank.
                var hasWork = isFile
                    ? PracticalFilesFor(c.SubjectId, c.Id, leaf.Id).Count > 0
                    : answers.TryGetValue(leaf.Id, out var text) && !string.IsNullOrWhiteSpace(text);
                return new ManualScoreCell(leaf.Id, order, cat.LeafMaxScore(c.TestId, leaf), cat.ManualScore(c.Id, leaf.Id), isFile, hasWork);
            }).ToList();
            // Candidates with no manual questions get no row at all.
            if (cells.Count > 0) rows.Add(new ManualScoreRow(c.Id, c.Sbd, c.FullName, c.Status, c.Score, cells));
        }
        return rows;
    }

    /// <summary>Phòng của môn (theo lịch, và phòng đã có thí sinh của môn).</summary>
    private List<RoomRecord> SubjectRooms(ExamCatalog cat, int subjectId)
    {
        // Rooms come from both the schedule and candidates' current room assignments, so a room
        // that only has candidates still appears.
        var ids = cat.Schedules.Where(s => s.SubjectId == subjectId).Select(s => s.RoomId)
            .Concat(cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.RoomId != null).Select(c => c.RoomId!.Value))
            .Distinct().ToList();
        // Ids missing from the room table are dropped, and the rest are ordered by id.
        return ids.Where(cat.Rooms.ContainsKey).Select(id => cat.Rooms[id]).OrderBy(r => r.Id).ToList();
    }

    /// <summary>Lưới ghế của phòng; phòng chưa đặt lưới thì chia theo sức chứa (tối đa 6 cột).</summary>
    private static (int Rows, int Cols) GridOf(RoomRecord r)
    {
        if (r.Rows > 0 && r.Cols > 0) return (r.Rows, r.Cols);
        // With no grid set, capacity 20 gives 6 columns and (20+5)/6 = 4 rows, which is 24 seats.
        // Capacity 0 or less gives a 1×1 grid.
        var cols = Math.Clamp(r.Capacity, 1, 6);
        return ((Math.Max(1, r.Capacity) + cols - 1) / cols, cols);
    }

    /// <summary>
    /// Uses the test code when it is non-empty, otherwise the test name, otherwise "".
    /// </summary>
    private string TestLabel(ExamCatalog cat, int testId) =>
        cat.TestCodes.TryGetValue(testId, out var code) && code.Length > 0 ? code : cat.TestNames.GetValueOrDefault(testId) ?? "";

    /// <summary>Sơ đồ chỗ ngồi của môn: mỗi phòng một lưới, ô có SBD và mã đề của thí sinh ngồi đó.</summary>
    public IReadOnlyList<SeatingRoom> SubjectSeating(int subjectId)
    {
        if (_catalog is not { } cat) return Array.Empty<SeatingRoom>();
        var result = new List<SeatingRoom>();
        foreach (var room in SubjectRooms(cat, subjectId))
        {
            var (rows, cols) = GridOf(room);
            // When two candidates share one seat string, only the first is shown.
            var bySeat = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.RoomId == room.Id && c.SeatNo != null)
                .GroupBy(c => c.SeatNo!).ToDictionary(g => g.Key, g => g.First());
            var cells = new List<SeatCell>(rows * cols);
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < cols; c++)
                {
                    var who = bySeat.GetValueOrDefault($"{r},{c}");
                    // Every grid cell is emitted, even empty ones, and RoomLayout decides whether
                    // the cell is usable.
                    cells.Add(new SeatCell(r, c, who?.Sbd, who is null ? null : TestLabel(cat, who.TestId), RoomLayout.IsOn(room.Layout, rows, cols, r, c)));
                }
            result.Add(new SeatingRoom(room.Id, room.Name, rows, cols, cells));
        }
        return result;
    }

    /// <summary>Xếp chỗ và mã đề cho thí sinh của môn: theo từng ca, thí sinh (theo SBD) lần lượt vào các ghế
    /// mở của các phòng đã xếp lịch; mã đề xoay vòng theo (hàng + cột) nên hai ghế kề nhau khác mã khi có từ 2 mã.</summary>
    public async Task<ArrangeResult> ArrangeSubjectAsync(int subjectId)
    {
        if (_repo is null || _catalog is not { } cat) return new ArrangeResult(0, 0, 0, 0, "Chưa mở kỳ thi.");
        // Only rooms actually scheduled for the subject are used here, unlike SubjectRooms, which
        // also counts rooms taken from candidates.
        var rooms = SubjectRooms(cat, subjectId).Where(r => cat.Schedules.Any(s => s.SubjectId == subjectId && s.RoomId == r.Id)).ToList();
        if (rooms.Count == 0) return new ArrangeResult(0, 0, 0, 0, "Môn chưa được xếp phòng thi.");
        bool Populated(int id) => cat.Tests.TryGetValue(id, out var t) && t.QuestionIds.Count > 0;
        var testIds = cat.TestsBySubject.GetValueOrDefault(subjectId) ?? new List<int>();
        // Tests that have a parent and questions are preferred as codes. Otherwise any test with
        // questions is used. If none qualifies, each candidate keeps its own TestId.
        var codes = testIds.Where(id => cat.TestParent.GetValueOrDefault(id) is not null && Populated(id)).OrderBy(id => id).ToList();
        if (codes.Count == 0) codes = testIds.Where(Populated).OrderBy(id => id).ToList();

        var items = new List<(long Id, int RoomId, string Seat, int TestId, int? SlotId)>();
        int clashes = 0, unplaced = 0;
        // Each slot is filled separately, and candidates with no slot form their own group.
        foreach (var slotGroup in cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId).GroupBy(c => c.SlotId))
        {
            var queue = new Queue<CandidateRecord>(slotGroup.OrderBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase));
            // A room serves a slot when its schedule entry names that slot, or when either slot is
            // null.
            var slotRooms = rooms.Where(r => cat.Schedules.Any(s => s.SubjectId == subjectId && s.RoomId == r.Id
                && (slotGroup.Key == null || s.SlotId == null || s.SlotId == slotGroup.Key))).ToList();
            foreach (var room in slotRooms)
            {
                var (rows, cols) = GridOf(room);
                // This map is reset for each room, so clashes are only counted within a room.
                var taken = new Dictionary<(int, int), int>();
                foreach (var (r, c) in RoomLayout.EnabledCells(room.Layout, rows, cols))
                {
                    if (queue.Count == 0) break;
                    var cand = queue.Dequeue();
                    // With 3 codes, seat (1,2) gets codes[0] and its left neighbour (1,1) gets
                    // codes[2]. Left and upper neighbours differ from the seat by 1 in r+c, so
                    // with one code every such pair is counted as a clash.
                    var testId = codes.Count > 0 ? codes[(r + c) % codes.Count] : cand.TestId;
                    // A neighbour cell that is disabled or outside the grid reads as -1.
                    if (taken.GetValueOrDefault((r, c - 1), -1) == testId) clashes++;
                    if (taken.GetValueOrDefault((r - 1, c), -1) == testId) clashes++;
                    taken[(r, c)] = testId;
                    items.Add((cand.Id, room.Id, $"{r},{c}", testId, cand.SlotId));
                }
            }
            // Candidates still queued after every room of the slot is full count as unplaced and
            // get no item.
            unplaced += queue.Count;
        }
        // The assignments are saved before the reload, so the reloaded catalog carries the new
        // seats.
        await _repo.SaveCandidateAssignmentsAsync(items);
        await ReloadAsync();
        var msg = $"Đã xếp {items.Count} thí sinh vào {rooms.Count} phòng, {codes.Count} mã đề"
            + (unplaced > 0 ? $"; {unplaced} thí sinh chưa có chỗ (thiếu ghế)." : ".");
        State.Log("Xếp chỗ môn #" + subjectId + ": " + msg);
        return new ArrangeResult(items.Count, rooms.Count, codes.Count, clashes, msg);
    }

    /// <summary>Xuất danh sách bố trí thi của môn ra Excel.</summary>
    public void ExportSeating(int subjectId, string path)
    {
        if (_catalog is not { } cat) return;
        var title = cat.Subjects.GetValueOrDefault(subjectId)?.Title ?? "";
        // Candidates with no room sort last. Seats are ordered using the room's column count, and
        // SBD breaks ties.
        var rows = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId)
            .OrderBy(c => c.RoomId ?? int.MaxValue)
            .ThenBy(c => SeatFormat.Order(c.SeatNo, c.RoomId is int r && cat.Rooms.TryGetValue(r, out var rr) ? GridOf(rr).Cols : 0))
            .ThenBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase)
            .Select(c =>
            {
                var room = c.RoomId is int rid ? cat.Rooms.GetValueOrDefault(rid) : null;
                var slot = c.SlotId is int sid ? cat.Slots.GetValueOrDefault(sid)?.Name : null;
                // A missing slot or room becomes an empty cell, and the seat shows with 0 columns
                // when there is no room.
                return new SeatingExportRow(c.Sbd, c.FullName, title, slot ?? "", room?.Name ?? "",
                    SeatFormat.Display(c.SeatNo, room is null ? 0 : GridOf(room).Cols), TestLabel(cat, c.TestId));
            }).ToList();
        ExcelHelper.ExportSeating(path, rows);
    }
}
