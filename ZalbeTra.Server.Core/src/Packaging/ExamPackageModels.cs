using System.Text.Json.Serialization;

namespace ZalbeTra.Server.Core.Packaging;

/// <summary>
/// Đáp án trong gói đề. <paramref name="Html"/> là nội dung HTML của đáp án;
/// <paramref name="DisplayIndex"/> là vị trí hiển thị; <paramref name="IsCorrected"/> đánh dấu
/// đáp án bị giáo viên đổi đúng/sai so với file khi duyệt.
/// </summary>
public sealed record PkgAnswer(int Id, string Html, int DisplayIndex, bool IsCorrected, bool IsFixed);

/// <summary>
/// Thí sinh trong gói đề, kèm phòng thi (<paramref name="RoomId"/>) nếu đã được xếp phòng.
/// </summary>
public sealed record PkgCandidate(long Id, string Sbd, string FullName, int SubjectId, int TestId, int? RoomId,
    int? StudentId = null, int? SlotId = null);
