namespace ZalbeTra.Shared;

/// <summary>
/// These are handler names the server invokes on clients. The string values are the contract
/// between both sides, so changing one breaks clients that use the old text.
/// </summary>
public static class ClientMethods
{
    public const string ServerLog = "ServerLog";
    public const string ForceCollect = "ForceCollect";
    public const string TimeAdjusted = "TimeAdjusted";
    public const string SessionTakenOver = "SessionTakenOver";
    public const string Message = "Message";
    public const string Suspended = "Suspended";
    public const string SubjectStateChanged = "SubjectStateChanged";
    /// <summary>Server đã duyệt yêu cầu thoát của client (param subjectCode).</summary>
    public const string ExitApproved = "ExitApproved";
    /// <summary>Admin vừa lưu một câu hỏi — gửi kèm câu đã cập nhật để client không phải
    /// tải lại cả bài; đội thu sẽ tải riêng phần ảnh/file MỚI (dựa trên manifest).</summary>
    public const string QuestionUpdated = "QuestionUpdated";

    /// <summary>Server vừa đổi bộ tài nguyên (thêm ảnh/file vào câu, nộp bài tự luận,
    /// phiên chấm chạy xong, hoặc admin thêm ảnh ở tab Ghi âm). Param: hash manifest mới
    /// (null nếu trống) + số bản ghi. Client coi khác hash ⇒ cần quét bổ sung (xem
    /// LocalContentCache.HasMissingAssetsAsync / AssetManifestHash).</summary>
    public const string AssetManifestChanged = "AssetManifestChanged";

    /// <summary>Danh sách KT thí sinh được thấy (link / phòng đồng sở hữu) vừa đổi —
    /// gửi riêng cho từng cổng thí sinh để tự tải lại, không kéo tay.</summary>
    public const string MySubjectsChanged = "MySubjectsChanged";
}
