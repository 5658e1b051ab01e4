/*
 * Turns already-read .epk package content (zip entries, exam tables, manifest) into an
 * EpkWritePlan, a list of media files to copy, and an import summary, without touching the source
 * or any database. Build makes a one-shot instance whose Run indexes zip entries and tables,
 * rejects fatal faults with InvalidDataException, and then builds rows in a fixed order: rooms,
 * slots, per-subject tests with their questions and answers, schedules, subject rows, candidates,
 * and test-slot links. Each plan row gets a fresh local id from 1 upward, plus an EpkSourceIdRow
 * that maps it back to its package id. Recoverable problems do not stop the import; they become
 * de-duplicated warnings or tallied drop counts, which BuildResult merges into the summary.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Accounts;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>
/// Chuyển ruột .epk đã giải (<see cref="EpkReader"/> cho bản trong file,
/// <see cref="EpkDbReader"/> cho bản trong DB) thành một
/// <see cref="EpkWritePlan"/> theo hợp đồng spec 4.6: thiếu
/// thứ tự thì suy ra, lỗi thì bỏ + đếm, mọi id khớp toàn gói. Không đụng
/// DB và không sửa nguồn; media trả về thành danh sách bản sao cần chép.
/// </summary>
internal sealed class EpkPlanBuilder
{
    /// <summary>
    /// Package question type that marks a question group; BuildTop maps it to server type 6 and
    /// requires it to have at least one child.
    /// </summary>
    private const int QuestionGroupType = 9;

    /// <summary>
    /// Case-insensitive, culture-invariant pattern for a single brace-wrapped placeholder token,
    /// with optional whitespace inside the braces and accented variants of its letters; PartHeading
    /// replaces every match with the HTML-encoded test code.
    /// </summary>
    internal static readonly Regex CodePlaceholder = new(
        @"\{\s*(?:[tţť][eèéẻẽẹêếềểễệëēėęě][sśšş][tţť]\s*[cçćč][oòóỏõọôốồổỗộơớờởỡợöøōő][dđð][eèéẻẽẹêếềểễệëēėęě]|[tţť][eèéẻẽẹêếềểễệëēėęě][sśšş][tţť][cçćč][oòóỏõọôốồổỗộơớờởỡợöøōő][dđð][eèéẻẽẹêếềểễệëēėęě]|[cçćč][oòóỏõọôốồổỗộơớờởỡợöøōő][dđð][iìíỉĩịîïīįı][gğ][oòóỏõọôốồổỗộơớờởỡợöøōő]|m[aàáảãạăắằẳẵặâấầẩẫậäåāąǎ]\s*[dđð][eèéẻẽẹêếềểễệëēėęě]|[cçćč][oòóỏõọôốồổỗộơớờởỡợöøōő][dđð][eèéẻẽẹêếềểễệëēėęě]|m[aàáảãạăắằẳẵặâấầẩẫậäåāąǎ][dđð][eèéẻẽẹêếềểễệëēėęě]|k[oòóỏõọôốồổỗộơớờởỡợöøōő][dđð][eèéẻẽẹêếềểễệëēėęě])\s*\}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Detects whether a timestamp carries its own zone: it must end in "Z" or a sign plus four
    /// digits with an optional colon, so "…+07:00" and "…+0700" match but a value ending in seconds
    /// does not.
    /// </summary>
    private static readonly Regex OffsetSuffix =
        new(@"(Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures a src= or href= attribute: "pre" is the attribute name with its '=' and spacing,
    /// "q" is the opening quote, and "val" is the lazy text up to the same quote, so an apostrophe
    /// inside a double-quoted value does not end it.
    /// </summary>
    private static readonly Regex MediaRef = new(
        "(?<pre>\\b(?:src|href)\\s*=\\s*)(?<q>[\"'])(?<val>.*?)\\k<q>",
        RegexOptions.IgnoreCase);

    private readonly EpkContent _c;
    private readonly EpkExam _x;
    /// <summary>
    /// UTC offset of the manifest's exportedAt, or null when it is missing or carries no offset;
    /// LocalToUtc reads timestamps that have no offset of their own in this offset.
    /// </summary>
    private readonly TimeSpan? _offset;

    private readonly EpkWritePlan _plan = new();
    /// <summary>
    /// Zip entry → destination path pairs gathered by RewriteHtml; returned to the caller, which
    /// does the actual copying.
    /// </summary>
    private readonly List<EpkMediaCopy> _media = new();

    /// <summary>
    /// Warnings in first-seen order; Warn uses _warnSeen so an identical message is kept only once.
    /// </summary>
    private readonly List<string> _warnings = new();
    private readonly HashSet<string> _warnSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Tallies keyed by message; _countedOrder keeps each key's first-seen position, so the summary
    /// lists counts in a stable order.
    /// </summary>
    private readonly Dictionary<string, int> _counted = new(StringComparer.Ordinal);
    private readonly List<string> _countedOrder = new();
    /// <summary>
    /// File names of media references that had no matching entry; sorted without regard to case so
    /// the summary sample is stable.
    /// </summary>
    private readonly SortedSet<string> _missingMedia = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookups filled once by IndexContent. Soft-deleted questions stay in _questions so test items
    /// can still resolve them, but they are left out of _kidsByParent.
    /// </summary>
    private readonly Dictionary<long, EpkQuestion> _questions = new();
    private readonly Dictionary<long, List<EpkQuestion>> _kidsByParent = new();
    private readonly Dictionary<long, EpkAnswer> _answers = new();
    private readonly Dictionary<long, List<EpkAnswer>> _answersByQ = new();
    private readonly Dictionary<long, EpkTestGenerator> _gens = new();
    /// <summary>
    /// Cache filled lazily by PartsOf, so each generator's parts are parsed and warned about only
    /// once.
    /// </summary>
    private readonly Dictionary<long, List<EpkTestPart>> _partsByGen = new();
    private readonly Dictionary<long, List<EpkTestQuestion>> _tqByTest = new();

    /// <summary>
    /// Generators that have already had their timing warnings; Timing is called once per root test,
    /// and this set keeps it from warning again for the same generator.
    /// </summary>
    private readonly HashSet<long> _genWarned = new();
    /// <summary>
    /// Path below "files/" → full entry name; a later entry with the same key overwrites the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _fileEntries = new(StringComparer.OrdinalIgnoreCase); // logic → entry
    /// <summary>
    /// Bare file name below "attachments/" → full entry name; the first entry with a given name
    /// wins because IndexEntries uses TryAdd.
    /// </summary>
    private readonly Dictionary<string, string> _attachmentEntries = new(StringComparer.OrdinalIgnoreCase); // file → entry

    // Id trong gói → Id bản nhập.
    private readonly Dictionary<long, int> _roomMap = new();
    /// <summary>
    /// Package slot Id → local slot id; filled by BuildSlots before tests are built, because
    /// UseTests resolution and candidate placement look slots up here.
    /// </summary>
    private readonly Dictionary<long, int> _slotMap = new();
    /// <summary>
    /// Keyed by local slot id; the value is null when the slot has no readable date.
    /// </summary>
    private readonly Dictionary<int, DateTime?> _slotStartUtc = new();

    /// <summary>
    /// (local test id, local slot id) pairs from UseTests; written to the plan in sorted order and
    /// read by Pool when it deals out tests.
    /// </summary>
    private readonly HashSet<(int TestId, int SlotId)> _testSlots = new();
    private readonly HashSet<long> _droppedTests = new(); // mã đề đã bỏ — ca trỏ vào đây không phải lỗi lạ

    /// <summary>
    /// Only captures its input and the export offset; all real work happens in Run.
    /// </summary>
    private EpkPlanBuilder(EpkContent content)
    {
        _c = content;
        _x = content.Exam;
        _offset = OffsetOf(content.Manifest?.ExportedAt);
    }

    /// <summary>
    /// Each call creates a new instance because every field holds state for a single run.
    /// </summary>
    public static EpkBuilt Build(EpkContent content) => new EpkPlanBuilder(content).Run();

    // ================================ Run ================================

    private EpkBuilt Run()
    {
        // Indexes zip entries first so that FindEntry can resolve media while tests are being
        // built.
        IndexEntries();

        var allSubjects = _x.ExamSubjects ?? new List<EpkExamSubject>();
        if (allSubjects.Count == 0)
            throw new InvalidDataException("Gói không có môn thi nào (ExamSubjects rỗng).");

        // Runs before IndexContent, because IndexContent fills its dictionaries through the
        // indexer and would otherwise let a duplicate Id silently overwrite an earlier row.
        CheckTables();
        IndexContent();

        // Local subject ids follow this order: the subject at position i becomes subject i + 1.
        var subjects = OrderSubjects(allSubjects);
        var subjectIds = subjects.Select(s => s.Id).ToHashSet();

        // Hồ sơ trỏ môn không có trong gói thì bỏ; thí sinh bị bỏ được đếm (spec 4.6).
        var schedules = (_x.ExamSchedules ?? new List<EpkSchedule>())
            .Where(s => subjectIds.Contains(s.ExamSubjectId)).ToList();
        // Copies the list so that RemoveAll drops orphans without changing the package's own list.
        var candidates = (_x.Candidates ?? new List<EpkCandidate>()).ToList();
        int orphan = candidates.RemoveAll(c => !subjectIds.Contains(c.ExamSubjectId));
        if (orphan > 0) Count("Thí sinh trỏ môn không có trong gói — bỏ", orphan);

        var usages = (_x.TestUsages ?? new List<EpkTestUsage>())
            .Where(u => subjectIds.Contains(u.ExamSubjectId)).ToList();
        // Parses each usage's UseTests once; BuildSlots uses the result to mark referenced slots,
        // and BuildSubjectTests uses it to link tests to slots.
        var usageTests = usages.ToDictionary(u => u, ParseUseTests);

        // Rooms and slots must exist before tests are built, because UseTests are resolved through
        // _slotMap.
        BuildRooms(schedules, candidates);
        BuildSlots(schedules, candidates, usageTests.Values.SelectMany(l => l));

        // Đề: build trước hết để biết môn nào dùng được.
        var tests = subjects.Select((es, i) => (es, sub: i + 1,
                tests: BuildSubjectTests(i + 1, es,
                    usages.Where(u => u.ExamSubjectId == es.Id).ToList(), usageTests)))
            .ToList();
        // Fatal only when every subject ends up with no root test; a subject with none still gets
        // a row and a warning in AddSubjectRow.
        if (tests.All(p => p.tests.Roots.Count == 0))
            throw new InvalidDataException("Gói không có đề thi nào dùng được cho các môn.");

        // subjectMap sends a package ExamSubject Id to its 1-based local subject id. The lookup in
        // BuildSchedules cannot miss, since schedules were already filtered to the known subjects.
        BuildSchedules(schedules, tests.ToDictionary(t => t.es.Id, t => t.sub));
        foreach (var (es, sub, st) in tests) AddSubjectRow(es, sub, st, schedules, candidates);
        // Must come after subject rows and schedules: it reads DurationSec from _plan.Subjects,
        // and PlaceUnscheduled reads _plan.Schedules.
        BuildCandidates(candidates, tests.ToDictionary(t => t.es.Id, t => (t.sub, t.tests)));

        // Sorted by test and then by slot, so the plan's row order does not depend on the order of
        // the hash set.
        _plan.TestSlots.AddRange(_testSlots.OrderBy(t => t.TestId).ThenBy(t => t.SlotId)
            .Select(t => new EpkTestSlotRow(t.TestId, t.SlotId)));

        FillMeta();
        return new EpkBuilt(_plan, _media, BuildResult());
    }

    // ============================= Indexing =============================

    private void IndexEntries()
    {
        int unsafeEntries = 0;
        bool subjectsDir = false;

        foreach (var e in _c.Zip.Entries)
        {
            string name = e.FullName;
            // Directory entries have an empty Name.
            if (string.IsNullOrEmpty(e.Name)) continue; // thư mục
            if (!IsSafeEntryName(name)) { unsafeEntries++; continue; }

            // Strips a "dir/" prefix, ignoring case; for example "files/img/a.png" under "files"
            // gives the logical path "img/a.png".
            bool under(string dir, out string logic)
            {
                if (name.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase))
                {
                    logic = name[(dir.Length + 1)..];
                    return true;
                }
                logic = "";
                return false;
            }

            // Files are keyed by their relative path, attachments only by bare file name, and
            // "subjects" entries only set a flag.
            if (under("files", out string logic)) _fileEntries[logic] = name;
            else if (under("attachments", out _)) _attachmentEntries.TryAdd(e.Name, name);
            else if (under("subjects", out _)) subjectsDir = true;
        }

        if (unsafeEntries > 0) Count("Mục zip có đường dẫn nguy hiểm (.., gốc tuyệt đối, \\) — bỏ qua", unsafeEntries);
        if (subjectsDir) Warn("Gói có bài làm cũ (thư mục subjects/) — không nhập bài làm, chỉ nhập đề và thí sinh.");
    }

    /// <summary>
    /// Rejects empty names, names starting with '/', names containing '\' or ':', and any whole
    /// ".." segment; "files/../x" is rejected while "files/a..b" passes.
    /// </summary>
    private static bool IsSafeEntryName(string name)
    {
        if (name.Length == 0 || name[0] == '/') return false;
        if (name.Contains('\\') || name.Contains(':')) return false;
        foreach (var part in name.Split('/'))
            if (part == "..") return false;
        return true;
    }

    private void CheckTables()
    {
        Unique(_x.ExamSubjects, e => e.Id, "ExamSubjects");
        Unique(_x.Subjects, e => e.Id, "Subjects");
        Unique(_x.Rooms, e => e.Id, "Rooms");
        Unique(_x.Slots, e => e.Id, "Slots");
        Unique(_x.ExamSchedules, e => e.Id, "ExamSchedules");
        Unique(_x.TestGenerators, e => e.Id, "TestGenerators");
        Unique(_x.Tests, e => e.Id, "Tests");
        Unique(_x.Questions, e => e.Id, "Questions");
        Unique(_x.Answers, e => e.Id, "Answers");
        Unique(_x.Students, e => e.Id, "Students");
        Unique(_x.Candidates, e => e.Id, "Candidates");

        // Mã đăng nhập là khoá học sinh: hai bản ghi học sinh khác nhau
        // trùng mã là gói hỏng.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in _x.Students ?? new List<EpkStudent>())
        {
            var code = (s.Code ?? "").Trim();
            if (code.Length > 0 && !codes.Add(code))
                throw new InvalidDataException("Gói hỏng: hai học sinh khác nhau trùng mã đăng nhập (Students.Code).");
        }
    }

    /// <summary>
    /// A null table passes; the first duplicate key throws at once and names the table.
    /// </summary>
    private static void Unique<T>(List<T>? list, Func<T, long> key, string table)
    {
        if (list == null) return;
        var seen = new HashSet<long>();
        foreach (var item in list)
            if (!seen.Add(key(item)))
                throw new InvalidDataException($"Gói hỏng: trùng Id trong bảng {table}.");
    }

    private void IndexContent()
    {
        foreach (var q in _x.Questions ?? new List<EpkQuestion>())
        {
            _questions[q.Id] = q;
            // Only children that are not deleted and have a positive ParentId are attached; a
            // ParentId of 0 or null makes a top-level question.
            if (q.ParentId is > 0 and var p && q.Deleted != true)
            {
                if (!_kidsByParent.TryGetValue(p, out var siblings))
                    _kidsByParent[p] = siblings = new List<EpkQuestion>();
                siblings.Add(q);
            }
        }
        // Sắp con theo DisplayIndex rồi Id — không dựa vào thứ tự trong gói.
        foreach (var kids in _kidsByParent.Values)
            kids.Sort((a, b) => (a.DisplayIndex ?? 0) == (b.DisplayIndex ?? 0) ? a.Id.CompareTo(b.Id) : (a.DisplayIndex ?? 0).CompareTo(b.DisplayIndex ?? 0));

        // Answers are indexed even when soft-deleted; OrderAnswers skips deleted ones only in its
        // fallback pass.
        foreach (var a in _x.Answers ?? new List<EpkAnswer>())
        {
            _answers[a.Id] = a;
            if (!_answersByQ.TryGetValue(a.QuestionId, out var own))
                _answersByQ[a.QuestionId] = own = new List<EpkAnswer>();
            own.Add(a);
        }
        foreach (var list in _answersByQ.Values)
            list.Sort((a, b) => (a.DisplayIndex ?? 0) == (b.DisplayIndex ?? 0) ? a.Id.CompareTo(b.Id) : (a.DisplayIndex ?? 0).CompareTo(b.DisplayIndex ?? 0));

        foreach (var g in _x.TestGenerators ?? new List<EpkTestGenerator>()) _gens[g.Id] = g;
        // Grouped by test Id for ItemsOf, which falls back to these rows when Tests.Questions
        // cannot be used.
        foreach (var tq in _x.TestQuestions ?? new List<EpkTestQuestion>())
        {
            if (!_tqByTest.TryGetValue(tq.TestId, out var byTest))
                _tqByTest[tq.TestId] = byTest = new List<EpkTestQuestion>();
            byTest.Add(tq);
        }
    }

    // ============================== Môn ==============================

    /// <summary>
    /// Thứ tự môn theo manifest.subjectIds; lệch thì theo exams.json và báo.
    /// </summary>
    private List<EpkExamSubject> OrderSubjects(List<EpkExamSubject> all)
    {
        // Without a manifest list, the exams.json order is kept as is.
        var manifest = _c.Manifest?.SubjectIds;
        if (manifest == null) return all;

        if (!manifest.ToHashSet().SetEquals(all.Select(s => s.Id)))
            Warn("manifest.subjectIds không khớp danh sách môn trong exams.json — nhập theo exams.json.");

        var rank = new Dictionary<long, int>();
        // Only the first position of a repeated id is used. Subjects missing from the manifest get
        // int.MaxValue and stay in exams.json order at the end; with manifest [7, 3] and subjects
        // [3, 5, 7] the result is [7, 3, 5].
        for (int i = 0; i < manifest.Count; i++) rank.TryAdd(manifest[i], i);
        return all.Select((s, i) => (s, i))
            .OrderBy(p => rank.TryGetValue(p.s.Id, out var r) ? r : int.MaxValue)
            .ThenBy(p => p.i)
            .Select(p => p.s)
            .ToList();
    }

    // ============================ Phòng & ca ============================

    private void BuildRooms(List<EpkSchedule> schedules, List<EpkCandidate> candidates)
    {
        // Only rooms referenced by a kept schedule or candidate are imported; local ids are
        // assigned 1, 2, … in Rooms table order.
        var used = schedules.Select(s => s.RoomId)
            .Concat(candidates.Select(c => c.RoomId ?? 0))
            .Where(id => id > 0).ToHashSet();

        int n = 0;
        foreach (var r in _x.Rooms ?? new List<EpkRoom>())
        {
            if (!used.Contains(r.Id)) continue;
            int local = ++n;
            _roomMap[r.Id] = local;

            var name = FirstNonBlank(r.RoomName, r.RoomCode) ?? $"Phòng {local}";
            // A null or non-positive capacity becomes 50.
            int cap = r.Capacity is > 0 ? r.Capacity.Value : 50;

            // Mật khẩu phòng: nếu mọi lịch thi trong phòng có cùng mật khẩu
            // (đã trim; rỗng = để mở) thì áp vào phòng, lệch nhau thì để trống.
            var passwords = schedules.Where(s => s.RoomId == r.Id)
                .Select(s => s.Password?.Trim() ?? "").Distinct().ToList();
            // With schedule passwords "abc" and " abc " the single trimmed value "abc" is applied;
            // with "abc" and blank there are two distinct values, so the room gets none.
            string? roomPassword = passwords.Count == 1 && passwords[0].Length > 0 ? passwords[0] : null;
            _plan.Rooms.Add(new EpkRoomRow(local, name, cap, roomPassword));
            _plan.SourceIds.Add(new EpkSourceIdRow("room", local, r.Id));
        }
    }

    private void BuildSlots(List<EpkSchedule> schedules, List<EpkCandidate> candidates, IEnumerable<EpkUseTest> useTests)
    {
        // Slots named only in UseTests also count as used, so a test can be tied to a slot that no
        // schedule or candidate mentions.
        var used = schedules.Select(s => s.SlotId ?? 0)
            .Concat(candidates.Select(c => c.SlotId ?? 0))
            .Concat(useTests.Select(u => u.SlotId ?? 0))
            .Where(id => id > 0).ToHashSet();

        int n = 0;
        foreach (var slot in _x.Slots ?? new List<EpkSlot>())
        {
            if (!used.Contains(slot.Id)) continue;
            int local = ++n;
            _slotMap[slot.Id] = local;

            var date = NormalizeDate(slot.SlotDate);
            // Minutes after midnight, clamped to 0–1439; 510 becomes "08:30".
            int minute = Math.Clamp(slot.SlotTime ?? 0, 0, 1439);
            string time = $"{minute / 60:00}:{minute % 60:00}";
            _plan.Slots.Add(new EpkSlotRow(local, FirstNonBlank(slot.SlotName) ?? $"Ca {local}", date, time));
            _plan.SourceIds.Add(new EpkSourceIdRow("slot", local, slot.Id));

            // Combines the normalized date with the minute of day and converts it through
            // LocalToUtc; the value is null when the date could not be read.
            _slotStartUtc[local] = date == null ? null
                : LocalToUtc(DateTime.ParseExact(date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture).AddMinutes(minute));
        }
    }

    private void BuildSchedules(List<EpkSchedule> schedules, Dictionary<long, int> subjectMap)
    {
        int n = 0;
        foreach (var s in schedules)
        {
            // A schedule whose room has no mapping is dropped and counted; that happens when the
            // Rooms table lacks that Id.
            if (!_roomMap.TryGetValue(s.RoomId, out int roomId))
            { Count("Lịch thi trỏ phòng không có trong gói — bỏ", 1); continue; }

            int? slot = null;
            // The slot is optional, but a positive slot Id that has no mapping drops the whole
            // schedule instead of importing it without a slot.
            if (s.SlotId is > 0 and var sid)
            {
                if (!_slotMap.TryGetValue(sid, out int sl))
                { Count("Lịch thi trỏ ca không có trong gói — bỏ", 1); continue; }
                slot = sl;
            }

            // Local schedule ids follow the filtered schedule order.
            int id = ++n;
            _plan.Schedules.Add(new EpkScheduleRow(id, subjectMap[s.ExamSubjectId], roomId, slot, NullIfBlank(s.Password)));
            _plan.SourceIds.Add(new EpkSourceIdRow("schedule", id, s.Id));
        }
    }

    // ============================ Cặp môn-ca ============================

    private void AddSubjectRow(EpkExamSubject es, int local, SubjectTests st,
        List<EpkSchedule> schedules, List<EpkCandidate> candidates)
    {
        var title = FirstNonBlank(es.Title, _x.Subjects?.FirstOrDefault(s => s.Id == es.SubjectId)?.Name) ?? $"Môn {local}";

        // Mode 4 falls back to mode 1 with a warning, and any other value outside 0–3 falls back
        // to 0.
        int mode = es.TimeMode ?? 0;
        if (mode == 4)
        {
            Warn($"Môn '{title}': chế độ giờ 4 (thời lượng cố định từ mốc) chưa có ở máy chủ — dùng 'bắt đầu cố định'.");
            mode = 1;
        }
        else if (mode < 0 || mode > 3)
        {
            Warn($"Môn '{title}': chế độ giờ {mode} không hợp lệ — dùng 'linh hoạt'.");
            mode = 0;
        }

        // A missing value means 1. Values 4 and 5 are folded to 1 and 2 with a warning; anything
        // else outside 0–3 silently becomes 1.
        int viewScore = es.ViewScore ?? 1;
        if (viewScore is 4 or 5)
        {
            Warn($"Môn '{title}': mức xem điểm {viewScore} của DorsaNix quy về {(viewScore == 4 ? 1 : 2)}.");
            viewScore = viewScore == 4 ? 1 : 2;
        }
        else if (viewScore < 0 || viewScore > 3)
        {
            viewScore = 1;
        }

        // Bộ đề khác thời lượng không có ở máy chủ (giờ ở đây là riêng môn) —
        // lấy giờ lớn nhất và báo.
        var durations = st.GeneratorMinutes.Distinct().ToList();
        if (durations.Count > 1)
            Warn($"Môn '{title}': các bộ đề khác thời lượng — lấy lớn nhất ({durations.Max():0.##} phút).");
        int durationSec = durations.Count == 0 ? 0 : (int)Math.Round(durations.Max() * 60);

        if (st.Roots.Count == 0)
            Warn($"Môn '{title}': gói không có đề dùng được — đã tạo môn, cần nhập đề trước khi thi.");

        // Mốc giờ: của môn, không có thì lấy ca sớm nhất của lịch thi và thí
        // sinh của chính môn này.
        var selfSlots = schedules.Where(s => s.ExamSubjectId == es.Id).Select(s => s.SlotId ?? 0)
            .Concat(candidates.Where(c => c.ExamSubjectId == es.Id).Select(c => c.SlotId ?? 0))
            .Where(_slotMap.ContainsKey).Select(id => _slotStartUtc[_slotMap[id]])
            .Where(d => d != null).ToList();

        // An explicit StartTime wins; otherwise the earliest slot start is used, and an empty list
        // yields null.
        DateTime? startUtc = ToUtc(es.StartTime)
            ?? selfSlots.OrderBy(d => d).FirstOrDefault();
        var finishUtc = ToUtc(es.FinishTime);
        // LateTime của DorsaNix (phút kể từ bắt đầu) → mốc vào muộn.
        DateTime? lateUtc = es.LateTime is > 0 && startUtc != null
            ? startUtc.Value.AddMinutes(es.LateTime.Value) : null;

        // Only rounding rules 1 and 2 are carried over; every other value becomes 0. RoundDigit
        // defaults to 2 and is clamped to 0–6 in the row below.
        int graceRule = es.RoundRule is 1 or 2 ? es.RoundRule!.Value : 0;

        _plan.Subjects.Add(new EpkSubjectRow(local, title, mode, durationSec,
            Iso(startUtc), Iso(finishUtc), Iso(lateUtc),
            es.MaxScore ?? 0, es.PassScore ?? 0, graceRule, Math.Clamp(es.RoundDigit ?? 2, 0, 6), viewScore));
        _plan.SourceIds.Add(new EpkSourceIdRow("subject", local, es.Id));
    }

    private SubjectTests BuildSubjectTests(int subjectId, EpkExamSubject es,
        List<EpkTestUsage> usages, Dictionary<EpkTestUsage, List<EpkUseTest>> useTests)
    {
        var st = new SubjectTests();
        var tests = _x.Tests ?? new List<EpkTest>();

        // Each generator is processed once per subject, even when several usages name it.
        foreach (long genId in usages.Select(u => u.TestGeneratorId).Distinct())
        {
            if (!_gens.TryGetValue(genId, out var gen))
            { Count("Môn dùng bộ đề không có trong gói — bỏ", 1); continue; }

            var parts = PartsOf(gen);

            int rootsBefore = st.Roots.Count;
            // Roots are the generator's tests with no parent (null or 0), taken in Tests table
            // order.
            foreach (var t in tests.Where(t => t.ParentId is null or 0 && t.TestGeneratorId == gen.Id))
            {
                var root = Usable(t) ? BuildRootTest(subjectId, st, gen, parts, t) : null;
                if (root == null)
                {
                    // Children of a dropped root go with it, so UseTests that point at them are
                    // counted as "dropped" rather than "not in package".
                    _droppedTests.Add(t.Id);
                    foreach (var c in tests.Where(c => c.ParentId == t.Id)) _droppedTests.Add(c.Id);
                    continue;
                }
                foreach (var t2 in tests.Where(c => c.ParentId == t.Id))
                    if (Usable(t2)) BuildVariant(subjectId, st, gen, parts, root, t2);
                    else _droppedTests.Add(t2.Id);
            }
            // Duration is recorded only when this generator added a root, so generators that
            // yielded nothing do not affect the subject's duration.
            if (st.Roots.Count > rootsBefore)
                st.GeneratorMinutes.Add(gen.Duration ?? 0);
        }

        // Ca của từng mã đề (UseTests).
        foreach (var u in usages)
            foreach (var ut in useTests[u])
            {
                // An unknown test and a dropped test are counted under separate messages; a usage
                // with no positive slot is then skipped without a count.
                if (!st.LocalByPackage.TryGetValue(ut.Id, out int localTest))
                { Count(_droppedTests.Contains(ut.Id) ? "UseTests trỏ mã đề đã bỏ ở trên — bỏ qua" : "UseTests trỏ đề không có trong gói — bỏ", 1); continue; }
                if (ut.SlotId is not > 0) continue;
                if (!_slotMap.TryGetValue(ut.SlotId.Value, out int slot))
                { Count("UseTests trỏ ca không có trong gói — bỏ", 1); continue; }
                // Ca chỉ định đề gốc kéo theo họ của nó.
                int rootLocal = st.RootOf[localTest];
                _testSlots.Add((rootLocal, slot));
                foreach (int va in st.Family[rootLocal])
                    // Mã đề lệch tập câu đã nhập thành đề gốc riêng nhưng vẫn
                    // trong họ — nó cũng chạy ở ca này.
                    if (st.RootOf[va] == va) _testSlots.Add((va, slot));
            }

        return st;
    }

    /// <summary>
    /// Đề dùng được không: bỏ đề xoá mềm và đề tệp cố định (FixedContent) —
    /// máy chủ không có người chấm dạng này.
    /// </summary>
    private bool Usable(EpkTest t)
    {
        // Soft-deleted tests are skipped silently; only fixed-content tests produce a warning.
        string name = Label(t);
        if (t.Deleted == true)
            return false;
        if (IsFixedContent(t.FixedContent))
        { Warn($"Bỏ mã đề '{name}': đề tệp cố định (FixedContent) máy chủ không hỗ trợ."); return false; }
        return true;
    }

    /// <summary>
    /// Fixed content means a non-blank string or JSON true; false, numbers, null and an absent
    /// value all count as not fixed.
    /// </summary>
    private static bool IsFixedContent(JsonElement? e) => e is { } v &&
        (v.ValueKind == JsonValueKind.String ? !string.IsNullOrWhiteSpace(v.GetString())
        : v.ValueKind == JsonValueKind.True);

    /// <summary>Mã đề gốc của một bộ đề; null nếu không còn câu nào dùng được.</summary>
    private RootInfo? BuildRootTest(int subjectId, SubjectTests st, EpkTestGenerator gen, List<EpkTestPart> parts, EpkTest t)
    {
        var items = ItemsOf(t);
        var nodes = BuildNodes(items, Label(t));
        if (nodes.Count == 0)
        { Warn($"Bỏ mã đề '{Label(t)}': không còn câu nào dùng được."); return null; }

        // Done before Rewrite and Emit, so the answer order written to the plan is the one that
        // was reordered.
        foreach (var q in nodes) UseKeyOrderForArrange(q);

        // _tid is shared by all subjects, so test ids are unique across the whole plan.
        int tid = ++_tid;
        // n is the root's 1-based position within this subject, taken before the root is added to
        // st.Roots; it gives the default name "Đề n" and the code "DE01", "DE02", ….
        int n = st.Roots.Count + 1;
        var root = new RootInfo
        {
            Id = tid,
            Name = FirstNonBlank(t.Code) ?? $"Đề {n}",
            Media = new ScopeMedia(TestAssetScope.ScopeOfTest(tid)),
        };

        Rewrite(nodes, root.Media);
        // Collects every package question Id in the tree, children included; BuildVariant compares
        // its own set with this one.
        foreach (var q in nodes) CollectIds(q, root.PackageIds);

        // The generated code does not come from the package code, which goes into Name instead;
        // UniqueCode resolves any clash.
        string code = UniqueCode(st, $"DE{n:00}");
        var (timeType, partTimes, fullSec) = Timing(gen, parts, items);

        _plan.Tests.Add(new EpkTestRow(tid, subjectId, code, root.Name, null, root.Media.Scope, timeType, partTimes, fullSec));
        _plan.SourceIds.Add(new EpkSourceIdRow("test", tid, t.Id));

        // Every root gets its own copy of the generator's parts, indexed by position, with the
        // part Id as text so it matches the group value set in BuildTop.
        for (int i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            _plan.Parts.Add(new EpkPartRow(tid, i,
                p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                RewriteHtml(PartHeading(p.Name, t.Code), root.Media), PartScore(p), p.Duration ?? 0,
                p.QuestionType ?? 0, p.LayoutCols ?? 0, p.Fixed == true ? 1 : 0));
        }

        // Roots have no source maps, so the questions and answers they emit carry no source id.
        for (int i = 0; i < nodes.Count; i++)
        {
            var qid = Emit(nodes[i], null, nodes[i].Group, null, null, root.QuestionMap, root.AnswerMap);
            _plan.TestQuestions.Add(new EpkTestQuestionRow(tid, qid, i));
        }

        // Registered only after emitting, so a root that failed to build leaves no trace in the
        // subject's lookups.
        st.Roots.Add(tid);
        st.Family[tid] = new List<int>();
        st.LocalByPackage[t.Id] = tid;
        st.RootOf[tid] = tid;
        return root;
    }

    private void BuildVariant(int subjectId, SubjectTests st, EpkTestGenerator gen,
        List<EpkTestPart> parts, RootInfo root, EpkTest t)
    {
        var nodes = BuildNodes(ItemsOf(t), Label(t));
        if (nodes.Count == 0)
        {
            Warn($"Bỏ mã đề '{Label(t)}': không còn câu nào dùng được.");
            _droppedTests.Add(t.Id);
            return;
        }

        var ids = new HashSet<long>();
        foreach (var q in nodes) CollectIds(q, ids);
        // A variant whose question set differs from its root's becomes a separate root, but stays
        // in the root's family so that UseTests aimed at the root also put it in the same slots.
        if (!ids.SetEquals(root.PackageIds))
        {
            Warn($"Mã đề '{Label(t)}' khác tập câu với đề gốc '{root.Name}' — nhập thành đề gốc riêng.");
            var own = BuildRootTest(subjectId, st, gen, parts, t);
            if (own != null) { st.Family[root.Id].Add(own.Id); st.Roots.Remove(own.Id); st.Roots.Add(own.Id); }
            // Không nhập được thì mã đề bỏ — ca trỏ vào nó được đếm riêng.
            else _droppedTests.Add(t.Id);
            return;
        }

        foreach (var q in nodes) UseKeyOrderForArrange(q);

        int tid = ++_tid;
        // Sharing the root's ScopeMedia means an entry the root has already copied maps to the
        // same file and is not copied again.
        Rewrite(nodes, root.Media); // trùng tập câu ⇒ dùng lại media của gốc
        string code = UniqueCode(st, FirstNonBlank(t.Code) ?? $"M{tid}");

        // A variant row carries the root as its parent and has no media scope and no timing of its
        // own.
        _plan.Tests.Add(new EpkTestRow(tid, subjectId, code, code, root.Id, null, 0, null, 0));
        _plan.SourceIds.Add(new EpkSourceIdRow("test", tid, t.Id));

        // Map riêng: Id câu/đáp án trong file mã đề lệch file đề gốc.
        var qMap = new Dictionary<long, int>();
        var aMap = new Dictionary<long, int>();
        for (int i = 0; i < nodes.Count; i++)
        {
            int qid = Emit(nodes[i], null, nodes[i].Group, root.QuestionMap, root.AnswerMap, qMap, aMap);
            _plan.TestQuestions.Add(new EpkTestQuestionRow(tid, qid, i));
        }

        st.Family[root.Id].Add(tid);
        st.LocalByPackage[t.Id] = tid;
        st.RootOf[tid] = root.Id;
    }

    /// <summary>Mã đề trùng mã nội bộ thì thêm đuôi _n (khoá (Code, SubjectId) unique).</summary>
    private static string UniqueCode(SubjectTests st, string wanted)
    {
        // Comparison ignores case, per subject: if "DE01" is already taken, the next request gets
        // "DE01_2", then "DE01_3".
        var c = wanted.Trim();
        if (st.UsedCodes.Add(c)) return c;
        for (int n = 2; ; n++)
            if (st.UsedCodes.Add($"{c}_{n}")) return $"{c}_{n}";
    }

    private List<EpkTestItem> ItemsOf(EpkTest t)
    {
        // A non-empty, readable Tests.Questions list wins. An unreadable one warns; an empty one
        // falls back silently.
        if (!string.IsNullOrWhiteSpace(t.Questions))
        {
            try
            {
                var items = JsonSerializer.Deserialize<List<EpkTestItem>>(t.Questions, EpkReader.JsonOpts);
                if (items is { Count: > 0 }) return items; // Questions đã sắp xếp
            }
            catch (JsonException) { Warn($"Mã đề '{Label(t)}': không đọc được Tests.Questions — dùng TestQuestions."); }
        }

        // The fallback keeps TestQuestions rows with equal DisplayIndex in package order and
        // carries no Childs or answer order, so children come from the bank and answers use their
        // default order.
        return !_tqByTest.TryGetValue(t.Id, out var tq) ? new List<EpkTestItem>()
            : tq.OrderBy(x => x.DisplayIndex ?? 0)
                .Select(x => new EpkTestItem { Id = x.QuestionId, PartId = x.PartId })
                .ToList();
    }

    private List<EpkTestPart> PartsOf(EpkTestGenerator gen)
    {
        if (_partsByGen.TryGetValue(gen.Id, out var cached)) return cached;

        var raw = new List<EpkTestPart>();
        if (!string.IsNullOrWhiteSpace(gen.TestParts))
        {
            try { raw = JsonSerializer.Deserialize<List<EpkTestPart>>(gen.TestParts, EpkReader.JsonOpts) ?? new(); }
            catch (JsonException) { Warn($"Bộ đề '{gen.Name}': không đọc được TestParts — đề không có phần."); }
        }
        // Parts are sorted by DisplayIndex, with ties kept in their original order.
        raw = raw.Select((p, i) => (p, i)).OrderBy(x => x.p.DisplayIndex ?? 0).ThenBy(x => x.i).Select(x => x.p).ToList();

        _partsByGen[gen.Id] = raw;

        if (gen.IsPartScore == true)
            Warn($"Bộ đề '{gen.Name}': IsPartScore của DorsaNix chưa rõ nghĩa — bỏ qua.");
        if (raw.Any(p => HasCellWeight(p.Details)))
            Warn($"Bộ đề '{gen.Name}': hệ số riêng từng ô ma trận (TestParts.Details) không mang sang — chấm theo hệ số phần.");

        return raw;
    }

    /// <summary>Có hệ số khác 1 trong ma trận phần không (Details[*].weight).</summary>
    private static bool HasCellWeight(JsonElement? details)
    {
        // Details may be inline JSON or a string that holds JSON; it must be an array of objects.
        // Any "weight" property, matched without regard to case, that reads as a number more than
        // 1e-9 away from 1 returns true, and parse errors return false.
        if (details is not JsonElement d) return false;
        try
        {
            var doc = d.ValueKind == JsonValueKind.String
                ? (string.IsNullOrWhiteSpace(d.GetString()) ? null : JsonDocument.Parse(d.GetString()!))
                : JsonDocument.Parse(d.GetRawText());
            using (doc)
            {
                if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Array) return false;
                foreach (var cell in doc.RootElement.EnumerateArray())
                    if (cell.ValueKind == JsonValueKind.Object)
                        foreach (var pr in cell.EnumerateObject())
                            if (pr.Name.Equals("weight", StringComparison.OrdinalIgnoreCase)
                                && TryNumber(pr.Value, out double w) && Math.Abs(w - 1) > 1e-9)
                                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Accepts a JSON number, or a string that parses as an invariant-culture float; anything else
    /// yields false with d = 0.
    /// </summary>
    private static bool TryNumber(JsonElement v, out double d)
    {
        d = 0;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetDouble(out d);
        return v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// Gói nguồn examqr: chỗ giữ mã đề ({testCode}, {mã đề}, …) trong tiêu đề
    /// phần được thay bằng mã đề. Nguồn khác giữ nguyên.
    /// </summary>
    private string PartHeading(string html, string testCode)
    {
        // Applies only when the manifest source equals the one value checked here; the test code
        // is HTML-encoded so it cannot add markup, and a null code becomes empty.
        if (string.IsNullOrEmpty(html) || !string.Equals(_c.Manifest?.Source, "examqr", StringComparison.OrdinalIgnoreCase)) return html;
        string code = System.Net.WebUtility.HtmlEncode(testCode ?? "");
        return CodePlaceholder.Replace(html, _ => code);
    }

    /// <summary>
    /// Order of preference: a non-blank string score (trimmed), then a numeric score in its raw
    /// JSON text, then Weight, else null.
    /// </summary>
    private static string? PartScore(EpkTestPart p)
    {
        if (p.Score is { } s && s.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(s.GetString()))
            return s.GetString()!.Trim();
        if (p.Score is { ValueKind: JsonValueKind.Number } n) return n.GetRawText();
        return p.Weight?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first-warning flag is claimed at the top, so later roots of the same generator get the
    /// same result without repeating warnings.
    /// </summary>
    private (int TimeType, string? PartTimes, int FullSec) Timing(EpkTestGenerator gen, List<EpkTestPart> parts, List<EpkTestItem> items)
    {
        bool first = _genWarned.Add(gen.Id);
        switch (gen.TimeType ?? 0)
        {
            case 1: // giờ từng phần
                // Seconds per part, joined in part order; part durations of 10 and 15.5 minutes
                // give "600,930".
                return (1, string.Join(",", parts.Select(p => ((int)Math.Round((p.Duration ?? 0) * 60))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture))), 0);
            case 2:
            case 3: // giờ từng câu
                if (first && gen.TimeType == 3)
                    Warn($"Bộ đề '{gen.Name}': 'tối đa mỗi câu' quy về 'theo câu'.");
                // Both per-question modes become mode 2 with a single value, the largest rounded
                // item duration; durations of 30, 45 and 45 give 45, and no items give 0.
                var secs = items.Select(i => (int)Math.Round(i.Duration ?? 0)).Distinct().ToList();
                if (first && secs.Count > 1)
                    Warn($"Bộ đề '{gen.Name}': giờ từng câu khác nhau — lấy lớn nhất ({secs.Max()} giây) cho mọi câu.");
                return (2, null, secs.Count == 0 ? 0 : secs.Max());
            case 4:
                if (first)
                    Warn($"Bộ đề '{gen.Name}': tính giờ 'theo phần lớn' chưa có ở máy chủ — tính giờ toàn bài.");
                // Mode 4 and any unknown mode fall back to whole-test timing with no part or
                // per-question values.
                return (0, null, 0);
            default:
                return (0, null, 0);
        }
    }

    // =============================== Câu ===============================

    private List<QNode> BuildNodes(List<EpkTestItem> items, string testLabel)
    {
        var result = new List<QNode>();
        var seen = new HashSet<long>();
        foreach (var item in items)
        {
            // A question repeated in one test keeps its first occurrence; later copies are dropped
            // with a warning.
            if (!seen.Add(item.Id))
            { Warn($"Mã đề '{testLabel}': câu lặp lại trong đề — bỏ lần sau."); continue; }
            var n = BuildTop(item, testLabel);
            if (n != null) result.Add(n);
        }
        return result;
    }

    private QNode? BuildTop(EpkTestItem item, string testLabel)
    {
        if (!_questions.TryGetValue(item.Id, out var q))
        { Count("Mục đề trỏ câu không có trong gói — bỏ", 1); return null; }

        var kids = KidItems(item, q);
        bool isGroup = q.QuestionType == QuestionGroupType;
        // A group, or a question declaring children, with nothing to grade is dropped, so empty
        // containers never reach the plan.
        if (kids.Count == 0 && (isGroup || q.ChildCount > 0))
        { Warn($"Bỏ câu '{Label(q)}' (mã đề '{testLabel}'): {(isGroup ? "nhóm câu" : "câu")} không có câu con nào để chấm."); return null; }

        // The part Id as invariant text; it must match the part id text written by BuildRootTest,
        // and a missing or non-positive PartId gives null.
        string? group = item.PartId is > 0 and var pid ? pid.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

        // Nhóm câu là loại 6 ở máy chủ.
        var node = MakeNode(q, isGroup ? 6 : null, group, item.Answers);
        // With children, only group questions become type 6; a non-group parent keeps its own
        // type.
        if (kids.Count == 0) return node;

        foreach (var kid in kids)
        {
            if (!_questions.TryGetValue(kid.Id, out var kq)) { Count("Mục đề trỏ câu không có trong gói — bỏ", 1); continue; }
            var sub = KidItems(kid, kq);

            // The server supports only one level of nesting: a nested group's intro HTML is
            // appended to the parent and its leaves are flattened into the parent.
            if (kq.QuestionType == QuestionGroupType)
            {
                if (sub.Count == 0)
                { Warn($"Bỏ nhóm câu '{Label(kq)}' trong '{Label(q)}': không có câu con nào để chấm."); continue; }
                // Đoạn dẫn của nhóm con gộp vào cha (máy chủ có một tầng nhóm).
                if (!string.IsNullOrWhiteSpace(kq.HtmlContent)) node.Html += kq.HtmlContent;
                foreach (var leaf in sub)
                {
                    if (!_questions.TryGetValue(leaf.Id, out var lq)) { Count("Mục đề trỏ câu không có trong gói — bỏ", 1); continue; }
                    AddLeaf(node, q, lq, leaf);
                }
            }
            else if (sub.Count > 0)
                Warn($"Bỏ câu '{Label(kq)}' trong '{Label(q)}': câu con nhiều cấp máy chủ chưa hỗ trợ.");
            else
                AddLeaf(node, q, kq, kid);
        }

        // Drops the parent when every child was filtered out, even if it had declared some.
        if (node.Children.Count == 0)
        { Warn($"Bỏ câu '{Label(q)}' (mã đề '{testLabel}'): không còn câu con nào để chấm."); return null; }

        return node;
    }

    private bool AddLeaf(QNode node, EpkQuestion parent, EpkQuestion leaf, EpkTestItem item)
    {
        // The boolean result is not used by callers; a false return only means the leaf was
        // skipped with a warning.
        if (KidItems(item, leaf).Count > 0)
        { Warn($"Bỏ câu '{Label(leaf)}' trong '{Label(parent)}': câu con nhiều cấp máy chủ chưa hỗ trợ."); return false; }
        if (leaf.QuestionType == QuestionGroupType || leaf.ChildCount > 0)
        { Warn($"Bỏ câu '{Label(leaf)}' trong '{Label(parent)}': không có câu con nào để chấm."); return false; }

        // The child inherits the parent's part group rather than its own item's PartId.
        node.Children.Add(MakeNode(leaf, null, node.Group, item.Answers));
        return true;
    }

    /// <summary>Câu con của item: tự lựa chọn trong Tests.Questions, không có mới lấy các con của kho.</summary>
    private List<EpkTestItem> KidItems(EpkTestItem item, EpkQuestion q)
    {
        // Children listed in the test item win, with their own selection and order; otherwise the
        // bank's live children are used, already sorted.
        if (item.Childs is { Count: > 0 } childs) return childs;
        return _kidsByParent.TryGetValue(q.Id, out var kids)
            ? kids.Select(k => new EpkTestItem { Id = k.Id }).ToList()
            : new List<EpkTestItem>();
    }

    private QNode MakeNode(EpkQuestion q, int? typeOverride, string? group, List<long>? answerOrder)
    {
        int type = typeOverride ?? q.QuestionType ?? -1;
        // Group questions pass the override 6, so package type 9 never reaches this check; any
        // type outside 0–8 becomes 4 with a warning.
        if (type is < 0 or > 8)
        { Warn($"Câu '{Label(q)}' có loại {type} không hợp lệ — đưa về tự luận."); type = 4; }

        bool mixable = q.Mixable ?? true;
        return new QNode
        {
            PackageId = q.Id,
            Type = type,
            Html = q.HtmlContent,
            Score = q.Score ?? 0,
            Allowed = q.AllowedChoices ?? 0,
            Code = NullIfBlank(q.Code),
            Note = NullIfBlank(q.Note),
            DisplayType = q.DisplayType ?? 0,
            ChildCols = q.ChildCols ?? 0,
            Mixable = mixable,
            // Chỉ nhóm câu (loại 6) trộn câu con, theo Mixable.
            MixChildren = type == 6 && mixable,
            Group = group,
            Answers = OrderAnswers(q, answerOrder),
        };
    }

    /// <summary>
    /// Đáp án theo thứ tự của mã đề (đã trộn lúc tạo đề); còn lại theo
    /// DisplayIndex/Id, bỏ đáp án xoá mềm.
    /// </summary>
    private List<ANode> OrderAnswers(EpkQuestion q, List<long>? order)
    {
        // With order [12, 10] and own answers [10, 11, 12], the result is 12, 10, 11, where 11 is
        // kept only if it is not deleted. Ids in the order that belong to another question or are
        // unknown are ignored, and repeated ids are taken once.
        var own = _answersByQ.TryGetValue(q.Id, out var l) ? l : new List<EpkAnswer>();

        var picked = new List<EpkAnswer>();
        var pickedIds = new HashSet<long>();
        if (order != null)
        {
            foreach (long aid in order)
                if (_answers.TryGetValue(aid, out var a) && a.QuestionId == q.Id && pickedIds.Add(aid))
                    picked.Add(a);
        }
        foreach (var a in own)
            if (!pickedIds.Contains(a.Id) && a.Deleted != true) picked.Add(a);

        return picked.Select(a => new ANode
        {
            PackageId = a.Id,
            Html = a.HtmlContent,
            IsCorrected = a.IsCorrected ?? false,
            IsFixed = a.IsFixed ?? false,
            Score = a.Score ?? 0,
            Note = NullIfBlank(a.Note),
            FillOptions = FillOptionsText(a.FillOptions),
        }).ToList();
    }

    private static string? FillOptionsText(JsonElement? fo)
    {
        // An object is kept as its raw JSON text and a non-blank string as it is; anything else
        // becomes null.
        if (fo is not JsonElement e) return null;
        return e.ValueKind == JsonValueKind.Object ? e.GetRawText()
            : e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()) ? e.GetString() : null;
    }

    /// <summary>
    /// For type 2 questions with display type 7 and more than one answer, the test's answer order
    /// is replaced by bank DisplayIndex and then Id; the walk recurses into children.
    /// </summary>
    private void UseKeyOrderForArrange(QNode n)
    {
        if (n.Type == 2 && n.DisplayType == 7 && n.Answers.Count > 1)
            n.Answers = n.Answers.OrderBy(a => _answers.TryGetValue(a.PackageId, out var e) ? e.DisplayIndex ?? 0 : 0)
                .ThenBy(a => a.PackageId).ToList();
        foreach (var c in n.Children) UseKeyOrderForArrange(c);
    }

    private static void CollectIds(QNode n, HashSet<long> into)
    {
        into.Add(n.PackageId);
        foreach (var c in n.Children) CollectIds(c, into);
    }

    /// <summary>
    /// Writes depth-first: the question, then its answers, then its children, all numbered from
    /// shared counters so ids are unique plan-wide.
    /// </summary>
    private int Emit(QNode n, int? parentId, string? group,
        Dictionary<long, int>? srcQ, Dictionary<long, int>? srcA,
        Dictionary<long, int> outQ, Dictionary<long, int> outA)
    {
        int id = ++_qid;
        // The source id is set only when a source map is given and contains this package Id, which
        // happens for variants.
        int? src = srcQ is not null && srcQ.TryGetValue(n.PackageId, out int s) ? s : null;
        _plan.Questions.Add(new EpkQuestionRow(id, n.Type, n.Html, n.Score, n.Allowed,
            parentId, n.Code, n.DisplayType, n.ChildCols, group, n.Note, n.Children.Count, n.MixChildren ? 1 : 0, n.Mixable ? 1 : 0, src));
        _plan.SourceIds.Add(new EpkSourceIdRow("question", id, n.PackageId));
        outQ[n.PackageId] = id;

        for (int i = 0; i < n.Answers.Count; i++)
        {
            var a = n.Answers[i];
            int aid = ++_aid;
            int? asrc = srcA is not null && srcA.TryGetValue(a.PackageId, out int os) ? os : null;
            // An answer's index is its position after ordering, and its HTML goes through
            // AnswerHtml.RemoveBackgrounds before storage.
            _plan.Answers.Add(new EpkAnswerRow(aid, id, ZalbeTra.Shared.Exam.AnswerHtml.RemoveBackgrounds(a.Html),
                i, a.IsCorrected ? 1 : 0, a.IsFixed ? 1 : 0, a.Score, a.Note, a.FillOptions, asrc));
            _plan.SourceIds.Add(new EpkSourceIdRow("answer", aid, a.PackageId));
            outA[a.PackageId] = aid;
        }

        // Children receive this question's id as their parent and the top-level group, whatever
        // their own node holds.
        foreach (var c in n.Children) Emit(c, id, group, srcQ, srcA, outQ, outA);
        return id;
    }

    // ============================= Media =============================

    private void Rewrite(List<QNode> nodes, ScopeMedia media)
    {
        // Rewrites question text, question notes, answer text and answer notes at every depth, all
        // into the same scope.
        void Walk(QNode n)
        {
            n.Html = RewriteHtml(n.Html, media);
            n.Note = RewriteHtml(n.Note, media);
            foreach (var a in n.Answers)
            {
                a.Html = RewriteHtml(a.Html, media);
                // Ghi chú đáp án vẫn có thể nhúng media.
                a.Note = RewriteHtml(a.Note, media);
            }
            foreach (var c in n.Children) Walk(c);
        }
        foreach (var n in nodes) Walk(n);
    }

    private string? RewriteHtml(string? html, ScopeMedia media)
    {
        if (string.IsNullOrEmpty(html)) return html;
        return MediaRef.Replace(html, m =>
        {
            // The attribute value is HTML-decoded first, so an "&amp;" in the markup is read as
            // "&" when the path is resolved.
            string val = System.Net.WebUtility.HtmlDecode(m.Groups["val"].Value).Trim();
            // Empty values, anchors, data:, javascript: and mailto: links, and "assets/" paths are
            // returned unchanged.
            if (val.Length == 0 || val.StartsWith("#") ||
                val.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                val.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                val.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
                val.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
                return m.Value; // đường dẫn tương đối của máy chủ giữ nguyên

            // Absolute and protocol-relative URLs are left in place; only src references are
            // counted, because href links do not need to render.
            if (val.Contains("://") || val.StartsWith("//"))
            {
                if (m.Groups["pre"].Value.TrimStart().StartsWith("src", StringComparison.OrdinalIgnoreCase))
                    Count("Media là URL ngoài — giữ nguyên, máy thi cần Internet để hiện", 1);
                return m.Value;
            }

            var entry = FindEntry(val, out string display);
            // Missing media keep their original reference, and only the display name is recorded
            // for the summary.
            if (entry == null) { _missingMedia.Add(display); return m.Value; }

            // Each zip entry is copied once per scope; MediaFileName.SafeUnique picks a file name
            // not yet in media.Used, and the copy target is scope/file.
            if (!media.ByEntry.TryGetValue(entry, out string? file))
            {
                file = MediaFileName.SafeUnique(Path.GetFileName(entry), media.Used);
                media.ByEntry[entry] = file;
                _media.Add(new EpkMediaCopy(entry, media.Scope + "/" + file));
            }

            string q = m.Groups["q"].Value;
            // Keeps the attribute prefix and the original quote character, and points the value at
            // the scope's public prefix.
            return $"{m.Groups["pre"].Value}{q}{TestAssetScope.PrefixOf(media.Scope)}/{file}{q}";
        });
    }

    /// <summary>
    /// Tìm mục zip cho một đường dẫn media: trước hết files/&lt;đường dẫn&gt;,
    /// không có thì attachments/ theo tên tệp.
    /// </summary>
    private string? FindEntry(string value, out string display)
    {
        // "/img/a%20b.png?v=2" becomes "img/a b.png": the query or fragment is cut, percent
        // escapes are decoded (a malformed escape leaves the text as it was), backslashes become
        // '/', and leading slashes are trimmed.
        string path = value;
        int cut = path.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) path = path[..cut];
        try { path = Uri.UnescapeDataString(path); }
        catch (UriFormatException) { }
        path = path.Replace('\\', '/').TrimStart('/');
        display = Path.GetFileName(path); if (display.Length == 0) display = path;

        // Empty paths and any whole ".." segment find nothing.
        if (path.Length == 0 || path.Split('/').Any(seg => seg == "..")) return null;

        // Looks for an exact path under files/ first, then an attachment with the same bare file
        // name.
        if (_fileEntries.TryGetValue(path, out var hit)) return hit;
        if (_attachmentEntries.TryGetValue(Path.GetFileName(path), out var any)) return any;
        return null;
    }

    // ===================== Thí sinh & tài khoản =====================

    private void BuildCandidates(List<EpkCandidate> candidates,
        Dictionary<long, (int Sub, SubjectTests Tests)> subjects)
    {
        var studentsById = new Dictionary<long, EpkStudent>();
        foreach (var s in _x.Students ?? new List<EpkStudent>()) studentsById[s.Id] = s;

        var userByOwner = new Dictionary<long, EpkUser>();
        var userById = new Dictionary<long, EpkUser>();
        foreach (var u in _x.Users ?? new())
        {
            // Only users with a positive OwnerId and a null or 0 RoleType are matched by owner,
            // the first one winning; every user is also indexed by UserId.
            if (u.OwnerId is > 0 && (u.RoleType ?? 0) == 0) userByOwner.TryAdd(u.OwnerId.Value, u);
            userById.TryAdd(u.UserId, u);
        }

        // Thí sinh rỗng, trùng, trỏ sai bản ghi → bỏ và đếm (spec 4.6).
        var list = new List<EpkCandidate>();
        var seen = new HashSet<(long, long)>();
        foreach (var c in candidates)
        {
            if (!studentsById.TryGetValue(c.StudentId, out var st))
            { Count("Thí sinh trỏ học sinh không có trong gói — bỏ", 1); continue; }
            if (string.IsNullOrWhiteSpace(st.Code))
            { Count("Học sinh không có mã đăng nhập (Students.Code) — bỏ", 1); continue; }
            if (!seen.Add((c.ExamSubjectId, c.StudentId)))
            { Count("Thí sinh trùng (cùng môn, cùng học sinh) — giữ dòng đầu", 1); continue; }
            list.Add(c);
        }

        var studentId = new Dictionary<long, int>(); // Students.Id → student_id bản nhập
        int pwPlain = 0, pwBad = 0, pwNone = 0;
        // Students are numbered in Students table order, and only those with at least one kept
        // candidate are included.
        foreach (var st in _x.Students ?? new List<EpkStudent>())
        {
            if (!list.Any(c => c.StudentId == st.Id)) continue;
            int id = studentId.Count + 1;
            studentId[st.Id] = id;

            // Mật khẩu lấy từ tài khoản Users của học sinh: theo OwnerId,
            // không có thì theo Students.UserId. Gói chỉ mang mật khẩu băm.
            EpkUser? acct = userByOwner.TryGetValue(st.Id, out var ou) ? ou
                : st.UserId is > 0 && userById.TryGetValue(st.UserId.Value, out var uu) ? uu : null;
            string? pw = NullIfBlank(acct?.Password);
            // A hash that StudentPasswords accepts is kept. Other hash shapes, including 32-hex
            // MD5, are cleared and counted, and a missing password is counted separately.
            if (pw != null && StudentPasswords.IsValidHash(pw)) pwPlain++;
            else if (pw != null && IsHashedPassword(pw)) { pwBad++; pw = null; }   // MD5 cũ hay hỏng
            else if (pw == null) pwNone++;

            _plan.Students.Add(new EpkStudentRow(id, st.Code.Trim(),
                FirstNonBlank(st.FullName) ?? st.Code.Trim(), pw,
                NormalizeBirthday(st.DateOfBirth), st.Gender switch { 1 => "Nam", 2 => "Nữ", _ => null }));
            _plan.SourceIds.Add(new EpkSourceIdRow("student", id, st.Id));
        }

        if (pwPlain > 0)
            Warn($"{pwPlain} thí sinh đăng nhập bằng mật khẩu thi online (gói chỉ mang mã băm): " +
                "thẻ dự thi không in được mật khẩu này; " +
                "muốn in thì đặt mật khẩu mới ở 'Mật khẩu thí sinh'.");
        if (pwBad > 0)
            Warn($"{pwBad} thí sinh có mật khẩu băm kiểu cũ (MD5) hoặc hỏng trong gói — không dùng được; " +
                "đặt mật khẩu ở 'Mật khẩu thí sinh'.");
        if (pwNone > 0)
            Warn($"{pwNone} thí sinh chưa có mật khẩu đăng nhập — đặt mật khẩu ở 'Mật khẩu thí sinh'.");
        // Per-candidate passwords are only counted for the warning; no row carries them.
        int privatePw = list.Count(c => !string.IsNullOrWhiteSpace(c.Password));
        if (privatePw > 0)
            Warn($"{privatePw} thí sinh có mật khẩu vào thi riêng (Candidates.Password) — máy chủ không có, bỏ qua.");

        // Phòng/ca và Id đề của bản nhập, theo từng thí sinh.
        var resolved = new List<(EpkCandidate C, int Subject, int? Room, int? Slot, int Test)>();
        int droppedRoom = 0, droppedSlot = 0, droppedTestRef = 0;
        foreach (var c in list)
        {
            var (sub, tests) = subjects[c.ExamSubjectId];
            int? room = null, slot = null;

            // A room or slot without a mapping is left empty and counted, and the candidate is
            // still imported.
            if (c.RoomId is > 0 and var rid)
            {
                if (_roomMap.TryGetValue(rid, out int r)) room = r; else droppedRoom++;
            }
            if (c.SlotId is > 0 and var cid)
            {
                if (_slotMap.TryGetValue(cid, out int sl)) slot = sl; else droppedSlot++;
            }

            int test = 0;
            // A test Id that is not among this subject's imported tests leaves 0 here, and the
            // dealing step below then assigns a test.
            if (c.TestId is > 0 and var tid)
            {
                if (tests.LocalByPackage.TryGetValue(tid, out int lt)) test = lt; else droppedTestRef++;
            }

            resolved.Add((c, sub, room, slot, test));
        }
        if (droppedRoom > 0) Count("Thí sinh trỏ phòng không có trong gói — để trống phòng", droppedRoom);
        if (droppedSlot > 0) Count("Thí sinh trỏ ca không có trong gói — để trống ca", droppedSlot);
        if (droppedTestRef > 0) Count("Thí sinh trỏ đề không thuộc môn — chia đề tự động", droppedTestRef);

        // Chia đề: thí sinh chưa có đề được vòng quanh danh sách đề của ca
        // mình (theo phòng, số báo danh); ca không có đề nào thì vòng theo
        // mọi đề của môn.
        var tids = resolved.Select(r => r.Test).ToArray();
        foreach (var grp in resolved.Select((r, i) => (r, i))
            .Where(x => x.r.Test == 0)
            .OrderBy(x => x.r.Room ?? int.MaxValue).ThenBy(x => x.r.C.RoomNumber ?? 0).ThenBy(x => x.i)
            .GroupBy(x => (x.r.Subject, x.r.Slot)))
        {
            var tests = subjects.Values.First(s => s.Sub == grp.Key.Subject).Tests;
            var pool = Pool(tests, grp.Key.Slot);
            if (pool.Count == 0) continue;

            int k = 0;
            foreach (var x in grp)
                tids[x.i] = pool[k++ % pool.Count];
        }

        // Runs after dealing, so the pool used for a slot-less candidate is the one for "no slot".
        PlaceUnscheduled(resolved);

        long seq = 0;
        for (int i = 0; i < resolved.Count; i++)
        {
            var (c, subjectId, room, slot, _) = resolved[i];
            var st = studentsById[c.StudentId];
            string code = st.Code.Trim();

            var subjectRow = _plan.Subjects.First(s => s.Id == subjectId);
            // Extra time is a percentage of the subject duration: 3600 seconds at 25 percent gives
            // 900 extra seconds.
            int adj = c.ExtraTimePercent is > 0 and var p ? (int)Math.Round(subjectRow.DurationSec * p / 100d) : 0;

            // Candidate ids run 1, 2, … in resolved order, which is the filtered input order.
            long cid = ++seq;
            _plan.Candidates.Add(new EpkCandidateRow(cid, code,
                FirstNonBlank(st.FullName) ?? code, subjectId, tids[i],
                room, slot, c.RoomNumber is > 0 ? c.RoomNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                studentId[c.StudentId], adj));
            _plan.SourceIds.Add(new EpkSourceIdRow("candidate", cid, c.Id));
        }
    }

    /// <summary>
    /// Thí sinh chưa có ca (hay phòng) mà lịch thi của môn trải nhiều ca (hay
    /// phòng): xếp vào lịch thi sớm nhất của môn khớp phòng/ca đã có, không
    /// có thì lịch thi sớm nhất.
    /// </summary>
    private void PlaceUnscheduled(List<(EpkCandidate C, int Subject, int? Room, int? Slot, int Test)> rows)
    {
        var bySubject = new Dictionary<int, int>();
        for (int i = 0; i < rows.Count; i++)
        {
            var (c, subject, room, slot, test) = rows[i];
            var sched = _plan.Schedules.Where(s => s.SubjectId == subject).ToList();

            // Filling a gap is needed only when the subject's schedules span more than one
            // distinct non-null slot, or more than one room, and the candidate lacks that value.
            bool needSlot = slot == null &&
                sched.Where(s => s.SlotId != null).Select(s => s.SlotId).Distinct().Count() > 1;
            bool needRoom = room == null &&
                sched.Select(s => s.RoomId).Distinct().Count() > 1;
            if (!(needSlot || needRoom)) continue;

            // Schedules are sorted by slot start UTC, with no slot or no date last, then by id.
            // The first one matching whatever room or slot is known is picked, else the earliest;
            // own[0] exists because needing a value implies at least two schedules.
            var own = sched.OrderBy(s => _slotStartUtc.TryGetValue(s.SlotId ?? 0, out var u) && u != null ? u.Value : DateTime.MaxValue)
                .ThenBy(s => s.Id).ToList();
            var pick = own.FirstOrDefault(s => (room == null || s.RoomId == room) && (slot == null || s.SlotId == slot)) ?? own[0];
            rows[i] = (c, subject,
                needRoom ? pick.RoomId : room,
                needSlot ? pick.SlotId : slot, test);
            bySubject[subject] = bySubject.GetValueOrDefault(subject) + 1;
        }

        // One warning per subject, in local subject id order, giving how many candidates were
        // placed.
        foreach (var (subject, n) in bySubject.OrderBy(p => p.Key))
        {
            string title = _plan.Subjects.First(s => s.Id == subject).Title;
            Warn($"Môn '{title}': {n} thí sinh chưa xếp ca/phòng (trên web thi theo giờ của môn) — đã xếp vào lịch thi sớm nhất của môn; " +
                "đổi ở màn xếp phòng/ca nếu cần.");
        }
    }

    private List<int> Pool(SubjectTests tests, int? slot)
    {
        // Uses the roots linked to the slot, or every root of the subject when there is no slot or
        // none is linked; with roots 1 (variants 2, 3) and 4 and a slot linked to 1, the pool is
        // [1, 2, 3].
        var rootsInSlot = slot is null ? new List<int>()
            : tests.Roots.Where(r => _testSlots.Contains((r, slot.Value))).ToList();
        if (rootsInSlot.Count == 0) rootsInSlot = tests.Roots.ToList();

        // Các biến thể đứng sau mã gốc của mình.
        var pool = new List<int>();
        foreach (int root in rootsInSlot.OrderBy(r => r))
        {
            if (!pool.Contains(root)) pool.Add(root);
            // Only family members whose RootOf is this root are added; family members imported as
            // their own roots join only when they are linked to the slot themselves.
            foreach (int v in tests.Family.TryGetValue(root, out var vs) ? vs : new List<int>())
                if (tests.RootOf[v] == root && !pool.Contains(v)) pool.Add(v);
        }
        return pool;
    }

    /// <summary>
    /// Mật khẩu trong gói là mã băm: kiểu <see cref="StudentPasswords"/> hoặc
    /// MD5 cũ (32 ký tự hex).
    /// </summary>
    private static bool IsHashedPassword(string pw)
        => StudentPasswords.IsHash(pw)
        || (pw.Length == 32 && pw.All(System.Uri.IsHexDigit)); // MD5 cũ

    // ============================ Metadata ============================

    /// <summary>Thông tin nguồn của bản nhập.</summary>
    private void FillMeta()
    {
        var m = _c.Manifest;
        _plan.Meta["format"] = "epk";
        _plan.Meta["format_version"] = (m?.Version ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _plan.Meta["source"] = FirstNonBlank(m?.Source) ?? "dorsanix";
        if (!string.IsNullOrWhiteSpace(m?.ExportedAt)) _plan.Meta["exported_at"] = m!.ExportedAt!;
        if (!string.IsNullOrWhiteSpace(m?.AppVersion)) _plan.Meta["app_version"] = m!.AppVersion!;
        _plan.Meta["exam_id"] = _x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The import time makes this key differ on every run, even for the same package.
        _plan.Meta["imported_utc"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    private EpkImportResult BuildResult()
    {
        if (_missingMedia.Count > 0)
        {
            // Shows at most the first five names in sorted order, followed by an ellipsis when
            // there are more.
            string sample = string.Join(", ", _missingMedia.Take(5)) + (_missingMedia.Count > 5 ? ", …" : "");
            Warn($"{_missingMedia.Count} tệp media không có trong gói — giữ nguyên đường dẫn: {sample}");
        }

        var counted = new List<string>(_warnings);
        // Plain warnings come first, then each tally as "message (n)." in the order it was first
        // counted.
        counted.AddRange(_countedOrder.Select(k => $"{k} ({_counted[k]})."));

        // The set held in subjectIds contains the ids of tests without a parent; it counts roots,
        // and the remaining tests are variants.
        var subjectIds = _plan.Tests.Where(t => t.ParentId == null).Select(t => t.Id).ToHashSet();

        return new EpkImportResult(
            FirstNonBlank(_x.Name) ?? "Kỳ thi",
            _plan.Meta["source"],
            _plan.Subjects.Count, _plan.Rooms.Count, _plan.Slots.Count, _plan.Schedules.Count,
            subjectIds.Count,
            _plan.Tests.Count - subjectIds.Count,
            _plan.Questions.Count(q => q.SourceQuestionId == null),
            _plan.Students.Count, _plan.Candidates.Count, _media.Count,
            counted);
    }

    /// <summary>
    /// Messages are de-duplicated by exact text, so warnings built from different names stay
    /// separate.
    /// </summary>
    private void Warn(string message) { if (_warnSeen.Add(message)) _warnings.Add(message); }

    private void Count(string key, int n = 1)
    {
        if (!_counted.ContainsKey(key)) { _counted[key] = 0; _countedOrder.Add(key); }
        _counted[key] += n;
    }

    // ============================= Tiện ích =============================

    private List<EpkUseTest> ParseUseTests(EpkTestUsage u)
    {
        // UseTests may be a JSON array or a string that holds one; any other form gives an empty
        // list.
        if (u.UseTests is not JsonElement e) return new List<EpkUseTest>();
        try
        {
            var list = e.ValueKind == JsonValueKind.Array ? JsonSerializer.Deserialize<List<EpkUseTest>>(e.GetRawText(), EpkReader.JsonOpts)
                : e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()) ? JsonSerializer.Deserialize<List<EpkUseTest>>(e.GetString()!, EpkReader.JsonOpts)
                : null;
            return list ?? new List<EpkUseTest>();
        }
        catch (JsonException) { Warn("Không đọc được TestUsages.UseTests của một môn — đề không gắn ca."); return new(); }
    }

    private static TimeSpan? OffsetOf(string? exportedAt)
    {
        // Only a value ending in an explicit zone yields an offset; "Z" gives an offset of zero.
        if (string.IsNullOrWhiteSpace(exportedAt) || !OffsetSuffix.IsMatch(exportedAt.Trim())) return null;
        return DateTimeOffset.TryParse(exportedAt.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.Offset : null;
    }

    /// <summary>
    /// Mốc trong gói không luôn có offset: mốc không offset là giờ cục bộ
    /// của máy xuất gói (offset của exportedAt); không biết thì lấy giờ máy này.
    /// </summary>
    private DateTime? ToUtc(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();

        // A value containing 'T' and ending in a zone is converted exactly; every other value is
        // parsed and treated as local time at the export offset.
        if (s.Contains('T'))
        {
            if (OffsetSuffix.IsMatch(s) &&
                DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dto))
                return dto.UtcDateTime;
        }

        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt))
        { Count("Thời gian không đọc được trong gói — bỏ mốc", 1); return null; }

        return LocalToUtc(dt);
    }

    private DateTime LocalToUtc(DateTime unspecified)
    {
        // With offset +07:00, a local 08:00 becomes 01:00 UTC; without a known offset, this
        // machine's time zone is used.
        if (_offset is { } off)
            return new DateTimeOffset(DateTime.SpecifyKind(unspecified, DateTimeKind.Unspecified), off).UtcDateTime;
        return DateTime.SpecifyKind(unspecified, DateTimeKind.Local).ToUniversalTime();
    }

    private static string? Iso(DateTime? utc) =>
        utc == null ? null : utc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any readable date is reduced to yyyy-MM-dd; unreadable or blank input gives null.
    /// </summary>
    private static string? NormalizeDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return DateTime.TryParse(raw.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Ngày sinh dài quá 10 ký tự thì quy về yyyy-MM-dd nếu đọc được.</summary>
    private static string? NormalizeBirthday(string? raw)
    {
        string? b = NullIfBlank(raw);
        // Values of ten characters or fewer are kept as they are; longer ones are shortened to
        // yyyy-MM-dd when they parse, and kept as they are when they do not.
        if (b == null || b.Length <= 10) return b;
        return DateTime.TryParse(b, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : b;
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Returns the first non-blank value trimmed, or null when every value is blank or null.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (var v in values) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return null;
    }

    private static string Label(EpkQuestion q) => FirstNonBlank(q.Code) ?? "(không mã)";
    private static string Label(EpkTest t) => FirstNonBlank(t.Code) ?? "(không mã)";

    // ======================== Kiểu dữ liệu nội bộ ========================

    private int _qid, _aid, _tid;

    private sealed class SubjectTests
    {
        /// <summary>Id bản nhập của các đề gốc.</summary>
        public List<int> Roots { get; } = new();
        /// <summary>Gốc → các biến thể (để trải ca phòng đủ mã đề).</summary>
        public Dictionary<int, List<int>> Family { get; } = new();
        /// <summary>
        /// Package test Id → local test id, for both roots and variants; candidates and UseTests
        /// resolve through it.
        /// </summary>
        public Dictionary<long, int> LocalByPackage { get; } = new();
        /// <summary>
        /// Local test id → local root id; every root, including a variant imported as its own root,
        /// maps to itself.
        /// </summary>
        public Dictionary<int, int> RootOf { get; } = new();
        public List<double> GeneratorMinutes { get; } = new();
        /// <summary>
        /// Compared without regard to case, per subject, matching UniqueCode.
        /// </summary>
        public HashSet<string> UsedCodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class RootInfo
    {
        public int Id;
        public string Name = "";
        public ScopeMedia Media = null!;
        /// <summary>
        /// Package ids of every question in the root, children included; BuildVariant compares
        /// against this set.
        /// </summary>
        public HashSet<long> PackageIds = new();
        /// <summary>Id gói → Id bản nhập của câu/đáp án đề gốc; biến thể
        /// dùng để trỏ câu/đáp án nguồn.</summary>
        public Dictionary<long, int> QuestionMap = new();
        public Dictionary<long, int> AnswerMap = new();
    }

    /// <summary>
    /// A mutable tree between package rows and plan rows, so that answer reordering and media
    /// rewriting can happen before Emit numbers anything.
    /// </summary>
    private sealed class QNode
    {
        public long PackageId;
        public int Type;
        public string? Html;
        public double Score;
        public int Allowed;
        public string? Code;
        public string? Note;
        public int DisplayType;
        public int ChildCols;
        public bool Mixable;
        public bool MixChildren;
        public string? Group;
        public List<ANode> Answers = new();
        public List<QNode> Children = new();
    }

    private sealed class ANode
    {
        public long PackageId;
        public string? Html;
        public bool IsCorrected, IsFixed;
        public double Score;
        public string? Note, FillOptions;
    }

    private sealed class ScopeMedia
    {
        public ScopeMedia(string scope) => Scope = scope;
        public string Scope { get; }
        /// <summary>
        /// Zip entry → file name inside this scope, so repeated references to one entry reuse a
        /// single copy.
        /// </summary>
        public Dictionary<string, string> ByEntry { get; } = new(StringComparer.Ordinal); // zip entry → tên file
        /// <summary>
        /// File names already taken in the scope, compared without regard to case, and passed to
        /// MediaFileName.SafeUnique.
        /// </summary>
        public HashSet<string> Used { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
