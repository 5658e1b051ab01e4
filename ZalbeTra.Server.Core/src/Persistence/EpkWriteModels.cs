/*
 * Row records and one container for them. EpkWritePlan keeps a list for each row kind and a
 * string-keyed metadata map, so rows of every kind can be gathered into a single object.
 */
using System.Collections.Generic;

namespace ZalbeTra.Server.Core.Persistence;

public sealed record EpkCandidateRow(
    long Id, string Sbd, string FullName,
    int SubjectId, int TestId, int? RoomId, int? SlotId,
    string? SeatNo, int StudentId, int ExtraSeconds);

/// <summary>Bảng nối test↔slot.</summary>
public sealed record EpkTestSlotRow(int TestId, int SlotId);

/// <summary>
/// Pairs a kind string and a local id with a package id. Nothing here requires the pairs to be
/// unique, so duplicates are kept as they are added.
/// </summary>
public sealed record EpkSourceIdRow(string Kind, long LocalId, long PackageId);

public sealed class EpkWritePlan
{
    /// <summary>
    /// Every list starts empty and has no setter, so callers can add rows but cannot replace a list
    /// or set it to null.
    /// </summary>
    public List<EpkSubjectRow> Subjects { get; } = new();
    public List<EpkRoomRow> Rooms { get; } = new();
    public List<EpkSlotRow> Slots { get; } = new();
    public List<EpkScheduleRow> Schedules { get; } = new();
    public List<EpkTestRow> Tests { get; } = new();
    public List<EpkTestQuestionRow> TestQuestions { get; } = new();
    public List<EpkPartRow> Parts { get; } = new();
    public List<EpkQuestionRow> Questions { get; } = new();
    public List<EpkAnswerRow> Answers { get; } = new();
    public List<EpkStudentRow> Students { get; } = new();
    public List<EpkCandidateRow> Candidates { get; } = new();
    public List<EpkTestSlotRow> TestSlots { get; } = new();
    public List<EpkSourceIdRow> SourceIds { get; } = new();
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive and independent of culture, so "Version" and
    /// "version" are two separate entries.
    /// </summary>
    public Dictionary<string, string> Meta { get; } = new(StringComparer.Ordinal);
}
