using System.Collections.Concurrent;

namespace ZalbeTra.Server.Core.Content;

/// <summary>In-memory exam snapshot, loaded from the configured content store.</summary>
public sealed class ExamCatalog
{
    public const int UnassignedTestId = 0;

    public Dictionary<string, CandidateRecord> CandidatesBySbd { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<long, CandidateRecord> CandidatesById { get; } = new();
    public Dictionary<int, SubjectRecord> Subjects { get; } = new();
    public Dictionary<int, TestPaper> Tests { get; } = new();
    public Dictionary<int, List<int>> TestsBySubject { get; } = new();
    public Dictionary<int, string> TestNames { get; } = new();
    /// <summary>testId → test code.</summary>
    public Dictionary<int, string> TestCodes { get; } = new();
    /// <summary>testId → parent testId, for any test that has a parent (parent assigned in admin).</summary>
    public Dictionary<int, int?> TestParent { get; } = new();
    /// <summary>testId → per-test timing.</summary>
    public Dictionary<int, TestTimingInfo> TestTimings { get; } = new();

    /// <summary>The test whose timing governs this test: its parent test (assigned in admin) if any, else itself.</summary>
    public int RootTestId(int testId) => TestParent.TryGetValue(testId, out var p) && p.HasValue ? p.Value : testId;

    /// <summary>Timing row for a test; resolves to its parent test's timing when it has one.</summary>
    public TestTimingInfo TimingForTest(int testId) =>
        TestTimings.TryGetValue(RootTestId(testId), out var t) ? t : TestTimingInfo.None;
    /// <summary>Manual scores: (candidateId, questionId) → score.</summary>
    public ConcurrentDictionary<(long, int), double> ManualScores { get; } = new();

    /// <summary>Lookup of a manual score; null when none is recorded.</summary>
    public double? ManualScore(long candidateId, int questionId) =>
        ManualScores.TryGetValue((candidateId, questionId), out var s) ? s : null;

    public Dictionary<int, List<QuestionRecord>> ChildrenByParent { get; } = new();
    public Dictionary<int, RoomRecord> Rooms { get; } = new();
    /// <summary>Exam slots by id; a candidate's SlotId picks its scheduled start.</summary>
    public Dictionary<int, SlotRecord> Slots { get; } = new();
    public List<ScheduleRecord> Schedules { get; } = new();
    /// <summary>(testId, slotId) links — which slots apply to a candidate of this test.</summary>
    public HashSet<(int TestId, int SlotId)> TestSlotLinks { get; } = new();

    /// <summary>Every question by id — top-level and nested.</summary>
    public Dictionary<int, QuestionRecord> Questions { get; } = new();

    /// <summary>Part texts (test_part).</summary>
    public Dictionary<int, List<TestPartRecord>> PartsByTest { get; } = new();

    public Dictionary<int, StudentRecord> Students { get; } = new();
    public Dictionary<string, StudentRecord> StudentsByCode { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Part text for a candidate's exam part. <paramref name="groupKey"/> is the stored group_part value of the
    /// part (blank when the test has no parts); a blank or unmatched key → null.</summary>
    public string? PartHtml(int testId, string groupKey)
    {
        if (string.IsNullOrWhiteSpace(groupKey)) return null;
        if (!PartsByTest.TryGetValue(RootTestId(testId), out var ps)) return null;
        var key = groupKey.Trim();
        foreach (var p in ps)
        {
            // Parts with a blank key never match here, unlike PartScoreFor, which pairs a blank
            // key with a blank part.
            if (string.IsNullOrWhiteSpace(p.GroupKey)) continue;
            if (p.GroupKey.Trim() == key)
                return string.IsNullOrWhiteSpace(p.Html) ? null : p.Html;
        }
        return null;
    }

    /// <summary>The part's score attribute by group_part key, or null when no part of the test matches.</summary>
    public string? PartScoreFor(int testId, string? groupKey)
    {
        if (!PartsByTest.TryGetValue(RootTestId(testId), out var ps)) return null;
        // A blank or null key is matched against parts whose GroupKey is blank or null. This lets
        // a test without parts still find its single part score.
        var key = string.IsNullOrWhiteSpace(groupKey) ? "" : groupKey.Trim();
        foreach (var p in ps)
            if ((p.GroupKey ?? "").Trim() == key) return p.Score;
        return null;
    }

    /// <summary>Maximum score of a (top-level) question subtree — the classroom report's per-question denominator. A leaf
    /// scores its own maximum under the part score of the top question's part; a parent sums its children.</summary>
    public double MaxScoreOf(int testId, QuestionRecord top) =>
        MaxScoreOf(top, PartScoreFor(testId, top.Group));
    private double MaxScoreOf(QuestionRecord q, string? partScore)
    {
        // There is no cycle guard here, so the child links are assumed to form a tree. A cycle
        // would recurse until the stack overflows.
        var children = ChildrenOf(q.Id);
        if (children.Count > 0)
            return children.Sum(c => MaxScoreOf(c, partScore));
        return Scoring.ScoringService.MaxScore(q, partScore);
    }

    /// <summary>Ceiling of one leaf question's points under the score attribute of its top-level owning question's part.
    /// Walks up at most 8 parent links so a cyclic parent chain can't hang report generation.</summary>
    public double LeafMaxScore(int testId, QuestionRecord leaf)
    {
        var top = leaf;
        // At most 8 hops are taken. On a deeper chain the group of the 8th ancestor is used rather
        // than the true top question's group.
        for (var guard = 0; guard < 8; guard++)
        {
            // The walk stops at a parent id that is missing from Questions, and the last question
            // found is treated as the top.
            if (top.ParentId is not int pid || !Questions.TryGetValue(pid, out var parent)) break;
            top = parent;
        }
        return Scoring.ScoringService.MaxScore(leaf, PartScoreFor(testId, top.Group));
    }

    public IReadOnlyList<QuestionRecord> ChildrenOf(int questionId)
        => ChildrenByParent.TryGetValue(questionId, out var l) ? l : Array.Empty<QuestionRecord>();

    /// <summary>Number of leaf (childless) questions under <paramref name="q"/> (1 for a leaf) —
    /// a part's real question count regardless of nesting depth.</summary>
    public int LeafCountOf(QuestionRecord q)
    {
        var children = ChildrenOf(q.Id);
        return children.Count == 0 ? 1 : children.Sum(LeafCountOf);
    }

    /// <summary>Snapshot of catalog content volume: subject/test/question/answer counts plus total html char-length.</summary>
    public CatalogContentStats ContentStats()
    {
        long chars = 0;
        int answers = 0;
        foreach (var q in Questions.Values)
        {
            chars += q.Html?.Length ?? 0;
            foreach (var a in q.Answers) { answers++; chars += a.Html?.Length ?? 0; }
        }
        return new CatalogContentStats(Subjects.Count, Tests.Count, Questions.Count, answers, chars);
    }

    public IReadOnlyList<CandidateRecord> CandidatesForStudent(int studentId)
        => CandidatesById.Values.Where(c => c.StudentId == studentId).OrderBy(c => c.SubjectId).ToList();

    /// <summary>The subject candidate row an exam result belongs to — one candidate per (student, subject).</summary>
    public CandidateRecord? CandidateFor(int studentId, int subjectId)
        => CandidatesById.Values.FirstOrDefault(c => c.StudentId == studentId && c.SubjectId == subjectId);

    public SubjectRecord? SubjectFor(CandidateRecord c)
        => Subjects.TryGetValue(c.SubjectId, out var s) ? s : null;

    /// <summary>
    /// The slot's date and time are read as server-local time in invariant format, with a missing
    /// time treated as midnight. If there is no slot, no date, or the text fails to parse, the
    /// subject's scheduled start is used instead.
    /// </summary>
    public DateTime? ScheduledStartUtcFor(CandidateRecord c) =>
        c.SlotId is int sid && Slots.TryGetValue(sid, out var slot) && !string.IsNullOrWhiteSpace(slot.SlotDate)
            && DateTime.TryParse((slot.SlotDate + " " + (string.IsNullOrWhiteSpace(slot.SlotTime) ? "00:00" : slot.SlotTime)).Trim(),
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var d)
            ? d.ToUniversalTime()
            : SubjectFor(c)?.Time.ScheduledStartUtc;

    public IReadOnlyList<QuestionRecord> QuestionsFor(CandidateRecord c) => QuestionsOf(c.TestId);

    /// <summary>The test a candidate actually gets: their assigned test when it has questions, otherwise a populated
    /// test of the same subject — never handing out an empty question set.</summary>
    public int EffectiveTestId(CandidateRecord c)
    {
        // A candidate's placement is authoritative: when the assigned test has its own questions, use it.
        if (Tests.TryGetValue(c.TestId, out var assigned) && assigned.QuestionIds.Count > 0) return c.TestId;

        // Otherwise deal the subject's populated child tests (variants) round-robin by roster order
        // (room, seat, sbd). A test with no questions is never handed out.
        if (!TestsBySubject.TryGetValue(c.SubjectId, out var ids)) return c.TestId;
        // A test counts as top-level (pool) when it has no TestParent entry or its parent is null.
        // Only tests with a parent are dealt out as variants.
        bool Pool(int id) => !TestParent.TryGetValue(id, out var p) || p is null;
        bool Populated(int id) => Tests.TryGetValue(id, out var t) && t.QuestionIds.Count > 0;
        var pickable = ids.Where(id => !Pool(id) && Populated(id)).OrderBy(id => id).ToList();
        // Candidates are dealt across variants in roster order, so with three populated child
        // tests the roster positions 0, 1, 2, 3 get pickable[0], [1], [2], [0]. The ids are sorted
        // first so that the same roster always maps to the same variants.
        if (pickable.Count > 0) return pickable[VariantSlot(c) % pickable.Count];
        // No populated child test: fall back to a populated top-level test, then to any populated test.
        var parent = ids.FirstOrDefault(id => Pool(id) && Populated(id));
        // Here 0 doubles as "nothing found", because FirstOrDefault on ints returns 0 when no id
        // matches. This rests on UnassignedTestId being 0, so no real test may have id 0.
        if (parent != 0) return parent;
        var any = ids.FirstOrDefault(Populated);
        return any != 0 ? any : c.TestId;

        // This is the candidate's zero-based position among the candidates of the same subject. A
        // null room sorts last, a null seat sorts as blank, and ties fall through to sbd. If the
        // candidate is not in CandidatesById, it gets 0.
        int VariantSlot(CandidateRecord c)
        {
            int slot = 0;
            // The subject's candidates are re-sorted on every call, so the cost grows with the
            // subject's roster size each time a test is resolved.
            foreach (var x in CandidatesById.Values
                         .Where(x => x.SubjectId == c.SubjectId)
                         .OrderBy(x => x.RoomId ?? int.MaxValue)
                         .ThenBy(x => x.SeatNo ?? "", StringComparer.OrdinalIgnoreCase)
                         .ThenBy(x => x.Sbd, StringComparer.OrdinalIgnoreCase))
            {
                if (x.Id == c.Id) return slot;
                slot++;
            }
            return 0;
        }
    }

    public IReadOnlyList<QuestionRecord> QuestionsOf(int testId)
    {
        if (!Tests.TryGetValue(testId, out var test)) return Array.Empty<QuestionRecord>();
        // Ids that are not present in Questions are skipped silently, so the list can be shorter
        // than QuestionIds.
        var list = new List<QuestionRecord>(test.QuestionIds.Count);
        foreach (var qid in test.QuestionIds)
            if (Questions.TryGetValue(qid, out var q)) list.Add(q);
        return list;
    }

    /// <summary>Map to the shared wire DTO, without sub-questions.</summary>
    public static Shared.Exam.QuestionDto ToDto(QuestionRecord q)
    {
        var opts = OptionsOf(q);
        return new Shared.Exam.QuestionDto(q.Id, q.Type, q.Html, q.Score, q.AllowedChoices, opts, null, q.Code,
            q.DisplayType, q.ChildCols, q.Group);
    }

    /// <summary>Recursive DTO (sub-questions included).</summary>
    public Shared.Exam.QuestionDto ToDtoTree(QuestionRecord q)
    {
        var opts = OptionsOf(q);
        var kidsRecs = ChildrenOf(q.Id);
        var kids = kidsRecs.Count == 0 ? null : kidsRecs.Select(ToDtoTree).ToList();
        return new Shared.Exam.QuestionDto(q.Id, q.Type, q.Html, q.Score, q.AllowedChoices, opts, kids, q.Code, q.DisplayType, q.ChildCols, q.Group);
    }

    private static List<Shared.Exam.AnswerOptionDto> OptionsOf(QuestionRecord q) =>
        ShownAnswers(q).Select(a => new Shared.Exam.AnswerOptionDto(
            a.Id,
            q.Type == Shared.Exam.QuestionType.FillText ? null : Shared.Exam.AnswerHtml.RemoveBackgrounds(a.Html),
            a.DisplayIndex)).ToList();

    /// <summary>The answers of a question in display order. Fill-in-blank answers follow OrderInKey (then id); all
    /// others follow DisplayIndex. A multiple-choice question with display type 7 and at least two answers whose
    /// display order already reads as the correct arrangement gets a Fisher-Yates shuffle seeded with the question id,
    /// repeated (up to 20 times) until it no longer does.</summary>
    public static List<AnswerRecord> ShownAnswers(QuestionRecord q)
    {
        if (q.Type == Shared.Exam.QuestionType.FillText)
            return q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).ToList();
        var list = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        string Text(List<AnswerRecord> list) => Scoring.ScoringService.ArrangeAnsweredText(
            q, string.Join(",", list.Select(b => b.Id)));
        // The Text helper above needs the final list, so it is declared before this early return.
        // Nothing is computed for question types that return here.
        if (q.Type != Shared.Exam.QuestionType.MultipleChoices || q.DisplayType != 7 || list.Count < 2) return list;
        var expected = Scoring.ScoringService.ArrangeCorrectText(q);
        // Only an order that would already score as the correct arrangement is shuffled. Any other
        // DisplayIndex order is returned untouched.
        if (Text(list) != expected) return list;
        // The seed is the question id, so every candidate and every call sees the same shuffled
        // order. Answer submissions can therefore be matched against it consistently.
        var rnd = new Random(q.Id);
        // After 20 tries the last shuffle is returned even if it still reads as correct. This
        // bounds the loop for answer sets whose arrangements all read alike.
        for (int tries = 0; tries < 20; tries++)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            if (Text(list) != expected) break;
        }
        return list;
    }

