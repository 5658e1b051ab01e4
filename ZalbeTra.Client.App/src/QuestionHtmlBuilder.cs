/*
 * Turns question view models into complete HTML pages for a WebView, and turns result data into a
 * separate result page. BuildMany first checks whether any question needs the essay editor or text
 * input. It then writes the head and CSS, wraps each question in a .qblock through AppendBody, and
 * appends the scripts. AppendBody picks a renderer by view-model type. Each renderer tags its
 * controls with data-q/data-item/data-flag ids, and the closing scripts read those ids to send
 * JSON messages such as {q,v}, {q,f}, {q,rec} or {q,openFolder} back through invokeCSharpAction.
 * Every method is static and only appends to the StringBuilder it is given, so the only ordering
 * rule is head, then body, then scripts. BuildResultPage is a separate path that reads
 * MainWindowViewModel result properties and includes no script.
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

/// <summary>Builds the HTML document for the question WebView (question text + option list + radio/checkbox).</summary>
public static class QuestionHtmlBuilder
{
    /// <summary>
    /// Emits a &lt;base href&gt; so that relative and root-relative URLs in question HTML,
    /// including the /editor/... stylesheets and scripts, resolve against baseUrl. A null or empty
    /// baseUrl yields "", which leaves the page's own URL as the base. HtmlEncode keeps a quote
    /// inside the URL from ending the attribute early.
    /// </summary>
    internal static string BaseTag(string? baseUrl) => string.IsNullOrEmpty(baseUrl) ? "" : "<base href=\"" + WebUtility.HtmlEncode(baseUrl!) + "\">";

    /// <summary>
    /// Single-question page: showNumber is false, so no "Câu N" header and no header flag button
    /// are written. There are no part headers, and imeMode stays 0.
    /// </summary>
    public static string Build(QuestionViewModel q, double fontSize, string? baseUrl = null)
        => BuildMany(new[] { q }, fontSize, baseUrl, false);

    /// <summary>One page holding one or more questions (a host page groups adjacent questions so they
    /// read as a single Word-style scrolling exam sheet).</summary>
    public static string BuildMany(IReadOnlyList<QuestionViewModel> qs, double fontSize, string? baseUrl = null, bool showNumber = true, int imeMode = 0, IReadOnlyDictionary<int, string>? partHeaders = null)
    {
        // Both flags are computed before any output because AppendHead needs hasEditor for the
        // editor stylesheets, and AppendScript needs both to decide which script blocks to add at
        // the end of the body.
        bool hasEditor = PageHasEditor(qs);
        bool hasIme = PageHasTextInput(qs);
        // 4096 is only the initial capacity; the builder grows as the CSS and question HTML are
        // appended.
        var sb = new StringBuilder(4096);
        AppendHead(sb, fontSize, baseUrl, hasEditor);
        // Questions are emitted in list order, so the sheet reads top to bottom in the order given
        // by the caller.
        foreach (var q in qs)
        {
            // Part/section group header(s) for this question's part — own box above the question card
            // (kept out of the qblock so the two are visually separate).
            if (partHeaders is not null && partHeaders.TryGetValue(q.Id, out var header) && !string.IsNullOrWhiteSpace(header))
                sb.Append("<div class=\"partgr\">").Append(header).Append("</div>");
            // The id "q" + Id is the first selector window.__scrollToQ tries, so the host can
            // scroll to a whole question block by its id.
            sb.Append("<div class=\"qblock\" id=\"q").Append(q.Id).Append("\">");
            // Paragraph questions get a header but no flag here. RenderParagraph, RenderGrid and
            // the matching renderers give each child its own flag button, and a flag in the
            // parent's header would be redundant.
            if (showNumber) // real exam (sẽ thi) only; the practice/exam preview keeps its own “Câu N” header.
            { sb.Append("<div class=\"qnum\"><span class=\"qn-label\">Câu ").Append(q.DisplayLabel).Append("</span>"); if (q is not ParagraphQuestionViewModel) sb.Append(FlagBtn(q)); sb.Append("</div>"); }
            // Everything specific to the question type (stem, children, controls) comes from
            // AppendBody; this loop only adds the wrapper and the optional header.
            AppendBody(sb, q);
            sb.Append("</div>");
        }
        // Scripts go after all question markup because they bind handlers through querySelectorAll
        // when they run. Elements added after that point would get no listeners.
        AppendScript(sb, hasEditor, hasIme, imeMode);
        return sb.ToString();
    }

    /// <summary>⚑ "Đánh dấu xem lại" toggle for a real child <paramref name="q"/>. <paramref name="floatRight"/>
    /// floats it to the right (drag-drop items); <paramref name="inline"/> overlays the sentence-fill
    /// control's corner. Default sits at the right end of the "Câu N" header.</summary>
    private static string FlagBtn(QuestionViewModel q, bool floatRight = false, bool inline = false)
        => "<button type=\"button\" class=\"flagbtn" + (q.IsFlagged ? " on" : "") + (inline ? " flag-inline" : "") + "\"" +
           (floatRight ? " style=\"float:right\"" : "") + " data-flag=\"" + q.Id + "\" title=\"Đánh dấu xem lại\">⚑</button>";

    /// <summary>
    /// Must match the guarded case in RenderControls: only a fill-text view model whose Type is
    /// Essay becomes a .essay-ed editor. Every other fill-text question becomes a textarea.
    /// </summary>
    private static bool IsEssayEditor(QuestionViewModel q)
        => q is FillTextQuestionViewModel && q.Type == QuestionType.Essay;

    /// <summary>
    /// Looks at top-level questions and one level of paragraph children only. A single essay
    /// anywhere on the page is enough to load the whole editor stack.
    /// </summary>
    private static bool PageHasEditor(IReadOnlyList<QuestionViewModel> qs)
    {
        foreach (var q in qs)
        {
            // Returns on the first match; the remaining questions are not inspected.
            if (IsEssayEditor(q)) return true;
            // Children of a paragraph are checked here because a paragraph itself is never an
            // essay editor, but its sub-questions can be.
            if (q is ParagraphQuestionViewModel p) foreach (var c in p.Children) if (IsEssayEditor(c)) return true;
        }
        return false;
    }

    /// <summary>Loại câu cần nhập chữ: bộ gõ tiếng Việt được bật khi trang nạp (JS).</summary>
    private static bool IsTextInput(QuestionViewModel q) => q is FillTextQuestionViewModel;

    /// <summary>
    /// True for any fill-text question, essays included, so a page with an essay loads both the
    /// editor scripts and the Vietnamese input method.
    /// </summary>
    private static bool PageHasTextInput(IReadOnlyList<QuestionViewModel> qs)
    {
        foreach (var q in qs)
        {
            // Same early return as PageHasEditor: one match is enough.
            if (IsTextInput(q)) return true;
            // Like PageHasEditor, only one level of paragraph children is searched.
            if (q is ParagraphQuestionViewModel p) foreach (var c in p.Children) if (IsTextInput(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the doctype, optional base tag, the page's only stylesheet, and the optional editor
    /// links, then opens &lt;body&gt;. The matching &lt;/body&gt;&lt;/html&gt; is written later by
    /// AppendScript.
    /// </summary>
    private static void AppendHead(StringBuilder sb, double fontSize, string? baseUrl, bool hasEditor)
    {
        // fontSize is formatted with "0" and the invariant culture, so 15.6 becomes "16" and the
        // decimal separator can never be a comma that breaks the CSS font shorthand.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">").Append(BaseTag(baseUrl))
          .Append("<style>html,body{margin:0;padding:0;height:100%;background:#fff}")
          .Append("body{font:").Append(fontSize.ToString("0", CultureInfo.InvariantCulture))
          .Append("px/1.5 'Segoe UI',Roboto,Arial,sans-serif;color:#1F2937;overflow-y:auto;padding-bottom:14px;box-sizing:border-box}")
          .Append("img{max-width:100%;height:auto;vertical-align:middle}")
          .Append("table{border-collapse:collapse}td,th{border:1px solid #cbd2dc;padding:3px 6px}")
          // Part/section group header (above the question card): light-blue panel + blue accent bar
          // so it is clearly a lead-in for the question below, distinct from the white question card.
          .Append(".partgr{margin:0 0 18px;padding:14px 16px;background:#F4F8FF;border:1px solid #CFE0F5;")
          .Append("border-left:4px solid #1565C0;border-radius:10px;line-height:1.6}")
          .Append(".partgr-title{font-weight:700;color:#0D47A1;font-size:1.1em;margin-bottom:8px}")
          .Append(".partgr-title:last-child{margin-bottom:0}")
          // Each question emitted by BuildMany is its own .qblock (one per preview, stacked sheet
          // during the exam). A blank gap plus a divider rule separates them.
          .Append(".qblock{padding:0 0 4px}.qblock+.qblock{margin-top:18px;padding-top:16px;border-top:2px solid #E2E6ED}")
          .Append(".qnum{display:flex;align-items:center;gap:8px;font-weight:700;color:#1565C0;margin-bottom:8px;font-size:1.05em}")
          // "Đánh dấu xem lại" toggle, pinned to the right of a child question's “Câu N” header.
          .Append(".flagbtn{margin-left:auto;flex:0 0 auto;border:1px solid #E2E6ED;background:#fff;color:#9AA0A6;")
          .Append("border-radius:8px;cursor:pointer;font-size:1.1em;line-height:1;padding:4px 9px}")
          .Append(".flagbtn:hover{background:#FFF8E1;border-color:#EF6C00;color:#EF6C00}")
          .Append(".flagbtn.on{background:#FFF8E1;border-color:#EF6C00;color:#EF6C00}")
          // Sentence-fill: pin the flag just outside the control's top-right corner. The wrap hugs the
          // control (inline-block at its exact height); the absolutely-positioned flag then floats over
          // the corner past the control.
          .Append(".inline-wrap{position:relative;display:inline-block;vertical-align:middle;max-width:100%}")
          .Append(".flagbtn.flag-inline{position:absolute;top:-7px;right:-6px;z-index:2;font-size:.72em;padding:0 4px;line-height:1.5;border-radius:5px}")
          .Append(".stem{font-weight:600;margin-bottom:14px}")
          .Append(".child{margin:14px 0 0;padding-top:12px;border-top:1px dashed #E2E6ED}")
          .Append(".cn{display:flex;align-items:center;gap:8px;font-weight:700;color:#1565C0;margin-bottom:4px}")
          .Append(".grid .gm{width:40px}")
          .Append(".cq{font-weight:600;margin-bottom:8px}")
          .Append(".opts{display:flex;flex-direction:column;gap:8px}")
          .Append(".opt{display:block;padding:8px 12px;border:1px solid #E2E6ED;border-radius:10px;cursor:pointer}")
          .Append(".opt:hover{background:#F4F6FA}")
          .Append(".opt input{vertical-align:middle;width:18px;height:18px;margin:0 7px 2px 0}")
          .Append(".opt-mark{font-weight:700;color:#1565C0;margin-right:5px}")
          .Append(".opt>*:first-child{margin-top:0}.opt>*:last-child{margin-bottom:0}")          // no stray <p> margins in the option box
          // ----- Yes/No (Đúng/Sai): a Câu hỏi | Đúng | Sai table per statement -----
          .Append(".yn{width:100%;border-collapse:collapse;margin:6px 0}")
          .Append(".yn th,.yn td{border:1px solid #E2E6ED;padding:8px 10px;vertical-align:top}")
          .Append(".yn thead th{background:#F4F8FF;color:#0D47A1;font-weight:600;text-align:center}")
          .Append(".yn th.yn-c{text-align:left}.yn .yn-h{width:70px}")
          .Append(".yn .yn-mk{font-weight:700;color:#374151;margin-right:4px}")
          .Append(".yn .yn-x{text-align:center}")
          .Append(".yn .yn-x input{width:20px;height:20px;cursor:pointer}")
          .Append("textarea{width:100%;min-height:90px;font:inherit;padding:8px;")
          .Append("border:1px solid #cbd2dc;border-radius:8px;box-sizing:border-box}")
          .Append(".filebox{border:1px dashed #1565C0;background:#F4F8FF;border-radius:12px;padding:16px}")
          .Append(".openfolder{font:inherit;font-weight:600;cursor:pointer;border:0;border-radius:10px;")
          .Append("background:#1565C0;color:#fff;padding:10px 18px}")
          .Append(".openfolder:hover{background:#0D47A1}")
          .Append(".filehint{margin-top:10px;color:#37474F;font-size:.95em;line-height:1.5}")
          .Append(".filehint b{color:#0D47A1}")
          .Append(".recbtn{font:inherit;font-weight:600;cursor:pointer;border:0;border-radius:10px;")
          .Append("background:#1565C0;color:#fff;padding:10px 18px}")
          .Append(".recbtn:hover{background:#0D47A1}")
          .Append(".recbtn.on{background:#D32F2F;animation:recpulse 1s infinite}")
          .Append("@keyframes recpulse{50%{opacity:.55}}")
          .Append(".playbtn{font:inherit;font-weight:600;cursor:pointer;border:1px solid #1565C0;color:#1565C0;")
          .Append("background:#fff;border-radius:10px;padding:9px 16px;margin-left:8px}")
          .Append(".playbtn:hover{background:#E3F2FD}")
          .Append(".recstate{margin-left:12px;font-weight:600;color:#2E7D32}")
          .Append(".essay-ed{border:1px solid #cbd2dc;border-radius:8px;padding:8px 10px;min-height:120px;background:#fff}")
          // Trắc nghiệm song song 2 cột: ĐỀ ở nửa trái, PHƯƠNG ÁN ở nửa phải (cùng trang, bên cạnh).
          .Append(".lr{display:flex;gap:18px;align-items:flex-start}.lr-q{flex:1 1 50%}.lr-a{flex:1 1 50%}")
          .Append(".optgrid{width:100%;border-collapse:separate;border-spacing:8px}.optgrid td{border:0;padding:0;vertical-align:top}")
          .Append(".grid{width:100%}.grid th,.grid td{text-align:center;vertical-align:middle}")
          .Append(".grid thead th{background:#F4F6FA;color:#1F2937}.grid td:nth-child(2){text-align:left}")
          .Append(".grid .gn{width:38px;color:#1565C0;font-weight:700}.grid .gl{font-weight:700;color:#1565C0}")
          .Append(".grid .go{font-weight:400;font-size:.9em;color:#37474F}.grid .gc input{width:18px;height:18px}");
        // Nhóm câu ghép nối: phương án liệt kê + ghép nối / kéo-thả.
        sb.Append(".mopts{display:flex;flex-direction:column;gap:6px;margin:6px 0 12px}")
          .Append(".mopt{padding:6px 10px;border:1px solid #E2E6ED;border-radius:8px;background:#FAFBFD}")
          .Append(".mconnect{position:relative}.mc-svg{position:absolute;left:0;top:0;pointer-events:none;z-index:1}")
          .Append(".mc-cols{display:flex;gap:80px;position:relative;z-index:2}.mc-left,.mc-right{flex:1;display:flex;flex-direction:column;gap:12px}")
          .Append(".mc-item,.mc-opt{display:flex;align-items:center;gap:10px;padding:8px 12px;border:1px solid #E2E6ED;border-radius:10px;cursor:pointer;background:#fff}")
          .Append(".mc-opt{flex-direction:row}.mc-item:hover,.mc-opt:hover{background:#F4F6FA}")
          .Append(".mc-item.sel,.mc-opt.sel{border-color:#1565C0;background:#E3F2FD}")
          .Append(".mc-dot{flex:0 0 auto;width:13px;height:13px;border-radius:50%;background:#1565C0}")
          .Append(".mc-left .mc-item{justify-content:space-between}.mc-txt{flex:1}")
          .Append(".md-items{display:flex;flex-direction:column;gap:10px;margin-bottom:14px}")
          .Append(".md-item{line-height:1.9}.md-qn{font-weight:700;color:#1565C0;margin-right:4px}")
          .Append(".md-drop{display:inline-block;vertical-align:middle;min-width:90px;min-height:24px;padding:2px 10px;")
          .Append("border:1.5px dashed #90A4AE;border-radius:6px;color:#90A4AE;cursor:pointer}")
          .Append(".md-drop.filled{border-style:solid;border-color:#1565C0;color:#1F2937;background:#E3F2FD}.md-drop.over{border-color:#1565C0;background:#F4F8FF}")
          .Append(".md-bank{display:flex;flex-wrap:wrap;gap:8px;padding:10px;border:1px solid #E2E6ED;border-radius:10px;background:#FAFBFD}")
          .Append(".md-chip{padding:6px 12px;border:1px solid #1565C0;border-radius:6px;background:#fff;cursor:grab;user-select:none}")
          .Append(".md-chip:active{cursor:grabbing}");
        // Đoạn văn 2 cột: văn bản bên trái, các câu con bên phải.
        sb.Append(".psplit{display:flex;gap:18px;align-items:flex-start}.psplit-l,.psplit-r{flex:1 1 50%;min-width:0}");
        // Đoạn văn hoàn chỉnh nội dòng (sentence fill): text liền mạch, giãn dòng rộng để vừa ô nhập; (n) = ô gõ/chọn.
        sb.Append(".inline-para{font-weight:400;line-height:2.4}")
          .Append(".fill-inline{display:inline-block;box-sizing:border-box;vertical-align:middle;margin:0 2px;padding:0 8px;")
          .Append("height:32px;line-height:30px;min-width:64px;max-width:100%;white-space:nowrap;overflow:hidden;")
          .Append("border:1px solid #1565C0;border-radius:6px;font:inherit;background:#fff;outline:none}")
          .Append(".fill-inline:empty:before{content:attr(data-ph);color:#90A4AE}")
          .Append(".fill-inline:focus{box-shadow:0 0 0 2px rgba(21,101,192,.15)}")
          .Append(".sel-inline{box-sizing:border-box;height:32px;font:inherit;padding:2px 6px;margin:0 2px;border:1px solid #1565C0;border-radius:6px;background:#fff;vertical-align:middle}");
        // Arrange (MultipleChoices dt7): drag the chips to re-order into the correct sentence.
        sb.Append(".arrange{display:flex;flex-wrap:wrap;gap:8px;padding:12px;border:1px dashed #cbd2dc;border-radius:10px;min-height:44px;background:#FAFBFD}")
          .Append(".arr-item{padding:8px 14px;border:1px solid #1565C0;border-radius:6px;background:#fff;cursor:grab;user-select:none}")
          .Append(".arr-item.dragging{opacity:.45}.arr-item:active{cursor:grabbing}")
          .Append(".arr-hint{margin-top:6px;color:#607D8B;font-size:.9em}");
        // Toolbar của trình soạn tự luận: nút, ô chọn, ô nhập và menu thả theo tông màu của trang.
        sb.Append(".editor-tool{gap:4px;align-items:center;padding:2px 0}")
          .Append(".editor-tool button{height:30px;min-width:30px;display:inline-flex;align-items:center;justify-content:center;padding:2px 7px;font:inherit;color:#374151;background:transparent;border:1px solid transparent;border-radius:6px;cursor:pointer}")
          .Append(".editor-tool button:hover{background:#eaf1fb;border-color:#cfe0f5;color:#0D47A1}")
          .Append(".editor-tool button.active,.editor-tool button.selected{background:#e3f0fb;border-color:#1565C0;color:#0D47A1}")
          .Append(".form-select,.form-control{height:32px;padding:3px 8px;font:inherit;color:#1F2937;border:1px solid #cbd2dc;border-radius:6px;background:#fff;vertical-align:middle}")
          .Append(".form-select{cursor:pointer}.form-select-sm,.form-control-sm{height:28px;padding:2px 6px;font-size:13px}")
          .Append(".form-select:focus,.form-control:focus{outline:none;border-color:#1565C0;box-shadow:0 0 0 2px rgba(21,101,192,.15)}")
          .Append(".form-control-color{width:38px;padding:2px;cursor:pointer}.form-range{accent-color:#1565C0}.form-check-input{width:15px;height:15px;accent-color:#1565C0}")
          .Append(".btn{font:inherit;cursor:pointer;border:1px solid #cbd2dc;background:#f7f9fc;border-radius:6px;padding:4px 8px}")
          .Append(".btn:hover{background:#eaf1fb;border-color:#1565C0;color:#0D47A1}")
          .Append(".dropdown-menu{background:#fff;border:1px solid #cbd2dc;border-radius:8px;box-shadow:0 8px 24px rgba(0,0,0,.14);padding:6px}");
        // The single <style> block ends here. Every class used by the renderers below must be
        // defined before this point.
        sb.Append("</style>");
        // The editor stylesheets are root-relative, so they resolve against the <base> host when
        // one is set. They are only linked when an essay editor is present on the page.
        if (hasEditor)
            sb.Append("<link rel=\"stylesheet\" href=\"/editor/bootstrap-icon/bootstrap-icons.min.css\">")
              .Append("<link rel=\"stylesheet\" href=\"/editor/editor.css\">");
        // The body is opened here but not closed; AppendScript closes it after the scripts, so
        // BuildMany must always call AppendScript last.
        sb.Append("</head><body>");
    }

    /// <summary>
    /// Routes one top-level question to its layout. Paragraph-type view models (grid, matching, or
    /// plain paragraph) return early. Everything else gets its stem plus the controls from
    /// RenderControls.
    /// </summary>
    private static void AppendBody(StringBuilder sb, QuestionViewModel q)
    {
        // A paragraph never reaches RenderControls itself; only its children do, through the
        // paragraph renderers.
        if (q is ParagraphQuestionViewModel p)
        {
            // The grid layout needs both Type == Paragraph and DisplayType == ParagraphGrid. A
            // Paragraph with another DisplayType falls through to RenderParagraph.
            if (p.Type == QuestionType.Paragraph && p.DisplayType == QDisplay.ParagraphGrid)
            {
                // The stem div is skipped when Html is null or empty, so a grid without lead-in
                // text starts directly with its table.
                if (!string.IsNullOrEmpty(p.Html)) sb.Append("<div class=\"stem\">").Append(p.Html).Append("</div>");
                RenderGrid(sb, p);                              // lưới (các ý × phương án)
            }
            else if (p.Type == QuestionType.Matching)
            {
                // Matching questions show their own stem here; RenderMatching then picks the
                // checkbox, wire or drag layout from DisplayType.
                if (!string.IsNullOrEmpty(p.Html)) sb.Append("<div class=\"stem\">").Append(p.Html).Append("</div>");
                RenderMatching(sb, p);                          // ghép nối / kéo-thả
            }
            else RenderParagraph(sb, p);
            return;
        }
        // The pattern binds as q is (SingleChoice or MultipleChoice), so the side-by-side layout
        // needs both the ChoiceLeftRight display type and a choice view model. Any other question
        // with that display type uses the stacked layout.
        bool split = q.DisplayType == QDisplay.ChoiceLeftRight && q is SingleChoiceQuestionViewModel or MultipleChoiceQuestionViewModel;
        if (split)
        {
            // Question HTML is inserted unencoded into the left half, and the options go into the
            // right half. The .lr flex rule gives each half 50%.
            sb.Append("<div class=\"lr\"><div class=\"lr-q\">").Append(q.Html ?? "").Append("</div><div class=\"lr-a\">");
            RenderControls(sb, q);
            sb.Append("</div></div>");
        }
        else { sb.Append("<div class=\"stem\">").Append(q.Html ?? "").Append("</div>"); RenderControls(sb, q); }
    }

    /// <summary>
    /// Two layouts. In the inline sentence-fill form, each child's control replaces its "(code)"
    /// blank in the text. Otherwise the paragraph text comes first, followed by each child as a
    /// card with its own header, flag and controls, in one or two columns.
    /// </summary>
    private static void RenderParagraph(StringBuilder sb, ParagraphQuestionViewModel p)
    {
        // CanInlineParagraph has already checked that every child has a code, is a fill-text or
        // single-choice bare blank, and appears as "(code)" in the text, so each replacement below
        // has a target.
        if (CanInlineParagraph(p))
        {
            // Empty leftover tables are dropped first so the continuous prose has no blank grid
            // boxes between sentences.
            string stem = StripEmptyTables(p.Html ?? "");
            // This pass goes through HtmlTokens.ReplaceTokenInHtml with each child's "[code]"
            // token and its Number. It runs over all children before any "(code)" token is turned
            // into a control.
            foreach (var ch in p.Children) stem = HtmlTokens.ReplaceTokenInHtml(stem, "[" + ch.Code + "]", ch.Number.ToString());
            // This second pass swaps each "(code)" token for that child's inline control and flag.
            // It uses the same ReplaceTokenInHtml helper that ReplaceCodeWithControl calls.
            foreach (var ch in p.Children) stem = ReplaceCodeWithControl(stem, ch);
            // The inline-para class lowers the weight back to normal and raises line-height to
            // 2.4, so the 32px inline boxes fit between lines of text.
            sb.Append("<div class=\"stem inline-para\">").Append(stem).Append("</div>");
            return;
        }
        // For example, ChildCols = 2 gives a flex row: the paragraph text in .psplit-l and all
        // child cards in .psplit-r. ChildCols of 0 or 1 keeps a single column.
        bool split = p.ChildCols > 1;
        if (split) sb.Append("<div class=\"psplit\"><div class=\"psplit-l\">");
        var txt = p.Html ?? "";
        // Each child's code in the paragraph text is passed to HtmlTokens.ReplaceCodeWithNumber
        // with that child's Number, in child order.
        foreach (var ch in p.Children) txt = HtmlTokens.ReplaceCodeWithNumber(txt, ch.Code, ch.Number);
        // The paragraph text box is omitted when nothing remains after substitution, so the
        // children start right under the header.
        if (!string.IsNullOrEmpty(txt))
            sb.Append("<div class=\"stem\">").Append(txt).Append("</div>");
        // Closes the left column and opens the right one; this runs only when the split wrapper
        // was opened above.
        if (split) sb.Append("</div><div class=\"psplit-r\">");
        foreach (var ch in p.Children)
        {
            // Children always get a DisplayLabel header and a flag button here, even on the
            // practice preview where the top-level header is hidden.
            sb.Append("<div class=\"child\"><div class=\"cn\"><span>Câu ").Append(ch.DisplayLabel).Append("</span>").Append(FlagBtn(ch)).Append("</div>");
            // The child's own question text is optional; a child without Html shows only its
            // header and controls.
            if (!string.IsNullOrEmpty(ch.Html)) sb.Append("<div class=\"cq\">").Append(ch.Html).Append("</div>");
            RenderControls(sb, ch);                       // type-aware control (fill input / choices / …)
            sb.Append("</div>");
        }
        // Closes .psplit-r and .psplit together, matching the two divs opened in the split
        // branches above.
        if (split) sb.Append("</div></div>");
    }

    // Sentence fill in an exam-order paragraph: ONE full-width column of continuous prose where each
    // sub-question's control appears inline at its blank in the text order. Works for fill-text
    // (text box) and choice (native <select>) children. Other paragraphs keep the text + children layout.
    private static bool CanInlineParagraph(ParagraphQuestionViewModel p)
    {
        // A paragraph without children cannot be a sentence fill, so it keeps the standard layout.
        if (p.Children.Count == 0) return false;
        // The "(code)" search runs on HtmlTokens.DecodeText of the paragraph HTML, while the
        // replacement later runs on the raw HTML through ReplaceTokenInHtml.
        string content = HtmlTokens.DecodeText(p.Html);
        foreach (var ch in p.Children)
        {
            // A child without a code has no blank to sit in, so the whole paragraph falls back to
            // the standard layout. A single failing child disables inlining for all of them.
            if (string.IsNullOrEmpty(ch.Code)) return false;
            // Yes/no and essay children keep their own answer layout and never inline.
            if (ch.Type is QuestionType.YesNo or QuestionType.Essay) return false;
            // Only children that get an inline control (fill-text, single choice) can sit in a
            // blank; any other child keeps its own controls in the standard layout.
            if (ch is not (FillTextQuestionViewModel or SingleChoiceQuestionViewModel)) return false;
            // A child with its own stem text is not a bare blank.
            if (!string.IsNullOrWhiteSpace(StripTags(ch.Html ?? ""))) return false;
            // Ordinal match of the literal "(" + Code + ")". For example, Code "3" requires "(3)"
            // in the decoded text; "[3]" alone is not enough.
            if (!content.Contains("(" + ch.Code + ")", StringComparison.Ordinal)) return false;
        }
        // Every child passed every check, so each one has an inline control and a blank to
        // replace.
        return true;
    }

    /// <summary>
    /// Builds the inline control for one child and puts it in place of that child's "(code)" token.
    /// Children that are neither fill-text nor single-choice leave the content unchanged.
    /// </summary>
    private static string ReplaceCodeWithControl(string content, QuestionViewModel ch)
    {
        // Fill-text children become a contenteditable span with the current answer HTML-encoded as
        // text. The empty-state placeholder is shown through the data-ph attribute and the
        // .fill-inline:empty:before CSS rule. The script posts textContent on every input.
        string? control = ch is FillTextQuestionViewModel f
            ? "<span class=\"fill-inline\" contenteditable=\"true\" role=\"textbox\" data-q=\"" + f.Id + "\" data-ph=\"…\">" + WebUtility.HtmlEncode(f.Text ?? "") + "</span>"
            : ch is SingleChoiceQuestionViewModel sc ? InlineSelect(sc) : null;
        // Returning the content unchanged keeps the token visible instead of inserting an empty
        // control.
        if (control is null) return content;
        // The inline-wrap span is position:relative and inline-block, so the absolutely positioned
        // flag-inline button sits at the control's own corner rather than the paragraph's.
        string bare = "<span class=\"inline-wrap\">" + control + FlagBtn(ch, false, true) + "</span>";
        return HtmlTokens.ReplaceTokenInHtml(content, "(" + ch.Code + ")", bare);
    }

    /// <summary>Compact native dropdown for an inline single-choice blank; JS posts the choice on change.</summary>
    private static string InlineSelect(SingleChoiceQuestionViewModel s)
    {
        // Builds a native <select> whose option values are option ids. The change handler in
        // AppendScript posts el.value, so the first "—" entry with an empty value posts "" for a
        // cleared answer.
        var sb = new StringBuilder();
        sb.Append("<select class=\"sel-inline\" data-q=\"").Append(s.Id).Append("\"><option value=\"\">—</option>");
        // The fallback letter advances once per option whether or not it was used, so it always
        // matches the option's position: the third option falls back to "C".
        char letter = 'A';
        foreach (var o in s.Options)
        {
            // The label is the option HTML reduced to plain text, because a <select> entry cannot
            // show markup; it is then HTML-encoded again below.
            string lab = StripTags(o.Html ?? "").Trim();
            // For example, an option whose Html is "<p>&nbsp;</p>" strips to "" and is shown as
            // its position letter.
            if (lab.Length == 0) lab = letter.ToString(); // option with no label → A/B/C… fallback
            // The current answer is matched by reference against s.Selected, so only the same
            // OptionViewModel instance gets the selected attribute.
            sb.Append("<option value=\"").Append(o.Id).Append("\"").Append(ReferenceEquals(o, s.Selected) ? " selected" : "")
              .Append(">").Append(WebUtility.HtmlEncode(lab)).Append("</option>");
            // Incremented after appending, so the first option is 'A'.
            letter++;
        }
        sb.Append("</select>");
        // The result is placed inside the paragraph HTML by ReplaceCodeWithControl.
        return sb.ToString();
    }

    /// <summary>
    /// Turns HTML into plain text for emptiness checks and labels. Tags become spaces, entities are
    /// decoded, any non-breaking-space entities still present as text after decoding are also
    /// replaced, U+00A0 becomes a space, zero-width characters are removed, and the result is
    /// trimmed. For example, "&lt;p&gt;&amp;nbsp;&lt;b&gt;&lt;/b&gt;&lt;/p&gt;" ends as "".
    /// </summary>
    private static string StripTags(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", " ")).Replace("&nbsp;", " ")
            .Replace("&#xa0;", " ").Replace("&#xA0;", " ").Replace("&#160;", " ").Replace('\u00A0', ' ')
            .Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", "").Replace("\uFEFF", "") // zero-width chars
            .Trim();

    // Drop empty/whitespace-cell <table>s (the editor's blank grid left by yes/no imports) so they
    // don't render as a visible "ô thừa".
    private static string StripEmptyTables(string html) =>
        Regex.Replace(html ?? "", "<table[^>]*>.*?</table>", m => string.IsNullOrWhiteSpace(StripTags(m.Value)) ? "" : m.Value,
            RegexOptions.Singleline);

    /// <summary>
    /// Finds the first run of three underscores and returns its start index, or -1. Strings shorter
    /// than three characters return -1. For example, "The ____ ran" returns 4.
    /// </summary>
    private static int IndexOfBlank(string s)
    {
        for (int i = 0; i + 2 < s.Length; i++)
            if (s[i] == '_' && s[i + 1] == '_' && s[i + 2] == '_') return i;
        return -1;
    }

    /// <summary>Options of a choice question (single or multiple), else empty.</summary>
    private static IReadOnlyList<OptionViewModel> OptionsOf(QuestionViewModel q) => q switch
    {
        SingleChoiceQuestionViewModel s => s.Options,
        MultipleChoiceQuestionViewModel m => m.Options,
        _ => Array.Empty<OptionViewModel>()
    };

    /// <summary>Whether an option of a child <paramref name="q"/> is currently selected (drives "checked").</summary>
    private static bool IsSel(QuestionViewModel q, OptionViewModel o) => q switch
    {
        SingleChoiceQuestionViewModel s => ReferenceEquals(o, s.Selected),
        MultipleChoiceQuestionViewModel m => o.IsChecked,
        _ => false
    };

    /// <summary>
    /// Renders one yes/no question as a statement table. Each row has a Đúng radio (value "1") and
    /// a Sai radio (value "0"). The AppendScript handler for data-ynq sends all checked rows
    /// together as one JSON map.
    /// </summary>
    private static void RenderYesNo(StringBuilder sb, YesNoQuestionViewModel q)
    {
        // A 3-column table per statement — Câu hỏi | Đúng | Sai. Each statement has its own radio `name`,
        // and a change posts the whole {aid:value} map for that question.
        sb.Append("<table class=\"yn\"><thead><tr><th class=\"yn-c\">Nội dung phương án</th>")
          .Append("<th class=\"yn-h\">Đúng</th><th class=\"yn-h\">Sai</th></tr></thead><tbody>");
        // Statements are labelled a), b), c)… by position; the char simply increments per row.
        char letter = 'a';
        foreach (var s in q.Statements)
        {
            // A name that combines question id and statement id keeps each row its own radio
            // group, so picking Đúng on one statement never clears another.
            string nm = $"yn{q.Id}_{s.Id}";
            // Value is compared against true and false explicitly, so a null Value leaves both
            // radios unchecked for an unanswered statement.
            sb.Append("<tr><td class=\"yn-c\"><span class=\"yn-mk\">").Append(letter).Append(")</span> ").Append(s.Html ?? "").Append("</td>")
              .Append("<td class=\"yn-x\"><input type=\"radio\" name=\"").Append(nm).Append("\" data-ynq=\"").Append(q.Id).Append("\" data-aid=\"").Append(s.Id).Append("\" value=\"1\"").Append(s.Value == true ? " checked" : "").Append("></td>")
              .Append("<td class=\"yn-x\"><input type=\"radio\" name=\"").Append(nm).Append("\" data-ynq=\"").Append(q.Id).Append("\" data-aid=\"").Append(s.Id).Append("\" value=\"0\"").Append(s.Value == false ? " checked" : "").Append("></td></tr>");
            // Advanced after the row is written, so the first statement is "a".
            letter++;
        }
        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// Writes choice options as radio (single) or checkbox (multiple) labels, either as a column
    /// list or as an option table with childCols columns. OptPrefix builds the input and its letter
    /// mark from the option index.
    /// </summary>
    private static void RenderChoiceOpts(StringBuilder sb, QuestionViewModel q, IReadOnlyList<OptionViewModel> opts, bool isMulti, int childCols)
    {
        // All inputs of a question share name "q" + Id. Radios are therefore exclusive, and the
        // checkbox handler collects every checked box with that name into a comma list.
        string it = isMulti ? "checkbox" : "radio";
        // Values above 1 switch to the table layout; 0 or 1 keep the vertical list.
        if (childCols > 1)
        {
            // phương án xếp thành childCols cột (bảng).
            sb.Append("<table class=\"optgrid\"><tr>");
            // col counts cells in the current row, while idx is the running option index used for
            // the letter and stays continuous across rows.
            int col = 0, idx = 0;
            foreach (var o in opts)
            {
                // A new row starts once the current row holds childCols cells. For example, 5
                // options with childCols 2 give rows of 2, 2 and 1.
                if (col == childCols) { sb.Append("</tr><tr>"); col = 0; }
                // Width uses integer division, so 3 columns give 33% each. The input and letter go
                // inside the option's first paragraph through InsertIntoParagraph.
                sb.Append("<td style=\"width:").Append((100 / childCols).ToString(CultureInfo.InvariantCulture)).Append("%\"><label class=\"opt\">").Append(InsertIntoParagraph(o.Html, OptPrefix(q, o, it, idx))).Append("</label></td>");
                col++; idx++;
            }
            // The final row is closed here even when it is partly filled.
            sb.Append("</tr></table>");
            return;
        }
        // Default vertical list; .opts is a flex column with 8px gaps.
        sb.Append("<div class=\"opts\">");
        int i = 0;
        foreach (var o in opts)
        {
            // Each option is a <label>, so clicking anywhere on its text toggles the input inside
            // it.
            sb.Append("<label class=\"opt\">").Append(InsertIntoParagraph(o.Html, OptPrefix(q, o, it, i))).Append("</label>");
            i++;
        }
        sb.Append("</div>");
    }

    /// <summary>The radio/checkbox input plus the “A.” mark that is placed before an option's content.</summary>
    private static string OptPrefix(QuestionViewModel q, OptionViewModel o, string it, int idx) =>
        "<input type=\"" + it + "\" name=\"q" + q.Id + "\" data-q=\"" + q.Id + "\" value=\"" + o.Id + "\"" + (IsSel(q, o) ? " checked" : "")
        + "><b class=\"opt-mark\">" + (char)('A' + idx) + ".</b> ";

    /// <summary>Puts <paramref name="insert"/> at the start of an option's FIRST &lt;p&gt;/&lt;div&gt; so the
    /// checkbox + “A.” share that paragraph's line (no separate line above the option). A leading
    /// &lt;a name="OLE_LINK…"&gt; bookmark is dropped first so the inlined checkbox still lands INSIDE the
    /// option's own &lt;p&gt;. If the content doesn't start with a block, &lt;p&gt; is wrapped.</summary>
    private static string InsertIntoParagraph(string? st, string insert)
    {
        // An option with no HTML still gets its input and letter, wrapped in a <p> of their own.
        if (string.IsNullOrEmpty(st)) return "<p>" + insert + "</p>";
        // Strip ONLY empty bookmark anchors (<a name="OLE_LINK…"></a>) before a real paragraph start.
        st = Regex.Replace(st, @"<a\b[^>]*name\s*=\s*[""']OLE_LINK[^""']*[""'][^>]*>\s*</a>", "", RegexOptions.IgnoreCase);
        // Only the first <p or <div opening tag is considered, case-insensitively, anywhere in the
        // string.
        var m = Regex.Match(st, @"<(p|div)\b", RegexOptions.IgnoreCase);
        // For content with no block element, such as plain "Hanoi", the result is "<p>" + insert +
        // "Hanoi</p>".
        if (!m.Success) return "<p>" + insert + st + "</p>";
        int tag = m.Index;
        // When visible text comes before the first block, the prefix goes in front of everything.
        // Putting it inside a later paragraph would split it from the option's first words.
        if (tag > 0 && st.Substring(0, tag).Trim().Length != 0) return insert + st; // real text before the block
        // The search starts at the tag's "<", so the first ">" after it closes the opening tag,
        // attributes included.
        int end = st.IndexOf('>', tag);
        // An opening tag with no closing ">" is treated like content without a block.
        if (end == -1) return "<p>" + insert + st + "</p>";
        // For example, "<p class=\"x\">Hanoi</p>" becomes "<p class=\"x\">" + insert +
        // "Hanoi</p>", so the input sits on the same line as the text.
        return st.Substring(0, end + 1) + insert + st.Substring(end + 1);
    }

    // Câu 7 (Arrange): kéo-thả để sắp các từ đúng thứ tự thành câu. Thứ tự = CSV item-id trong DOM → JS post lên.
    private static void RenderArrange(StringBuilder sb, ArrangeQuestionViewModel a)
    {
        // data-q on the container is what the arrange script reads in its dragend handler to post
        // the new order.
        sb.Append("<div class=\"arrange\" data-q=\"").Append(a.Id).Append("\">");
        // Each chip carries its option id in data-id. The script joins these ids in DOM order to
        // build the answer CSV, so the rendered order must reflect the saved answer.
        foreach (var o in OrderArrange(a)) sb.Append("<span class=\"arr-item\" draggable=\"true\" data-id=\"").Append(o.Id).Append("\">").Append(o.Html ?? "").Append("</span>");
        // The hint sits outside .arrange, so it is never treated as a draggable item.
        sb.Append("</div><div class=\"arr-hint\">Kéo các thẻ để sắp đúng thứ tự.</div>");
    }

    /// <summary>
    /// Rebuilds the saved order from the a.Order CSV of option ids. Ids that are unknown or
    /// repeated are skipped, and options the CSV does not mention are appended in their original
    /// order.
    /// </summary>
    private static IEnumerable<OptionViewModel> OrderArrange(ArrangeQuestionViewModel a)
    {
        // Thứ tự theo CSV a.Order (id); phương án chưa có trong CSV nối vào cuối.
        var byId = a.Options.ToDictionary(o => o.Id.ToString());
        var used = new HashSet<string>();
        var ordered = new List<OptionViewModel>();
        // For example, Order "3,1,3,9" with options 1,2,3 gives 3 and 1 here; the second 3 fails
        // used.Add, and 9 is not in byId.
        foreach (var id in (a.Order ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (byId.TryGetValue(id, out var o) && used.Add(id)) ordered.Add(o);
        // Continuing that example, option 2 is missing from the CSV and is appended, so the final
        // order is 3,1,2. A null or empty Order yields the original option order.
        foreach (var o in a.Options) if (!used.Contains(o.Id.ToString())) ordered.Add(o);
        return ordered;
    }

    // Lưới cứng (các ý × các phương án), radio/checkbox mỗi dòng.
    private static void RenderGrid(StringBuilder sb, ParagraphQuestionViewModel p)
    {
        // Column headers come from the first child's options. With no children, FirstOrDefault
        // gives null, which falls to OptionsOf's discard arm, so the table has only # and Nội dung
        // headers.
        var opts = OptionsOf(p.Children.FirstOrDefault());
        sb.Append("<table class=\"grid\"><thead><tr><th class=\"gn\">#</th><th>Nội dung</th>");
        // Each header shows a letter by index plus that option's HTML, so column A is the first
        // child's first option.
        for (int i = 0; i < opts.Count; i++)
            sb.Append("<th><div class=\"gl\">").Append((char)('A' + i)).Append("</div><div class=\"go\">").Append(opts[i].Html ?? "").Append("</div></th>");
        // The extra empty header cell holds the per-row flag column, so the header has the same
        // cell count as each body row.
        sb.Append("<th class=\"gm\"></th></tr></thead><tbody>");   // ⚑ flag column ("Đánh dấu xem lại")
        // One row per child. Cells line up with the headers only by position, so each child is
        // expected to list its options in the same order as the first child.
        foreach (var ch in p.Children)
        {
            // Each row picks its own input type, so a grid can mix single-choice and
            // multiple-choice children.
            string it = ch is MultipleChoiceQuestionViewModel ? "checkbox" : "radio";
            // The row number is the child's Number (not its DisplayLabel), and the child's HTML is
            // inserted unencoded.
            sb.Append("<tr><td class=\"gn\">").Append(ch.Number).Append("</td><td>").Append(ch.Html ?? "").Append("</td>");
            // Inputs are named "q" + child Id, so each row forms its own radio group. The shared
            // radio and checkbox handlers post the row's answer under the child's id.
            foreach (var o in OptionsOf(ch))
                sb.Append("<td class=\"gc\"><input type=\"").Append(it).Append("\" name=\"q").Append(ch.Id).Append("\" data-q=\"").Append(ch.Id).Append("\" value=\"").Append(o.Id).Append("\"").Append(IsSel(ch, o) ? " checked" : "").Append("></td>");
            sb.Append("<td class=\"gm\">").Append(FlagBtn(ch)).Append("</td></tr>");
        }
        sb.Append("</tbody></table>");
    }

    // Câu ghép nối: DisplayType 8 = kéo thẻ chữ vào ô "___" của từng ý; 6 = nối cột (JS vẽ nét + ghi radio);
    // còn lại = danh sách phương án + bảng chọn.
    private static void RenderMatching(StringBuilder sb, ParagraphQuestionViewModel p)
    {
        // Options come from the first child, as in RenderGrid. The wire and drag layouts refer to
        // them only by position through data-pos.
        var opts = OptionsOf(p.Children.FirstOrDefault());
        // MatchingDrag and MatchingWire pick the two scripted layouts; any other display type gets
        // the option list plus radio table.
        if (p.DisplayType == QDisplay.MatchingDrag) RenderMatchingDrag(sb, p, opts);
        else if (p.DisplayType == QDisplay.MatchingWire) RenderMatchingConnect(sb, p, opts);
        else RenderMatchingCheckbox(sb, p, opts);
    }

    /// <summary>Radio ẩn giữ trạng thái bài làm cho nối cột / kéo-thả.</summary>
    private static void AppendMatchRadios(StringBuilder sb, ParagraphQuestionViewModel p)
    {
        // These hidden radios are the answer state for the wire and drag layouts. The scripts find
        // them by name within their own box, check the one at the chosen position, and read them
        // back on load to restore answers.
        sb.Append("<div class=\"mc-radios\" style=\"display:none\">");
        // Radio k of child c corresponds to option position k, which is how data-pos from a chip
        // or option box becomes an option id.
        foreach (var ch in p.Children)
            foreach (var o in OptionsOf(ch))
                sb.Append("<input type=\"radio\" name=\"q").Append(ch.Id).Append("\" data-q=\"").Append(ch.Id).Append("\" value=\"").Append(o.Id).Append("\"").Append(IsSel(ch, o) ? " checked" : "").Append('>');
        sb.Append("</div>");
    }

    /// <summary>
    /// A lettered list of the shared options, shown above the answer table so the column letters
    /// have readable text.
    /// </summary>
    private static void AppendMatchOptionList(StringBuilder sb, IReadOnlyList<OptionViewModel> opts)
    {
        sb.Append("<div class=\"mopts\">");
        // Letters follow list position; the first option is "A".
        for (int i = 0; i < opts.Count; i++)
            sb.Append("<div class=\"mopt\"><b>").Append((char)('A' + i)).Append(". </b>").Append(opts[i].Html ?? "").Append("</div>");
        sb.Append("</div>");
    }

    /// <summary>
    /// Shows the shared option list, then a table with one row per child and one visible radio per
    /// option. Columns line up only by position with the letter headers.
    /// </summary>
    private static void RenderMatchingCheckbox(StringBuilder sb, ParagraphQuestionViewModel p, IReadOnlyList<OptionViewModel> opts)
    {
        AppendMatchOptionList(sb, opts);
        // The header has the Ý column followed by a letter per shared option.
        sb.Append("<table class=\"grid\"><thead><tr><th>Ý</th>");
        for (int i = 0; i < opts.Count; i++) sb.Append("<th>").Append((char)('A' + i)).Append("</th>");
        // Empty header cell for the per-row flag button column.
        sb.Append("<th class=\"gm\"></th></tr></thead><tbody>"); // ⚑ flag column
        // Each child is one row, labelled with its Number in bold followed by its HTML.
        foreach (var ch in p.Children)
        {
            // The child's text cell; its HTML is inserted unencoded.
            sb.Append("<tr><td><b>").Append(ch.Number).Append(".</b> ").Append(ch.Html ?? "").Append("</td>");
            // Radios here are always single-select, whatever the child's view model. Their change
            // events go through the shared non-yes/no radio handler in AppendScript.
            foreach (var o in OptionsOf(ch))
                sb.Append("<td class=\"gc\"><input type=\"radio\" name=\"q").Append(ch.Id).Append("\" data-q=\"").Append(ch.Id).Append("\" value=\"").Append(o.Id).Append("\"").Append(IsSel(ch, o) ? " checked" : "").Append("></td>");
            // The flag cell closes the row, matching the empty flag header.
            sb.Append("<td class=\"gm\">").Append(FlagBtn(ch)).Append("</td></tr>");
        }
        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// Builds the two-column wire layout: children on the left, options on the right, and an SVG
    /// overlay on which the script draws lines between the connected dots.
    /// </summary>
    private static void RenderMatchingConnect(StringBuilder sb, ParagraphQuestionViewModel p, IReadOnlyList<OptionViewModel> opts)
    {
        // .mconnect is position:relative, so the absolutely placed SVG covers exactly this box.
        sb.Append("<div class=\"mconnect\">");
        // The hidden radios must sit inside .mconnect because the script's radios() lookup is
        // scoped to this box.
        AppendMatchRadios(sb, p);
        // The SVG starts empty; draw() sizes it to the box and adds one line per answered child.
        sb.Append("<svg class=\"mc-svg\"></svg><div class=\"mc-cols\"><div class=\"mc-left\">");
        // data-item holds the child id. Clicking an item stores it as the pending selection, and
        // the next option click checks the radio at that option's position.
        foreach (var ch in p.Children)
            sb.Append("<div class=\"mc-item\" data-item=\"").Append(ch.Id).Append("\">")
              .Append(FlagBtn(ch)).Append("<span class=\"mc-txt\"><b>").Append(ch.Number).Append(".</b> ")
              .Append(ch.Html ?? "").Append("</span><span class=\"mc-dot\"></span></div>");   // ⚑ inside the item, away from the connect dot
        // The left column of items is closed and the right column of option boxes begins.
        sb.Append("</div><div class=\"mc-right\">");
        // data-pos is the option index, used both to pick the radio and to find the target dot
        // when drawing.
        for (int i = 0; i < opts.Count; i++)
            sb.Append("<div class=\"mc-opt\" data-pos=\"").Append(i).Append("\"><span class=\"mc-dot\"></span><span class=\"mc-txt\"><b>").Append((char)('A' + i)).Append(". </b>").Append(opts[i].Html ?? "").Append("</span></div>");
        // Closes .mc-right, .mc-cols and .mconnect in that order.
        sb.Append("</div></div></div>");
    }

    /// <summary>
    /// Builds the drag layout: each child's text with a drop zone at its blank, and a bank of
    /// draggable chips below it, one per shared option.
    /// </summary>
    private static void RenderMatchingDrag(StringBuilder sb, ParagraphQuestionViewModel p, IReadOnlyList<OptionViewModel> opts)
    {
        // The .mdrag box scopes every query in the drag script, so several matching questions on
        // one page do not interfere.
        sb.Append("<div class=\"mdrag\">");
        // The hidden radios store and restore answers here too; the drop zones only mirror them.
        AppendMatchRadios(sb, p);
        sb.Append("<div class=\"md-items\">");
        foreach (var ch in p.Children)
        {
            // A null child HTML is treated as empty, which leaves only the number and a drop zone.
            string html = ch.Html ?? "";
            // The zone's data-item is the child id the drop handler passes to place().
            // Double-clicking a filled zone clears it, as the title tells the candidate.
            string drop = "<span class=\"md-drop\" data-item=\"" + ch.Id + "\" title=\"Bấm đúp để gỡ đáp án\">___</span>";
            string rendered;
            // IndexOfBlank needs at least three underscores; "__" alone is not treated as a blank.
            int blank = IndexOfBlank(html);
            if (blank >= 0)
            {
                // The scan extends past the first three underscores to the end of the run. For
                // "The _____ sat", blank is 4, end becomes 9, and all five underscores are
                // replaced.
                int end = blank;
                while (end < html.Length && html[end] == '_') end++;
                // Only the first blank becomes a drop zone; any later underscore runs stay as
                // text.
                rendered = html.Substring(0, blank) + drop + html.Substring(end);
            }
            else rendered = html + " " + drop;
            // The flag is floated right inside the item line, followed by the child's number and
            // its text with the zone.
            sb.Append("<div class=\"md-item\">").Append(FlagBtn(ch, true)).Append("<span class=\"md-qn\">").Append(ch.Number).Append(".</span> ").Append(rendered).Append("</div>");
        }
        // The bank is written after all items; the chips are one-use and are hidden by the script
        // while placed.
        sb.Append("</div><div class=\"md-bank\">");
        // Chips carry only their position. The script copies a chip's innerHTML into the zone on
        // drop and checks the radio at that position.
        for (int i = 0; i < opts.Count; i++)
            sb.Append("<div class=\"md-chip\" draggable=\"true\" data-pos=\"").Append(i).Append("\">").Append(opts[i].Html ?? "").Append("</div>");
        sb.Append("</div></div>");
    }

    /// <summary>Bộ gõ tiếng Việt (<c>input-methods.js</c>) cho các ô nhập chữ, bật theo kiểu gõ
    /// <paramref name="imeMode"/> khi trang nạp xong.</summary>
    private static void AppendImeScript(StringBuilder sb, int imeMode)
    {
        // Loads input-methods.js, then tries to create VietnameseInputMethod if
        // window.VietnameseIME is missing and applies imeMode through setMode. If it is still
        // missing, init retries every 120 ms. imeMode is written as a number straight into the
        // script.
        sb.Append("<script src=\"/editor/input-methods.js\"></script><script>(function(){var mode=")
          .Append(imeMode).Append(";")
          .Append("function init(){if(!window.VietnameseIME){try{new VietnameseInputMethod();}catch(e){}}")
          .Append("if(window.VietnameseIME){try{window.VietnameseIME.setMode(mode);}catch(e){}}else{setTimeout(init,120);}}init();})();</script>");
    }

    /// <summary>JS cho ghép nối (nét SVG), kéo-thả (HTML5) và xếp từ: đồng bộ radio / thứ tự rồi gửi về C#
    /// qua invokeCSharpAction.</summary>
    private static void AppendMatchScript(StringBuilder sb)
    {
        // post2 posts the same {q,v} JSON as post() but lives inside this closure. On the wire
        // layout, clicking an item and then an option checks the item's radio at that position,
        // posts, and redraws. The drag layout tracks each zone's chip in data-pos, returns a
        // displaced chip to the bank, and restores zones from checked radios on load. The arrange
        // layout moves the dragged chip next to the nearest other chip on each dragover and posts
        // the data-id CSV on dragend. Setting .checked from script fires no change event, so these
        // paths post explicitly.
        sb.Append("<script>(function(){\nfunction post2(q,v){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({q:q,v:v}));}catch(e){}}\n")
          // ----- Nối dây: map theo VỊ TRÍ phương án -----
          .Append("// ===== Nối dây: map theo VỊ TRÍ phương án (mỗi câu con có bản sao đáp án riêng) =====\n")
          .Append("document.querySelectorAll('.mconnect').forEach(function(box){\n")
          .Append(" var svg=box.querySelector('.mc-svg');var sel=null;\n")
          .Append(" function radios(item){return box.querySelectorAll('input[name=\"q'+item+'\"]');}\n")
          .Append(" function draw(){var br=box.getBoundingClientRect();svg.style.width=br.width+'px';svg.style.height=br.height+'px';svg.setAttribute('width',br.width);svg.setAttribute('height',br.height);svg.innerHTML='';\n")
          .Append("  box.querySelectorAll('.mc-item').forEach(function(it){var rs=radios(it.dataset.item);var idx=-1;rs.forEach(function(r,k){if(r.checked)idx=k;});if(idx<0)return;var op=box.querySelector('.mc-opt[data-pos=\"'+idx+'\"]');if(!op)return;var a=it.querySelector('.mc-dot').getBoundingClientRect(),b=op.querySelector('.mc-dot').getBoundingClientRect();var ln=document.createElementNS('http://www.w3.org/2000/svg','line');ln.setAttribute('x1',a.left+a.width/2-br.left);ln.setAttribute('y1',a.top+a.height/2-br.top);ln.setAttribute('x2',b.left+b.width/2-br.left);ln.setAttribute('y2',b.top+b.height/2-br.top);ln.setAttribute('stroke','#1565C0');ln.setAttribute('stroke-width','2.5');svg.appendChild(ln);});}\n")
          .Append(" box.querySelectorAll('.mc-item').forEach(function(it){it.addEventListener('click',function(){box.querySelectorAll('.mc-item,.mc-opt').forEach(function(e){e.classList.remove('sel');});sel=it.dataset.item;it.classList.add('sel');});});\n")
          .Append(" box.querySelectorAll('.mc-opt').forEach(function(op){op.addEventListener('click',function(){if(sel==null)return;var rs=radios(sel);var r=rs[parseInt(op.dataset.pos)];if(r){r.checked=true;post2(parseInt(sel),r.value);}box.querySelectorAll('.mc-item,.mc-opt').forEach(function(e){e.classList.remove('sel');});sel=null;draw();});});\n")
          .Append(" draw();window.addEventListener('resize',draw);setTimeout(draw,300);setTimeout(draw,1200);});\n")
          // ----- Kéo-thả: chip mang VỊ TRÍ; thả vào ô "___" của từng ý -----
          .Append("// ===== Kéo-thả: chip mang VỊ TRÍ; thả vào ô \"___\" của từng ý =====\n")
          .Append("document.querySelectorAll('.mdrag').forEach(function(box){\n")
          .Append(" function radios(item){return box.querySelectorAll('input[name=\"q'+item+'\"]');}\n")
          .Append(" function chipEl(pos){return box.querySelector('.md-chip[data-pos=\"'+pos+'\"]');}\n")
          .Append(" function chipHtml(pos){var c=chipEl(pos);return c?c.innerHTML:'';}\n")
          .Append(" function showChip(pos){var c=chipEl(pos);if(c)c.style.display='';}   // chip dùng-MỘT-LẦN: trả về kho\n")
          .Append(" function hideChip(pos){var c=chipEl(pos);if(c)c.style.display='none';}// đã thả vào ô → ẩn khỏi kho\n")
          .Append(" function hasPos(z){return z.dataset.pos!==''&&z.dataset.pos!=null;}\n")
          .Append(" // Gỡ đáp án khỏi ô + TRẢ chip về kho (bấm đúp, hoặc bị đáp án khác thế chỗ).\n")
          .Append(" function clearZone(z){var item=z.dataset.item;radios(item).forEach(function(r){r.checked=false;});if(hasPos(z))showChip(z.dataset.pos);z.innerHTML='___';z.classList.remove('filled');z.dataset.pos='';post2(parseInt(item),'');}\n")
          .Append(" function place(item,pos){var z=box.querySelector('.md-drop[data-item=\"'+item+'\"]');if(!z)return;\n")
          .Append("  if(hasPos(z)&&parseInt(z.dataset.pos)===pos)return;            // thả lại đúng chip cũ → bỏ qua\n")
          .Append("  if(hasPos(z))showChip(z.dataset.pos);                           // ô đã có đáp án khác → trả chip cũ về kho\n")
          .Append("  var rs=radios(item);var r=rs[pos];if(r){r.checked=true;post2(parseInt(item),r.value);}\n")
          .Append("  z.innerHTML=chipHtml(pos);z.classList.add('filled');z.dataset.pos=pos;hideChip(pos);}\n")
          .Append(" box.querySelectorAll('.md-chip').forEach(function(c){c.addEventListener('dragstart',function(e){e.dataTransfer.setData('text/plain',c.dataset.pos);});});\n")
          .Append(" box.querySelectorAll('.md-drop').forEach(function(z){z.addEventListener('dragover',function(e){e.preventDefault();z.classList.add('over');});z.addEventListener('dragleave',function(){z.classList.remove('over');});z.addEventListener('drop',function(e){e.preventDefault();z.classList.remove('over');var pos=e.dataTransfer.getData('text/plain');if(pos!=='')place(z.dataset.item,parseInt(pos));});z.addEventListener('dblclick',function(){if(z.classList.contains('filled'))clearZone(z);});});\n")
          .Append(" box.querySelectorAll('.md-drop').forEach(function(z){var rs=radios(z.dataset.item);var idx=-1;rs.forEach(function(r,k){if(r.checked)idx=k;});if(idx>=0){z.innerHTML=chipHtml(idx);z.classList.add('filled');z.dataset.pos=idx;hideChip(idx);}});});\n")
          // ----- Xếp từ thành câu (MultipleChoices dt7): kéo thẻ để sắp thứ tự, post CSV id theo thứ tự DOM -----
          .Append("// ===== Xếp từ thành câu (MultipleChoices dt7): kéo thẻ để sắp thứ tự, post CSV id theo thứ tự DOM =====\n")
          .Append("document.querySelectorAll('.arrange').forEach(function(box){\n")
          .Append(" var dragEl=null;\n")
          .Append(" function nearest(x,y){var items=Array.prototype.slice.call(box.querySelectorAll('.arr-item:not(.dragging)'));var best={d:Infinity,el:null,before:true};items.forEach(function(el){var b=el.getBoundingClientRect();var cx=b.left+b.width/2,cy=b.top+b.height/2;var d=Math.hypot(x-cx,y-cy);if(d<best.d){best={d:d,el:el,before:(y<cy-2)||(Math.abs(y-cy)<=b.height/2&&x<cx)};}});return best;}\n")
          .Append(" box.querySelectorAll('.arr-item').forEach(function(it){\n")
          .Append("  it.addEventListener('dragstart',function(e){dragEl=it;try{e.dataTransfer.setData('text/plain',it.dataset.id);}catch(_){}setTimeout(function(){it.classList.add('dragging');},0);});\n")
          .Append("  it.addEventListener('dragend',function(){it.classList.remove('dragging');dragEl=null;var ids=Array.prototype.slice.call(box.querySelectorAll('.arr-item')).map(function(x){return x.dataset.id;});post2(parseInt(box.dataset.q),ids.join(','));});\n")
          .Append(" });\n")
          .Append(" box.addEventListener('dragover',function(e){e.preventDefault();if(!dragEl)return;var c=nearest(e.clientX,e.clientY);if(!c.el){box.appendChild(dragEl);}else if(c.before){box.insertBefore(dragEl,c.el);}else{box.insertBefore(dragEl,c.el.nextSibling);}});\n")
          .Append("});\n")
          .Append("})();</script>");
    }

    /// <summary>
    /// Writes the shared script: post(), __scrollToQ, and change handlers for radios, yes/no
    /// tables, checkboxes, textareas, inline fills, inline selects, flags, the open-folder button
    /// and the recorder. It then adds the matching, editor and IME scripts and closes the document.
    /// </summary>
    private static void AppendScript(StringBuilder sb, bool hasEditor, bool hasIme, int imeMode)
    {
        // __scrollToQ tries the selectors in order (block id, data-q, data-item, data-flag,
        // data-open, data-rec), scrolls to the first match and returns true, or returns false when
        // nothing on the page carries that id. Textareas post 300 ms after the last keystroke and
        // at once on change. The flag click calls stopPropagation, so a flag inside a wire item
        // does not also select that item.
        sb.Append("<script>")
          // post() forwards an answer to the host through invokeCSharpAction when it is defined.
          .Append("function post(q,v){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({q:q,v:v}));}catch(e){}}")
          .Append("window.__scrollToQ=function(id){var s=['#q'+id,'[data-q=\"'+id+'\"]','[data-item=\"'+id+'\"]','[data-flag=\"'+id+'\"]','[data-open=\"'+id+'\"]','[data-rec=\"'+id+'\"]'];for(var i=0;i<s.length;i++){var el=document.querySelector(s[i]);if(el){try{el.scrollIntoView({behavior:'smooth',block:'center'});}catch(e){el.scrollIntoView();}return true;}}return false;};")
          .Append("document.querySelectorAll('input[type=radio]:not([data-ynq])').forEach(function(el){el.addEventListener('change',function(){post(parseInt(el.dataset.q),el.value);});});")
          // Yes/No: collect every statement of the question into one {aid:value} JSON and post it.
          .Append("function ynGather(q){var m={};document.querySelectorAll('input[data-ynq=\"'+q+'\"]:checked').forEach(function(c){m[c.dataset.aid]=c.value;});return JSON.stringify(m);}")
          .Append("document.querySelectorAll('input[data-ynq]').forEach(function(el){el.addEventListener('change',function(){post(parseInt(el.dataset.ynq),ynGather(el.dataset.ynq));});});")
          .Append("document.querySelectorAll('input[type=checkbox]').forEach(function(el){el.addEventListener('change',function(){")
          .Append("var nm=el.name;var s=Array.prototype.slice.call(document.querySelectorAll('input[name=\"'+nm+'\"]:checked')).map(function(c){return c.value;}).join(',');post(parseInt(el.dataset.q),s);});});")
          .Append("document.querySelectorAll('.fill').forEach(function(el){var tm;el.addEventListener('input',function(){clearTimeout(tm);tm=setTimeout(function(){post(parseInt(el.dataset.q),el.value);},300);});el.addEventListener('change',function(){clearTimeout(tm);post(parseInt(el.dataset.q),el.value);});});")
          // Sentence-fill: editable span — post plain text; Enter is suppressed (no newline).
          .Append("document.querySelectorAll('.fill-inline').forEach(function(el){el.addEventListener('input',function(){if(!el.textContent)el.innerHTML='';post(parseInt(el.dataset.q),el.textContent);});el.addEventListener('keydown',function(e){if(e.key==='Enter')e.preventDefault();});});")
          .Append("document.querySelectorAll('select.sel-inline').forEach(function(el){el.addEventListener('change',function(){post(parseInt(el.dataset.q),el.value);});});")
          .Append("function postFlag(q,f){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({q:q,f:f}));}catch(e){}}")
          // "Đánh dấu xem lại" per child question: toggle the .on state and post the flag.
          .Append("document.querySelectorAll('.flagbtn').forEach(function(el){el.addEventListener('click',function(ev){ev.stopPropagation();var on=!el.classList.contains('on');el.classList.toggle('on',on);postFlag(parseInt(el.dataset.flag),on);});});")
          .Append("function postOpen(q){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({q:q,openFolder:1}));}catch(e){}}")
          .Append("document.querySelectorAll('.openfolder').forEach(function(el){el.addEventListener('click',function(){postOpen(parseInt(el.dataset.open));});});")
          .Append("function postRec(q,a){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({q:q,rec:a}));}catch(e){}}")
          .Append("document.querySelectorAll('.recbtn').forEach(function(el){var on=false;el.addEventListener('click',function(){on=!on;")
          .Append("var st=document.querySelector('.recstate[data-recstate=\"'+el.dataset.rec+'\"]');")
          .Append("if(on){el.classList.add('on');el.textContent='⏹ Dừng ghi âm';if(st)st.textContent='● Đang ghi…';postRec(parseInt(el.dataset.rec),'start');}")
          .Append("else{el.classList.remove('on');el.textContent='🎙\uFE0F Bắt đầu ghi âm';if(st)st.textContent='✓ Đã ghi âm';postRec(parseInt(el.dataset.rec),'stop');")
          .Append("var pb=document.querySelector('.playbtn[data-play=\"'+el.dataset.rec+'\"]');if(pb)pb.style.display='';}});});")
          .Append("document.querySelectorAll('.playbtn').forEach(function(el){el.addEventListener('click',function(){postRec(parseInt(el.dataset.play),'play');});});")
          .Append("</script>");
        // Always included; when the page has no .mconnect, .mdrag or .arrange elements, its
        // forEach loops simply find nothing.
        AppendMatchScript(sb);   // nối cột + kéo-thả + xếp từ
        // Must come after the shared script because the editor's onchange calls the global post()
        // defined there.
        if (hasEditor) AppendEssayEditor(sb);
        // Added last, after every text input and editor it works with is in the DOM.
        if (hasIme) AppendImeScript(sb, imeMode);
        // Closes the body opened by AppendHead; nothing may be appended after this.
        sb.Append("</body></html>");
    }

    /// <summary>Câu tự luận: mỗi ô .essay-ed gắn trình soạn trong /editor (jQuery + MathLive + MathJax);
    /// mỗi lần nội dung đổi → post(qid, html).</summary>
    private static void AppendEssayEditor(StringBuilder sb)
    {
        // jQuery loads first and the MathJax config object is set before tex-mml-chtml.js loads.
        // go() polls every 150 ms until jQuery and $.fn.createEditor exist, calling initHtmlEditor
        // once when that function is present. It then attaches an editor to each .essay-ed div and
        // posts the editor's content under the div's data-q on every change. With no .essay-ed
        // divs the script returns at once.
        sb.Append("<script src=\"/editor/jquery.min.js\"></script>")
          .Append("<script>window.MathJax={tex:{inlineMath:[['\\\\(','\\\\)'],['$$','$$'],['@@[',']@@']]}};</script>")
          .Append("<script src=\"/editor/mathlive/compute-engine.min.js\"></script>")
          .Append("<script src=\"/editor/mathlive/mathlive.min.js\"></script>")
          .Append("<script src=\"/editor/editor.min.js\"></script>")
          .Append("<script src=\"/editor/mathjax/tex-mml-chtml.js\"></script>")
          .Append("<script>(function(){var divs=document.querySelectorAll('.essay-ed');if(!divs.length)return;")
          .Append("function go(){if(!window.jQuery){setTimeout(go,150);return;}var $=window.jQuery;")
          .Append("if($.fn.createEditor==null&&typeof initHtmlEditor==='function')initHtmlEditor();")
          .Append("if($.fn.createEditor==null){setTimeout(go,150);return;}")
          .Append("divs.forEach(function(d){var qid=parseInt(d.dataset.q);")
          .Append("var ed=$(d).createEditor({changeWaitTime:0,image:false,hyperLink:true,")
          .Append("titleBold:'Đậm',titleItalic:'Nghiêng',titleInsertExpression:'Công thức',titleInsertTable:'Bảng',")
          .Append("onchange:function(){var html=(d.__ed&&d.__ed.getContent)?d.__ed.getContent():d.innerHTML;post(qid,html);}});")
          .Append("d.__ed=(ed&&ed.getContent)?ed:(d.textEditor||ed);});}go();})();</script>");
    }

    /// <summary>
    /// Dispatches on the runtime type in case order, so the essay guard must stay above the general
    /// fill-text case. Types without a case, such as paragraph view models, render nothing here.
    /// </summary>
    private static void RenderControls(StringBuilder sb, QuestionViewModel q)
    {
        switch (q)
        {
            // Yes/no questions get the per-statement table instead of an option list.
            case YesNoQuestionViewModel yn: RenderYesNo(sb, yn); break;
            // Single choice uses radios. ChildCols comes from the question itself, so a standalone
            // question can also lay out its options in columns.
            case SingleChoiceQuestionViewModel sc: RenderChoiceOpts(sb, sc, sc.Options, false, sc.ChildCols); break;
            case MultipleChoiceQuestionViewModel mc: RenderChoiceOpts(sb, mc, mc.Options, true, mc.ChildCols); break;
            // Arrange questions render their chips in saved order through OrderArrange.
            case ArrangeQuestionViewModel arr: RenderArrange(sb, arr); break;
            // The recorder button toggles between start and stop in the script. The play button
            // and the "✓ Đã có bản ghi" state are shown from the start only when HasFiles is true;
            // otherwise the script reveals the play button after the first stop.
            case AudioRecordingQuestionViewModel ar:
                // Câu nói: ghi âm tại máy, bản ghi tự đồng bộ; ghi lại đè bản trước. Có bản ghi sẵn thì hiện nút nghe lại.
                sb.Append("<div class=\"filebox audiobox\">")
                  .Append("<button type=\"button\" class=\"recbtn\" data-rec=\"").Append(ar.Id).Append("\">🎙\uFE0F Bắt đầu ghi âm</button>")
                  .Append("<button type=\"button\" class=\"playbtn\" data-play=\"").Append(ar.Id).Append("\" style=\"").Append(ar.HasFiles ? "" : "display:none").Append("\">▶ Nghe lại</button>")
                  .Append("<span class=\"recstate\" data-recstate=\"").Append(ar.Id).Append("\">").Append(ar.HasFiles ? "✓ Đã có bản ghi" : "").Append("</span>")
                  .Append("<div class=\"filehint\">Bấm <b>Bắt đầu ghi âm</b> để thu, bấm lần nữa để <b>Dừng</b>. ")
                  .Append("Bản ghi được <b>tự động đồng bộ</b> lên hệ thống. Ghi lại sẽ <b>thay</b> bản trước.</div></div>");
                // The whole audio box is built inline here rather than by a helper.
                break;
            // data-open carries the question id that postOpen sends as {q, openFolder:1}. The
            // button caption includes the question Number.
            case FileSubmissionQuestionViewModel fs:
                // Câu nộp tệp: nút mở thư mục làm bài — tệp trong thư mục tự đồng bộ.
                sb.Append("<div class=\"filebox\">")
                  .Append("<button type=\"button\" class=\"openfolder\" data-open=\"").Append(fs.Id).Append("\">📂 Mở thư mục làm bài (Cau").Append(fs.Number).Append(")</button>")
                  .Append("<div class=\"filehint\">Làm bài bằng phần mềm tương ứng (Word/Excel/…) rồi <b>lưu tệp vào thư mục này</b>. ")
                  .Append("Mọi tệp trong thư mục sẽ <b>tự động đồng bộ</b> lên hệ thống khi bạn lưu — không cần nộp thủ công.</div></div>");
                // Like the audio case, this box carries no answer input of its own.
                break;
            // Tự luận phải đứng trước case FillText chung, nếu không sẽ ra textarea thay vì essay-ed.
            case FillTextQuestionViewModel f when f.Type == QuestionType.Essay:
                // Tự luận: ô biên soạn, gắn trình soạn ở script cuối (data-q → post html).
                sb.Append("<div class=\"essay-ed\" data-q=\"").Append(f.Id).Append("\">").Append(f.Text ?? "").Append("</div>");
                // The essay text is inserted as raw HTML into the editor div, because the editor
                // stores HTML content; the plain textarea below encodes its text instead.
                break;
            // Any fill-text question that is not an essay becomes a plain .fill textarea.
            case FillTextQuestionViewModel f:
                // The textarea's data-q is read by the debounced .fill handler, and its content is
                // HTML-encoded so markup in the answer stays literal text.
                sb.Append("<textarea class=\"fill\" data-q=\"").Append(f.Id).Append("\" placeholder=\"Nhập câu trả lời…\">")
                  .Append(WebUtility.HtmlEncode(f.Text ?? "")).Append("</textarea>");
                break;
            // Other view model types get no controls.
            default: break;
        }
    }

    // -------------------- Kết quả thi (self-contained HTML page) --------------------

    /// <summary>Trang "Kết quả bài thi": thẻ điểm, điểm theo phần / loại câu và phần xem lại bài làm.</summary>
    public static string BuildResultPage(MainWindowViewModel vm, double fontSize, string? baseUrl = null)
    {
        // Builds the result page. The top cards, part table and type-split cards appear only when
        // ResultDetail is set, and the review section appears only when there are result
        // questions. An empty model yields just the styled empty body.
        var sb = new StringBuilder(8192);
        AppendResultHead(sb, fontSize, baseUrl);
        // det is read once and checked for null; the review branch below uses det?. for the same
        // reason.
        var det = vm.ResultDetail;
        // Without result detail the page skips every summary card and can still show the answer
        // review.
        if (det is not null)
        {
            // Thẻ Điểm + Điểm theo phần: 2–5 phần đặt cạnh nhau; hơn 5 phần thì bảng phần xuống dưới.
            int partCount = vm.ResultParts.Count;
            // For example, 3 parts put the part card beside the score card (on screens at least
            // 860px wide, by the media rule). With 1 part there is no part card at all, and 7
            // parts move it below the score card.
            bool topTwoUp = partCount >= 2 && partCount <= 5;
            // The twocol class only takes effect in the min-width:860px media rule; on narrower
            // screens .topcards stays a column.
            sb.Append("<div class=\"topcards").Append(topTwoUp ? " twocol" : "").Append("\">");
            // The score card always comes first inside .topcards, whichever layout is chosen.
            AppendScoreCard(sb, vm, det);
            // Inside .topcards only when topTwoUp; the >5 case renders the same card outside the
            // flex row instead.
            if (topTwoUp) AppendPartCard(sb, vm);
            // Closes .topcards whether it holds one card or two.
            sb.Append("</div>");
            // This branch and topTwoUp never both hold, so the part card is written at most once.
            if (partCount > 5) AppendPartCard(sb, vm);

            // The Trắc nghiệm / Tự luận / Tổng row is controlled only by ShowChoiceEssaySplit.
            if (vm.ShowChoiceEssaySplit) AppendSplitCards(sb, vm);
        }

        // The review heading and content are skipped entirely when there are no result questions.
        if (vm.ResultQuestions.Count > 0)
        {
            // The heading sits outside any card so it separates the summary from the review.
            sb.Append("<h2 class=\"revh\">Xem lại bài làm</h2>");
            // ViewScore 2 shows the compact answer table. Any other value, including a null det,
            // shows the full review cards with stems and correct answers.
            if (det?.ViewScore == 2)
                AppendDetailTable(sb, vm.ResultQuestions);     // ViewScore=2: bảng chi tiết (STT/Trả lời/Điểm)
            else
            {
                // One card wraps all review items; each .q inside it is separated by a bottom
                // border.
                sb.Append("<div class=\"card\">");
                // Top-level questions only here; RenderReviewItem recurses into children itself.
                foreach (var q in vm.ResultQuestions) RenderReviewItem(sb, q);
                sb.Append("</div>");
            }
        }
        // The result page has no script, so the document is closed right after its content.
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Mode xem điểm = "Chi tiết" (ViewScore=2): bảng <c>STT | Trả lời | Điểm</c>.
    /// Cột <c>Trả lời</c> = đáp án thí sinh CHỌN. 1 hàng/câu; câu cha có câu con → 1 hàng/câu con ("1.1","1.2",…).</summary>
    private static void AppendDetailTable(StringBuilder sb, IReadOnlyList<ResultQuestionDto> questions)
    {
        // The table sits in a card; rows come only from leaf questions, as AppendDetailRows
        // recurses through children.
        sb.Append("<div class=\"card\"><table class=\"dtbl\">");
        sb.Append("<thead><tr><th class=\"n\">STT</th>")
          .Append("<th>Trả lời</th><th class=\"r\">Điểm</th></tr></thead><tbody>");
        // A null parentLabel marks a top-level question, whose label is just its own Number.
        foreach (var q in questions) AppendDetailRows(sb, q, null);
        sb.Append("</tbody></table></div>");
    }

    private static void AppendDetailRows(StringBuilder sb, ResultQuestionDto q, string? parentLabel)
    {
        // Labels join ancestor numbers with dots. For example, child 2 of question 1 is "1.2", and
        // a grandchild 3 under it is "1.2.3".
        string label = parentLabel is null ? q.Number.ToString() : parentLabel + "." + q.Number;
        var ch = q.Children;
        // A parent with children gets no row of its own, so its score is not shown in this table.
        if (ch is not null && ch.Count > 0)
        {
            foreach (var c in q.Children!) AppendDetailRows(sb, c, label);
            return;
        }
        // IsCorrect wins first, then Graded decides "bad" versus "man". An ungraded answer is
        // marked "man" (✎) even when it scored points.
        string cls = q.IsCorrect ? "ok" : q.Graded ? "bad" : "man";
        // A blank or whitespace answer shows "— (bỏ trống)". Any other answer is HTML-encoded, so
        // answer text never becomes markup.
        sb.Append("<tr class=\"").Append(cls).Append("\">")
          .Append("<td class=\"n\">").Append(label).Append("</td>")
          .Append("<td>").Append(string.IsNullOrWhiteSpace(q.YourAnswer) ? "<span class=\"muted\">— (bỏ trống)</span>" : Enc(q.YourAnswer)).Append("</td>")
          .Append("<td class=\"r b\">").Append(Inv(q.Score)).Append("</td>")
          .Append("</tr>");
    }

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional fields directly.
    /// </summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Up to two decimals with the invariant culture: 10.0 → "10", 7.5 → "7.5", 8.333 → "8.33". The
    /// output is always a dot-decimal number fit for SVG attributes.
    /// </summary>
    private static string Inv(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // Thẻ "Điểm": vòng tỉ lệ bên trái, thông tin bài thi bên phải.
    private static void AppendScoreCard(StringBuilder sb, MainWindowViewModel vm, ResultDetailDto d)
    {
        // The circumference of the r=52 ring, about 326.73, used as the dash length so a single
        // dash covers the whole circle.
        double arc = 2.0 * Math.PI * 52.0;
        // The offset hides the unfilled share. For example, ResultRingPercent 75 gives about
        // 81.68, so three quarters of the ring is drawn; 100 gives 0 and a full ring.
        double off = arc * (1.0 - vm.ResultRingPercent / 100.0);
        // Màu vòng: xanh lá khi đạt, đỏ khi chưa đạt, xanh dương khi không có điểm đạt.
        string ring = d.PassScore > 0 ? (d.IsPassed ? "#2E7D32" : "#C62828") : "#1565C0";
        // The SVG is rotated -90° by .ringsvg, so the filled arc starts at the top. The score and
        // percent text are overlaid with .ringtext.
        sb.Append("<div class=\"card scorecard\">")
          .Append("<div class=\"ringwrap\"><svg viewBox=\"0 0 120 120\" class=\"ringsvg\">")
          .Append("<circle class=\"rt\" cx=\"60\" cy=\"60\" r=\"52\"/>")
          .Append("<circle class=\"rp\" cx=\"60\" cy=\"60\" r=\"52\" stroke=\"").Append(ring)
          .Append("\" stroke-dasharray=\"").Append(Inv(arc)).Append("\" stroke-dashoffset=\"").Append(Inv(off)).Append("\"/>")
          .Append("</svg><div class=\"ringtext\"><div class=\"ringscore\">")
          .Append(Inv(vm.ResultHeadlineScore)).Append("<span class=\"ringmax\">/").Append(Inv(d.MaxScore)).Append("</span></div>")
          .Append("<div class=\"ringpct\">").Append(Enc(vm.ResultRingPercentText)).Append("</div></div></div>")
          .Append("<div class=\"scoreinfo\">")
          .Append("<div class=\"si-title\">").Append(Enc(d.SubjectTitle)).Append("</div>")
          .Append("<div class=\"muted\">").Append(Enc(d.FullName)).Append("</div>")
          .Append("<div class=\"si-meta\"><span>Mã: ").Append(Enc(d.Code)).Append("</span><span>SBD/Chỗ: ").Append(Enc(d.Sbd)).Append("</span></div>")
          .Append("<div class=\"muted\">Đã làm: ").Append(d.AnsweredCount).Append("</div>")
          .Append("<div class=\"si-raw\">").Append(Enc(vm.ResultRawText)).Append("</div>");
        // Kết luận ĐẠT / CHƯA ĐẠT (khi được phép hiện).
        if (vm.ShowPassFail)
        {
            // The pass/fail pill comes from vm.ResultPassed, while the ring color above comes from
            // d.IsPassed. The pill is shown only when ShowPassFail is true.
            sb.Append("<div class=\"si-pf\">")
              .Append(vm.ResultPassed ? "<span class=\"pf ok\">✓ ĐẠT</span>" : "<span class=\"pf bad\">✗ CHƯA ĐẠT</span>")
              .Append("<span class=\"muted\">(điểm đạt: ").Append(Inv(d.PassScore)).Append(")</span></div>");
        }
        // Dòng điểm trừ (nếu có).
        if (vm.HasResultPenalty)
            sb.Append("<div class=\"si-pen\">").Append(Enc(vm.ResultPenaltyText)).Append("</div>");
        // Closes .scoreinfo and the score card.
        sb.Append("</div></div>");
    }

    // Thẻ "Điểm theo phần" — mỗi phần một dòng.
    private static void AppendPartCard(StringBuilder sb, MainWindowViewModel vm)
    {
        // One row per entry in vm.ResultParts, with name, correct count, score and a bar sized by
        // Percent.
        sb.Append("<div class=\"card partcard\"><div class=\"cardh\">📊 Điểm theo phần</div>")
          .Append("<table class=\"parttbl\"><thead><tr><th class=\"l\">Phần</th><th class=\"r\">Đúng</th>")
          .Append("<th class=\"r\">Điểm</th><th class=\"tl\">Tỉ lệ</th></tr></thead><tbody>");
        // Parts are listed in ResultParts order, whichever placement was chosen for the card.
        foreach (var p in vm.ResultParts)
        {
            // Text fields are HTML-encoded. The bar width uses Percent formatted "0.#", so 66.666
            // becomes "66.7%".
            sb.Append("<tr><td>").Append(Enc(p.Name)).Append("</td>")
              .Append("<td class=\"r\">").Append(Enc(p.CountText)).Append("</td>")
              .Append("<td class=\"r b\">").Append(Enc(p.ScoreText)).Append("</td>")
              .Append("<td><div class=\"pbwrap\">")
              .Append("<div class=\"pb\"><div class=\"pbfill\" style=\"width:").Append(p.Percent.ToString("0.#", CultureInfo.InvariantCulture)).Append("%\"></div></div>")
              .Append("<span class=\"pct\">").Append(Enc(p.PercentText)).Append("</span></div></td></tr>");
        }
        // Closes the part table and its card.
        sb.Append("</tbody></table></div>");
    }

    // Hàng thẻ: Trắc nghiệm | Tự luận | Tổng.
    private static void AppendSplitCards(StringBuilder sb, MainWindowViewModel vm)
    {
        // Three cards in a flex row with equal widths; only the last is highlighted through the
        // accent flag.
        sb.Append("<div class=\"splitcards\">");
        // Choice and essay cells use their own percent properties for the bar.
        AppendSplitCell(sb, "Trắc nghiệm", vm.ChoiceAnsweredText, vm.ChoiceScoreText, vm.ChoicePercent, false);
        AppendSplitCell(sb, "Tự luận", vm.EssayAnsweredText, vm.EssayScoreText, vm.EssayPercent, false);
        // Tổng = điểm thô; thanh tỉ lệ theo phần trăm của kết quả.
        AppendSplitCell(sb, "Tổng (điểm thô)", vm.TotalAnsweredText, vm.TotalRawScoreText, vm.ResultDetail?.Percent ?? 0, true);
        // Closes the split card row.
        sb.Append("</div>");
    }

    private static void AppendSplitCell(StringBuilder sb, string title, string answered, string score, double pct, bool accent)
    {
        // The accent class adds the light blue background. The title, answered count and score are
        // all HTML-encoded, and pct sets the bar width with one decimal.
        sb.Append("<div class=\"card splitcell").Append(accent ? " accent" : "").Append("\">")
          .Append("<div class=\"cardh sm\">").Append(Enc(title)).Append("</div>")
          .Append("<div class=\"sc-row\"><span class=\"muted\">Đã làm</span><span>").Append(Enc(answered)).Append("</span></div>")
          .Append("<div class=\"sc-row\"><span class=\"muted\">Điểm</span><span class=\"b\">").Append(Enc(score)).Append("</span></div>")
          .Append("<div class=\"pb\"><div class=\"pbfill\" style=\"width:").Append(pct.ToString("0.#", CultureInfo.InvariantCulture)).Append("%\"></div></div>")
          .Append("</div>");
    }

    /// <summary>
    /// The result page's own stylesheet, separate from the exam page CSS. The same BaseTag and
    /// fontSize rounding rules apply; the body here is closed by BuildResultPage.
    /// </summary>
    private static void AppendResultHead(StringBuilder sb, double fontSize, string? baseUrl)
    {
        // This head has no script or editor links, since the result page is static HTML.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">").Append(BaseTag(baseUrl))
          .Append("<style>html,body{margin:0;padding:0;height:100%;background:#F4F6FA}")
          .Append("body{font:").Append(fontSize.ToString("0", CultureInfo.InvariantCulture))
          .Append("px/1.5 'Segoe UI',Roboto,Arial,sans-serif;color:#1F2937;overflow-y:auto;padding:18px 20px 28px;box-sizing:border-box}")
          .Append("img{max-width:100%;height:auto;vertical-align:middle}table{border-collapse:collapse}")
          .Append(".muted{color:#6B7280}.b{font-weight:600}")
          .Append(".card{background:#fff;border:1px solid #E2E6ED;border-radius:14px;padding:20px;box-shadow:0 1px 2px rgba(16,24,40,.04)}")
          .Append(".topcards{display:flex;flex-direction:column;gap:14px;margin-bottom:14px}")
          .Append(".cardh{font-weight:700;font-size:1.05em;color:#111827;margin-bottom:12px}.cardh.sm{font-size:.95em;margin-bottom:10px}")
          // Thẻ Điểm: vòng bên trái + khối text bên phải.
          .Append(".scorecard{display:flex;gap:24px;align-items:center}")
          .Append(".ringwrap{position:relative;width:130px;height:130px;flex:0 0 auto}")
          .Append(".ringsvg{width:130px;height:130px;transform:rotate(-90deg)}")
          .Append(".ringsvg .rt{fill:none;stroke:#E5E9F0;stroke-width:12}")
          .Append(".ringsvg .rp{fill:none;stroke-width:12;stroke-linecap:round}")
          .Append(".ringtext{position:absolute;inset:0;display:flex;flex-direction:column;align-items:center;justify-content:center}")
          .Append(".ringscore{font-size:30px;font-weight:800;color:#0D47A1;line-height:1}.ringmax{font-size:14px;font-weight:400;color:#6B7280}")
          .Append(".ringpct{font-size:13px;color:#6B7280;margin-top:3px}")
          .Append(".scoreinfo{flex:1;min-width:0;display:flex;flex-direction:column;gap:5px}")
          .Append(".si-title{font-size:1.25em;font-weight:700;color:#111827}")
          .Append(".si-meta{display:flex;gap:18px;flex-wrap:wrap;color:#6B7280}")
          .Append(".si-raw{font-size:.9em;color:#6B7280}")
          .Append(".si-pf{display:flex;align-items:center;gap:10px;margin-top:3px}")
          .Append(".pf{font-weight:600;font-size:.95em;padding:3px 12px;border-radius:999px}")
          .Append(".pf.ok{background:#E6F4EA;color:#2E7D32}.pf.bad{background:#FDECEC;color:#C62828}")
          .Append(".si-pen{font-size:.9em;color:#C62828;margin-top:3px}")
          // Điểm theo phần.
          .Append(".parttbl{width:100%;border-collapse:collapse}")
          .Append(".parttbl th{font-weight:500;color:#6B7280;font-size:.9em;text-align:left;padding:0 8px 8px}")
          .Append(".parttbl th.r,.parttbl td.r{text-align:right}.parttbl th.tl{width:38%}")
          .Append(".parttbl td{padding:7px 8px;border-top:1px solid #F0F2F5;vertical-align:middle}")
          .Append(".pbwrap{display:flex;align-items:center;gap:8px}.pct{font-size:.85em;color:#6B7280;min-width:42px;text-align:right}")
          .Append(".pb{flex:1;height:8px;background:#EDEFF3;border-radius:999px;overflow:hidden}")
          .Append(".pbfill{height:100%;background:#1565C0;border-radius:999px}")
          // Điểm theo loại câu (hàng thẻ Trắc nghiệm | Tự luận | Tổng).
          .Append(".splitcards{display:flex;gap:12px;margin-bottom:14px}.splitcards>.card{flex:1 1 0;min-width:0;padding:16px}")
          .Append(".splitcell.accent{background:#EAF2FD;border-color:#CFE0F5}")
          .Append(".sc-row{display:flex;justify-content:space-between;margin-bottom:6px}")
          // ViewScore=2 bảng chi tiết (STT/Trả lời/Điểm).
          .Append(".dtbl{width:100%;border-collapse:collapse}")
          .Append(".dtbl th{font-weight:500;color:#6B7280;font-size:.9em;text-align:left;padding:0 10px 8px;border-bottom:2px solid #EDEFF3}")
          .Append(".dtbl th.n{width:72px}.dtbl th.r,.dtbl td.r{text-align:right}")
          .Append(".dtbl td{padding:8px 10px;border-bottom:1px solid #F0F2F5;vertical-align:top}")
          .Append(".dtbl tr:last-child td{border-bottom:0}")
          .Append(".dtbl td.n{font-weight:600;white-space:nowrap}")
          .Append(".dtbl tr.ok td.n{color:#2E7D32}.dtbl tr.bad td.n{color:#C62828}.dtbl tr.man td.n{color:#B26A00}")
          .Append(".dtbl tr.ok td.n::before{content:'✓ '}.dtbl tr.bad td.n::before{content:'✗ '}.dtbl tr.man td.n::before{content:'✎ '}")
          .Append(".revh{font-size:1.1em;font-weight:700;color:#111827;margin:18px 2px 10px}")
          .Append(".q{padding:14px 0;border-bottom:1px solid #E2E6ED}.q:last-child{border-bottom:0}")
          .Append(".qh{display:flex;align-items:center;gap:10px;margin-bottom:6px}")
          .Append(".qn{font-weight:600;color:#1565C0}")
          .Append(".pill{font-size:12px;padding:2px 10px;border-radius:999px}")
          .Append(".pill.ok{background:#E6F4EA;color:#2E7D32}.pill.man{background:#FFF4E5;color:#B26A00}")
          .Append(".sc{margin-left:auto;font-weight:600}")
          .Append(".stem{font-weight:600;margin-bottom:6px}")
          .Append(".child{margin-top:10px;padding-left:12px;border-left:3px solid #E2E6ED}")
          .Append(".ya{margin-top:4px}.ca{margin-top:2px;color:#2E7D32}")
          .Append(".q td,.q th{border:1px solid #cbd2dc;padding:3px 6px}")
          .Append("@media(min-width:860px){.topcards.twocol{flex-direction:row;align-items:stretch}")
          .Append(".topcards.twocol>.scorecard{flex:0 1 auto;max-width:46%}")
          .Append(".topcards.twocol>.partcard{flex:1 1 0;min-width:0}}")
          .Append("</style></head><body>");
    }

    /// <summary>
    /// Renders one review entry and recurses into its children, each wrapped in a .child div.
    /// Status pills and answers appear only on leaf entries, while the score and stem appear on
    /// every level.
    /// </summary>
    private static void RenderReviewItem(StringBuilder sb, ResultQuestionDto q)
    {
        // Each item shows its own Number; a child is never prefixed with its parent's number.
        var kids = q.Children;
        // Null and empty Children are both treated as a leaf.
        bool hasKids = kids != null && kids.Count > 0;
        // The label is the entry's own Number only, as the comment above states.
        sb.Append("<div class=\"q\"><div class=\"qh\"><span class=\"qn\">Câu ").Append(q.Number).Append("</span>");
        // Parents get no pills, because their correctness is shown per child.
        if (!hasKids)
        {
            // A correct leaf gets the ✓ Đúng pill; an incorrect graded leaf gets no pill at all.
            if (q.IsCorrect) sb.Append("<span class=\"pill ok\">✓ Đúng</span>");
            // Checked separately, so an ungraded leaf that is also correct shows both pills.
            if (!q.Graded) sb.Append("<span class=\"pill man\">Chấm tay</span>");
        }
        // The score uses the same "0.##" invariant format as Inv, so 2.50 shows as "2.5 đ".
        sb.Append("<span class=\"sc\">").Append(q.Score.ToString("0.##", CultureInfo.InvariantCulture)).Append(" đ</span></div>");
        // Stem HTML is inserted unencoded, so images and tables in the question render as in the
        // exam.
        sb.Append("<div class=\"stem\">").Append(q.Html ?? "").Append("</div>");
        if (hasKids)
        {
            // Children nest visually through the .child left border, one level per recursion.
            foreach (var ch in q.Children!)
            {
                sb.Append("<div class=\"child\">");
                // The child renders as a full .q entry with its own header, score and stem.
                RenderReviewItem(sb, ch);
                sb.Append("</div>");
            }
        }
        else
        {
            // Answers are HTML-encoded text. Blank or whitespace answers are omitted rather than
            // shown as empty lines.
            if (!string.IsNullOrWhiteSpace(q.YourAnswer)) sb.Append("<div class=\"ya\">Bạn chọn: ").Append(WebUtility.HtmlEncode(q.YourAnswer)).Append("</div>");
            // The correct-answer line follows the same rule and is omitted when CorrectAnswer is
            // blank.
            if (!string.IsNullOrWhiteSpace(q.CorrectAnswer)) sb.Append("<div class=\"ca\">Đáp án đúng: ").Append(WebUtility.HtmlEncode(q.CorrectAnswer)).Append("</div>");
        }
        // Closes the .q entry opened at the start of this call.
        sb.Append("</div>");
    }
}
