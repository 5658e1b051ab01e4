/*
 * Exposes the loaded catalog to the server app and wraps admin writes. Reads come from the
 * in-memory _catalog and fall back to empty lists, null or false when no exam is loaded. Most
 * writes go through _repo and are followed by ReloadAsync, so the next read sees the change; they
 * do nothing or return 0 when no repository is open. Stopping a subject changes its in-memory
 * state, announces it through the queue and the SignalR hub, and force-collects candidates who are
 * still testing. Test summaries and variant lists come from the catalog's parent links between
 * tests.
 */
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core;

/// <summary>Tra cứu danh mục và thao tác quản trị cho ứng dụng máy chủ: đọc từ danh mục đang nạp,
/// ghi qua kho dữ liệu rồi nạp lại.</summary>
public sealed partial class ExamServer
{
    /// <summary>
    /// Returns null both when no catalog is loaded and when the id is unknown.
    /// </summary>
    public SubjectRecord? Subject(int id) => _catalog?.Subjects.GetValueOrDefault(id);

    /// <summary>
    /// Subjects, rooms and slots are sorted by id so the lists have a stable order between reloads.
    /// </summary>
    public IReadOnlyList<SubjectRecord> SubjectList() =>
        _catalog?.Subjects.Values.OrderBy(s => s.Id).ToList() ?? new List<SubjectRecord>();

    public IReadOnlyList<RoomRecord> Rooms() =>
        _catalog?.Rooms.Values.OrderBy(r => r.Id).ToList() ?? new List<RoomRecord>();

    public IReadOnlyList<SlotRecord> Slots() =>
        _catalog?.Slots.Values.OrderBy(s => s.Id).ToList() ?? new List<SlotRecord>();

    /// <summary>
    /// Schedules are filtered but not sorted, so they keep the catalog's order.
    /// </summary>
    public IReadOnlyList<ScheduleRecord> SchedulesOf(int subjectId) =>
        _catalog?.Schedules.Where(s => s.SubjectId == subjectId).ToList() ?? new List<ScheduleRecord>();

    public IReadOnlyList<CandidateRecord> CandidatesOf(int subjectId) =>
        _catalog?.CandidatesById.Values.Where(c => c.SubjectId == subjectId).ToList() ?? new List<CandidateRecord>();

