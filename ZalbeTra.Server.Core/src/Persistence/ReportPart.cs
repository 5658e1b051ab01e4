namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Represents a single part/chunk of a candidate report.
/// A part can either consist of text runs (with formatting) and alignment,
/// or it can contain raw image data.
/// </summary>
/// <remarks>
/// This type is used as an internal DTO when aggregating and rendering
/// report fragments.
/// </remarks>
internal sealed class ReportPart
{
    /// <summary>
    /// List of text runs that belong to this part. Each run can have its own
    /// formatting (bold, italic, underline) and/or font size.
    /// </summary>
    public List<ReportRun> Runs { get; } = new();

    /// <summary>
    /// Horizontal alignment for the part content.
    /// </summary>
    public string Align { get; set; } = "left";

    /// <summary>
    /// Optional raw image bytes for image parts.
    /// </summary>
    public byte[]? Image { get; set; }

    /// <summary>
    /// Indicates whether this part has no meaningful content.
    /// A part is considered empty if it has no image and all runs are empty.
    /// </summary>
    public bool IsEmpty => Image == null && Runs.All(r => r.Text.Length == 0);
}
