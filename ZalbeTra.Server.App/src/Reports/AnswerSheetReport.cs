/*
 * Builds printable HTML answer sheets, one page per candidate. Compile writes one stylesheet, then
 * fills the header and footer templates for each candidate through TableReportCompiler.Substitute.
 * Substitution uses the shared variables plus organisation and candidate values. Each sheet then
 * shows an info block, an answer grid four questions wide, and the totals. Candidate text is
 * HTML-encoded, while the templates are inserted after substitution without further encoding.
 * SampleData provides one fictitious candidate for preview and test printing.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Reports;

/// <summary>Dữ liệu in phiếu trả lời: biến chung (MON, NGAY) và phiếu của từng thí sinh.</summary>
public sealed class AnswerSheetData
{
    /// <summary>
    /// These shared values are copied for each candidate before candidate-specific keys are added.
    /// </summary>
    public Dictionary<string, string> Vars { get; } = new();
    public List<AnswerSheetDto> Candidates { get; } = new();
}

/// <summary>Phiếu trả lời: mỗi thí sinh một tờ — thông tin, đáp án đã chọn từng câu, điểm.</summary>
public static class AnswerSheetReport
{
    public const string Key = "answer-sheet";

    public static ReportDefinition DefaultDefinition() => new()
    {
        HeaderHtml = "<table style=\"width:100%\"><tr><td style=\"text-align:center;width:45%\">{ORG_PARENT}<br/><b>{ORG_NAME}</b></td>"
            + "<td style=\"text-align:center\"><b>{QUOC_HIEU}</b><br/><u>{QUOC_HIEU_2}</u></td></tr></table>"
            + "<h2 style=\"text-align:center;margin:10px 0 2px\">PHIẾU TRẢ LỜI</h2><div style=\"text-align:center\">Môn: <b>{MON}</b></div>",
        FooterHtml = "<table style=\"width:100%;margin-top:18px\"><tr><td style=\"text-align:center\"><b>Thí sinh</b><br/><i>(ký, ghi rõ họ tên)</i></td>"
            + "<td style=\"text-align:center\"><b>Giám thị</b><br/><i>(ký, ghi rõ họ tên)</i></td></tr></table>",
        Table = new TableDef { Borders = true, ShowIndex = false },
    };

    public static string Compile(ReportDefinition def, AnswerSheetData data, OrgConfig org)
    {
        // Any PageSize other than exactly "A4-landscape" prints portrait.
        var landscape = def.PageSize == "A4-landscape";
        var sb = new StringBuilder(16 * 1024);
        // Each sheet forces a page break after it, except the last one, which avoids a blank final
        // page.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4").Append(landscape ? " landscape" : "").Append(";margin:12mm}")
          .Append("html,body{margin:0;font:13px/1.45 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".sheet{page-break-after:always}.sheet:last-child{page-break-after:auto}")
          .Append(".info{margin:8px 0;width:100%}.info td{padding:2px 6px}")
          .Append(".ans{border-collapse:collapse;width:100%;margin-top:6px}.ans td,.ans th{padding:3px 6px;text-align:center;")
          .Append(def.Table.Borders ? "border:1px solid #555}" : "border-bottom:1px solid #ccc}")
          .Append(".ans th{background:#f0f2f5}.ok{color:#2E7D32}.no{color:#C62828}.total{margin-top:10px;font-size:15px}")
          .Append("</style></head><body>");

        foreach (var c in data.Candidates)
        {
            // Organisation and candidate keys are set after the copy, so they override entries
            // with the same name in data.Vars.
            var vars = new Dictionary<string, string>(data.Vars)
            {
                ["ORG_NAME"] = org.Name, ["ORG_ADDRESS"] = org.Address, ["ORG_PARENT"] = org.ParentUnit,
                ["QUOC_HIEU"] = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", ["QUOC_HIEU_2"] = "Độc lập - Tự do - Hạnh phúc",
                ["SBD"] = c.Sbd, ["HO_TEN"] = c.FullName, ["MA_DE"] = c.TestCode, ["PHONG"] = c.RoomName ?? "",
            };
            // MON falls back to the candidate's subject title when it is missing or empty.
            if (!vars.ContainsKey("MON") || vars["MON"].Length == 0) vars["MON"] = c.SubjectTitle;

            sb.Append("<div class=\"sheet\"><div class=\"rpt-header\">").Append(TableReportCompiler.Substitute(def.HeaderHtml, vars, org)).Append("</div>");
            // Null birthday, room and slot print as empty text. The finish time is converted to
            // local time and formatted with invariant culture; if it is missing, the cell stays
            // blank.
            sb.Append("<table class=\"info\"><tr><td>Số báo danh: <b>").Append(E(c.Sbd)).Append("</b></td><td>Họ tên: <b>").Append(E(c.FullName))
              .Append("</b></td><td>Ngày sinh: ").Append(E(c.Birthday ?? "")).Append("</td></tr><tr><td>Phòng: ").Append(E(c.RoomName ?? ""))
              .Append(" · Ca: ").Append(E(c.SlotName ?? "")).Append("</td><td>Mã đề: <b>").Append(E(c.TestCode)).Append("</b></td><td>Nộp lúc: ")
              .Append(c.FinishedUtc is { } f ? f.ToLocalTime().ToString("HH:mm dd/MM/yyyy", CultureInfo.InvariantCulture) : "").Append("</td></tr></table>");

            // Bốn cụm (Câu | Trả lời | Điểm) trên một dòng để một tờ chứa được nhiều câu.
            const int perLine = 4;
            sb.Append("<table class=\"ans\"><thead><tr>");
            // Repeats the three header cells four times, giving 12 columns.
            for (int k = 0; k < perLine; k++) sb.Append("<th>Câu</th><th>Trả lời</th><th>Điểm</th>");
            sb.Append("</tr></thead><tbody>");
            var rows = c.Rows;
            // Steps four questions at a time. For 10 questions this makes three rows, and the last
            // row fills two clusters and pads the other two.
            for (int i = 0; i < rows.Count; i += perLine)
            {
                sb.Append("<tr>");
                for (int k = 0; k < perLine; k++)
                {
                    // Padding keeps every row at 12 cells, so the columns stay aligned under the
                    // header.
                    if (i + k >= rows.Count) { sb.Append("<td></td><td></td><td></td>"); continue; }
                    var r = rows[i + k];
                    // Class "ok" marks correct answers and "no" marks answered but wrong ones.
                    // Unanswered questions get no class and show an em dash. Scores show at most 2
                    // decimals.
                    sb.Append("<td><b>").Append(E(r.Number)).Append("</b></td><td class=\"").Append(r.Correct ? "ok" : r.HasAnswer ? "no" : "")
                      .Append("\">").Append(r.HasAnswer ? E(r.Answer) : "—").Append("</td><td>").Append(Num(r.Score, 2)).Append('/').Append(Num(r.MaxScore, 2)).Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");

            // A missing final score prints as an em dash and uses the candidate's own ScoreDigits.
            sb.Append("<div class=\"total\">Đã làm: <b>").Append(c.Answered).Append('/').Append(c.Total).Append("</b> · Điểm: <b>")
              .Append(c.FinalScore is { } fs ? Num(fs, c.ScoreDigits) : "—").Append("</b>");
            // Shown only when a penalty exists. The percentage is capped at 100, so a penalty of
            // 150 prints 100%, and the score before the penalty follows.
            if (c.Penalty > 0) sb.Append(" (trừ ").Append(Math.Min(c.Penalty, 100)).Append("% vi phạm, điểm bài ").Append(c.Score is { } s ? Num(s, c.ScoreDigits) : "—").Append(')');
            sb.Append("</div>");
            sb.Append("<div class=\"rpt-footer\">").Append(TableReportCompiler.Substitute(def.FooterHtml, vars, org)).Append("</div></div>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Một phiếu mẫu để xem trước và in thử.</summary>
    public static AnswerSheetData SampleData()
    {
        var data = new AnswerSheetData();
        data.Vars["MON"] = "Toán";
        data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var rows = new List<AnswerSheetRowDto>();
        // Twelve sample questions: the letter is 'A' plus i mod 4, so question 1 is B and question
        // 4 is A. Every third question scores 0 and is marked wrong; the others score 0.5 of 0.5.
        for (int i = 1; i <= 12; i++)
            rows.Add(new AnswerSheetRowDto(i.ToString(), ((char)('A' + i % 4)).ToString(), i % 3 == 0 ? 0 : 0.5, 0.5, i % 3 != 0, true, true));
        data.Candidates.Add(new AnswerSheetDto(1, "001", "Nguyễn Văn An", "HS001", "01/01/2010", "Toán", "P101", "Ca 1", "1",
            "Đề 01", "101", "Finished", 4, 4, 6, 12, 12, 2, 0, DateTime.UtcNow, rows, 0, 0));
        return data;
    }

    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// Digits are clamped to 0–4 and trailing zeros are dropped. With 2 digits, 7.5 gives "7.5", 7
    /// gives "7" and 7.256 gives "7.26", always with a dot as separator.
    /// </summary>
    private static string Num(double v, int digits) => v.ToString("0." + new string('#', Math.Clamp(digits, 0, 4)), CultureInfo.InvariantCulture);
}
