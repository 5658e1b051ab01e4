/*
 * Renders a student's exam result as one self-contained HTML string, built from the main window
 * view model and its ResultDetail. BuildResultPage drives the whole page. It writes the head with
 * inline CSS, then a .page wrapper holding the header, the score ring, either the
 * choice/essay/total cards or the four-stat row, an optional per-part table, and finally either a
 * flat leaf-question grid or a nested review. Each Append helper writes balanced markup into the
 * one shared StringBuilder, so the call order is the visual order. Text from the data is
 * HTML-encoded through Enc, scores go through PointsText.Number, and percentages are formatted
 * with the invariant culture so CSS values keep a dot as decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Client.App.ViewModels;
using ZalbeTra.Paper;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.App;

/// <summary>
/// Builds full HTML document for a student's exam result screen.
///
///   • Header card with exam title, code and SBD/seat.
///   • Score summary: ring + large score number / pass-fail badge.
///   • Choice / Essay / Total detail cards with progress bars, or stat cards
///     (Điểm thô / Đã làm / Bỏ qua / Thời gian).
///   • Per-part score breakdown table with progress bars when there are several parts.
///   • For viewscore=2 (đáp án): grid of answered/correct/incorrect indicators;
///     otherwise a detailed question-by-question review (bài làm vs đáp án đúng).
/// </summary>
public static class ResultHtmlBuilder
{
    /// <summary>
    /// Returns a complete document. fontSize becomes the root font size that every rem-based style
    /// scales from. A non-empty baseUrl emits the MathJax configuration in the head and also loads
    /// the MathJax script before the closing body tag.
    /// </summary>
    public static string BuildResultPage(MainWindowViewModel vm, double fontSize, string? baseUrl = null)
    {
        // 8 KiB is only the starting capacity; the builder grows as needed for long reviews.
        var sb = new StringBuilder(8 * 1024);
        AppendResultHead(sb, fontSize, baseUrl);
        sb.Append("<div class=\"page\">");

        // With no ResultDetail, the header, score, cards and part table are all skipped, but the
        // question section below can still be written.
        var d = vm.ResultDetail;
        if (d is not null)
        {
            AppendHeader(sb, d);
            AppendScoreSection(sb, vm, d);
            // ShowChoiceEssaySplit picks either the three detail cards or the four-stat row, never
            // both.
            if (vm.ShowChoiceEssaySplit)
                AppendSplitCards(sb, vm, d);
            else
                AppendStatsRow(sb, d);

            // The part table needs ViewScore above zero and at least two parts; a single-part exam
            // gets no table.
            if (d is { ViewScore: > 0 } && d.Parts is { Count: > 1 })
                AppendPartCard(sb, d.Parts);
        }

        // When d is null, d?.ViewScore is null rather than 2, so the review is chosen.
        if (vm.ResultQuestions.Count > 0)
        {
            // viewscore=2: leaf-question grid.
            // Otherwise: per-question review.
            if (d?.ViewScore == 2)
                AppendQuestionGrid(sb, vm.ResultQuestions);
            else
                AppendReview(sb, vm.ResultQuestions);
        }

        // Closes the .page div opened before the sections.
        sb.Append("</div>"); // .page
        if (!string.IsNullOrEmpty(baseUrl))
            sb.Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\" id=\"MathJax-script\" async></script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Header / score section.
    // ------------------------------------------------------------------

    private static void AppendHeader(StringBuilder sb, ResultDetailDto d)
    {
        // Every field goes through Enc, so a null code or seat number renders as an empty span.
        sb.Append("<div class=\"result-header\">");
        sb.Append("<div class=\"result-subject\">").Append(Enc(d.SubjectTitle)).Append("</div>");
        sb.Append("<div class=\"result-title\">").Append(Enc(d.FullName)).Append("</div>");
        sb.Append("<div class=\"result-meta\"><span>Mã: ").Append(Enc(d.Code)).Append("</span>")
          .Append("<span>SBD/Chỗ: ").Append(Enc(d.Sbd)).Append("</span></div>");
        sb.Append("</div>");
    }

    private static void AppendScoreSection(StringBuilder sb, MainWindowViewModel vm, ResultDetailDto d)
    {
        // The same percentage drives both the ring fill and the percent label, so the two always
        // agree.
        var pct = vm.ResultRingPercent;
        // "0.#" keeps at most one decimal and drops a trailing zero: 72.46 gives "72.5" and 80.0
        // gives "80". The invariant culture keeps the dot that the CSS gradient needs.
        var pctTxt = pct.ToString("0.#", CultureInfo.InvariantCulture);
        // With a pass mark set, the ring is green or red according to IsPassed; with PassScore at
        // 0 or below it is a neutral blue.
        var ringColor = d.PassScore > 0
            ? (d.IsPassed ? "#16a34a" : "#dc2626")
            : "#2563eb";

        sb.Append("<div class=\"result-score-section\">");
        // The ring is a conic gradient: the ring colour runs from 0 up to pct and grey from pct to
        // 100%. For example, 72.5 yields "#16a34a 72.5%, #e2e8f0 72.5%". The white inner circle
        // covers the middle, so only a band shows.
        sb.Append("<div class=\"result-score-modern\">");

        // Ring
        sb.Append("<div class=\"result-score-ring\" style=\"background:conic-gradient(")
          .Append(ringColor).Append(' ')
          .Append(pctTxt).Append("%, #e2e8f0 ").Append(pctTxt).Append("%)\">");
        sb.Append("<div class=\"result-score-ring-inner\">");
        // The headline score comes from the view model, while the maximum under it comes from the
        // detail DTO.
        sb.Append("<div class=\"result-score-ring-value\">").Append(Number(vm.ResultHeadlineScore)).Append("</div>");
        sb.Append("<div class=\"result-score-ring-max\">/ ").Append(Number(d.MaxScore)).Append("</div>");
        sb.Append("</div></div>"); // ring-inner / ring

        // Meta row
        sb.Append("<div class=\"result-score-meta\">");
        sb.Append("<span class=\"result-score-meta-label\">Điểm</span>");
        sb.Append("<span class=\"result-score-meta-divider\"></span>");
        sb.Append("<span class=\"result-score-meta-percent\">").Append(pctTxt).Append("%</span>");

        // The badge follows the view model's ShowPassFail and ResultPassed, not the DTO's IsPassed
        // that sets the ring colour.
        if (vm.ShowPassFail)
        {
            sb.Append("<span class=\"result-score-meta-divider\"></span>");
            if (vm.ResultPassed)
                sb.Append("<span class=\"result-score-badge pass\">").Append(Icon("check-circle")).Append(" Đạt</span>");
            else
                sb.Append("<span class=\"result-score-badge fail\">").Append(Icon("x-circle")).Append(" Chưa đạt</span>");
        }

        // Both penalty notes can appear together, and each writes its own divider first so
        // separators stay between items.
        if (vm.ResultWrongPenaltyText.Length > 0)
        {
            sb.Append("<span class=\"result-score-meta-divider\"></span>");
            sb.Append("<span class=\"result-score-penalty\">").Append(Icon("minus-circle")).Append(' ')
              .Append(Enc(vm.ResultWrongPenaltyText)).Append("</span>");
        }
        // This note is gated by HasResultPenalty rather than by the length of its text.
        if (vm.HasResultPenalty)
        {
            sb.Append("<span class=\"result-score-meta-divider\"></span>");
            sb.Append("<span class=\"result-score-penalty\">").Append(Icon("minus-circle")).Append(' ')
              .Append(Enc(vm.ResultPenaltyText)).Append("</span>");
        }

        sb.Append("</div>"); // meta
        // Closes result-score-modern and result-score-section.
        sb.Append("</div></div>"); // modern / score-section
    }

    // ------------------------------------------------------------------
    // Stats row.
    // ------------------------------------------------------------------

    private static void AppendStatsRow(StringBuilder sb, ResultDetailDto d)
    {
        // Clamped at zero: 40 questions with 35 answered gives 5 skipped, while 42 answered out of
        // 40 gives 0 rather than -2.
        var skipped = Math.Max(0, d.TotalCount - d.AnsweredCount);
        sb.Append("<div class=\"result-stats-row\">");
        AppendStat(sb, "raw", "award", "Điểm thô", Number(d.RawScore), " / " + Number(d.RawMaxScore));
        // The suffix starts with " / ", so the row reads "35 / 40" with the total muted.
        AppendStat(sb, "answered", "check-square", "Đã làm", d.AnsweredCount.ToString(), " / " + d.TotalCount);
        AppendStat(sb, "skipped", "skip", "Bỏ qua", skipped.ToString(), " / " + d.TotalCount);
        // Time has no suffix, so AppendStat leaves out the muted span.
        AppendStat(sb, "time", "clock", "Thời gian", DurationText(d.DurationSec), null);
        sb.Append("</div>");
    }

    /// <summary>
    /// kind selects the coloured icon background (raw, answered, skipped or time in the CSS) and is
    /// written unencoded, as is the icon markup. Label, value and suffix are encoded.
    /// </summary>
    private static void AppendStat(StringBuilder sb, string kind, string icon, string label, string value, string? suffix)
    {
        sb.Append("<div class=\"result-stat-item\">");
        sb.Append("<span class=\"result-stat-icon ").Append(kind).Append("\">").Append(Icon(icon)).Append("</span>");
        sb.Append("<div class=\"result-stat-body\"><div class=\"result-stat-label\">").Append(Enc(label)).Append("</div>");
        sb.Append("<div class=\"result-stat-value\"><strong>").Append(Enc(value)).Append("</strong>");
        if (suffix is not null)
            sb.Append("<span class=\"muted\">").Append(Enc(suffix)).Append("</span>");
        sb.Append("</div></div></div>");
    }

    /// <summary>
    /// Zero or negative seconds show "--". Hours come from TotalHours, so days are not split out:
    /// 125 gives "02:05", 3725 gives "01:02:05" and 90000 gives "25:00:00".
    /// </summary>
    private static string DurationText(int seconds)
    {
        if (seconds <= 0) return "--";
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}"
            : $"{span.Minutes:D2}:{span.Seconds:D2}";
    }

    // ------------------------------------------------------------------
    // Choice / Essay detail cards.
    // ------------------------------------------------------------------

    private static void AppendSplitCards(StringBuilder sb, MainWindowViewModel vm, ResultDetailDto d)
    {
        // Three cards side by side, one column under 768px. Only Tổng is highlighted. Its bar uses
        // d.Percent, while the other two bars use the view model's percentages.
        sb.Append("<div class=\"result-detail-grid\">");
        AppendDetailCard(sb, "choice", "choice", "Trắc nghiệm",
            vm.ChoiceAnsweredText, "Điểm", vm.ChoiceScoreText, vm.ChoicePercent, highlight: false);
        AppendDetailCard(sb, "essay", "essay", "Tự luận",
            vm.EssayAnsweredText, "Điểm", vm.EssayScoreText, vm.EssayPercent, highlight: false);
        AppendDetailCard(sb, "total", "total", "Tổng",
            vm.TotalAnsweredText, "Điểm thô", vm.TotalRawScoreText, d.Percent, highlight: true);
        sb.Append("</div>");
    }

    private static void AppendDetailCard(
        StringBuilder sb, string kind, string icon, string title,
        string answered, string scoreLabel, string score, double pct, bool highlight)
    {
        // Score text shape: "8.5 / 10.0" — split out the trailing " / max" so it can be styled.
        var slash = score.IndexOf('/');
        // The score splits at the first slash: "8.5 / 10.0" becomes value "8.5" and suffix " /
        // 10.0", re-spaced. A string with no slash, or one starting with a slash (index 0), is
        // kept whole with an empty suffix.
        string scoreVal, scoreSuffix;
        if (slash > 0)
        {
            scoreVal = score.Substring(0, slash).Trim();
            scoreSuffix = " / " + score.Substring(slash + 1).Trim();
        }
        else
        {
            scoreVal = score;
            scoreSuffix = "";
        }

        // highlight adds the gradient background defined in the CSS.
        sb.Append("<div class=\"result-detail-card").Append(highlight ? " highlight" : "").Append("\">");
        sb.Append("<div class=\"result-detail-head\">");
        sb.Append("<span class=\"result-detail-icon ").Append(kind).Append("\">").Append(Icon(icon)).Append("</span>");
        sb.Append("<span class=\"result-detail-title\">").Append(Enc(title)).Append("</span></div>");
        sb.Append("<div class=\"result-detail-rows\">");
        // The answered text is shown exactly as the view model formatted it, only encoded.
        sb.Append("<div><span class=\"k\">Đã làm</span><span class=\"v\">").Append(Enc(answered)).Append("</span></div>");
        sb.Append("<div><span class=\"k\">").Append(Enc(scoreLabel)).Append("</span><span class=\"v\"><strong>")
          .Append(Enc(scoreVal)).Append("</strong>").Append(Enc(scoreSuffix)).Append("</span></div>");
        sb.Append("</div>"); // rows
        // The bar closes the card, below the rows.
        AppendBar(sb, pct);
        sb.Append("</div>"); // card
    }

    /// <summary>
    /// Shared by the detail cards and the part table. The colour class compares the raw value
    /// against 50, inclusive. The fill width is clamped to 0–100, but the label shows the unclamped
    /// value: 120 fills the bar yet reads "120%", and -5 shows an empty bar labelled "-5%".
    /// </summary>
    private static void AppendBar(StringBuilder sb, double pct)
    {
        var ok = pct >= 50;
        sb.Append("<div class=\"rbar\"><div class=\"rbar-track\">")
          .Append("<div class=\"rbar-fill ").Append(ok ? "ok" : "low").Append("\" style=\"width:")
          .Append(Math.Clamp(pct, 0, 100).ToString("0.#", CultureInfo.InvariantCulture)).Append("%\"></div></div>")
          .Append("<span class=\"").Append(ok ? "text-success" : "text-danger").Append("\">")
          .Append(pct.ToString("0.#", CultureInfo.InvariantCulture)).Append("%</span></div>");
    }

    // ------------------------------------------------------------------
    // Per-part breakdown (viewscore > 0, multiple parts).
    // ------------------------------------------------------------------

    private static void AppendPartCard(StringBuilder sb, IReadOnlyList<PartScoreDto> parts)
    {
        // One row per part, numbered from 1 in list order.
        sb.Append("<div class=\"result-breakdown-card\">");
        sb.Append("<div class=\"result-breakdown-title\">").Append(Icon("bar")).Append(" Phần thi - Điểm</div>");
        sb.Append("<div class=\"tbl-wrap\"><table class=\"result-breakdown-table\"><thead><tr>")
          .Append("<th class=\"w40\">#</th><th>Phần thi</th><th class=\"text-end\">Câu</th><th class=\"text-end\">Điểm</th>")
          .Append("<th class=\"text-end\">Tối đa</th><th class=\"text-end w120\">%</th></tr></thead><tbody>");
        for (var i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            // Rounded to one decimal, or 0 when MaxScore is 0 or below so nothing is divided by
            // zero: 7 earned of 8 gives 87.5.
            var pct = p.MaxScore > 0
                ? Math.Round(p.EarnedScore / p.MaxScore * 100.0, 1)
                : 0;
            // Columns are index, cleaned part name, correct/total questions, earned, max, and a
            // progress bar in the last cell.
            sb.Append("<tr><td class=\"text-muted\">").Append(i + 1).Append("</td>")
              .Append("<td>").Append(Enc(PartLabel(p.Name, i))).Append("</td>")
              .Append("<td class=\"text-end text-muted\">").Append(p.CorrectCount).Append('/').Append(p.QuestionCount).Append("</td>")
              .Append("<td class=\"text-end fw-semibold\">").Append(Number(p.EarnedScore)).Append("</td>")
              .Append("<td class=\"text-end text-muted\">").Append(Number(p.MaxScore)).Append("</td>")
              .Append("<td>");
            // The bar is written inside the still-open td, so the row is closed only after it.
            AppendBar(sb, pct);
            sb.Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>"); // tbl-wrap / breakdown-table
        sb.Append("</div>"); // breakdown-card
    }

    /// <summary>
    /// Turns a part name that may contain HTML into plain text. Blank input, or input that is only
    /// tags and whitespace, falls back to "Phần n" with n = idx + 1.
    /// </summary>
    private static string PartLabel(string? raw, int idx)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Phần " + (idx + 1);
        // Tags are replaced by a space rather than removed, so "A<br>B" does not fuse into "AB".
        var stripped = Regex.Replace(raw, "<.*?>", " ");
        // Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being removed as a tag. The caller encodes the result again.
        var decoded = WebUtility.HtmlDecode(stripped).Trim();
        // For example, "<p>Phần   I</p>" ends as "Phần I" after stripping, trimming and
        // collapsing.
        var collapsed = Regex.Replace(decoded, "\\s+", " ");
        return collapsed.Length == 0 ? "Phần " + (idx + 1) : collapsed;
    }

    // ------------------------------------------------------------------
    // Per-question grid (viewscore = 2).
    // ------------------------------------------------------------------

    private static void AppendQuestionGrid(StringBuilder sb, IReadOnlyList<ResultQuestionDto> questions)
    {
        // Every leaf question becomes a cell in one responsive grid.
        sb.Append("<div class=\"result-questions-grid\">");
        foreach (var q in questions)
            AppendGridItems(sb, q);
        sb.Append("</div>");
    }

    /// <summary>
    /// Recursive. A question with children writes nothing itself and delegates to each child, so
    /// nesting of any depth yields only leaf cells, in order.
    /// </summary>
    private static void AppendGridItems(StringBuilder sb, ResultQuestionDto q)
    {
        // Flatten: grid shows leaf items only. Multipart/parent questions emit one
        // cell per child so each individual sub-question gets its own indicator.
        if (q.Children is { Count: > 0 })
        {
            foreach (var child in q.Children)
                AppendGridItems(sb, child);
            return;
        }
        // Correctness wins over grading: a correct leaf is "correct", a graded wrong one is
        // "incorrect", and an ungraded one is "pending".
        var cls = q.IsCorrect ? "correct" : (q.Graded ? "incorrect" : "pending");
        sb.Append("<div class=\"result-question-item ").Append(cls).Append("\">");
        sb.Append("<span class=\"result-question-number\">Câu ").Append(q.Number).Append("</span>");
        // The full answer goes into the title tooltip because the CSS cuts the visible text with
        // an ellipsis. A blank answer shows an em dash but leaves an empty title.
        sb.Append("<span class=\"result-question-answer\" title=\"")
          .Append(Enc(q.YourAnswer)).Append("\">")
          .Append(string.IsNullOrWhiteSpace(q.YourAnswer) ? "—" : Enc(q.YourAnswer))
          .Append("</span>");
        // Shows the score only, without the maximum the review shows.
        sb.Append("<span class=\"result-question-score\">").Append(Number(q.Score)).Append("</span>");
        sb.Append("</div>");
    }

    // ------------------------------------------------------------------
    // Detailed question-by-question review.
    // Each question is wrapped in `.q`; a leaf displays the student's
    // answer next to the correct one, a parent renders a `.child` block per sub-question.
    // ------------------------------------------------------------------

    private static void AppendReview(StringBuilder sb, IReadOnlyList<ResultQuestionDto> questions)
    {
        // Each top-level question gets its own bordered block; RenderReviewItem draws nested
        // children inside it.
        sb.Append("<div class=\"result-review-container\">");
        sb.Append("<div class=\"result-review-title\">").Append(Icon("list")).Append(" Xem lại bài làm</div>");
        foreach (var q in questions)
        {
            sb.Append("<div class=\"result-question-block\">");
            RenderReviewItem(sb, q);
            sb.Append("</div>");
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// Counts leaves recursively, and a question without children counts as 1. A parent holding one
    /// leaf and one sub-parent with two leaves gives 3.
    /// </summary>
    private static int LeafCountOf(ResultQuestionDto q)
    {
        return q.Children is { Count: > 0 }
            ? q.Children.Sum(LeafCountOf)
            : 1;
    }

    /// <summary>
    /// Recursive renderer for one question. A parent shows its header, stem and one .child block
    /// per child. A leaf shows its header, stem, the student's answer and, when present, the
    /// correct answer.
    /// </summary>
    private static void RenderReviewItem(StringBuilder sb, ResultQuestionDto q)
    {
        var isParent = q.Children is { Count: > 0 };
        var leaves = isParent ? LeafCountOf(q) : 1;
        // A parent is labelled with the span of its leaves: Number 5 with 3 leaves reads "Câu
        // 5-7". A leaf, or a parent with a single leaf, shows just its number.
        var numberLabel = leaves > 1
            ? $"{q.Number}-{q.Number + leaves - 1}"
            : q.Number.ToString();
        // Parents get no status class, so their score uses the neutral default style. Leaves get
        // ok, bad, or man when ungraded.
        var sc = isParent ? "" : (q.IsCorrect ? "ok" : (q.Graded ? "bad" : "man"));

        sb.Append("<div class=\"q\">");
        sb.Append("<div class=\"qh\"><span class=\"qn\">Câu ").Append(numberLabel).Append(":</span>");
        // The manual-grading pill appears only on ungraded leaves.
        if (!isParent && !q.Graded)
            sb.Append("<span class=\"pill man\">Chấm tay</span>");
        // Score and maximum are shown for parents too, taken as the DTO supplies them.
        sb.Append("<span class=\"result-qs-score ").Append(sc).Append("\">")
          .Append(Number(q.Score)).Append(" / ").Append(Number(q.MaxScore)).Append(" đ</span>");
        sb.Append("</div>");

        sb.Append("<div class=\"stem\">").Append(q.Html ?? "").Append("</div>");

        // Each child sits in a .child wrapper, so every nesting level indents further with its own
        // left border.
        if (isParent)
        {
            // The null-forgiving operator holds because isParent already proved Children is
            // non-null and non-empty.
            foreach (var child in q.Children!)
            {
                sb.Append("<div class=\"child\">");
                RenderReviewItem(sb, child);
                sb.Append("</div>");
            }
        }
        else
        {
            // A blank answer shows a muted placeholder instead of an empty row; a non-blank one is
            // encoded.
            sb.Append("<div class=\"ya\"><span class=\"k\">Bạn trả lời:</span> ")
              .Append(string.IsNullOrWhiteSpace(q.YourAnswer)
                  ? "<span class=\"muted\">— (bỏ trống)</span>"
                  : Enc(q.YourAnswer))
              .Append("</div>");
            // The correct-answer row is left out entirely when the DTO has none.
            if (!string.IsNullOrWhiteSpace(q.CorrectAnswer))
            {
                sb.Append("<div class=\"ca\"><span class=\"k\">Đáp án đúng:</span> ")
                  .Append(Enc(q.CorrectAnswer))
                  .Append("</div>");
            }
        }

        // Closes the .q opened at the start of this item.
        sb.Append("</div>");
    }

    // ------------------------------------------------------------------
    // Helpers.
    // ------------------------------------------------------------------

    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Every score on the page goes through this one formatter.
    /// </summary>
    private static string Number(double v) => PointsText.Number(v);

    /// <summary>
    /// Inline Lucide-style SVG icon. Stroke uses currentColor so callers can
    /// recolor via CSS. Sizes are 1em × 1em.
    /// </summary>
    private static string Icon(string name)
    {
        // Unknown names map to an empty string, which yields an empty but well-formed svg rather
        // than an exception.
        var path = name switch
        {
            "award" => "<circle cx=\"12\" cy=\"8\" r=\"5.5\"/><path d=\"M8.5 12.5 7 22l5-3 5 3-1.5-9.5\"/>",
            "check-square" => "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"/><path d=\"m8 12 3 3 5-6\"/>",
            "skip" => "<path d=\"m5 5 7 7-7 7M13 5l7 7-7 7\"/>",
            "clock" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 7v5l3 2\"/>",
            "choice" => "<path d=\"M10 6h11M10 12h11M10 18h11\"/><path d=\"m3 6 1.5 1.5L7 5M3 12l1.5 1.5L7 11M3 18l1.5 1.5L7 17\"/>",
            "essay" => "<path d=\"M4 20h4L18 10l-4-4L4 16v4Z\"/><path d=\"m12 8 4 4\"/>",
            "total" => "<path d=\"m2 12 5 5L17 7\"/><path d=\"m10 17 2 2L22 9\"/>",
            "bar" => "<path d=\"M5 20v-8M11 20V5M17 20v-5M2 20h20\"/>",
            "list" => "<path d=\"M9 6h12M9 12h12M9 18h12\"/><circle cx=\"4.5\" cy=\"6\" r=\"1\"/><circle cx=\"4.5\" cy=\"12\" r=\"1\"/><circle cx=\"4.5\" cy=\"18\" r=\"1\"/>",
            "check-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"m8 12 3 3 5-6\"/>",
            "x-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"m9 9 6 6M15 9l-6 6\"/>",
            "minus-circle" => "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M8 12h8\"/>",
            _ => ""
        };
        // The .ico CSS rule supplies size, stroke and fill, so the markup carries only the viewBox
        // and the shapes.
        return "<svg class=\"ico\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">" + path + "</svg>";
    }

    // ------------------------------------------------------------------
    // Head / CSS.
    // ------------------------------------------------------------------

    private static void AppendResultHead(StringBuilder sb, double fontSize, string? baseUrl)
    {
        // lang="vi" and UTF-8 match the Vietnamese labels written throughout the page.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">");
        sb.Append(QuestionHtmlBuilder.BaseTag(baseUrl));
        sb.Append("<style>");
        sb.Append("html,body{margin:0;padding:0;height:100%;background:#F4F6FA}");
        // "0" rounds to whole pixels, so 15.6 gives 16px, and every rem size below scales from
        // this value.
        sb.Append("html{font-size:").Append(fontSize.ToString("0", CultureInfo.InvariantCulture)).Append("px}");
        sb.Append("body{font-family:'Segoe UI',Roboto,Arial,sans-serif;line-height:1.5;color:#1F2937;");
        sb.Append("overflow-y:auto;padding:16px 20px 28px;box-sizing:border-box}");
        // Images in question stems are capped at the container width and keep their aspect ratio.
        sb.Append("img{max-width:100%;height:auto;vertical-align:middle}table{border-collapse:collapse}");
        sb.Append(".muted{color:#94a3b8}.text-success{color:#16a34a}.text-danger{color:#dc2626}");
        sb.Append(".text-muted{color:#64748b}.fw-semibold{font-weight:600}.text-end{text-align:right}");
        // Icons are 1em squares, so they follow the size and colour of the surrounding text.
        sb.Append(".ico{width:1em;height:1em;stroke:currentColor;fill:none;stroke-width:2;stroke-linecap:round;stroke-linejoin:round;vertical-align:-.125em}");

        // Page wrapper
        sb.Append(".page{max-width:1100px;margin:0 auto;background:#fff;border-radius:16px;");
        // The white, rounded .page card is centred and at most 1100px wide.
        sb.Append("box-shadow:0 4px 24px rgba(0,0,0,.06);padding:32px 40px}");

        // Header
        sb.Append(".result-header{text-align:center;margin-bottom:24px;padding-bottom:20px;border-bottom:1px solid #f0f0f0}");
        sb.Append(".result-subject{font-size:1.5rem;font-weight:700;color:#0f172a;margin-bottom:4px;line-height:1.25}");
        sb.Append(".result-title{font-size:1.05rem;color:#475569;font-weight:500}");
        sb.Append(".result-meta{font-size:.9rem;color:#64748b;margin-top:6px;display:flex;gap:18px;justify-content:center;flex-wrap:wrap}");

        // Score section
        sb.Append(".result-score-section{text-align:center;padding:8px 0 20px}");
        sb.Append(".result-score-modern{display:flex;flex-direction:column;align-items:center;gap:14px}");
        sb.Append(".result-score-ring{width:180px;height:180px;border-radius:50%;display:flex;align-items:center;justify-content:center;box-shadow:0 6px 22px rgba(15,23,42,.08)}");
        sb.Append(".result-score-ring-inner{width:140px;height:140px;border-radius:50%;background:#fff;display:flex;flex-direction:column;align-items:center;justify-content:center}");
        sb.Append(".result-score-ring-value{font-size:2.4rem;font-weight:800;color:#0f172a;line-height:1;letter-spacing:-.5px}");
        sb.Append(".result-score-ring-max{font-size:.85rem;color:#94a3b8;margin-top:6px}");
        sb.Append(".result-score-meta{display:inline-flex;align-items:center;gap:14px;padding:8px 18px;border-radius:999px;background:#f8fafc;border:1px solid #e2e8f0;flex-wrap:wrap;justify-content:center}");
        sb.Append(".result-score-meta-label{font-size:.78rem;text-transform:uppercase;letter-spacing:.5px;color:#64748b;font-weight:600}");
        sb.Append(".result-score-meta-percent{font-size:1rem;font-weight:700;color:#0f172a;line-height:1}");
        sb.Append(".result-score-meta-divider{width:1px;height:14px;background:#e2e8f0}");
        sb.Append(".result-score-badge{display:inline-flex;align-items:center;gap:6px;padding:5px 14px;border-radius:999px;font-size:.85rem;font-weight:600}");
        sb.Append(".result-score-badge.pass{background:#dcfce7;color:#15803d}");
        sb.Append(".result-score-badge.fail{background:#fee2e2;color:#b91c1c}");
        sb.Append(".result-score-penalty{font-size:.82rem;color:#b45309;display:inline-flex;align-items:center;gap:4px}");

        // Stats row
        sb.Append(".result-stats-row{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:12px;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:14px 16px}");
        sb.Append(".result-stat-item{display:flex;align-items:center;gap:12px;padding:4px 8px;border-right:1px solid #e2e8f0}");
        // The last stat drops its right divider.
        sb.Append(".result-stat-item:last-child{border-right:none}");
        sb.Append(".result-stat-icon{width:38px;height:38px;border-radius:10px;display:inline-flex;align-items:center;justify-content:center;font-size:1.1rem;flex-shrink:0}");
        sb.Append(".result-stat-icon.raw{background:#dcfce7;color:#16a34a}");
        sb.Append(".result-stat-icon.answered{background:#dbeafe;color:#2563eb}");
        sb.Append(".result-stat-icon.skipped{background:#fee2e2;color:#dc2626}");
        sb.Append(".result-stat-icon.time{background:#fef3c7;color:#d97706}");
        sb.Append(".result-stat-body{min-width:0}");
        sb.Append(".result-stat-label{font-size:.72rem;text-transform:uppercase;letter-spacing:.4px;color:#64748b;font-weight:600;margin-bottom:2px}");
        sb.Append(".result-stat-value{font-size:1.05rem;color:#0f172a;line-height:1.2}");
        sb.Append(".result-stat-value strong{font-size:1.25rem;font-weight:700}");
        sb.Append(".result-stat-value .muted{font-size:.9rem;font-weight:500}");

        // Detail grid (choice / essay / total)
        sb.Append(".result-detail-grid{display:grid;grid-template-columns:repeat(3,1fr);gap:12px}");
        sb.Append(".result-detail-card{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:14px 16px;display:flex;flex-direction:column;gap:10px}");
        sb.Append(".result-detail-card.highlight{background:linear-gradient(135deg,#eff6ff,#fff);border-color:#bfdbfe}");
        sb.Append(".result-detail-head{display:flex;align-items:center;gap:10px}");
        sb.Append(".result-detail-icon{width:32px;height:32px;border-radius:8px;display:inline-flex;align-items:center;justify-content:center;font-size:1rem}");
        sb.Append(".result-detail-icon.choice{background:#dbeafe;color:#2563eb}");
        sb.Append(".result-detail-icon.essay{background:#fef3c7;color:#d97706}");
        sb.Append(".result-detail-icon.total{background:#dcfce7;color:#16a34a}");
        sb.Append(".result-detail-title{font-size:.85rem;font-weight:600;color:#1e293b;text-transform:uppercase;letter-spacing:.4px}");
        sb.Append(".result-detail-rows{display:flex;flex-direction:column;gap:4px}");
        sb.Append(".result-detail-rows>div{display:flex;justify-content:space-between;align-items:baseline;gap:8px;font-size:.88rem}");
        sb.Append(".result-detail-rows .k{color:#64748b}.result-detail-rows .v{color:#0f172a}");
        sb.Append(".result-detail-rows .v strong{font-size:1rem}");

        // Shared progress bar
        sb.Append(".rbar{display:flex;align-items:center;gap:8px}.rbar-track{flex:1;height:6px;background:#e2e8f0;border-radius:4px;overflow:hidden}");
        sb.Append(".rbar-fill{height:100%;border-radius:4px}.rbar-fill.ok{background:#16a34a}.rbar-fill.low{background:#dc2626}");
        sb.Append(".rbar>span{font-size:.78rem;font-weight:600;min-width:44px;text-align:right}");

        // Breakdown (per-part scores)
        sb.Append(".result-breakdown-card{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:18px 18px 8px;margin-top:12px}");
        sb.Append(".result-breakdown-title{font-size:.95rem;font-weight:600;color:#1e293b;padding-bottom:8px;border-bottom:1px solid #e2e8f0;margin-bottom:12px}");
        sb.Append(".result-breakdown-title .ico{color:#2563eb;margin-right:4px}");
        sb.Append(".tbl-wrap{overflow-x:auto}.result-breakdown-table{width:100%;border-collapse:collapse}");
        sb.Append(".result-breakdown-table th{font-size:.75rem;text-transform:uppercase;letter-spacing:.4px;color:#64748b;font-weight:600;text-align:left;padding:6px 8px;border-bottom:1px solid #e2e8f0;white-space:nowrap}");
        sb.Append(".result-breakdown-table th.w40{width:40px}.result-breakdown-table th.w120{width:140px}");
        sb.Append(".result-breakdown-table td{font-size:.88rem;vertical-align:middle;padding:8px;border-bottom:1px solid #f1f5f9}");
        sb.Append(".result-breakdown-table tr:last-child td{border-bottom:0}");

        // Per-question grid
        sb.Append(".result-questions-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:8px;margin-top:24px}");
        sb.Append(".result-question-item{display:flex;align-items:center;justify-content:space-between;padding:10px 14px;background:#f8f9fa;border-radius:8px;font-size:.85rem;border-left:3px solid transparent}");
        sb.Append(".result-question-item.correct{border-left-color:#28a745;background:rgba(40,167,69,.05)}");
        sb.Append(".result-question-item.incorrect{border-left-color:#dc3545;background:rgba(220,53,69,.05)}");
        sb.Append(".result-question-item.pending{border-left-color:#6c757d}");
        sb.Append(".result-question-number{color:#495057;font-weight:500;white-space:nowrap}");
        sb.Append(".result-question-answer{color:#6c757d;flex:1;text-align:center;margin:0 8px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}");
        sb.Append(".result-question-score{font-weight:600;min-width:36px;text-align:right}");
        sb.Append(".result-question-item.correct .result-question-score{color:#28a745}");
        sb.Append(".result-question-item.incorrect .result-question-score{color:#dc3545}");

        // Review section
        sb.Append(".result-review-container{margin-top:20px}");
        sb.Append(".result-review-title{font-size:.95rem;font-weight:600;color:#1e293b;padding-bottom:8px;border-bottom:1px solid #e2e8f0;margin-bottom:12px}");
        sb.Append(".result-review-title .ico{color:#2563eb;margin-right:4px}");
        sb.Append(".result-question-block{border:1px solid #e9ecef;border-radius:8px;padding:16px;margin-bottom:12px;background:#fff}");
        sb.Append(".qh{display:flex;align-items:center;gap:10px;margin-bottom:8px;flex-wrap:wrap}");
        sb.Append(".qn{font-weight:600;color:#1565C0}");
        sb.Append(".pill{font-size:.75rem;padding:2px 10px;border-radius:999px}.pill.man{background:#FFF4E5;color:#B26A00}");
        sb.Append(".result-qs-score{margin-left:auto;font-weight:600;font-size:.9em;white-space:nowrap;padding:2px 8px;border-radius:4px;background:#f1f5f9;color:#475569}");
        sb.Append(".result-qs-score.ok{background:#d1e7dd;color:#146c43}");
        sb.Append(".result-qs-score.bad{background:#f8d7da;color:#b02a37}");
        sb.Append(".result-qs-score.man{background:#fff3cd;color:#997404}");
        sb.Append(".stem{font-weight:600;margin-bottom:6px}");
        sb.Append(".child{margin-top:10px;padding-left:12px;border-left:3px solid #E2E6ED}");
        sb.Append(".ya,.ca{margin-top:8px;padding:8px 12px;border-radius:0 6px 6px 0;font-size:.95em}");
        sb.Append(".ya{background:#f8fafc;border-left:3px solid #94a3b8}.ya .k{color:#64748b;font-weight:600}");
        sb.Append(".ca{background:#f0fdf4;border-left:3px solid #16a34a;color:#166534}.ca .k{font-weight:600}");
        // Tables inside question stems get visible cell borders, scoped to .q so the part table
        // keeps its own styling.
        sb.Append(".q td,.q th{border:1px solid #cbd2dc;padding:3px 6px}");

        // Mobile
        sb.Append("@media(max-width:768px){.page{padding:24px 20px}")
          .Append(".result-subject{font-size:1.25rem}")
          .Append(".result-detail-grid{grid-template-columns:1fr}")
          .Append(".result-score-ring{width:150px;height:150px}.result-score-ring-inner{width:116px;height:116px}.result-score-ring-value{font-size:2rem}")
          .Append(".result-stats-row{grid-template-columns:repeat(2,minmax(0,1fr))}")
          .Append(".result-stat-item{border-right:none;border-bottom:1px solid #e2e8f0;padding-bottom:10px}")
          .Append(".result-stat-item:nth-last-child(-n+2){border-bottom:none;padding-bottom:4px}}");
        // Below 768px the media rules stack the detail cards, shrink the ring, and turn the stats
        // into two columns with bottom dividers, which are removed from the last two items.
        sb.Append("</style>");
        // Must precede the MathJax script, which reads window.MathJax when it starts. The inline
        // delimiters are $…$, \(…\), $$…$$ and @@[…]@@. The doubled C# escapes produce "\\(" in
        // the JavaScript source, i.e. "\(" at runtime. processEscapes lets \$ stand for a literal
        // dollar, and content of script, noscript, style and textarea is not typeset.
        if (!string.IsNullOrEmpty(baseUrl))
            sb.Append("<script>window.MathJax={tex:{inlineMath:[['$','$'],['\\\\(','\\\\)'],['$$','$$'],['@@[',']@@']],processEscapes:true},options:{skipHtmlTags:['script','noscript','style','textarea']}};</script>");
        // The body opened here is closed by BuildResultPage after the page content.
        sb.Append("</head><body>");
    }
}
