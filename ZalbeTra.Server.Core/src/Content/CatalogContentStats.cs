namespace ZalbeTra.Server.Core.Content;

/// <summary>Thống kê nội dung.</summary>
public sealed record CatalogContentStats(
    int Subjects,
    int Tests,
    int Questions,
    int AnswerOptions,
    long HtmlChars)
{
    /// <summary>UTF-16 → UTF-8 xấp xỉ ×2 ký tự.</summary>
    public long ApproxHtmlBytes => HtmlChars * 2;

    /// <summary>
    /// 1,048,576 chars gives "HTML ~2.0 MB"; F1 and N0 use the current culture's separators.
    /// </summary>
    public override string ToString() =>
        $"{Subjects} môn · {Tests} mã đề · {Questions} câu · {AnswerOptions} đáp án · " +
        $"HTML ~{ApproxHtmlBytes / 1024d / 1024d:F1} MB ({HtmlChars:N0} ký tự)";
}
