/*
 * Builds a self-contained HTML statistics report for one subject from the current application
 * state. Compile filters the snapshot's candidates to the subject and derives status counts, score
 * statistics, a pass rate and a submission rate. It then sorts the final scores into five
 * equal-width bins for an inline SVG bar chart and ends with an optional per-room table and
 * footer. F formats chart coordinates, and Encode escapes every data-derived text.
 */
using System.Globalization;
using System.Net;
using ZalbeTra.Server.Core.Dashboard;

namespace ZalbeTra.Server.App.Reports;

/// <summary>Báo cáo thống kê một môn thi: số liệu điểm, tỷ lệ đạt, tỷ lệ tham gia,
/// biểu đồ phân bố điểm (SVG), thống kê theo phòng.
/// Trả tài liệu HTML tự bao gồm (biểu đồ vẽ SVG thuần, in được như PDF).</summary>
public static class SubjectStatsReport
{
    /// <summary>
    /// Everything comes from one snapshot taken here, so all counts and scores in the report
    /// describe the same moment.
    /// </summary>
    public static string Compile(AppState state, int subjectId, OrgConfig org, DateTime now)
    {
        // The subject may be missing; in that case the pass score is treated as 0 (no pass
        // threshold) and the title is empty.
        var subject = state.Server.Subject(subjectId);
        double pass = subject?.PassScore ?? 0;
        var title = subject?.Title ?? "";
        var all = state.Snapshot().Candidates.Where(c => c.SubjectId == subjectId).ToList();
        int total = all.Count;
        int finished = all.Count(c => c.Status == "Finished");
        int testing = all.Count(c => c.Status == "Testing");
        // Every candidate that is neither "Finished" nor "Testing" is counted as not joined.
        int notJoined = total - finished - testing;
        // The list of final scores drives the average, highest, lowest, pass count and histogram;
        // with no scores, all of those show "—" or an empty chart.
        var scores = DashboardScores.FinalScores(all);
        string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        string avg = scores.Count > 0 ? Num(scores.Average()) : "—";
        string mx = scores.Count > 0 ? Num(scores.Max()) : "—";
        string mn = scores.Count > 0 ? Num(scores.Min()) : "—";
        // When the pass score is 0 or less, no candidate is counted as passed and the pass rate
        // shows "—".
        int passed = pass > 0 ? scores.Count(v => v >= pass) : 0;
        // For example, 7 passed out of 9 scores gives 77.78, which rounds to "78%".
        string passRate = pass > 0 && scores.Count > 0 ? Math.Round(passed * 100.0 / scores.Count) + "%" : "—";
        // With no candidates the submission rate is 0 instead of a division by zero.
        int doneRate = total > 0 ? (int)Math.Round(finished * 100.0 / total) : 0;

        // Phân bố điểm — chia 5 bậc trên thang điểm tối đa (lấy từ đề gán hoặc suy ra từ điểm cao nhất)
        double max = subject?.MaxScore ?? 0;
        // The scale maximum falls back in turn to the subject's MaxScore, the largest MaxScore
        // among its tests, the ceiling of the top score, and finally 10.
        if (max <= 0) max = state.Server.SubjectTests(subjectId).Select(t => t.MaxScore).DefaultIfEmpty(0).Max();
        if (max <= 0 && scores.Count > 0) max = Math.Ceiling(scores.Max());
        if (max <= 0) max = 10;
        // There are five equal bins over 0 to max; for max 10 the step is 2.
        double step = max / 5.0;
        var bins = new int[5];
        // For example, a score of 7.5 gives 3 (the 6–8 bin), while a score of exactly 10 or higher
        // gives 5 or more and is clamped into the last bin.
        foreach (var v in scores) bins[Math.Clamp(step > 0 ? (int)(v / step) : 0, 0, 4)]++;
        int peak = bins.DefaultIfEmpty(0).Max();

        string logo = string.IsNullOrEmpty(org.LogoDataUri) ? "" : "<img src=\"" + org.LogoDataUri + "\" style=\"max-height:56px\"/>";
        var sb = new System.Text.StringBuilder(8192);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
          .Append("@page{size:A4;margin:14mm}html,body{margin:0;font:13px/1.5 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".hd{text-align:center;margin-bottom:14px}.hd .org{font-weight:700}.hd .t{font-size:20px;font-weight:700;margin:8px 0;color:#1565C0}")
          .Append(".stats{display:flex;flex-wrap:wrap;gap:10px;margin:10px 0}")
          .Append(".stat{border:1px solid #E2E6ED;border-radius:10px;padding:10px 14px;min-width:120px}")
          .Append(".stat .n{font-size:22px;font-weight:700}.stat .l{color:#6B7280;font-size:12px}")
          .Append(".bar{height:12px;background:#EEF1F5;border-radius:6px;overflow:hidden;margin-top:4px}.bar>span{display:block;height:100%;background:#1565C0}")
          .Append("h3{margin:18px 0 6px}table{width:100%;border-collapse:collapse}th,td{border:1px solid #888;padding:5px 8px}th{background:#f0f2f5}")
          .Append("</style></head><body>");
        sb.Append("<div class=\"hd\">").Append(logo).Append("<div class=\"org\">").Append(Encode(org.Name)).Append("</div>")
          .Append("<div class=\"t\">THỐNG KÊ MÔN THI — ").Append(Encode(title)).Append("</div>")
          .Append("<div>Ngày in: ").Append(now.ToString("dd/MM/yyyy")).Append("</div></div>");

        // Các ô số liệu
        sb.Append("<div class=\"stats\">");
        // Both the value and the label are encoded; most tiles have no label, so only the value
        // shows.
        void Stat(string n, string l = "") => sb.Append("<div class=\"stat\"><div class=\"n\">").Append(Encode(n)).Append("</div><div class=\"l\">").Append(Encode(l)).Append("</div></div>");
        Stat(total.ToString()); Stat(finished.ToString()); Stat(testing.ToString()); Stat(notJoined.ToString());
        Stat(avg); Stat(mx + " / " + mn, "Cao nhất / Thấp nhất"); Stat(pass > 0 ? Num(pass) : "—", "Điểm đạt"); Stat(passRate);
        sb.Append("</div>");
        // The bar's CSS width is the same rounded submission percentage that is printed beside it.
        sb.Append("<div>Tiến độ nộp bài: <b>").Append(doneRate).Append("%</b> (").Append(finished).Append('/').Append(total).Append(")<div class=\"bar\"><span style=\"width:")
          .Append(doneRate).Append("%\"></span></div></div>");

        // Biểu đồ phân bố điểm (SVG)
        sb.Append("<h3>Phân bố điểm</h3>");
        if (scores.Count > 0)
        {
            // Five bars of width 98.8 after a 26-unit left margin fill the 520-wide SVG; the plot
            // area starts at y 10 and is 142 high, which leaves room for the axis labels at y 166.
            double bw = 98.8; int maxH = 142;
            sb.Append("<svg width=\"").Append(520).Append("\" height=\"").Append(170).Append("\" font-size=\"11\">");
            for (int b = 0; b < 5; b++)
            {
                // Height is proportional to the tallest bin, with at least 3 units so a small
                // count stays visible: with peak 20, a bin of 10 is 71 high and a bin of 1 is 7.1.
                // Empty bins get 0.
                double h = peak > 0 && bins[b] > 0 ? Math.Max(3, (double)bins[b] / peak * maxH) : 0;
                // Each bar is inset by 6 on both sides, so it is 86.8 wide and sits on a shared
                // baseline at y 152.
                double x = 26 + b * bw + 6; double y = 10 + maxH - h; double w = bw - 12;
                sb.Append("<rect x=\"").Append(F(x)).Append("\" y=\"").Append(F(y)).Append("\" width=\"").Append(F(w)).Append("\" height=\"").Append(F(h)).Append("\" fill=\"#1565C0\" rx=\"3\"/>");
                // The count is drawn 3 units above the top of the bar.
                sb.Append("<text x=\"").Append(F(x + w / 2)).Append("\" y=\"").Append(F(y - 3)).Append("\" text-anchor=\"middle\">").Append(bins[b]).Append("</text>");
                // The bin label is the range of that bin, for example "6–8" for bin 3 when the
                // step is 2.
                string lo = Num(step * b), hi = Num(step * (b + 1));
                sb.Append("<text x=\"").Append(F(x + w / 2)).Append("\" y=\"").Append(10 + maxH + 14).Append("\" text-anchor=\"middle\" fill=\"#6B7280\">").Append(lo).Append('–').Append(hi).Append("</text>");
            }
            sb.Append("</svg>");
        }
        else sb.Append("<div style=\"color:#6B7280\">Chưa có điểm để vẽ biểu đồ.</div>");

        // Theo phòng
        var rooms = all.Where(c => !string.IsNullOrWhiteSpace(c.RoomName)).GroupBy(c => c.RoomName).OrderBy(g => g.Key).ToList();
        // Candidates with a blank room name are left out, and rooms are listed in key order.
        if (rooms.Count > 0)
        {
            sb.Append("<h3>Theo phòng</h3><table><thead><tr><th>Phòng</th><th>Sĩ số</th><th>Đã nộp</th><th>Điểm TB</th></tr></thead><tbody>");
            foreach (var g in rooms)
            {
                // Each room's average uses the same final-score rule as the subject as a whole.
                var rs = DashboardScores.FinalScores(g);
                sb.Append("<tr><td>").Append(Encode(g.Key)).Append("</td><td style=\"text-align:center\">").Append(g.Count())
                  .Append("</td><td style=\"text-align:center\">").Append(g.Count(c => c.Status == "Finished")).Append("</td><td style=\"text-align:center\">")
                  .Append(rs.Count > 0 ? Num(rs.Average()) : "—").Append("</td></tr>");
            }
            sb.Append("</tbody></table>");
        }
        // The footer is written only when the organisation config has non-blank footer text.
        if (!string.IsNullOrWhiteSpace(org.Footer)) sb.Append("<div style=\"margin-top:18px;color:#6B7280\">").Append(Encode(org.Footer)).Append("</div>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Coordinates keep at most one decimal with a dot separator, so 98.8 stays "98.8" and 32.0
    /// becomes "32".
    /// </summary>
    private static string F(double d) => d.ToString("0.#", CultureInfo.InvariantCulture);
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? "");
}
