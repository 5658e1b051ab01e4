namespace ZalbeTra.Client.Core;

/// <summary>Nguyên nhân một nỗ lực kết nối SignalR thất bại, để ghi đúng vào log.</summary>
public enum ConnectFailure
{
    /// <summary>Không tới được server (lỗi mạng, DNS, connection refused...).</summary>
    NoResponse,

    /// <summary>Có tiến trình nhận kết nối nhưng trả lời không phải tín hiệu (trang báo lỗi của HTTP server khác, port đã bị chiếm).</summary>
    Refused,

    /// <summary>Tên miền không tồn tại (DNS không phân giải được), khác hẳn mất mạng hay lỗi phía ZalbeTra.</summary>
    HostNotFound,

    /// <summary>Có một tiến trình đang giữ cổng nhưng không phải máy chủ thi (bị HTTP server khác chiếm cổng).</summary>
    NotExamServer,

    /// <summary>Ngoại lệ khác (bug ở tầng trên).</summary>
    Other,
}
