namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Dòng thí sinh đọc từ file nhập.
/// Thông tin riêng TÙY CHỌN, mọi giá trị giữ dạng chữ (giáo viên điền sao nhập vậy).</summary>
public sealed record ImportStudentRow(string Code, string Name, string Group,
    string? Birthday = null, string? Gender = null,
    int? RoomId = null, int? SlotId = null,
    string? Sbd = null, string? Password = null);
