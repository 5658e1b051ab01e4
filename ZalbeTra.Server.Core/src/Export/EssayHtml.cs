/*
 * Decides whether an essay answer holds anything to send, and builds the printable HTML document a
 * teacher receives. HasContent accepts an answer that has either visible text or an embedded
 * element. BuildDocument writes an encoded candidate header, then each question and answer as raw
 * HTML, with each graph block swapped for a note.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalbeTra.Server.Core.Export;

/// <summary>HTML helpers for the essay export pipeline.</summary>
public static class EssayHtml
{
    private static readonly Regex Tags = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex Embedded = new(@"<(img|math|table|tgraph)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Graph = new(@"<tgraph\b[^>]*>[\s\S]*?</tgraph\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when an essay answer has anything worth sending to the teacher: real text
    /// once tags/entities are stripped (covers <c>&amp;nbsp;</c>), or an image/formula/table/graph.</summary>
    public static bool HasContent(string? html)
    {
        // An embedded image, formula, table or graph counts as content even when there is no text
        // around it.
        if (string.IsNullOrWhiteSpace(html)) return false;
        if (Embedded.IsMatch(html)) return true;
        return !string.IsNullOrWhiteSpace(
            WebUtility.HtmlDecode(Tags.Replace(html, " ")).Replace('\u00A0', ' '));
    }

    /// <summary>
    /// The printable document for the teacher: candidate header, then per essay question the statement and
    /// the student's answer. Graphs in the answers are replaced by a placeholder note.
    /// </summary>
    public static string BuildDocument(string subjectTitle, string sbd, string fullName,
        IEnumerable<Essay> essays)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head>")
          .Append(@"<body style=""font-family:'Times New Roman';font-size:13pt"">")
          .Append(@"<p style=""text-align:center""><b>BÀI LÀM TỰ LUẬN</b></p>")
          .Append($@"<p>Môn: <b>{Encode(subjectTitle)}</b></p>")
          .Append($@"<p>Số báo danh: <b>{Encode(sbd)}</b> &nbsp;&nbsp; Họ và tên: <b>{Encode(fullName)}</b></p>");
        foreach (var essay in essays)
        {
            // The lazy match ends at the first closing tag, so each of several graphs is replaced
            // on its own rather than everything between the first and the last.
            var answer = Graph.Replace(essay.AnswerHtml, "<p><i>[Đồ thị — xem trên máy chủ thi]</i></p>");
            // Question and answer HTML go in unencoded so their markup renders; only the header
            // fields pass through Encode.
            sb.Append($@"<p><b><u>Câu {essay.QuestionNumber} — Đề bài:</u></b></p>")
              .Append($"<div>{essay.QuestionHtml}</div>")
              .Append($@"<p><b><u>Câu {essay.QuestionNumber} — Bài làm:</u></b></p>")
              .Append($"<div>{answer}</div>");
        }
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>
    /// A null value becomes an empty string, so header fields never print as a missing value.
    /// </summary>
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? "");

    public sealed record Essay(int QuestionNumber, string QuestionHtml, string AnswerHtml);
}
