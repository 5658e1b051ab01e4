using System.Collections.Generic;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>Kết quả Import Excel lịch sử (tra-học-sinhs).</summary>
public sealed record ImportResult(int Inserted, int Updated, int Renumbered, int Skipped)
{
    /// <summary>
    /// Only inserted and updated rows count here; renumbered and skipped rows are not added.
    /// </summary>
    public int Affected => Inserted + Updated;

    public string Summary()
    {
        // The inserted count is always listed, even at zero, so the summary is never empty.
        var parts = new List<string> { $"thêm mới {Inserted}" };
        // A zero or negative count leaves its part out of the summary.
        if (Updated > 0)
        {
            parts.Add($"cập nhật {Updated}");
        }

        if (Renumbered > 0)
        {
            parts.Add($"tự đánh lại {Renumbered} SBD trùng");
        }

        if (Skipped > 0)
        {
            parts.Add($"bỏ qua {Skipped} dòng lỗi");
        }

        // Example: Inserted 3, Updated 0, Renumbered 2, Skipped 1 gives "thêm mới 3, tự đánh lại 2
        // SBD trùng, bỏ qua 1 dòng lỗi."
        return string.Join(", ", parts) + ".";
    }
}

/// <summary>Một ô của đối chiếu ma trận học sinh × môn.</summary>
/// <param name="StudentCode">Mã số học sinh.</param>
/// <param name="StudentName">Họ tên.</param>
/// <param name="SubjectId">ID môn hiển thị.</param>
/// <param name="SubjectTitle">Tên môn; null nếu môn chưa được cấu hình.</param>
/// <param name="Score">Điểm thi lịch sử (null nếu chưa có điểm).</param>
/// <param name="Status">C = Có · VR = vắng có lý do · V = vắng không lý do · (rỗng).</param>
public sealed record MatrixRow(
    string StudentCode,
    string StudentName,
    int SubjectId,
    string SubjectTitle,
    double? Score,
    string Status);

/// <summary>Một học sinh ở bảng quản lý (tra-hs).</summary>
public sealed record StudentStatRow(
    int StudentId,
    string Code,
    string FullName,
    int SubjectCount,
    bool HasPassword,
    string? Birthday = null,
    bool PasswordOnline = false);

/// <summary>Một dòng 7 cột cho bảng/xuất thi theo phòng.</summary>
public sealed record SeatingExportRow(
    string Sbd,
    string FullName,
    string Subject,
    string Slot,
    string Room,
    string Seat,
    string Code);

/// <summary>Phần đệm header/footer dùng chung cho xuất báo cáo: mỗi bên là
/// danh sách dòng; mọi thứ null/rỗng = bỏ qua phần đó.</summary>
public sealed record ReportBanner(
    IReadOnlyList<string>? Left,
    IReadOnlyList<string>? Right,
    byte[]? Logo = null,
    IReadOnlyList<string>? FooterLeft = null,
    IReadOnlyList<string>? FooterRight = null,
    string? FooterNote = null);