    /// <summary>Dừng thi một môn: trạng thái "Stopped", báo mọi máy và thu bài các thí sinh đang làm.</summary>
    public async Task StopSubjectAsync(int subjectId, string reason)
    {
        if (_catalog is not { } cat || !cat.Subjects.TryGetValue(subjectId, out var s)) return;
        // The status is changed on the catalog record in memory, so later reads see "Stopped" at
        // once.
        s.Status = "Stopped";
        // The queued SubjectUpdated carries the new status with the subject's extra seconds and
        // latest join time.
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        // Every connected client is told about the new state, not only the candidates of this
        // subject.
        if (_hubContext != null)
            await _hubContext.Clients.All.SendAsync("SubjectStateChanged", subjectId, s.Status);
        // Ids are gathered into a list before collecting, and only candidates whose status is
        // "Testing" are taken. The log count is the number found here.
        var testing = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.Status == "Testing").Select(c => c.Id).ToList();
        await ForceCollectCandidatesAsync(testing, reason);
        State.Log($"DỪNG thi môn '{s.Title}' ({reason}); thu bài {testing.Count} thí sinh.");
    }

    // ---- Môn thi ----

    /// <summary>Thêm môn; trả id môn mới (0 khi chưa mở kỳ thi).</summary>
    public async Task<int> AddSubjectAsync(string title, int timeMode, int durationSec, double maxScore, double passScore)
    {
        if (_repo is null) return 0;
        var id = await _repo.InsertSubjectAsync(title, timeMode, durationSec, maxScore, passScore);
        // The reload comes before the return so a caller can look up the new id with Subject(id)
        // right away.
        await ReloadAsync();
        State.Log($"Thêm môn '{title}'.");
        return id;
    }

    /// <summary>
    /// Each of these one-line writers passes a repository call to WriteAndReloadAsync and gets its
    /// no-repo and reload behaviour.
    /// </summary>
    public Task UpdateSubjectConfigAsync(int subjectId, string title, int timeMode, int durationSec, string? latestJoinUtc, bool kioskMode)
        => WriteAndReloadAsync(r => r.UpdateSubjectConfigAsync(subjectId, title, timeMode, durationSec, latestJoinUtc, kioskMode));

    public Task UpdateSubjectLockdownChecksAsync(int subjectId, ZalbeTra.Shared.Exam.LockdownChecks checks)
        => WriteAndReloadAsync(r => r.UpdateSubjectLockdownChecksAsync(subjectId, checks));

    public Task UpdateSubjectAutoPrintAsync(int subjectId, bool? autoPrint)
        => WriteAndReloadAsync(r => r.UpdateSubjectAutoPrintAsync(subjectId, autoPrint));

    public Task UpdateSubjectAllowedAppsAsync(int subjectId, string allowedApps)
        => WriteAndReloadAsync(r => r.UpdateSubjectAllowedAppsAsync(subjectId, allowedApps));

    public Task UpdateSubjectLayoutAsync(int subjectId, int layout)
        => WriteAndReloadAsync(r => r.UpdateSubjectLayoutAsync(subjectId, layout));

    public Task SetSubjectDurationAsync(int subjectId, int durationSec)
        => WriteAndReloadAsync(r => r.SetSubjectDurationAsync(subjectId, durationSec));

    // ---- Phòng, ca, lịch ----

    public Task AddRoomAsync(string name, int capacity, string? password, int rows, int cols, string? layout)
        => WriteAndReloadAsync(r => r.InsertRoomAsync(name, capacity, password, rows, cols, layout));

    public Task SetRoomGridAsync(int roomId, int rows, int cols)
        => WriteAndReloadAsync(r => r.UpdateRoomGridAsync(roomId, rows, cols));

    public Task AddSlotAsync(string name, string? date, string? time)
        => WriteAndReloadAsync(r => r.InsertSlotAsync(name, date!, time!));

    public Task DeleteSlotAsync(int slotId)
        => WriteAndReloadAsync(r => r.DeleteSlotAsync(slotId));

    public Task SaveSubjectSchedulesAsync(int subjectId, IReadOnlyList<(int Room, int? Slot, string? Password)> items)
        => WriteAndReloadAsync(r => r.SaveSchedulesAsync(subjectId, items.Select(x => (x.Room, x.Slot, x.Password!)).ToList()));

    // ---- Thí sinh ----

    public Task AddCandidateAsync(int subjectId, int testId, string sbd, string? fullName, string? code, string? birthday,
        int? roomId, int? slotId, string? gender = null)
        => WriteAndReloadAsync(r => r.InsertCandidateFullAsync(subjectId, testId, sbd, fullName, code, birthday, roomId, slotId, gender));

    public async Task<ImportResult> AddCandidatesAsync(IReadOnlyList<NewCandidate> rows)
    {
        // Unlike the other writers, a bulk candidate import throws when no exam is open instead of
        // silently doing nothing.
        if (_repo is null) throw new InvalidOperationException("Chưa mở kỳ thi.");
        var res = await _repo.ImportCandidatesAsync(rows);
        await ReloadAsync();
        return res;
    }

    public Task UpdateCandidateAsync(long id, string sbd, string fullName, string code, string birthday,
        int? roomId, int? slotId, int testId, string? gender = null)
        => WriteAndReloadAsync(r => r.UpdateCandidateFullAsync(id, sbd, fullName, code, birthday, roomId, slotId, testId, gender));

    public async Task DeleteCandidatesAsync(IReadOnlyList<long> ids)
    {
        await WriteAndReloadAsync(r => r.DeleteCandidatesAsync(ids));
        // Per-machine state kept for the deleted candidates is cleared only after the delete and
        // reload have finished.
        State.ForgetMachines(ids);
    }

    public Task SetCandidatesTestAsync(IReadOnlyList<long> ids, int testId)
        => WriteAndReloadAsync(r => r.SetCandidatesTestAsync(ids, testId));

    public Task SetCandidatesSlotAsync(IReadOnlyList<long> ids, int? slotId)
        => WriteAndReloadAsync(r => r.SetCandidatesSlotAsync(ids, slotId));

    public Task SetCandidatesRoomSlotAsync(IReadOnlyList<(long Id, int RoomId, int? SlotId)> items)
        => WriteAndReloadAsync(r => r.SetCandidatesRoomSlotAsync(items));

    // ---- Đề và mã đề ----

    /// <summary>Các đề gốc của môn: số câu, điểm tối đa, số mã đề con và tóm tắt từng phần.</summary>
    public IReadOnlyList<SubjectTestSummary> SubjectTests(int subjectId)
    {
        // Only root tests are summarised: a test counts as a variant only when its parent belongs
        // to the same subject.
        if (_catalog is not { } cat) return Array.Empty<SubjectTestSummary>();
        var ids = cat.TestsBySubject.GetValueOrDefault(subjectId) ?? new List<int>();
        return ids.Where(id => IsScoreEntryRoot(subjectId, id)).OrderBy(id => id).Select(id =>
        {
            var qs = cat.QuestionsOf(id);
            // Parts without questions are left out. Each brief reads "Title: N câu", where N
            // counts leaf questions, and ids missing from the catalog add 0.
            var briefs = cat.PartsOf(id).Where(p => p.QIds.Count > 0)
                .Select(p => $"{p.Title}: {p.QIds.Sum(q => cat.Questions.TryGetValue(q, out var r) ? cat.LeafCountOf(r) : 0)} câu").ToList();
            // The question count is a leaf count, so a group with 3 sub-questions adds 3. The
            // variant count is the number of the subject's tests whose parent is this id: root 5
            // with variants 7 and 8 gives 2.
            return new SubjectTestSummary(id, cat.TestNames.GetValueOrDefault(id) ?? "", qs.Sum(cat.LeafCountOf),
                qs.Sum(q => cat.MaxScoreOf(id, q)), ids.Count(v => cat.TestParent.GetValueOrDefault(v) == id), briefs);
        }).ToList();
    }

    /// <summary>Đề gốc và các mã đề con của nó.</summary>
    public IReadOnlyList<TestVariantInfo> TestVariants(int rootTestId)
    {
        if (_catalog is not { } cat) return Array.Empty<TestVariantInfo>();
        TestVariantInfo Info(int id, bool root) =>
            new(id, cat.TestNames.GetValueOrDefault(id) ?? "", cat.QuestionsOf(id).Sum(cat.LeafCountOf), root);
        var list = new List<TestVariantInfo> { Info(rootTestId, true) };
        // The root comes first, followed by every test whose parent is the root, sorted by id.
        // This search is not limited to one subject.
        list.AddRange(cat.TestParent.Where(kv => kv.Value == rootTestId).Select(kv => kv.Key).OrderBy(id => id).Select(id => Info(id, false)));
        return list;
    }

    /// <summary>Đã có thí sinh bắt đầu làm đề này chưa.</summary>
    public bool TestHasSubmissions(int testId) =>
        _catalog?.CandidatesById.Values.Any(c => c.TestId == testId && (c.StartUtc != null || c.FinishedUtc != null || State.HasAnswers(c.Id))) ?? false;

    /// <summary>Xóa đề (kèm câu hỏi) rồi dọn thư mục tài nguyên không còn đề nào dùng.</summary>
    public async Task DeleteTestAsync(int testId)
    {
        if (_repo is null) return;
        // The repository returns the asset scopes that no remaining test uses, and their
        // directories are removed afterwards.
        var orphans = await _repo.DeleteTestCascadeAsync(testId);
        foreach (var scope in orphans)
            try { var dir = FormatImport.TestAssetScope.DirOf(ExamDir, scope); if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        await ReloadAsync();
        State.Log($"Xóa đề #{testId}.");
    }

    /// <summary>Thêm đề (đã đọc/nhập) vào môn; tài nguyên của đề nằm trong thư mục kỳ thi.</summary>
    public async Task<(int TestId, int Count)> ImportSubjectTestAsync(int subjectId, ImportTest test, string? name)
    {
        if (_repo is null) return (0, 0);
        // Assets of the imported test are stored under ExamDir.
        var res = await _repo.ImportSubjectTestAsync(subjectId, test, name, default, ExamDir);
        await ReloadAsync();
        State.Log($"Thêm đề '{name}' vào môn #{subjectId}: {res.Count} câu.");
        return res;
    }

    public Task RenameTestAsync(int testId, string name) => WriteAndReloadAsync(r => r.RenameTestAsync(testId, name));

    /// <summary>Tạo thêm <paramref name="count"/> mã đề hoán vị từ đề gốc; trả số mã đề đã tạo.</summary>
    public async Task<int> GenerateVariantsAsync(int rootTestId, int count, bool randomizeQuestions, bool randomizeAnswers)
    {
        if (_repo is null) return 0;
        // The returned count comes from the variants actually made, which is what the log and the
        // caller get.
        var made = await _repo.PermuteTestAsync(rootTestId, count, randomizeQuestions, randomizeAnswers);
        await ReloadAsync();
        State.Log($"Tạo {made.Count} mã đề từ đề #{rootTestId}.");
        return made.Count;
    }

    /// <summary>
    /// Does nothing without a repository. The reload runs only after the write completes, so a
    /// write that throws leaves the catalog unreloaded.
    /// </summary>
    private async Task WriteAndReloadAsync(Func<ExamRepository, Task> write)
    {
        if (_repo is null) return;
        await write(_repo);
        await ReloadAsync();
    }
}
