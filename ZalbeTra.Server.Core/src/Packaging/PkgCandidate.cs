namespace ZalbeTra.Server.Core.Packaging;

/// <summary>One <c>&lt;data_exam_test_candidate&gt;</c> row of an exam paper.</summary>
public sealed record PkgCandidate(
    /// <summary>Candidate row id (<c>id</c> attribute).</summary>
    long Id,
    /// <summary>Exam ID-card number / roll-call code (<c>ids</c> attribute).</summary>
    string Sbd,
    /// <summary>Candidate full name (<c>full_name</c>).</summary>
    string FullName,
    /// <summary>Owning subject (<c>subject_id</c>).</summary>
    int SubjectId,
    /// <summary>Owning test (<c>test_id</c>).</summary>
    int TestId,
    /// <summary>Room assignment or null (<c>room_id</c>).</summary>
    int? RoomId,
    /// <summary>Linked permanent examinee row or null (<c>student_id</c>).</summary>
    int? StudentId = null,
    /// <summary>Assigned exam-room slot or null (<c>slot_id</c>).</summary>
    int? SlotId = null);
