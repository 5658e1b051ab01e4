namespace ZalbeTra.Server.Core.Dashboard;

/// <summary>
/// Màn theo dõi thi: mỗi dòng = 1 môn với số thí sinh theo trạng thái, online và thông tin giờ thi.
/// </summary>
public sealed record DashboardSubject(
    int Id,
    string Title,
    int Total,
    int NotStarted,
    int Testing,
    int Finished,
    int Online,
    int Disconnected,
    string Status,
    int DurationMin,
    string ModeText,
    int ExtraMin,
    bool HasTest,
    bool ReadyToStart,
    string StartBlockReason,
    int PrefetchReady = 0);

/// <param name="Code">Mã học sinh của thí sinh (nếu có).</param>
/// <param name="HasPassword">Có đặt mật khẩu thi online.</param>
/// <param name="Password">Mật khẩu thi online — "" khi chưa đặt,
/// <see cref="DashboardBuilder.OnlinePasswordText"/> khi chỉ còn bản băm.</param>
public sealed record DashboardCandidate(
    long Id, string Sbd, string FullName,
    int SubjectId, string SubjectName,
    string Status, int AnsweredCount, int QuestionCount,
    bool Online,
    double? Score,
    int? RoomId, string RoomName,
    int ExtraSeconds,
    int? SlotId, string SlotName,
    string SeatNo, string TestName,
    string? Code,
    bool HasPassword,
    string Password,
    string Birthday,
    string Gender,
    int DurationMinutes,        // thời gian làm thực tế (0 = chưa hoàn thành/chưa vào thi)
    int ScoreDigits,            // số chữ sau phẩy (theo rule làm tròn của môn)
    int Penalty,                // % trừ điểm
    double? FinalScore);        // điểm hiển thị (score − penalty), đã làm tròn theo rule

public sealed record DashboardSnapshot(
    IReadOnlyList<DashboardSubject> Subjects,
    IReadOnlyList<DashboardCandidate> Candidates);

public static class DashboardBuilder
{
    /// <summary>Chữ hiển thị thay cho mật khẩu khi chỉ còn bản băm — không thể lẫn với 1 mật khẩu thí sinh thật.</summary>
    public const string OnlinePasswordText = "(như mật khẩu thi online)";

    public static DashboardSnapshot Build(Content.ExamCatalog catalog, ServerState state)
    {
        HashSet<long> online = state.GetOnlineCandidates();
        var candidates = new List<DashboardCandidate>();

        // Rows are ordered by Sbd, so the candidate list keeps a stable order between snapshots.
        foreach (var c in catalog.CandidatesById.Values.OrderBy(c => c.Sbd))
        {
            var subject = catalog.SubjectFor(c);
            int questionCount = catalog.QuestionsFor(c).Count;
            var rooms = catalog.Rooms;
            var slots = catalog.Slots;
            var room = c.RoomId.HasValue && rooms.TryGetValue(c.RoomId.Value, out var r) ? r : null;
            string roomName = room?.Name ?? "";
            string seat = SeatFormat.Display(c.SeatNo, room?.Cols ?? 0);
            string slotName = c.SlotId.HasValue && slots.TryGetValue(c.SlotId.Value, out var s) ? s.Name : "";
            // TestId 0 means no test is fixed for the candidate; an id missing from TestNames
            // shows as an empty cell.
            string testName = c.TestId == 0 ? "— tự nhận —"
                : catalog.TestNames.TryGetValue(c.TestId, out var t) ? t : "";
            // Mật khẩu thi online: chưa đặt thì ô để trống (""). Nếu chỉ còn bản băm thì
            // không hiển thị được bản rõ → dùng chữ thay thế.
            string pwd = "";
            string birthday = "", gender = "";
            if (c.StudentId is int stId && catalog.Students.TryGetValue(stId, out var stu))
            {
                // A hashed password cannot be shown, so the fixed placeholder text is used;
                // HasPassword below is then still true because the text is non-empty.
                pwd = ZalbeTra.Server.Core.Accounts.StudentPasswords.IsHash(stu.Password)
                    ? OnlinePasswordText
                    : (stu.Password ?? "");
                birthday = stu.Birthday ?? "";
                gender = stu.Gender ?? "";
            }
            // Thời gian làm: FinishedUtc − StartUtc. Chưa xong → 0.
            int durationMinutes = c.StartUtc is { } stU && c.FinishedUtc is { } finU && finU > stU
                ? (int)Math.Round((finU - stU).TotalMinutes) : 0;
            // Số chữ sau điểm: theo rule làm tròn của môn; không có môn → 2.
            int scoreDigits = subject is null ? 2
                : ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(subject.RoundRule, subject.RoundDigit);
            // Điểm hiển thị = score − penalty, làm tròn theo rule (qua ScoreFormula).
            double? finalScore = subject is not null
                ? Scoring.ScoreFormula.FinalScore(c, subject)
                : c.Score;

            candidates.Add(new DashboardCandidate(
                c.Id, c.Sbd, c.FullName,
                c.SubjectId, subject?.Title ?? "?",
                c.Status, state.AnsweredCount(c.Id), questionCount, online.Contains(c.Id), c.Score,
                c.RoomId, roomName,
                c.ExtraSeconds,
                c.SlotId, slotName,
                seat, testName,
                c.StudentCode,
                !string.IsNullOrEmpty(pwd),
                pwd,
                birthday,
                gender,
                durationMinutes,
                scoreDigits,
                c.Penalty,
                finalScore));
        }

        var overview = new List<DashboardSubject>();
        foreach (var s in catalog.Subjects.Values.OrderBy(s => s.Id))
        {
            // Statuses other than NotLogin, Testing and Finished count toward Total but toward
            // none of the status columns.
            var mine = candidates.Where(c => c.SubjectId == s.Id).ToList();
            var (ok, note) = Content.SubjectStartGate.Evaluate(catalog, s.Id);
            overview.Add(new DashboardSubject(
                s.Id, s.Title,
                Total: mine.Count,
                NotStarted: mine.Count(c => c.Status == "NotLogin"),
                Testing: mine.Count(c => c.Status == "Testing"),
                Finished: mine.Count(c => c.Status == "Finished"),
                Online: mine.Count(c => c.Online),
                Disconnected: mine.Count(c => c.Status == "Testing" && !c.Online),
                Status: s.Status,
                DurationMin: s.Time.DurationSec / 60,
                ModeText: ModeText(s.Time.Mode),
                ExtraMin: s.Time.ExtraSeconds / 60,
                HasTest: HasTest(catalog, s.Id),
                ReadyToStart: ok, StartBlockReason: note,
                PrefetchReady: state.CountPrefetchReady(mine.Select(c => c.Id))));
        }
        return new DashboardSnapshot(overview, candidates);
    }

