/*
 * Immutable records with value equality hold seating layouts, arrangement outcomes, exam exit and
 * machine-switch requests, and manual scoring rows.
 */
using System.Collections.Generic;

namespace ZalbeTra.Server.Core;

public sealed record SeatingRoom(int RoomId, string RoomName, int Rows, int Cols, IReadOnlyList<SeatCell> Cells);

public sealed record ArrangeResult(int Assigned, int Rooms, int Codes, int NeighborClashes, string Message);

public sealed record ExamExitRequest(long Id, string Sbd, string FullName, bool Online);

public sealed record ExamSwitchRequest(long Id, string Sbd, string FullName, string FromMachine, string ToMachine);

public sealed record ManualScoreCell(int QuestionId, int LeafNumber, double MaxScore, double? Score, bool IsFile, bool HasWork);

/// <summary>
/// The row-level Score is stored separately from the per-question Cells, and this record does not
/// compute either one from the other.
/// </summary>
public sealed record ManualScoreRow(long CandidateId, string Sbd, string FullName, string Status, double? Score, IReadOnlyList<ManualScoreCell> Cells);