    /// <summary>The test's parts (title, group_part key, question ids in display order) — shared by BuildDisplay and the
    /// live streaming path. A part is a run of consecutive questions with the same Group label; an unlabelled run is
    /// titled by its position, or "Toàn bài" when it is the only part.</summary>
    public IReadOnlyList<(string Title, string GroupKey, IReadOnlyList<int> QIds)> PartsOf(int testId)
    {
        var byOrder = QuestionsOf(testId);
        var buckets = new List<(string Group, List<int> Ids)>();
        foreach (var q in byOrder)
        {
            var g = string.IsNullOrWhiteSpace(q.Group) ? "" : q.Group.Trim();
            // Only adjacent questions are grouped. Questions ordered as A, B, A give three parts,
            // and two of them share the key "A".
            if (buckets.Count == 0 || buckets[^1].Group != g) buckets.Add((g, new List<int>()));
            buckets[^1].Ids.Add(q.Id);
        }
        // A test with no questions still gets a single empty "Toàn bài" part, so the display
        // always has at least one part.
        if (buckets.Count == 0) buckets.Add(("", new List<int>()));
        var parts = new List<(string Title, string GroupKey, IReadOnlyList<int> QIds)>(buckets.Count);
        for (var i = 0; i < buckets.Count; i++)
        {
            var title = buckets[i].Group.Length > 0 ? buckets[i].Group
                        : buckets.Count == 1 ? "Toàn bài" : $"Phần {i + 1}";
            parts.Add((title, buckets[i].Group, buckets[i].Ids));
        }
        return parts;
    }

