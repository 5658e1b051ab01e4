/*
 * Builds a self-contained HTML report of per-student results by section, styled with inline CSS so
 * it prints as A4 pages. Compile writes the whole document into one StringBuilder in a fixed
 * order: the style block, a header, one chip per section with the cohort average, then one card
 * per student. The small helpers below handle HTML-encoding, whole-number percentages, the colour
 * band of a section and readable durations, and they are shared by every part of the page. Any
 * text that comes from data goes through Encode before it is appended.
 */
using System.Globalization;
using System.Net;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Reports;

/// <summary>Báo cáo phân tích năng lực thí sinh theo từng phần. Trả tài liệu HTML tự bao gồm
/// (biểu đồ thanh CSS thuần, in được như PDF).</summary>
public static class StudentAnalysisReport
{
    /// <summary>
    /// Reads only the given DTO, organisation config and clock, so the same inputs always give the
    /// same HTML string; the print date comes from now and not from the system clock.
    /// </summary>
    public static string Compile(StudentAnalysisDto data, OrgConfig org, DateTime now)
    {
        // When there is no logo data URI the header simply omits the image rather than writing an
        // empty img tag.
        string logo = string.IsNullOrEmpty(org.LogoDataUri) ? "" : "<img src=\"" + org.LogoDataUri + "\" style=\"max-height:56px\"/>";
        // 16384 is only the starting capacity; the builder grows as needed when there are many
        // students.
        var sb = new System.Text.StringBuilder(16384);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          // Khổ GIẤY in. Trên màn hình hiển thị là trang A4 (nền xám, trang trắng).
          .Append("@page{size:A4;margin:14mm}")
          .Append("*{box-sizing:border-box}html,body{margin:0;font:13px/1.6 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append("img{max-width:100%;height:auto}")
          .Append("@media screen{body{background:#F4F6FA;padding:28px 0}")
          .Append(".page{max-width:840px;margin:0 auto;background:#fff;padding:32px 36px;border-radius:14px;box-shadow:0 1px 6px rgba(15,23,42,.08)}}")
          .Append("@media print{.page{padding:0}}")
          .Append(".hd{text-align:center;border-bottom:2px solid #1565C0;padding-bottom:14px;margin-bottom:18px}")
          .Append(".hd .org{font-weight:700;letter-spacing:.2px}.hd .t{font-size:21px;font-weight:700;margin:6px 0;color:#0D47A1}")
          .Append(".hd .sub{font-size:12px;color:#6B7280}")
          .Append(".cohort{display:flex;flex-wrap:wrap;gap:8px;margin:0 0 18px;align-items:center}")
          .Append(".cohort .lbl{font-weight:700;font-size:12px;color:#374151}")
          .Append(".cohort .b{background:#F4F6FA;border:1px solid #E2E6ED;border-radius:999px;padding:5px 12px;font-size:12px}")
          // Thẻ thí sinh — mỗi người một thẻ, tự ngắt trang để không bị cắt đôi khi in
          .Append(".st{padding:14px 16px;margin-bottom:12px;border:1px solid #E8ECF2;border-left:4px solid #1565C0;border-radius:10px;background:#FCFDFE;page-break-inside:avoid}")
          .Append(".sh{display:flex;align-items:center;gap:8px;margin-bottom:8px}.sh .nm{font-weight:700;font-size:14px}.sh .id{color:#6B7280;font-size:12px}")
          .Append(".sh .sc{margin-left:auto;background:#E3F0FB;color:#0D47A1;font-weight:700;border-radius:999px;padding:3px 12px;font-size:13px}")
          .Append(".parts{display:flex;flex-wrap:wrap;gap:8px;margin:6px 0 10px}")
          .Append(".p{display:flex;align-items:center;gap:8px;border:1px solid #E2E6ED;border-radius:8px;padding:5px 10px;font-size:12px;background:#fff}")
          .Append(".p .lbl{font-weight:600}.p .frac{color:#6B7280}")
          .Append(".p .bar{width:64px;height:8px;background:#EEF1F5;border-radius:4px;overflow:hidden}.p .bar>span{display:block;height:100%}")
          .Append(".p .pct{font-weight:700;min-width:34px;text-align:right}")
          .Append(".ok .bar>span{background:#2E7D32}.ok .pct{color:#2E7D32}")
          .Append(".warn .bar>span{background:#F9A825}.warn .pct{color:#B8860B}")
          .Append(".bad .bar>span{background:#C62828}.bad .pct{color:#C62828}")
          .Append(".meta{display:flex;flex-wrap:wrap;gap:6px;font-size:12px;color:#374151;border-top:1px dashed #E2E6ED;padding-top:8px}")
          .Append(".tag{background:#F4F6FA;border-radius:6px;padding:2px 8px}.tag b{color:#1B7A34}.tag .w{color:#C62828;font-weight:700}")
          .Append("</style></head><body><div class=\"page\">");

        // Đầu trang — trường, tên báo cáo, môn thi, ngày in
        sb.Append("<div class=\"hd\">").Append(logo).Append("<div class=\"org\">").Append(Encode(org.Name)).Append("</div>")
          .Append("<div class=\"t\">PHÂN TÍCH THÍ SINH — ").Append(Encode(data.SubjectTitle)).Append("</div>")
          .Append("<div class=\"sub\">Ngày in: ").Append(now.ToString("dd/MM/yyyy")).Append(" · Đã nộp: ").Append(data.FinishedCount).Append(" thí sinh</div></div>");

        // Tóm tắt: TB cả lớp theo từng phần — cho thí sinh so sánh với mặt bằng chung
        if (data.PartNames.Count > 0)
        {
            // The cohort strip is written only when the DTO lists section names, and it follows
            // the order of PartNames.
            sb.Append("<div class=\"cohort\"><span class=\"lbl\">TB lớp theo phần:</span>");
            foreach (var p in data.PartNames)
            {
                // A section that is named but has no entry in CohortPercent is shown as 0% instead
                // of failing the lookup.
                var tb = data.CohortPercent.TryGetValue(p, out var v) ? v : 0;
                // WholeNumber drops the decimals, so a cohort average of 66.7 is shown as "67%".
                sb.Append("<span class=\"b\">").Append(Encode(p)).Append(": <b>").Append(WholeNumber(tb)).Append("%</b></span>");
            }
            sb.Append("</div>");
        }

        foreach (var st in data.Students)
        {
            // A null score is shown as "—"; otherwise "0.##" with the invariant culture gives
            // "7.25" or "8", always with a dot and never a comma.
            sb.Append("<div class=\"st\"><div class=\"sh\"><span class=\"nm\">").Append(Encode(st.FullName)).Append("</span> <span class=\"id\">")
              .Append(Encode(st.Sbd)).Append("</span>").Append("<span class=\"sc\">").Append(st.Score?.ToString("0.##", CultureInfo.InvariantCulture) ?? "—").Append(" đ</span></div>");
            // Các phần trả lời — thanh tỉ lệ, màu theo mức đạt (≥75 tốt · ≥50 khá · dưới 50 cần ôn)
            sb.Append("<div class=\"parts\">");
            // Each section chip gets a band class from its percent: 49.9 gives "bad", 50 to 74.9
            // gives "warn", and 75 or more gives "ok". The CSS colours the bar and the percentage
            // from that class.
            foreach (var pp in st.Parts)
                sb.Append("<div class=\"p ").Append(BandClass(pp.Percent)).Append("\">")
                  .Append("<span class=\"lbl\">").Append(Encode(pp.Part)).Append("</span>")
                  .Append("<span class=\"frac\">").Append(pp.Correct).Append('/').Append(pp.Total).Append("</span>")
                  .Append("<span class=\"bar\"><span style=\"width:").Append(WholeNumber(pp.Percent)).Append("%\"></span></span>")
                  .Append("<span class=\"pct\">").Append(WholeNumber(pp.Percent)).Append("%</span></div>");
            // The bar's inline width and the printed percentage both use the same rounded value,
            // so the fill matches the number shown.
            sb.Append("</div>");
            // Phát hiện — phần mạnh/yếu, thời gian làm, số lần đổi đáp án, bỏ trống
            sb.Append("<div class=\"meta\">");
            // The strong and weak tags appear only when a section name is present, so a student
            // with no analysis gets neither tag.
            if (!string.IsNullOrEmpty(st.StrongPart)) sb.Append("<span class=\"tag\">Mạnh: <b>").Append(Encode(st.StrongPart)).Append("</b></span>");
            if (!string.IsNullOrEmpty(st.WeakPart)) sb.Append("<span class=\"tag\">Yếu: <span class=\"w\">").Append(Encode(st.WeakPart)).Append("</span></span>");
            // A missing duration prints "—"; otherwise FormatDuration turns the seconds into
            // minutes and seconds.
            sb.Append("<span class=\"tag\">⏱ Thời gian làm bài: ").Append(st.DurationSec is int sec ? FormatDuration(sec) : "—").Append("</span>");
            // The number of answer changes is always printed, even when it is zero.
            sb.Append("<span class=\"tag\">Số lần đổi đáp án: ").Append(st.TotalChanges).Append("</span>");
            // The blank count is shown only when it is positive.
            if (st.Blank > 0) sb.Append("<span class=\"tag\">Bỏ trống: ").Append(st.Blank).Append(" câu</span>");
            sb.Append("</div></div>");
        }
        // This closes the .page wrapper that was opened at the end of the style block.
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// A null string becomes empty before encoding, so missing names produce no text instead of an
    /// exception.
    /// </summary>
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The "0" format rounds to an integer string with the invariant culture, for example 82.4
    /// becomes "82".
    /// </summary>
    internal static string WholeNumber(double v) => v.ToString("0", CultureInfo.InvariantCulture);
    // Ngưỡng phân loại: ≥75% tốt (xanh) · 50–74% khá (vàng) · dưới 50% cần ôn (đỏ)
    internal static string BandClass(double p) => p < 50 ? "bad" : p < 75 ? "warn" : "ok";
    /// <summary>
    /// The seconds are zero-padded only when there is a minutes part: 125 gives "2 phút 05 giây"
    /// and 45 gives "45 giây".
    /// </summary>
    internal static string FormatDuration(int sec) => sec / 60 > 0 ? $"{sec / 60} phút {sec % 60:00} giây" : $"{sec % 60} giây";
}
