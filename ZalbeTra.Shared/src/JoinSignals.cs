namespace ZalbeTra.Shared;

/// <summary>
/// Chuỗi lỗi server trả về khi thí sinh dán đúng link rồi bấm VÀO THI.
/// Client (MainViewModel.TryJoinByLinkAsync) nhận diện để hiển thị lời trấn an
/// thay vì thông báo lỗi nghiêm trọng:
///  - <see cref="SwitchPending"/>: link khác KT cũ, nhưng có PHÒNG KT ĐANG CHẠY
///    (mọi thí sinh của nó đã vào) ⇒ tự chuyển;
///  - <see cref="SwitchDenied"/>: link khác KT cũ và phòng cũ CHƯA bắt đầu ⇒ thí
///    sinh phải thoát KT cũ / xin phép.
/// </summary>
public static class JoinSignals
{
    /// <summary>
    /// The double-underscore form sets these apart from readable error text. Server and client must
    /// keep exactly the same strings.
    /// </summary>
    public const string SwitchPending = "__SWITCH_PENDING__";
    public const string SwitchDenied = "__SWITCH_DENIED__";
}