    /// <summary>Leaf essay questions not shown as practical-file tiles, each with its running number among all the
    /// candidate's leaves.</summary>
    public IReadOnlyList<(QuestionRecord Q, int Order)> EssayEditorLeavesFor(CandidateRecord c) =>
        LeavesFor(c, q => q.Type == Shared.Exam.QuestionType.Essay && !Shared.Exam.QDisplay.IsPracticalFile(q.Type, q.DisplayType));

    /// <summary>Leaf practical-file questions, each with its running number among all the candidate's leaves.</summary>
    public IReadOnlyList<(QuestionRecord Q, int Order)> PracticalLeavesFor(CandidateRecord c) =>
        LeavesFor(c, q => Shared.Exam.QDisplay.IsPracticalFile(q.Type, q.DisplayType));

    private List<(QuestionRecord Q, int Order)> LeavesFor(CandidateRecord c, Func<QuestionRecord, bool> pick)
    {
        var result = new List<(QuestionRecord Q, int Order)>();
        int counter = 0;
        void Walk(QuestionRecord q)
        {
            var children = ChildrenOf(q.Id);
            if (children.Count > 0) { foreach (var ch in children) Walk(ch); return; }
            // The counter advances for every leaf, including ones the filter rejects. Order is
            // therefore the leaf's number among all of the candidate's leaves.
            var order = ++counter;
            if (pick(q)) result.Add((q, order));
        }
        foreach (var q in QuestionsFor(c)) Walk(q);
        return result;
    }

