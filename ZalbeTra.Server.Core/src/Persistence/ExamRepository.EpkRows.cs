/*
 * Defines immutable positional records holding row data for subjects, rooms and time slots, with
 * value equality that compares every field.
 */
using System;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
}

/// <summary>
/// Schedule and join times stay as raw strings, and nothing here parses or validates them.
/// </summary>
public sealed record EpkSubjectRow(int Id, string Title, int TimeMode, int DurationSec, string SchedStart, string SchedEnd, string LatestJoin, double MaxScore, double PassScore, int RoundRule, int RoundDigit, int ViewScore);

public sealed record EpkRoomRow(int Id, string Name, int Capacity, string Password);

public sealed record EpkSlotRow(int Id, string Name, string SlotDate, string SlotTime);
