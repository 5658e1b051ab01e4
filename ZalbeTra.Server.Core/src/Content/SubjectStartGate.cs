/*
 * Decides whether a subject's exam may start, returning a success flag with an empty reason, or
 * false with a user-facing message. Checks run in a fixed order and the first failure wins: the
 * subject exists, it has candidates, and it has a test with questions. Slot and room assignment
 * are then checked only when the subject's schedules span more than one slot or room.
 */
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.Core.Content;

public static class SubjectStartGate
{
    public static (bool Ok, string Reason) Evaluate(ExamCatalog catalog, int subjectId)
    {
        if (!catalog.Subjects.ContainsKey(subjectId)) return (false, "Không tìm thấy môn.");
        var candidates = catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId).ToList();
        if (candidates.Count == 0) return (false, "Chưa có thí sinh.");
        if (!HasUsableTest(catalog, subjectId)) return (false, "Chưa có đề thi.");

        var schedules = catalog.Schedules.Where(s => s.SubjectId == subjectId).ToList();
        // Schedules with a null SlotId are ignored here, so slots 3, 3 and null give a slotCount
        // of 1.
        var slotCount = schedules.Where(s => s.SlotId != null).Select(s => s.SlotId!.Value).Distinct().Count();
        var roomCount = schedules.Select(s => s.RoomId).Distinct().Count();

        // With a single slot or room, candidates lacking that assignment do not block the start.
        if (slotCount > 1)
        {
            var unslotted = candidates.Count(c => c.SlotId == null);
            if (unslotted > 0) return (false, $"Còn {unslotted} thí sinh chưa xếp ca.");
        }
        if (roomCount > 1)
        {
            var unroomed = candidates.Count(c => c.RoomId == null);
            if (unroomed > 0) return (false, $"Còn {unroomed} thí sinh chưa xếp phòng.");
        }

        return (true, "");
    }

    private static bool HasUsableTest(ExamCatalog catalog, int subjectId)
    {
        if (!catalog.TestsBySubject.TryGetValue(subjectId, out var ids)) return false;
        // A test id listed for the subject but absent from Tests counts as unusable, as does a
        // test with no questions.
        return ids.Any(id => catalog.Tests.TryGetValue(id, out var test) && test.QuestionIds.Count > 0);
    }
}