    /// <summary>Builds the exam display payload: the effective mode (subject display_layout × test timing scope), the
    /// per-question time (the test's QuestionSec, else the subject duration split over all leaves) and one time limit per
    /// part — the test's authored part time where positive, else the subject duration split evenly over the parts.</summary>
    public Shared.Exam.ExamDisplayDto BuildDisplay(SubjectRecord subj, CandidateRecord c)
    {
        static int LeafCount(ExamCatalog catalog, QuestionRecord q)
        {
            var children = catalog.ChildrenOf(q.Id);
            return children.Count == 0 ? 1 : children.Sum(child => LeafCount(catalog, child));
        }
        // The parts, timing and leaf count come from c.TestId directly, not from EffectiveTestId.
        var parts = PartsOf(c.TestId);
        var timing = TimingForTest(c.TestId);
        // The leaf count walks nested questions, so a parent with three sub-questions counts as 3
        // when the time is split.
        var total = QuestionsFor(c).Sum(q => LeafCount(this, q));
        var totalSec = subj.Time.DurationSec;
        // Integer division drops the remainder, so a 3600 s duration over 7 parts gives 514 s per
        // part, and 2 s go unallotted.
        int perPartSec = parts.Count > 0 ? totalSec / parts.Count : totalSec;
        int[]? authored = ParseSecCsv(timing.PartTimes);
        // With 3600 s and 7 leaves, each question gets 514 s. With no leaves, the whole duration
        // is used.
        int qSec = timing.QuestionSec > 0 ? timing.QuestionSec : (total > 0 ? totalSec / total : totalSec);
        var outParts = new List<Shared.Exam.ExamPartDto>(parts.Count);
        for (int i = 0; i < parts.Count; i++)
        {
            // An authored entry counts only when it is positive. So a CSV of "600,,0,abc" parses
            // to [600,0,0,0], only part 1 gets 600 s, and parts beyond the list's length fall back
            // to perPartSec.
            int sec = authored is not null && i < authored.Length && authored[i] > 0
                ? authored[i] : perPartSec;
            outParts.Add(new Shared.Exam.ExamPartDto(parts[i].Title, sec, parts[i].QIds, PartHtml(c.TestId, parts[i].GroupKey)));
        }
        return new Shared.Exam.ExamDisplayDto(EffectiveMode(subj.DisplayLayout, timing.Scope), qSec, outParts);
    }

