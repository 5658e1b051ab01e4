namespace ZalbeTra.Shared.Time;

/// <summary>
/// Chế độ giờ thi / lịch nộp — Scheduled không còn.
/// </summary>
public enum TimeMode : byte
{
    /// <summary>
    /// Explicit values keep saved modes valid, so existing members must not be renumbered.
    /// </summary>
    Flexible = 0,
    FixedStart = 1,
    Fixed = 2,
    FixedEnd = 3,
}
