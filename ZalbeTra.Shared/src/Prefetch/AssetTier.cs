namespace ZalbeTra.Shared.Prefetch;

/// <summary>
/// 3 tầng cho admin tick trước khi mở KT.
/// ⚠ Tầng Media stream theo byte — tổng dung lượng media KHÔNG bị chặn; Image/Other
/// vẫn vào SQLite BLOB.
/// </summary>
public enum AssetTier
{
    /// <summary>
    /// Explicit values keep stored tier numbers stable if members are reordered.
    /// </summary>
    Image = 0, // <2MB — offline-critical
    Media = 1, // >=2MB — stream theo byte, không bao giờ dung hoà
    Other = 2, // Catch-all
}
