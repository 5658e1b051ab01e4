namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Represents a single formatted text fragment used when building reports.
/// Allows inline styling such as bold, italic, underline and font size.
/// </summary>
/// <param name="Text">The text content of the run.</param>
/// <param name="Bold">true if the run should be bold.</param>
/// <param name="Italic">true if the run should be italic.</param>
/// <param name="Underline">true if the run should be underlined.</param>
/// <param name="SizePt">Font size in points for the run.</param>
internal sealed record ReportRun(
    string Text,
    bool Bold,
    bool Italic,
    bool Underline,
    double SizePt);