    /// <summary>Lưới tiến độ tất cả môn.
    /// Đếm theo môn bằng Dictionary, O(candidates) một lần.</summary>
    public static SubjectsOverview BuildSubjects(Content.ExamCatalog catalog, ServerState state)
    {
        static void Bump(Dictionary<int, int> d, int key)
        {
            d[key] = d.TryGetValue(key, out var n) ? n + 1 : 1;
        }

        HashSet<long> online = state.GetOnlineCandidates();
        var total = new Dictionary<int, int>();
        var notLogin = new Dictionary<int, int>();
        var testing = new Dictionary<int, int>();
        var finished = new Dictionary<int, int>();
        var onlineBy = new Dictionary<int, int>();
        var offlineBy = new Dictionary<int, int>();
        int all = 0, onlineAll = 0, unassigned = 0, offlineTestingAll = 0;
        foreach (var c in catalog.CandidatesById.Values)
        {
            all++;
            // Candidates without a room are counted as unassigned across all subjects.
            if (!c.RoomId.HasValue) unassigned++;
            bool isOnline = online.Contains(c.Id);
            if (isOnline) onlineAll++;
            Bump(total, c.SubjectId);
            if (isOnline) Bump(onlineBy, c.SubjectId);
            switch (c.Status)
            {
                case "NotLogin": Bump(notLogin, c.SubjectId); break;
                case "Testing":
                    Bump(testing, c.SubjectId);
                    if (!isOnline) { Bump(offlineBy, c.SubjectId); offlineTestingAll++; }
                    break;
                case "Finished": Bump(finished, c.SubjectId); break;
            }
        }

        var subjects = new List<DashboardSubject>();
        foreach (var s in catalog.Subjects.Values.OrderBy(s => s.Id))
        {
            var (ok, note) = Content.SubjectStartGate.Evaluate(catalog, s.Id);
            subjects.Add(new DashboardSubject(
                s.Id, s.Title,
                total.GetValueOrDefault(s.Id), notLogin.GetValueOrDefault(s.Id),
                testing.GetValueOrDefault(s.Id), finished.GetValueOrDefault(s.Id),
                onlineBy.GetValueOrDefault(s.Id), offlineBy.GetValueOrDefault(s.Id),
                s.Status, s.Time.DurationSec / 60, ModeText(s.Time.Mode), s.Time.ExtraSeconds / 60,
                HasTest(catalog, s.Id), ok, note,
                PrefetchReady: state.CountPrefetchReady(
                    catalog.CandidatesById.Values.Where(c => c.SubjectId == s.Id).Select(c => c.Id))));
        }
        return new SubjectsOverview(subjects, all, onlineAll, unassigned, offlineTestingAll);
    }

    /// <summary>The subject has a test with at least one question.</summary>
    private static bool HasTest(Content.ExamCatalog catalog, int subjectId)
        => catalog.TestsBySubject.TryGetValue(subjectId, out var ids)
            && ids.Any(id => catalog.Tests.TryGetValue(id, out var t) && t.QuestionIds.Count > 0);

    private static string ModeText(ZalbeTra.Shared.Time.TimeMode m) => m switch
    {
        ZalbeTra.Shared.Time.TimeMode.Flexible            => "Linh hoạt",
        ZalbeTra.Shared.Time.TimeMode.FixedStart          => "Bắt đầu cố định",
        ZalbeTra.Shared.Time.TimeMode.Fixed               => "Cố định",
        ZalbeTra.Shared.Time.TimeMode.FixedEnd            => "Kết thúc cố định",
        _ => "?",
    };
}
