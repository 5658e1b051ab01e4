/*
 * Builds the HTML for one candidate's exam paper in three modes: an in-editor view, a print page
 * for PDF, and a page whose markup is taken for Word. BuildView and BuildDocument write the head
 * with styles and MathJax settings, then AppendItems walks the question items and hands each one
 * to AppendAnswer. AppendAnswer branches to a submitted-file list, a true/false table, fill-in
 * answers, an option grid or a free answer. For print and Word, Filter first narrows the items to
 * one question kind and AppendHeader writes the candidate details and score. The printed page runs
 * PrepareScript on load and sets the flag that ReadyScript tests; WordResultScript returns the
 * page HTML without scripts, the base tag or extra styles.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.App.Reports;

/// <summary>
/// Dựng HTML bài làm của một thí sinh — dùng chung cho trang xem trong editor,
/// bản in PDF và bản xuất Word.
/// </summary>
public static class CandidatePaperHtml
{
    /// <summary>Biểu thức JS cho biết trang in/Word đã dựng xong đồ thị và công thức.</summary>
    public const string ReadyScript = "window.__stReady===true";

    /// <summary>Lọc các câu đưa vào phiếu khi chỉ in một loại (trắc nghiệm hoặc tự luận/thực hành).</summary>
    public static IReadOnlyList<CandidateDetailItem> Filter(IReadOnlyList<CandidateDetailItem> items, PaperContent content)
    {
        // With All the input list itself is returned, not a copy, so the caller gets the same
        // reference back.
        if (content == PaperContent.All)
        {
            return items;
        }
        // Any value other than Choices keeps the non-choice side (essay or practical), so both
        // PaperContent values besides All are handled by this one flag.
        bool wantChoices = content == PaperContent.Choices;
        // A question counts as a choice question when it has at least one option and is not
        // practical, so true/false and fill-in items, which also carry options, fall on the choice
        // side.
        bool IsChoice(CandidateDetailItem it) => (it.Options != null && it.Options.Count > 0 && !it.IsPractical) == wantChoices;
        // Only single questions (no NumberLabel) vote here; the set holds the numbers of those
        // that match the wanted kind, and duplicate numbers collapse into one entry.
        var kept = items.Where(it => it.NumberLabel == null && IsChoice(it)).Select(it => it.Number).ToHashSet();
        return items.Where(it =>
        {
            // Single questions are kept exactly when their number was collected above, so the
            // relative order of the input list is preserved in the result.
            if (it.NumberLabel == null)
            {
                return kept.Contains(it.Number);
            }
            // Nhóm ("Câu 3-5"): giữ khi có câu được giữ nằm trong dải số của nhóm.
            var bounds = it.NumberLabel.Split('-');
            // For a label "3-5" the split gives ["3","5"] and end is 5; a label without one dash,
            // or with a non-numeric upper part, falls back to end = Number, so the group's range
            // is just its own number.
            int end = bounds.Length == 2 && int.TryParse(bounds[1], out var e) ? e : it.Number;
            // Example: a group with Number 3 and label "3-5" is kept when the kept set holds 4,
            // and dropped when it holds only 2 and 6, so a shared stem is printed only if at least
            // one of its questions is printed.
            return kept.Any(n => n >= it.Number && n <= end);
        }).ToList();
    }

    /// <summary>Trang xem trong editor: nền nhạt, thẻ bo mềm, ảnh thu vừa ngang giấy.</summary>
    public static string BuildView(CandidateDetailDto d, string baseUri)
    {
        // The view page is built in one buffer and returned as a complete document string; nothing
        // is written to disk.
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">");
        // The base tag and MathJax are added only when a base URI is given, because the relative
        // script path for MathJax depends on it; with an empty URI the page still renders, but
        // formulas stay as raw TeX.
        if (!string.IsNullOrEmpty(baseUri))
        {
            sb.Append("<base href=\"").Append(WebUtility.HtmlEncode(baseUri)).Append("\">");
        }
        // CardCss starts in the middle of a rule: it supplies the rest of the html,body
        // declaration and its closing brace, so it must be appended directly after this open
        // html,body{ block.
        sb.Append("<style>html,body{margin:0;padding:6px 0;background:#f1f1f1;").Append(CardCss).Append("</style>");
        if (!string.IsNullOrEmpty(baseUri))
        {
            // Toán: cấu hình MathJax như bản in.
            sb.Append(MathJaxConfig);
        }
        // Mở thư mục bài làm thực hành: trang không tự đụng đĩa — hỏi C#.
        sb.Append("<script>function openFolder(q){try{if(typeof invokeCSharpAction==='function')")
          .Append("invokeCSharpAction(JSON.stringify({action:'openFolder',qid:q}));}catch(e){}}</script>");
        // The openFolder helper above only posts a JSON message with the question id to the host
        // through invokeCSharpAction when that function exists, and it swallows any error, so the
        // page still works in a plain browser.
        sb.Append("</head><body>");
        // The view shows every item, unfiltered, and has no candidate header; View mode also adds
        // the folder button for practical questions.
        AppendItems(sb, d.Items, Mode.View);
        if (!string.IsNullOrEmpty(baseUri))
        {
            // MathJax để cuối thân để phiếu hiện ngay, công thức được vẽ khi tải xong.
            sb.Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\" id=\"MathJax-script\" async></script>");
        }
        // The closing tags come after the async MathJax script so the paper shows at once and
        // formulas are typeset when the library finishes loading.
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Dựng tài liệu in (PDF) hoặc xuất Word của một thí sinh. Trang tự dựng đồ thị và
    /// công thức rồi đặt <c>window.__stReady</c>; bản Word lấy lại HTML qua <see cref="WordResultScript"/>.
    /// </summary>
    public static string BuildDocument(CandidateDetailDto d, PaperContent content, string baseUrl, bool forWord)
    {
        // Filtering happens only here, not in BuildView, so the PaperContent choice affects print
        // and Word output only.
        var mode = forWord ? Mode.Word : Mode.Pdf;
        var items = Filter(d.Items, content);
        var sb = new StringBuilder(8192);
        // Unlike BuildView, the base tag is always written, because the scripts below are loaded
        // by root-relative paths.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><base href=\"").Append(WebUtility.HtmlEncode(baseUrl)).Append("\">");
        // The style block carries the id st-css because WordResultScript removes every other style
        // element; the PDF branch reopens html,body so that CardCss can close it, then adds the
        // print-only PdfCss, while Word uses WordCss alone.
        sb.Append("<style id=\"st-css\">").Append(forWord ? WordCss : "@page{size:A4;margin:14mm 12mm}html,body{margin:0;background:#fff;" + CardCss + PdfCss).Append("</style>");
        // The MathJax settings must be set on window before the library script loads at the end of
        // the body, which is why they are written in the head.
        sb.Append(MathJaxConfig);
        sb.Append("</head><body>");
        // The header comes before the items in both PDF and Word, and receives the content choice
        // so it can note when only one kind of question is printed.
        AppendHeader(sb, d, content, mode);
        // The already-filtered list is passed here, not d.Items; the header's answered and total
        // counts still come from the DTO and are not recounted.
        AppendItems(sb, items, mode);
        // Dựng đồ thị và công thức xong rồi mới báo sẵn sàng (window.__stReady).
        sb.Append("<script>window.__stWord=").Append(forWord ? "true" : "false").Append(';').Append(PrepareScript).Append("</script>");
        // Thư viện vẽ đồ thị (GraphViewer) của editor.
        sb.Append("<script src=\"/editor/jquery.min.js\"></script>");
        // jQuery and editor.min.js are plain, non-async scripts, so they run before the window
        // load event on which PrepareScript looks for GraphViewer. By default a graph 400 by 300
        // gets a 520 by 300 canvas (60 px spare on each side) and data-crop "60,400,300"; after a
        // 500 ms wait the region x = 60 to 460 is copied into a 400 by 300 canvas and replaced by
        // a PNG image. Graphs that fail to draw become the text "[Đồ thị]".
        sb.Append("<script src=\"/editor/editor.min.js\"></script>");
        // MathJax đặt cuối body.
        sb.Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\" id=\"MathJax-script\" async></script>");
        // PrepareScript waits for MathJax startup when it is present, converts typeset formulas to
        // MathML only when __stWord is true, and sets __stReady to true even after errors, so
        // ReadyScript always becomes true once the load handler finishes.
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// View is the editor page, Pdf the print page and Word the export page; several helpers only
    /// test for Word, so View and Pdf share most markup.
    /// </summary>
    private enum Mode { View, Pdf, Word }

    // --- Dải dùng chung ---

    private const string MathJaxConfig =
        "<script>window.MathJax={tex:{inlineMath:[['$','$'],['\\\\(','\\\\)'],['$$','$$'],['@@[',']@@']],processEscapes:true},"
      + "options:{skipHtmlTags:['script','noscript','style','textarea']},"
      + "startup:{ready:function(){MathJax.startup.defaultReady();MathJax.startup.document.inputJax.forEach(function(j){"
      + "var f=j.findTeX;if(f&&f.start)f.start=new RegExp(f.start.source.replace('\\\\\\\\([\\\\\\\\$])','\\\\\\\\([$])'),'g');});}}};</script>";

    /// <summary>
    /// Chạy khi trang tải xong: dựng đồ thị <c>tgraph</c> bằng GraphViewer, đổi canvas thành
    /// ảnh PNG, với bản Word đổi công thức sang MathML; cuối cùng đặt <c>window.__stReady</c>.
    /// </summary>
    private const string PrepareScript =
        "window.__stReady=false;"
      + "window.addEventListener('load',function(){(async function(){"
      // Đồ thị: canvas rộng thêm lề P hai bên, ghi vùng cắt vào data-crop.
      + "document.querySelectorAll('tgraph').forEach(function(t){"
      + "try{if(typeof GraphViewer!=='function')return;var g=JSON.parse(t.textContent.trim());"
      + "var W=g.width||400,H=g.height||300,P=60;"
      + "var c=document.createElement('canvas');c.style.width=(W+2*P)+'px';c.style.height=H+'px';"
      + "c.width=W+2*P;c.height=H;c.setAttribute('data-crop',P+','+W+','+H);"
      + "t.parentNode.insertBefore(c,t);t.remove();"
      + "new GraphViewer(c).setContent(g);"
      + "}catch(e){}});"
      // Đồ thị không dựng được thay bằng chữ; chờ 500ms cho đồ thị vẽ xong rồi đổi canvas thành ảnh.
      + "document.querySelectorAll('tgraph').forEach(function(t){t.replaceWith('[Đồ thị]');});"
      + "await new Promise(function(r){setTimeout(r,500);});"
      + "document.querySelectorAll('canvas').forEach(function(c){"
      + "try{var src=c,a=(c.getAttribute('data-crop')||'').split(',');"
      + "if(a.length===3){var P=+a[0],W=+a[1],H=+a[2];src=document.createElement('canvas');"
      + "src.width=W;src.height=H;src.getContext('2d').drawImage(c,P,0,W,H,0,0,W,H);}"
      + "var i=document.createElement('img');i.src=src.toDataURL('image/png');"
      + "i.width=src.width;i.height=src.height;c.parentNode.replaceChild(i,c);}catch(e){}});"
      + "try{if(window.MathJax&&MathJax.startup&&MathJax.startup.promise){await MathJax.startup.promise;"
      + "if(window.__stWord){Array.from(MathJax.startup.document.math).forEach(function(m){try{var n=m.typesetRoot;if(!n||!n.parentNode)return;var w=document.createElement('span');w.innerHTML=MathJax.startup.toMML(m.root);n.parentNode.replaceChild(w.firstElementChild||w,n);}catch(e){}});}}"
      + "}catch(e){}"
      + "window.__stReady=true;})();});";

    /// <summary>Lấy HTML cuối cùng cho Word: bỏ script, base và các style khác <c>#st-css</c>.</summary>
    public const string WordResultScript =
        "(function(){document.querySelectorAll('script,base,style:not(#st-css)').forEach(function(e){e.remove();});return '<!DOCTYPE html>'+document.documentElement.outerHTML;})()";
    /// <summary>
    /// Both BuildView and the PDF branch of BuildDocument use this text, and it is not valid on its
    /// own: its first declarations and closing brace finish the html,body rule that each caller
    /// opens just before it.
    /// </summary>
    private const string CardCss =
        "font:14px/1.55 'Segoe UI',Roboto,Arial,sans-serif;color:#1F2937}"
      + "img{max-width:100%;height:auto;vertical-align:middle}table{border-collapse:collapse}td,th{padding:3px 6px;vertical-align:top}"
      // Thẻ câu: bảng câu hỏi (nội dung + ô điểm) và phần đáp án bên dưới, ngăn bằng một đường kẻ.
      + ".q-row{border:1px solid #e0e0e0;border-radius:6px;margin:10px;background:#fff}"
      + ".q-row>table{width:100%}.q-row>table+table{border-top:1px solid #eee}"
      + ".stem{padding:8px 10px;text-align:justify}.stem p{margin:0 0 4px}"
      + ".score-cell{width:70px;padding:0}"
      + ".score-box{margin:6px;padding:6px 4px;text-align:center;font-weight:700;border:1px solid #e0e0e0;border-radius:6px;background:#f7f7f7;white-space:nowrap}"
      + ".score-box.ok{color:#2E7D32}.score-box.bad{color:#C62828}.score-box.man{color:#B26A00}"
      + ".opts td{padding:4px 10px}.opt p{margin:0}.mk{white-space:nowrap}"
      // Đúng/sai: bảng nội dung, lựa chọn của thí sinh và đáp án.
      + ".yn th{background:#f7f7f7;border:1px solid #e0e0e0;text-align:center}"
      + ".yn td{border:1px solid #e0e0e0}.yn .c{text-align:center;font-weight:700;width:70px}"
      + ".yn .c.cor{color:#2E7D32}.yn .c.wrong{color:#C62828}"
      + ".fill{padding:4px 10px}.fill .cor{color:#2E7D32}"
      + ".ans{padding:6px 10px}.ans .lb{font-weight:700}.ans .body{margin-top:4px;padding:6px 8px;background:#fafafa;border:1px dashed #ddd;border-radius:4px}"
      + ".sum{padding:4px 10px 8px;color:#374151}.sum b.ok{color:#2E7D32}.sum b.bad{color:#C62828}"
      + ".muted{color:#6B7280}"
      // Tệp bài thực hành và nút mở thư mục bài làm.
      + ".files{margin:0 10px 10px;padding:8px 10px;background:#F5F7FA;border:1px solid #E2E6ED;border-radius:8px}"
      + ".files .fh{font-weight:600;color:#1565C0;margin-bottom:4px}"
      + ".files ul{margin:0;padding-left:18px}.files li{margin:2px 0}.files .sz{color:#6B7280}.files .empty{color:#C62828}"
      + ".ofd{margin-top:6px;display:inline-block;padding:5px 12px;border:0;border-radius:6px;background:#1565C0;color:#fff;font:inherit;font-weight:600;cursor:pointer}";

    /// <summary>CSS riêng của bản in PDF.</summary>
    private const string PdfCss =
        ".q-row{page-break-inside:avoid;break-inside:avoid}"
      + ".head{margin:0 10px 6px}.head h1{font-size:18px;text-align:center;margin:4px 0 10px;color:#0D47A1}"
      + ".info{width:100%}.ik{padding:2px 6px;color:#6B7280;white-space:nowrap;width:1%}.iv{padding:2px 6px}.ivn{padding:2px 6px;color:#B45309}"
      + ".total{font-size:16px;font-weight:700;color:#1565C0}.legend{color:#6B7280;font-size:12px;margin:4px 0 6px}";

    /// <summary>CSS bản Word: cỡ chữ theo pt, kẻ ô bằng viền trên từng ô.</summary>
    private const string WordCss =
        "body{font-family:'Times New Roman';font-size:13pt;color:#111827}p{margin:0 0 3pt 0}img{vertical-align:middle}"
      + "h1{font-size:16pt;text-align:center;color:#0D47A1;margin:0 0 2pt 0}.sub{text-align:center;color:#4B5563;margin:0 0 8pt 0}"
      + ".info{width:100%;border-collapse:collapse;margin-bottom:10pt}"
      + ".ik{border:1px solid #C7CED9;padding:3pt 6pt;background-color:#F1F4F9;color:#4B5563}"
      + ".iv{border:1px solid #C7CED9;padding:3pt 6pt}.ivn{border:1px solid #C7CED9;padding:3pt 6pt;color:#B45309}"
      + ".total{font-size:14pt;font-weight:bold;color:#0D47A1}"
      + ".q{width:100%;border-collapse:collapse;margin-bottom:8pt}"
      + ".qh{background-color:#EAF1FB;border:1px solid #C7CED9;padding:3pt 6pt;font-weight:bold;color:#0D47A1}"
      + ".qs-ok{background-color:#EAF1FB;border:1px solid #C7CED9;padding:3pt 6pt;font-weight:bold;text-align:right;color:#2E7D32}"
      + ".qs-bad{background-color:#EAF1FB;border:1px solid #C7CED9;padding:3pt 6pt;font-weight:bold;text-align:right;color:#C62828}"
      + ".qs-man{background-color:#EAF1FB;border:1px solid #C7CED9;padding:3pt 6pt;font-weight:bold;text-align:right;color:#B45309}"
      + ".qb{border:1px solid #C7CED9;padding:4pt 6pt}"
      + ".opts{width:100%;border-collapse:collapse}.opts td{padding:1pt 4pt;vertical-align:top;border:1px solid #FFFFFF}"
      + ".legend{color:#4B5563;font-size:11pt;margin:0 0 8pt 0}"
      + ".yn{width:100%;border-collapse:collapse}.yn th{background-color:#F1F4F9;border:1px solid #C7CED9;padding:2pt 4pt}"
      + ".yn td{border:1px solid #C7CED9;padding:2pt 4pt}.yn .c{text-align:center;font-weight:bold}"
      + ".yn .c.cor{color:#2E7D32}.yn .c.wrong{color:#C62828}.cor{color:#2E7D32}.muted{color:#6B7280}"
      + ".ansbox{width:100%;border-collapse:collapse}.ansbox td{border:1px dashed #9CA3AF;background-color:#FAFAFA;padding:4pt 6pt}"
      + ".lb{font-weight:bold;color:#374151}.sum{color:#374151}.sum b.ok{color:#2E7D32}.sum b.bad{color:#C62828}"
      + ".fh{font-weight:bold;color:#1565C0}.empty{color:#C62828}";

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass optional DTO fields
    /// straight in.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Up to two decimals, trailing zeros dropped and a dot as separator regardless of culture: 7.5
    /// gives "7.5" and 8.0 gives "8".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Candidate totals go through ScoreRounding with the exam's digit count, while per-question
    /// points and the maximum use Num.
    /// </summary>
    private static string Score(double v, int digits) => ScoreRounding.Format(v, digits);

    /// <summary>Phần đầu phiếu: thông tin thí sinh, điểm, ghi chú và chú thích ký hiệu.</summary>
    private static void AppendHeader(StringBuilder sb, CandidateDetailDto d, PaperContent content, Mode mode)
    {
        // A positive ScoreScale takes precedence as the maximum shown; otherwise the raw MaxScore
        // is used, so a zero or negative scale means no rescaling is displayed.
        string max = Num(d.ScoreScale > 0 ? d.ScoreScale : d.MaxScore);
        // FinalScore is preferred, then the raw Score, and an em dash is shown when neither is
        // set.
        string score = d.FinalScore is double final
            ? Score(final, d.ScoreDigits)
            : d.Score is double raw ? Score(raw, d.ScoreDigits) : "—";

        var notes = new List<string>();
        // A suspension replaces the penalty note, so a suspended candidate never gets the
        // percentage-deduction line even when Penalty is positive.
        if (d.Status == "Suspension")
        {
            notes.Add("Đình chỉ thi");
        }
        else if (d.Penalty > 0)
        {
            // With Penalty 20 and a raw Score present, the note reads "Vi phạm: trừ 20% điểm"
            // followed by the raw score before deduction in brackets; without a raw score the
            // bracket part is omitted.
            string before = d.Score is double s ? " (điểm trước khi trừ " + Score(s, d.ScoreDigits) + ")" : "";
            notes.Add($"Vi phạm: trừ {d.Penalty}% điểm" + before);
        }
        // The reason is added independently of the branch above, so it also appears for
        // suspensions.
        if (!string.IsNullOrWhiteSpace(d.PenaltyReason))
        {
            notes.Add("Lý do: " + d.PenaltyReason);
        }
        // WrongCount is shown as is, and only when a positive raw deduction for wrong answers
        // exists.
        if (d.WrongDeduction > 0)
        {
            notes.Add($"{d.WrongCount} câu sai, đã trừ {Num(d.WrongDeduction)} điểm thô");
        }
        if (content != PaperContent.All)
        {
            notes.Add(content == PaperContent.Choices ? "Chỉ in các câu trắc nghiệm" : "Chỉ in các câu tự luận/thực hành");
        }

        // Labels are fixed text and are appended unencoded, while values come from the DTO and are
        // always HTML-encoded.
        void Row(string k1, string v1, string k2, string v2)
        {
            sb.Append("<tr><td class=\"ik\" width=\"16%\">").Append(k1)
              .Append("</td><td class=\"iv\" width=\"34%\"><b>").Append(E(v1))
              .Append("</b></td><td class=\"ik\" width=\"16%\">").Append(k2)
              .Append("</td><td class=\"iv\" width=\"34%\"><b>").Append(E(v2)).Append("</b></td></tr>");
        }

        // Word gets a title and subject subtitle without a wrapper, while View and Pdf wrap the
        // header in div.head, which PdfCss styles and which is closed at the end of this method.
        if (mode == Mode.Word)
        {
            sb.Append("<h1>BÀI LÀM CỦA THÍ SINH</h1><p class=\"sub\">").Append(E(d.SubjectTitle)).Append("</p>");
        }
        else
        {
            sb.Append("<div class=\"head\"><h1>BÀI LÀM CỦA THÍ SINH</h1>");
        }
        sb.Append("<table class=\"info\">");
        Row("Họ và tên", d.FullName, "Số báo danh", d.Sbd);
        Row("Ngày sinh", d.Birthday, "Mã thí sinh", d.Code);
        Row("Môn thi", d.SubjectTitle, "Đề thi", d.TestName);
        Row("Phòng thi", d.RoomName, "Ca thi", d.SlotName);
        // The score and maximum strings are built above from numbers only and are not encoded;
        // Answered and Total are written directly.
        sb.Append("<tr><td class=\"ik\">Điểm</td><td class=\"iv\"><span class=\"total\">").Append(score).Append(" / ").Append(max)
          .Append("</span></td><td class=\"ik\">Đã làm</td><td class=\"iv\"><b>").Append(d.Answered).Append('/').Append(d.Total).Append(" câu</b></td></tr>");
        // All notes share one cell, joined with a middle dot and encoded together, so the penalty
        // reason text cannot inject markup.
        if (notes.Count > 0)
        {
            sb.Append("<tr><td class=\"ik\">Ghi chú</td><td colspan=\"3\" class=\"ivn\">").Append(E(string.Join(" · ", notes))).Append("</td></tr>");
        }
        sb.Append("</table>");
        // The legend explains the marks that AppendChoices draws: a green checked box for a
        // correct choice, a red crossed box for a wrong one, an empty box when not chosen, and a
        // green underlined letter for the correct key.
        sb.Append("<p class=\"legend\">Ký hiệu: <span style=\"color:#2E7D32\">&#x2611;</span> thí sinh chọn đúng, <span style=\"color:#C62828\">&#x2612;</span> thí sinh chọn sai, &#x2610; không chọn · đáp án đúng: chữ cái <span style=\"color:#2E7D32\"><b><u>xanh, gạch chân</u></b></span>.</p>");
        if (mode != Mode.Word)
        {
            sb.Append("</div>");
        }
    }

    /// <summary>
    /// Every item becomes one self-contained block: a table.q for Word, or a div.q-row card for
    /// View and Pdf, which PdfCss keeps from splitting across pages.
    /// </summary>
    private static void AppendItems(StringBuilder sb, IEnumerable<CandidateDetailItem> items, Mode mode)
    {
        bool word = mode == Mode.Word;
        foreach (var it in items)
        {
            // Dòng nhóm ("Câu 3-5") chỉ có đề chung, không có điểm và đáp án.
            bool isGroup = it.NumberLabel != null;
            string title = "Câu " + (it.NumberLabel ?? it.Number.ToString());
            // An ungraded item gets "man" whatever IsCorrect says; the state string becomes a CSS
            // class suffix (qs-man, score-box.man and so on) in both layouts.
            string state = !it.Graded ? "man" : it.IsCorrect ? "ok" : "bad";
            // Points are per question, e.g. Score 0.5 and MaxScore 1 give "0.5/1".
            string points = Num(it.Score) + "/" + Num(it.MaxScore);
            if (word)
            {
                sb.Append("<table class=\"q\"><tr>");
                if (isGroup)
                {
                    // A group row has no score cell, so its title spans both columns.
                    sb.Append("<td class=\"qh\" colspan=\"2\">").Append(title).Append("</td>");
                }
                else
                {
                    sb.Append("<td class=\"qh\" width=\"75%\">").Append(title).Append("</td><td class=\"qs-").Append(state).Append("\" width=\"25%\">")
                      .Append(points).Append(" điểm").Append(it.Graded ? "" : " (chấm tay)").Append("</td>");
                }
                sb.Append("</tr>");
                // The question HTML is appended as stored, not encoded, because it is rich
                // content; Word omits the row when it is blank.
                if (!string.IsNullOrWhiteSpace(it.Html))
                {
                    sb.Append("<tr><td class=\"qb\" colspan=\"2\">").Append(it.Html).Append("</td></tr>");
                }
                // Groups carry only the shared stem, so no answer row is written for them.
                if (!isGroup)
                {
                    sb.Append("<tr><td class=\"qb\" colspan=\"2\">");
                    AppendAnswer(sb, it, mode);
                    sb.Append("</td></tr>");
                }
                sb.Append("</table>");
            }
            else
            {
                // The bold title is inserted inside the stem's first paragraph so it sits on the
                // same line as the text instead of above it.
                sb.Append("<div class=\"q-row\"><table><tr><td class=\"stem\">").Append(InsertIntoParagraph(it.Html, "<b>" + title + ":</b> ")).Append("</td>");
                if (!isGroup)
                {
                    sb.Append("<td class=\"score-cell\"><div class=\"score-box ").Append(state).Append("\">").Append(points).Append("</div></td>");
                }
                sb.Append("</tr></table>");
                if (!isGroup)
                {
                    AppendAnswer(sb, it, mode);
                }
                sb.Append("</div>");
            }
        }
    }

    /// <summary>
    /// Practical items are checked first, before options, so a practical question with options
    /// still shows its submitted files.
    /// </summary>
    private static void AppendAnswer(StringBuilder sb, CandidateDetailItem it, Mode mode)
    {
        bool word = mode == Mode.Word;
        if (it.IsPractical)
        {
            // A null file list is treated as empty, which produces the "no file submitted" line.
            IReadOnlyList<PracticalFileDto> files = it.Files ?? Array.Empty<PracticalFileDto>();
            sb.Append(word ? "<p class=\"fh\">" : "<div class=\"files\"><div class=\"fh\">")
              .Append(it.IsAudio ? "🎙 Bài thu âm" : "📎 Tệp đã nộp")
              .Append(word ? "</p>" : "</div>");
            if (files.Count == 0)
            {
                sb.Append(word ? "<p class=\"empty\">" : "<div class=\"empty\">").Append("Chưa có tệp nào được nộp.").Append(word ? "</p>" : "</div>");
            }
            else
            {
                sb.Append("<ul>");
                foreach (var f in files)
                {
                    // File names are encoded, and sizes go through FormatSize.
                    sb.Append("<li>").Append(E(f.Name)).Append(" <span class=\"muted\">(").Append(FormatSize(f.Size)).Append(")</span></li>");
                }
                sb.Append("</ul>");
            }
            // Only the editor view gets the button, since it calls openFolder, which is defined
            // only in BuildView.
            if (mode == Mode.View)
            {
                sb.Append("<button class=\"ofd\" onclick=\"openFolder(").Append(it.QuestionId).Append(")\">📂 Mở thư mục bài làm</button>");
            }
            // In Word the heading and list are not wrapped, so there is no div to close.
            if (!word)
            {
                sb.Append("</div>");
            }
            return;
        }

        var opts = it.Options;
        if (opts != null && opts.Count > 0)
        {
            // The question type decides the layout only when options exist; other option-bearing
            // types fall through to the option grid.
            if (it.Type == QuestionType.YesNo)
            {
                AppendYesNo(sb, opts, word);
                return;
            }
            if (it.Type == QuestionType.FillText)
            {
                AppendFill(sb, opts, word);
                return;
            }
            AppendChoices(sb, opts, it.Cols);
            // The text summary of chosen and correct letters is added to print and Word output
            // only; the view relies on the marks in the grid.
            if (mode != Mode.View)
            {
                AppendChoiceSummary(sb, opts, word);
            }
            return;
        }

        // A blank answer becomes a muted placeholder; a non-blank answer is HTML stored from the
        // candidate and appended unencoded.
        string answer = string.IsNullOrWhiteSpace(it.YourAnswer) ? "<p class=\"muted\">(bỏ trống)</p>" : it.YourAnswer;
        if (word)
        {
            sb.Append("<p class=\"lb\">Bài làm:</p><table class=\"ansbox\"><tr><td>").Append(answer).Append("</td></tr></table>");
            return;
        }
        // The placeholder is shown bare, while a real answer is placed in the dashed .body box.
        sb.Append("<table><tr><td class=\"ans\"><div class=\"lb\">Trả lời:</div>")
          .Append(string.IsNullOrWhiteSpace(it.YourAnswer) ? answer : "<div class=\"body\">" + answer + "</div>")
          .Append("</td></tr></table>");
    }

    private static void AppendChoices(StringBuilder sb, IReadOnlyList<CandidateDetailOption> opts, int cols)
    {
        // Zero or negative column counts fall back to one option per row, which also avoids
        // dividing by zero in the width below.
        if (cols <= 0)
        {
            cols = 1;
        }
        sb.Append("<table class=\"opts\"><tr>");
        for (int i = 0; i < opts.Count; i++)
        {
            // A new row starts before every multiple of cols: with four options and cols 2, the
            // break comes before index 2, giving A B / C D.
            if (i > 0 && i % cols == 0)
            {
                sb.Append("</tr><tr>");
            }
            var o = opts[i];
            string mark = !o.IsSelected ? "&#x2610;"
                : o.IsCorrect ? "<span style=\"color:#2E7D32\">&#x2611;</span>" : "<span style=\"color:#C62828\">&#x2612;</span>";
            string letter = o.IsCorrect ? "<span style=\"color:#2E7D32\"><b><u>" + o.Letter + ".</u></b></span>" : "<b>" + o.Letter + ".</b>";
            string prefix = "<span class=\"mk\">" + mark + "</span> " + letter + " ";
            // Integer division sets each cell width, so cols 3 gives 33% and cols 4 gives 25%.
            sb.Append("<td width=\"").Append((100 / cols).ToString(CultureInfo.InvariantCulture)).Append("%\"><div class=\"opt\">")
              .Append(InsertIntoParagraph(o.Html, prefix)).Append("</div></td>");
        }
        sb.Append("</tr></table>");
    }

    private static void AppendChoiceSummary(StringBuilder sb, IReadOnlyList<CandidateDetailOption> opts, bool word)
    {
        // Both lists follow the option order, so a plain string comparison is enough to compare
        // the selected set with the correct set.
        string chosen = string.Join(", ", opts.Where(o => o.IsSelected).Select(o => o.Letter));
        string correct = string.Join(", ", opts.Where(o => o.IsCorrect).Select(o => o.Letter));
        // The choice counts as correct only for an exact match: "A, C" against "A, C" is green,
        // while "A" against "A, C" is red, and an empty choice is never green.
        bool ok = chosen.Length > 0 && chosen == correct;
        sb.Append(word ? "<p class=\"sum\">" : "<div class=\"sum\">").Append("Thí sinh chọn: ")
          .Append(chosen.Length != 0 ? $"<b class=\"{(ok ? "ok" : "bad")}\">{chosen}</b>" : "<span class=\"muted\">(bỏ trống)</span>")
          .Append(" &nbsp;·&nbsp; Đáp án đúng: <b class=\"ok\">").Append(correct).Append("</b>")
          .Append(word ? "</p>" : "</div>");
    }

    /// <summary>
    /// In the view the table gets inline margins to line up with the card padding; Word uses the
    /// plain table.
    /// </summary>
    private static void AppendYesNo(StringBuilder sb, IReadOnlyList<CandidateDetailOption> opts, bool word)
    {
        sb.Append(word ? "<table class=\"yn\">" : "<table class=\"yn\" style=\"margin:0 10px 10px;width:calc(100% - 20px)\">")
          .Append("<tr><th>Nội dung</th><th>Thí sinh chọn</th><th>Đáp án</th></tr>");
        foreach (var o in opts)
        {
            // "1" is shown as Đ and "0" as S; any other value, including null, shows a dash.
            string yours = o.YourValue == "1" ? "Đ" : o.YourValue == "0" ? "S" : "—";
            string key = o.IsCorrect ? "Đ" : "S";
            // A null answer gets no colour; a non-null value other than "1" or "0" shows a dash,
            // which never equals the key and so is marked wrong.
            string cls = o.YourValue == null ? "" : yours == key ? "cor" : "wrong";
            sb.Append("<tr><td>").Append(InsertIntoParagraph(o.Html, "<b>" + o.Letter + ")</b> "))
              .Append("</td><td class=\"c ").Append(cls).Append("\">").Append(yours)
              .Append("</td><td class=\"c cor\">").Append(key).Append("</td></tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// In Word the answers are bare paragraphs; the other modes wrap them in one table cell with
    /// the fill class.
    /// </summary>
    private static void AppendFill(StringBuilder sb, IReadOnlyList<CandidateDetailOption> opts, bool word)
    {
        sb.Append(word ? "" : "<table><tr><td class=\"fill\">");
        foreach (var o in opts)
        {
            // With several blanks each line is labelled by its letter; a single blank is labelled
            // "Trả lời" instead.
            sb.Append(word ? "<p>" : "<div>").Append(opts.Count > 1 ? o.Letter : "Trả lời").Append(": <b>")
              .Append(string.IsNullOrWhiteSpace(o.YourValue) ? "<span class=\"muted\">(bỏ trống)</span>" : E(o.YourValue))
              .Append("</b> <span class=\"cor\">· Đáp án: ").Append(o.Html ?? "").Append("</span>")
              .Append(word ? "</p>" : "</div>");
        }
        sb.Append(word ? "" : "</td></tr></table>");
    }

    /// <summary>
    /// Chèn <paramref name="insert"/> vào đầu đoạn đầu tiên của <paramref name="html"/> (bỏ thụt lề
    /// của đoạn đó); không có đoạn mở đầu thì bọc cả hai trong một <c>&lt;p&gt;</c>.
    /// </summary>
    private static string InsertIntoParagraph(string html, string insert)
    {
        // Empty or whitespace HTML gives just the inserted text in its own paragraph.
        if (string.IsNullOrWhiteSpace(html))
        {
            return "<p>" + insert + "</p>";
        }
        // The word boundary keeps tags such as pre or param from matching as p, and the match is
        // case-insensitive.
        var m = Regex.Match(html, "<(p|div)\\b", RegexOptions.IgnoreCase);
        // When text or other tags come before the first p or div, the insert could not sit at the
        // start of that block, so the whole fragment is wrapped in a new paragraph.
        if (!m.Success || html.Substring(0, m.Index).Trim().Length > 0)
        {
            return "<p>" + insert + html + "</p>";
        }
        // A tag with no closing bracket is handled the same way, by wrapping.
        int close = html.IndexOf('>', m.Index);
        if (close < 0)
        {
            return "<p>" + insert + html + "</p>";
        }
        // Only the opening tag is rewritten: text-indent and margin-left declarations are removed
        // so the prefix starts flush left. Example: an opening p tag with style "text-indent:2em"
        // keeps an empty style attribute, and the prefix is placed right after its closing
        // bracket.
        string openTag = Regex.Replace(html.Substring(m.Index, close + 1 - m.Index), "\\s*(text-indent|margin-left)\\s*:[^;\"']*;?", "", RegexOptions.IgnoreCase);
        return html.Substring(0, m.Index) + openTag + insert + html.Substring(close + 1);
    }

    /// <summary>
    /// Sizes under 1024 are shown in bytes, up to 1 MiB in whole KB (2048 gives "2 KB"), and above
    /// that in MB with one decimal place.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024d:F0} KB";
        }
        return $"{bytes / 1048576d:F1} MB";
    }
}
