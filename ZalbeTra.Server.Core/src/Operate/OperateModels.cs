namespace ZalbeTra.Server.Core.Operate;

/// <summary>Vai trò giám thị: Chief = điều hành chung, Room = giám thị một phòng thi.</summary>
public enum OperatorRole { Chief, Room }

/// <summary>
/// Danh tính một giám thị. <paramref name="Role"/> = Chief là điều hành chung,
/// Room là giám thị một phòng thi.
/// </summary>
public sealed record OperatorIdentity(OperatorRole Role, int? RoomId, string? RoomName, string Name)
{
    /// <summary>
    /// Every role other than Chief gets the room format, and a null RoomName prints as empty
    /// text.
    /// </summary>
    public string Label => Role == OperatorRole.Chief
        ? $"Điều hành chung · {Name}"
        : $"Giám thị {RoomName} · {Name}";
}

/// <summary>
/// Một dòng "phòng → mã".
/// </summary>
public sealed record OperateRoomCode(int RoomId, string RoomName, string Code);

/// <summary>
/// Kết quả đăng nhập bằng mã phòng; trả luôn thông tin kỳ thi và tên giám thị ngay ở bước
/// đăng nhập.
/// </summary>
public sealed record OperateSignInResult(bool Ok, string Message, string Role = "", string RoomName = "",
    string ExamName = "", string Name = "");

/// <summary>
/// Plain success-or-failure outcome with a message, for operations that return no other data.
/// </summary>
public sealed record OperateResult(bool Ok, string Message);
