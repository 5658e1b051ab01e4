/*
 * Loads test content for editing, saves edited content, pushes changed questions to candidates who
 * are online, and renders a standalone HTML preview of a test. Saving finds the root test and its
 * variants in the catalog as it was before the write, syncs the variant questions when there are
 * any, reloads, and then walks the reloaded catalog to send QuestionUpdated to each online
 * candidate taking an affected test. The preview walks the questions in order and adds a part
 * header when the question group changes. Leaf questions are numbered through a counter that the
 * recursive AppendPreview shares by reference.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core;

/// <summary>Sửa nội dung đề của kỳ thi và trang xem trước đề.</summary>
public sealed partial class ExamServer
{
    /// <summary>Nội dung đề (câu, phần, thời gian) để sửa.</summary>
    public ImportTest TestEditModel(int testId) =>
        _catalog is { } cat ? TestModelReader.Read(cat, testId) : new ImportTest();

    /// <summary>Lưu nội dung đề, đồng bộ các mã đề con, nạp lại và gửi câu đã sửa (QuestionUpdated)
    /// tới các máy đang làm đề đó.</summary>
    public async Task<TestSaveResult> SaveTestContentAsync(int testId, ImportTest model, IReadOnlyList<int> changedQids)
    {
        // With no repository or catalog, nothing is written and the result is all zeros and not
        // failed.
        if (_repo is null || _catalog is not { } before) return new TestSaveResult(0, 0, 0, false);
        // The root and the variant list are read from the catalog before the save, so they reflect
        // the links as they were when the edit began.
        var root = before.RootTestId(testId);
        var variants = before.TestParent.Where(kv => kv.Value == root).Select(kv => kv.Key).ToList();
        await _repo.SaveTestContentAsync(testId, model);
        // The sync starts from the root, so it still covers every variant when testId itself is a
        // variant.
        if (variants.Count > 0) await _repo.SyncVariantQuestionsAsync(root, changedQids);
        await ReloadAsync();
        State.Log($"Lưu nội dung đề #{testId}: sửa {changedQids.Count} câu, đồng bộ {variants.Count} mã đề con.");

        int notified = 0; bool failed = false;
        // Notification uses the reloaded catalog and is skipped when there is no hub or no
        // question changed.
        if (_hubContext != null && _catalog is { } cat && changedQids.Count > 0)
        {
            var changed = changedQids.ToHashSet();
            // The set holds the root, all its variants and the edited test itself.
            var tests = variants.Append(root).Append(testId).ToHashSet();
            // A question matches on its own id or on its source id, so copies of a changed
            // question in variants are found too.
            foreach (var c in cat.CandidatesById.Values.Where(c => tests.Contains(c.TestId) && State.IsOnline(c.Id)))
                foreach (var q in cat.QuestionsOf(c.TestId).Where(q => changed.Contains(q.SourceQuestionId ?? q.Id) || changed.Contains(q.Id)))
                {
                    // Each successful send adds one to the count; a failed send sets the flag but
                    // the loop carries on. Two online candidates with one changed question each
                    // give 2.
                    try { await _hubContext.Clients.Group(CandidateGroup(c.Id)).SendAsync("QuestionUpdated", cat.ToDtoTree(q)); notified++; }
                    catch { failed = true; }
                }
        }
        return new TestSaveResult(changedQids.Count, variants.Count, notified, failed);
    }

    /// <summary>Xem trước đề đang sửa, tài nguyên lấy qua web của máy chủ.</summary>
    public string BuildEditPreviewHtml(ImportTest test, bool paperMode, bool answerKey, int scrollToOrdinal) =>
        BuildTestPreviewHtml(test, ExamBaseUri, paperMode, answerKey, scrollToOrdinal);

    /// <summary>Trang HTML xem trước đề: phần, câu đánh số (câu nhóm đánh số câu con), phương án,
    /// đáp án khi <paramref name="answerKey"/>; cuộn tới câu số <paramref name="scrollToOrdinal"/> (từ 1).</summary>
    public static string BuildTestPreviewHtml(ImportTest test, string baseUrl, bool paperMode, bool answerKey, int scrollToOrdinal)
    {
        var sb = new StringBuilder(16384);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">");
        // The base element lets relative image and script paths resolve against the server's web
        // root; it is left out when baseUrl is empty.
        if (!string.IsNullOrEmpty(baseUrl)) sb.Append("<base href=\"").Append(WebUtility.HtmlEncode(baseUrl)).Append("\">");
        // Paper mode uses a plain white page, otherwise each question sits on a white card over a
        // grey background.
        sb.Append("<style>body{font:15px/1.55 'Segoe UI',Arial,sans-serif;color:#1F2937;margin:0;padding:24px;")
          .Append(paperMode ? "background:#fff}" : "background:#F4F6FA}")
          .Append(".q{margin:0 0 16px;").Append(paperMode ? "}" : "background:#fff;border-radius:10px;padding:12px 16px}")
          .Append(".n{font-weight:700}.part{font-weight:700;margin:20px 0 10px;color:#0D47A1}")
          .Append(".opts{display:grid;gap:4px 16px;margin:6px 0 0 18px}.ok{color:#2E7D32;font-weight:700}")
          .Append(".kids{margin-left:18px}.ans{color:#2E7D32;margin:4px 0 0 18px}img{max-width:100%;height:auto}</style></head><body>");
        if (!string.IsNullOrWhiteSpace(test.Name)) sb.Append("<h2>").Append(WebUtility.HtmlEncode(test.Name)).Append("</h2>");
        var parts = test.Parts.OrderBy(p => p.DisplayIndex).ToList();
        string? lastGroup = null;
        int number = 0;
        foreach (var q in test.Questions)
        {
            var group = (q.QuestionGroup ?? "").Trim();
            // A question with a null group is treated as the empty group. The first part whose
            // trimmed GroupKey matches supplies the header and the score.
            var part = parts.FirstOrDefault(p => (p.GroupKey ?? "").Trim() == group);
            // lastGroup starts as null, so the first question always counts as a group change. A
            // header appears only if its part has non-empty Html.
            if (group != lastGroup && part?.Html is { Length: > 0 } partHtml) sb.Append("<div class=\"part\">").Append(partHtml).Append("</div>");
            lastGroup = group;
            // The preview model is built with the ordinal the next leaf will get, together with
            // the part's score.
            var preview = YourAnswerPreview(q, number + 1, part?.Score);
            AppendPreview(sb, preview, q, ref number, answerKey);
        }
        // Công thức TeX/MathML vẽ bằng MathJax của web máy chủ (editor/mathjax), như trang thi.
        if (!string.IsNullOrEmpty(baseUrl)) sb.Append("<script async src=\"editor/mathjax/tex-mml-chtml.js\"></script>");
        // The scroll target is the id "q" plus a leaf number, counted from 1; a value of 0 or less
        // adds no scrolling.
        if (scrollToOrdinal > 0)
            sb.Append("<script>var e=document.getElementById('q").Append(scrollToOrdinal).Append("');if(e)e.scrollIntoView();</script>");
        return sb.Append("</body></html>").ToString();
    }

    private static void AppendPreview(StringBuilder sb, PaperPreviewQuestion p, ImportQuestion q, ref int number, bool answerKey)
    {
        if (p.Children is { Count: > 0 } kids)
        {
            // A group shows the range of its leaves: if the counter is 3 and the group has 4
            // leaves, the header reads "Câu 4-7".
            int first = number + 1;
            sb.Append("<div class=\"q\"><span class=\"n\">Câu ").Append(first).Append('-').Append(first + CountLeaves(q) - 1)
              .Append(":</span> ").Append(p.Html).Append("<div class=\"kids\">");
            // Preview children are paired with q.InverseParent by index, so both lists must have
            // the same order and length.
            for (var i = 0; i < kids.Count; i++) AppendPreview(sb, kids[i], q.InverseParent[i], ref number, answerKey);
            sb.Append("</div></div>");
            return;
        }
        // Only leaves move the shared counter, which keeps the numbers and the q{n} ids in step
        // with scrollToOrdinal.
        number++;
        sb.Append("<div class=\"q\" id=\"q").Append(number).Append("\"><span class=\"n\">Câu ").Append(number).Append(" (")
          .Append(p.Score.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append(" đ):</span> ").Append(p.Html);
        // Fill-in questions show no options; their accepted answers appear only in answer-key
        // mode.
        if (p.Type == QuestionType.FillText)
        {
            if (answerKey && p.Answers.Count > 0)
                sb.Append("<div class=\"ans\">Đáp án: ").Append(string.Join("; ", p.Answers.Select(a => a.Html))).Append("</div>");
        }
        else if (p.Type != QuestionType.Essay && p.Answers.Count > 0)
        {
            // The column count is ChildCols limited to the range 1 to 4: 0 becomes 1 and 6 becomes
            // 4.
            var cols = Math.Clamp(p.ChildCols > 0 ? p.ChildCols : 1, 1, 4);
            sb.Append("<div class=\"opts\" style=\"grid-template-columns:repeat(").Append(cols).Append(",1fr)\">");
            for (var i = 0; i < p.Answers.Count; i++)
            {
                // Options are labelled A, B, C; Yes/No statements are labelled a, b, c. The index
                // stops at 25, so any option beyond the 26th repeats Z or z.
                var label = ((char)((p.Type == QuestionType.YesNo ? 'a' : 'A') + Math.Min(i, 25))).ToString();
                var ok = answerKey && p.Answers[i].IsCorrect;
                // In answer-key mode, correct options are highlighted, and each Yes/No statement
                // is marked Đ or S.
                sb.Append("<div").Append(ok ? " class=\"ok\"" : "").Append("><b>").Append(label).Append(".</b> ").Append(p.Answers[i].Html)
                  .Append(answerKey && p.Type == QuestionType.YesNo ? (p.Answers[i].IsCorrect ? " — Đ" : " — S") : "").Append("</div>");
            }
            sb.Append("</div>");
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// A question without children counts as one leaf; a group adds up its children recursively.
    /// </summary>
    private static int CountLeaves(ImportQuestion q) => q.InverseParent.Count == 0 ? 1 : q.InverseParent.Sum(CountLeaves);
}