    /// <summary>
    /// A timing scope of 1 (part times) or 2 (seconds per question) overrides the subject layout.
    /// Any other scope falls back to the layout, and an unknown layout means one question at a time.
    /// </summary>
    public static Shared.Exam.ExamDisplayMode EffectiveMode(int layout, int timingScope) => timingScope switch
    {
        1 => Shared.Exam.ExamDisplayMode.ByPartTimed,
        2 => Shared.Exam.ExamDisplayMode.ByQuestionTimed,
        _ => layout switch
        {
            1 => Shared.Exam.ExamDisplayMode.ByPart,
            2 => Shared.Exam.ExamDisplayMode.All,
            _ => Shared.Exam.ExamDisplayMode.ByQuestion,
        },
    };

    /// <summary>CSV seconds (unparsable entries as 0) → ints, or null when blank.</summary>
    private static int[]? ParseSecCsv(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Empty tokens are kept as 0, so "600,,300" yields three entries and part 2 uses the default.
        var toks = s.Split(',', StringSplitOptions.TrimEntries);
        var arr = new int[toks.Length];
        // A token that fails to parse leaves 0 in its slot rather than being dropped, so the
        // positions stay aligned with the part index.
        for (int i = 0; i < toks.Length; i++) { int.TryParse(toks[i], out arr[i]); }
        return arr;
    }
}
