using System.Net;
using System.Text.RegularExpressions;

namespace ZalbeTra.Server.Core.Export;

/// <summary>Ghép HTML tự luận (đề + bài làm) thành một .doc cho PIN xuất bài — miền thuần, không phụ thuộc DB.</summary>
public static class EssayHtml
{
    private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex Embedded = new(@"<(img|math|table|tgraph)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Graph = new(@"<tgraph\b[^>]*>[\s\S]*?</tgraph\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Có nội dung thật: chữ/số sau khi bỏ HTML, hoặc có ảnh/công thức/bảng/đồ thị.</summary>
    public static bool HasContent(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return false;
        // Images, formulas, tables or graphs count as content even with no text, e.g. an answer
        // that is only "<img>".
        if (Embedded.IsMatch(html)) return true;
        // Tags become spaces and non-breaking spaces become plain spaces, so "<p>&nbsp;</p>"
        // counts as empty.
        string t = WebUtility.HtmlDecode(Tags.Replace(html, " ")).Replace('\u00A0', ' ');
        return !string.IsNullOrWhiteSpace(t);
    }

    /// <summary>HTML chuẩn tối thiểu (dùng mã hiệu Simple File Html để Word mở được là .doc thật).</summary>
    public static string BuildDocument(string subjectTitle, string sbd, string fullName, int questionNumber,
                                       string questionHtml, string answerHtml)
    {
        // Đồ thị (<tgraph>) là dynamic element, không thuộc mã hiệu Simple File Html của Word →
        // thay bằng ghi chú trong bản xuất.
        string ans = Graph.Replace(answerHtml, "<p><i>[Đồ thị — xem trên máy chủ thi]</i></p>");
        // Only the header fields are HTML-encoded; the question and answer HTML are inserted as
        // raw markup.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body style=\"font-family:'Times New Roman';font-size:13pt\">"
               + $"<p style=\"text-align:center\"><b>BÀI LÀM TỰ LUẬN — CÂU {questionNumber}</b></p>"
               + "<p>Môn: <b>" + B(subjectTitle) + "</b></p>"
               + $"<p>Số báo danh: <b>{B(sbd)}</b> &nbsp;&nbsp; Họ và tên: <b>{B(fullName)}</b></p>"
               + $"<p><b><u>Đề bài (câu {questionNumber}):</u></b></p><div>" + questionHtml + "</div>"
               + "<p><b><u>Bài làm:</u></b></p><div>" + ans + "</div></body></html>";
    }

    private static string B(string? s) => WebUtility.HtmlEncode(s ?? "");
}
