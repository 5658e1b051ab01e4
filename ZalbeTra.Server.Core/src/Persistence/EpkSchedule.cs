using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>Hàng EPK_Schedules đã resolve SubjectId/RoomId + always-on (SlotId null) gắn deploy này
/// (client tải date-agnostic, ca gắn muộn ⇒ tải bổ sung).</summary>
public sealed record EpkScheduleRow(int Id, int SubjectId, int RoomId, int? SlotId, string Password);

/// <summary>Hàng EPK_Tests (subtest ⟹ cha bị cắt).</summary>
public sealed record EpkTestRow(int Id, int SubjectId, string Code, string Name, int? ParentId, string AssetScope, int TimingScope, string PartTimes, int QuestionSec);

/// <summary>Liên kết test ↔ câu hỏi (do "tách xuống" — QuestionText/Answer nằm ở TestMix.Question của thí sinh).</summary>
public sealed record EpkTestQuestionRow(int TestId, int QuestionId, int DisplayIndex);

/// <summary>Phần trình bày trên máy sư phạm (EPK_Parts) — gom QuestionGroup theo (Schedule, GroupKey).</summary>
public sealed record EpkPartRow(int TestId, int DisplayIndex, string GroupKey, string Html, string Score, double Duration, int QuestionType, int LayoutCols, int FixedOrder);
