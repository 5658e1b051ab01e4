namespace ZalbeTra.Server.Core.Packaging;

/// <summary>The whole exam as a portable snapshot — what an <see cref="ExamPackage"/> carries.</summary>
/// <param name="Students">Optional student accounts; null/empty when the package holds none.</param>
public sealed record PackageData(
    string ExamName,
    List<PkgSubject> Subjects,
    List<PkgRoom> Rooms,
    List<PkgTest> Tests,
    List<PkgQuestion> Questions,
    List<PkgCandidate> Candidates,
    List<PkgStudent>? Students = null);

/// <summary>
/// Start, End and LatestJoin hold round-trip ("o") timestamps. ExtraSec and LatestJoin fall back to
/// their defaults when the JSON lacks them.
/// </summary>
public sealed record PkgSubject(int Id, string Title, byte TimeMode, int DurationSec, string? Start, string? End, string Status, int ExtraSec = 0, string? LatestJoin = null);
public sealed record PkgRoom(int Id, string Name, int Capacity, string? Password);
/// <summary>SubjectId, Name and ParentId (a variant's root test) keep the test on its subject when restored.</summary>
public sealed record PkgTest(int Id, List<int> QuestionIds, int? SubjectId = null, string? Name = null, int? ParentId = null);
/// <summary>
/// Type is the question type enum cast to a byte, and ParentId links a question to its parent.
/// </summary>
public sealed record PkgQuestion(int Id, byte Type, string Html, double Score, int AllowedChoices, int? ParentId, List<PkgAnswer> Answers);
public sealed record PkgAnswer(int Id, string Html, int DisplayIndex, bool IsCorrected, bool IsFixed);
public sealed record PkgStudent(int Id, string? Code, string FullName, string Password, string? Birthday, string? Gender);
