namespace ZalbeTra.Shared;

/// <summary>
/// Lý do server từ chối một câu trả lời (hub.invoke trả chuỗi này thay vì null).
/// Client hiển thị để thí sinh biết câu nào KHÔNG được ghi điểm (mất kết nối lâu,
/// chạm giờ hết, KT đã đóng) — trước đây lỗi này KHÔNG hiện ra ⇒ "tưởng xong mà
/// admin vẫn không nhận được điểm".
/// </summary>
public static class AnswerReject
{
    /// <summary>Không còn phiên thi của thí sinh (phiên bị đẩy / hết phiên).</summary>
    public const string NoSession = "no-session";

    /// <summary>Kỳ thi (KT) đã kết thúc ⇒ bài nộp tại đây sẽ không được chấm.</summary>
    public const string Closed = "closed";

    /// <summary>Chạm hạn chót của phiên (CurrentEndUtc đã qua) — câu trả lời bị bỏ.</summary>
    public const string Expired = "expired";
}
