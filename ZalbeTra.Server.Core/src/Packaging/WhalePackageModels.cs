/*
 * Immutable positional records holding students, subjects, rooms, tests and questions with
 * value-based equality; a test refers to its questions only through a list of ids.
 */
using System.Collections.Generic;

namespace ZalbeTra.Server.Core.Packaging;

public sealed record PkgStudent(int Id, string Code, string FullName, string Password, string Birthday, string Gender);

public sealed record PkgSubject(
    int Id,
    string Title,
    byte TimeMode,
    int DurationSec,
    string SchedStart,
    string SchedEnd,
    string Status,
    int ExtraSeconds,
    string LatestJoin);

public sealed record PkgRoom(int Id, string Name, int Capacity, string Password);

public sealed record PkgTest(int Id, List<int> QuestionIds);

/// <summary>
/// ParentId is nullable, so a question may have no parent question.
/// </summary>
public sealed record PkgQuestion(int Id, byte Type, string Html, double Score, int Allowed, int? ParentId, List<PkgAnswer> Answers);
