using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;
using AngleSharp;
using AngleSharp.Css.Dom;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OMath = DocumentFormat.OpenXml.Math.OfficeMath;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;

namespace ZalbeTra.Server.Core.Export;

public static partial class HtmlToWordHelper
{
    public const string DocxContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    /// <summary>
    /// Font that EnsureDefaultFont writes into the document defaults when the styles part has none.
    /// </summary>
    public const string DefaultFontName = "Times New Roman";

    /// <summary>
    /// Point size for the same defaults; WordprocessingML stores sizes in half-points, so 13 is
    /// written as 26.
    /// </summary>
    public const double DefaultFontSizePt = 13;

    private const int A4W = 11906;
    private const int A4H = 16838;
    private const int MarginX = 851;
    private const int MarginY = 1134;

    /// <summary>
    /// English Metric Units per twip: 914400 EMU per inch divided by 1440 twips per inch gives 635.
    /// FitImagesToPage uses it to compare twip widths with drawing extents.
    /// </summary>
    private const long EmuPerTwip = 635;

    /// <summary>
    /// Fallback text width in twips. It equals the 12240-twip page width less the two 1440-twip
    /// margins that SectionTextWidth assumes when a section omits them, and it is used when no
    /// section or table width is known.
    /// </summary>
    private const int WordLetterTextWidth = 9360;

    /// <summary>
    /// Left and right cell margin in twips that CellMarginX uses when neither the cell nor the
    /// table declares one.
    /// </summary>
    private const int WordCellMarginX = 108;

    /// <summary>
    /// Runs the whole pipeline and returns the finished package bytes. The HTML stages must keep
    /// their order: math is tokenized before any DOM reparse, so AngleSharp and the converter see
    /// only plain placeholder text. InlineCss also needs the style blocks that StripStyles deletes
    /// right after it. When downloadImages is false, only data: images remain and the converter is
    /// set to embed them.
    /// </summary>
    public static byte[] ToDocx(string html, bool downloadImages = false, bool landscape = false)
    {
        // Null input is treated as an empty document instead of failing.
        html ??= "";

        html = StripScripts(html);

        if (!downloadImages)
            html = DropNonDataImages(html);

        var maths = new List<string>();
        html = ExtractMathToTokens(html, maths);

        // Removes <math> opening or closing tags that MathTag did not consume because they had no
        // partner, so no raw MathML reaches the converter.
        html = StrayMathTag.Replace(html, "");

        html = InlineCss(html);
        html = StripStyles(html);
        html = VerticalAlignToSupSub(html);
        html = PreserveInlineEdgeSpaces(html);

        using var ms = new MemoryStream();

        // The package is written into ms and is complete only once this using block disposes the
        // document, which is why ToArray is called after the block.
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document, true))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body());

            // ImageProcessing sets how the converter treats image sources; Embedded is chosen when
            // DropNonDataImages has already left only data: URIs.
            var converter = new HtmlToOpenXml.HtmlConverter(main)
            {
                ImageProcessing = downloadImages
                    ? HtmlToOpenXml.ImageProcessingMode.Auto
                    : HtmlToOpenXml.ImageProcessingMode.Embedded
            };

            // ParseHtml runs on the thread pool while the caller blocks for it; GetResult rethrows
            // a parse failure as its own exception rather than as an AggregateException.
            Task.Run(() => converter.ParseHtml(html)).GetAwaiter().GetResult();

            // The list has entries only when ExtractMathToTokens found a block and the XSLT
            // loaded, because the fallback path flattens math without filling the list.
            if (maths.Count > 0)
                ReplaceTokensWithOmml(main, maths);

            EnsureDefaultFont(main);
            StripTableStyleBorders(main);
            // The section text width returned here is used only for fitting tables; images read
            // section properties again through SectionOfBlocks.
            var textWidth = EnsureSectionProperties(main, landscape);
            FitTablesToPage(main, textWidth);
            FitImagesToPage(main);

            main.Document.Save();
        }

        // ToArray copies the whole buffer regardless of where the stream position was left after
        // saving.
        return ms.ToArray();
    }

    public static void ToDocx(string html, Stream output,
        bool downloadImages = false, bool landscape = false)
    {
        // Builds the full package in memory first, then writes it at the stream's current
        // position; the stream is not flushed, rewound or closed here.
        var bytes = ToDocx(html, downloadImages, landscape);
        output.Write(bytes, 0, bytes.Length);
    }

    public static void ToDocxFile(string html, string outPath,
        bool downloadImages = false, bool landscape = false)
    {
        // A bare file name has an empty directory part, so creation is skipped and the file is
        // written relative to the working directory.
        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllBytes(outPath, ToDocx(html, downloadImages, landscape));
    }

    /// <summary>
    /// Only blocks with a closing &lt;/math&gt; are detected; a lone or self-closing math tag does
    /// not count.
    /// </summary>
    public static bool ContainsMathML(string? html)
        => !string.IsNullOrEmpty(html) && MathTag.IsMatch(html);

    /// <summary>
    /// Returns the input untouched unless a script opening or closing tag occurs in any letter
    /// case, which avoids running both regexes on most documents.
    /// </summary>
    public static string StripScripts(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return html ?? "";

        if (html.IndexOf("<script", StringComparison.OrdinalIgnoreCase) < 0 &&
            html.IndexOf("</script", StringComparison.OrdinalIgnoreCase) < 0)
            return html;

        // Whole blocks are removed first, so closing tags that belong to a block go with it; any
        // closing tags left afterwards are orphans.
        var result = ScriptBlock.Replace(html, "");
        return ScriptOrphanClose.Replace(result, "");
    }

    /// <summary>
    /// Matches a self-closing script tag, or an opening tag through the next closing tag. When no
    /// closing tag follows, the match runs to the end of the input, so everything after an
    /// unterminated script is dropped.
    /// </summary>
    private static readonly Regex ScriptBlock = new(
        @"<script\b[^>]*/\s*>|<script\b[^>]*>[\s\S]*?(?:</script\s*>|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ScriptOrphanClose = new(
        @"</script\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Replaces each img whose src is not a data: URI with its alt text, or with nothing. For
    /// example, &lt;img src="a.png" alt="Logo"&gt; becomes the text Logo. The alt value is inserted
    /// as written, and an unquoted alt is ignored.
    /// </summary>
    public static string DropNonDataImages(string? html)
    {
        if (string.IsNullOrEmpty(html) || html.IndexOf("<img", StringComparison.OrdinalIgnoreCase) < 0)
            return html ?? "";

        return ImgTag.Replace(html, m =>
        {
            if (ImgSrcData.IsMatch(m.Value))
                return m.Value;

            var alt = ImgAlt.Match(m.Value);
            return alt.Success ? alt.Groups["v"].Value : "";
        });
    }

    private static readonly Regex ImgTag = new(
        @"<img\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Accepts the data: scheme with double, single or no quotes, and with spaces before it,
    /// anywhere in the tag.
    /// </summary>
    private static readonly Regex ImgSrcData = new(
        @"\bsrc\s*=\s*[""']?\s*data:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Both quote styles share the group name v, so whichever alternative matched supplies the
    /// text.
    /// </summary>
    private static readonly Regex ImgAlt = new(
        @"\balt\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string StripStyles(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return html ?? "";

        if (html.IndexOf("<style", StringComparison.OrdinalIgnoreCase) < 0 &&
            html.IndexOf("</style", StringComparison.OrdinalIgnoreCase) < 0)
            return html;

        var result = StyleBlock.Replace(html, "");
        return StyleOrphanClose.Replace(result, "");
    }

    private static readonly Regex StyleBlock = new(
        @"<style\b[^>]*/\s*>|<style\b[^>]*>[\s\S]*?(?:</style\s*>|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex StyleOrphanClose = new(
        @"</style\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Finds percentage font sizes, which InlineCss rewrites as em before computing styles; for
    /// example, 120% becomes 1.2em.
    /// </summary>
    private static readonly Regex PercentFontSize = new(
        @"font-size\s*:\s*(\d+(?:\.\d+)?)%",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Uses AngleSharp's CSS engine over the document's own style blocks and copies the computed
    /// values of the InlineProps properties onto each element under body as an inline style. Only
    /// body's inner HTML is returned, so head content is dropped. The input comes back unchanged
    /// when there is no &lt;style&gt;, no window, an empty body or an exception.
    /// </summary>
    public static string InlineCss(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return html;
        if (html.IndexOf("<style", StringComparison.OrdinalIgnoreCase) < 0)
            return html;

        try
        {
            var ctx = BrowsingContext.New(
                Configuration.Default.WithCss());

            var doc = ctx.OpenAsync(
                r => r.Content(html)).GetAwaiter().GetResult();

            var window = doc.DefaultView;
            if (window is null)
                return html;

            // The selector body * takes every descendant of body but not body itself, so body's
            // own styles reach the output only through values that descendants inherit.
            foreach (var el in doc.QuerySelectorAll("body *"))
            {
                var existing = el.GetAttribute("style");
                var pct = existing is not null
                          && PercentFontSize.IsMatch(existing);

                // The em rewrite is written back before GetComputedStyle runs, so the computation
                // sees the em form instead of the percentage.
                if (pct)
                    el.SetAttribute("style", PercentFontSize.Replace(
                        existing!,
                        m => "font-size:" + (double.Parse(
                            m.Groups[1].Value,
                            CultureInfo.InvariantCulture)
                            / 100d).ToString(
                            CultureInfo.InvariantCulture) + "em"));

                ICssStyleDeclaration cs;
                try
                {
                    // An element whose style cannot be computed is skipped and keeps its attribute
                    // as it is.
                    cs = window.GetComputedStyle(el);
                }
                catch
                {
                    continue;
                }

                if (cs is null)
                    continue;

                var isTable = string.Equals(
                    el.LocalName, "table",
                    StringComparison.OrdinalIgnoreCase);

                var decls = new StringBuilder();

                foreach (var prop in InlineProps)
                {
                    // For tables only border-collapse is copied among the border entries; cells
                    // and all other elements receive all four border sides.
                    if (isTable && prop.StartsWith("border")
                        && prop != "border-collapse")
                        continue;

                    string value;
                    try
                    {
                        value = cs.GetPropertyValue(prop);
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    // Blank values and the values none, normal and auto are left out, so they are
                    // not written into every element's style.
                    if (value == "none" || value == "normal" || value == "auto")
                        continue;

                    decls.Append(prop).Append(':').Append(value).Append(';');
                }

                if (decls.Length == 0)
                    continue;

                // The attribute is read again because the percentage rewrite may have changed it;
                // that font-size is then removed so it does not override the computed size.
                var existingStyle = el.GetAttribute("style");
                if (pct && existingStyle is not null)
                    existingStyle = FontSizeDeclaration.Replace(existingStyle, "");

                // The element's own declarations are placed after the computed ones, and in a
                // style attribute a later declaration of the same property wins, so authored
                // inline values still apply.
                if (!string.IsNullOrWhiteSpace(existingStyle))
                    decls.Append(existingStyle);

                el.SetAttribute("style", decls.ToString());
            }

            var inner = doc.Body?.InnerHtml;
            // An empty body yields the original HTML instead of an empty string.
            return string.IsNullOrEmpty(inner) ? html : inner;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            return html;
        }
    }

    /// <summary>
    /// Properties that InlineCss copies, in this order; border-collapse is the only border entry
    /// kept for tables.
    /// </summary>
    private static readonly string[] InlineProps =
    {
        "font-weight", "font-style", "font-size", "font-family", "color",
        "background-color", "text-align", "text-decoration", "vertical-align",
        "border-top", "border-right", "border-bottom", "border-left",
        "border-collapse",
        "padding-top", "padding-right", "padding-bottom", "padding-left",
        "margin-top", "margin-right", "margin-bottom", "margin-left",
        "width", "height"
    };

    /// <summary>
    /// Matches one font-size declaration with its semicolon; it is used to drop the rewritten
    /// percentage size.
    /// </summary>
    private static readonly Regex FontSizeDeclaration = new(
        @"font-size\s*:[^;]*;?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Detects vertical-align super or sub in a style; VerticalAlignToSupSub also runs it over the
    /// whole HTML as a cheap pre-check.
    /// </summary>
    private static readonly Regex VerticalAlignDecl = new(
        @"vertical-align\s*:\s*(super|sub)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Inline elements that may be wrapped in sup or sub, or climbed through when moving edge
    /// spaces outward; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> InlineTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "span", "b", "strong", "i", "em", "u", "s", "strike",
        "sub", "sup", "a", "font", "small", "big", "mark", "code", "abbr",
        "label", "q", "cite", "var", "samp", "kbd", "ins", "del",
        "bdi", "bdo", "time", "ruby"
    };

    /// <summary>
    /// Elements that show content without having text; a space placed next to one of them is
    /// followed by a zero-width space in SpaceTextFor.
    /// </summary>
    private static readonly HashSet<string> EmbeddedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "img", "input", "object", "svg"
    };

    /// <summary>
    /// Turns inline elements styled with vertical-align super or sub into real sup or sub markup by
    /// moving all their children into a new element appended inside them. For example, &lt;span
    /// style="vertical-align:super"&gt;2&lt;/span&gt; becomes the same span with
    /// &lt;sup&gt;2&lt;/sup&gt; inside, and the style attribute stays. The input is returned
    /// untouched when nothing changed or parsing fails.
    /// </summary>
    public static string VerticalAlignToSupSub(string? html)
    {
        if (string.IsNullOrEmpty(html) || !VerticalAlignDecl.IsMatch(html))
            return html;

        try
        {
            var doc = BrowsingContext.New(Configuration.Default)
                .OpenAsync(r => r.Content(html)).GetAwaiter().GetResult();
            var body = doc.Body;
            if (body is null)
                return html;

            var changed = false;

            // Matches are copied to a list first because the loop adds elements to the tree.
            foreach (var el in body.QuerySelectorAll("[style]").ToList())
            {
                var tag = el.LocalName;
                if (!InlineTags.Contains(tag) || tag == "sup" || tag == "sub")
                    continue;

                var m = VerticalAlignDecl.Match(el.GetAttribute("style") ?? "");
                if (!m.Success)
                    continue;

                var side = m.Groups[1].Value.ToLowerInvariant() == "super" ? "sup" : "sub";

                // Closest also checks el itself, but el is never sup or sub here, so this only
                // finds an enclosing element of the kind just chosen.
                if (el.Closest(side) is not null)
                    continue;

                var wrap = doc.CreateElement(side);
                // Appending a node that already has a parent moves it, so this loop empties el one
                // child at a time.
                while (el.FirstChild is not null)
                    wrap.AppendChild(el.FirstChild);
                el.AppendChild(wrap);
                changed = true;
            }

            if (!changed)
                return html;

            var inner = body.InnerHtml;
            return string.IsNullOrEmpty(inner) ? html : inner;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            return html;
        }
    }

    /// <summary>
    /// Moves whitespace at the edge of text inside inline tags out to the level of the outermost
    /// such tag, so a&lt;b&gt; bold&lt;/b&gt; becomes a &lt;b&gt;bold&lt;/b&gt;. Text nodes are
    /// collected before any change, and each is trimmed first at the start and then at the end.
    /// Inline tags left without text are removed afterwards. The input is returned unchanged when
    /// nothing moved or was removed, or when parsing fails.
    /// </summary>
    public static string PreserveInlineEdgeSpaces(string? html)
    {
        if (string.IsNullOrEmpty(html) || html.IndexOf('<') < 0)
            return html;

        try
        {
            var doc = BrowsingContext.New(Configuration.Default)
                .OpenAsync(r => r.Content(html)).GetAwaiter().GetResult();

            var body = doc.Body;
            if (body is null)
                return html;

            var texts = new List<IText>();
            CollectTextNodes(body, texts);

            var changed = false;

            foreach (var tn in texts)
            {
                var data = tn.Data;
                if (data.Length == 0)
                    continue;

                // Whitespace-only nodes go through the leading pass alone, because trimming
                // empties them and leaves no trailing edge to check.
                if (data.Trim().Length == 0)
                {
                    changed |= HoistLeadingSpace(doc, tn);
                    continue;
                }

                if (char.IsWhiteSpace(data[0]))
                    changed |= HoistLeadingSpace(doc, tn);

                // Data is read again because the leading pass may have trimmed it; at least one
                // non-space character remains, so the last index is valid.
                data = tn.Data;
                if (char.IsWhiteSpace(data[data.Length - 1]))
                    changed |= HoistTrailingSpace(doc, tn);
            }

            // Removes every inline element whose text is now empty, including ones that were
            // already empty in the input.
            changed |= RemoveEmptyInlineTags(body);

            if (!changed)
                return html;

            var inner = body.InnerHtml;
            return string.IsNullOrEmpty(inner) ? html : inner;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            return html;
        }
    }

    /// <summary>
    /// Climbs from the text node through inline parents while the current node has no content
    /// before it, so anchor ends as the outermost inline element that the text starts. It returns
    /// false and leaves the text as it is when the text is not first in an inline parent, or when
    /// the anchor itself starts its parent. Otherwise the space is trimmed off, and one space node
    /// goes before anchor unless the preceding sibling's text already ends in whitespace.
    /// </summary>
    private static bool HoistLeadingSpace(IDocument doc, IText text)
    {
        INode anchor = text;
        while (IsLeadingInParent(anchor) && anchor.ParentElement is not null
               && InlineTags.Contains(anchor.ParentElement.LocalName))
            anchor = anchor.ParentElement;

        if (anchor == text)
            return false;

        if (IsLeadingInParent(anchor))
            return false;

        text.Data = text.Data.TrimStart();
        if (!PrecededByWhitespace(anchor))
            anchor.Parent!.InsertBefore(doc.CreateTextNode(SpaceTextFor(anchor.PreviousSibling, anchor)), anchor);

        // If trimming left the anchor with nothing visible, the anchor itself is removed.
        DropIfEmptied(anchor);
        return true;
    }

    /// <summary>
    /// Mirror of HoistLeadingSpace for the end of the text. The space goes after the outermost
    /// inline element that the text ends, unless the following sibling's text already starts with
    /// whitespace.
    /// </summary>
    private static bool HoistTrailingSpace(IDocument doc, IText text)
    {
        INode anchor = text;
        while (IsTrailingInParent(anchor) && anchor.ParentElement is not null
               && InlineTags.Contains(anchor.ParentElement.LocalName))
            anchor = anchor.ParentElement;

        if (anchor == text)
            return false;

        if (IsTrailingInParent(anchor))
            return false;

        text.Data = text.Data.TrimEnd();
        // IsTrailingInParent was false, so anchor has a later sibling with content and NextSibling
        // is not null here.
        if (!FollowedByWhitespace(anchor))
            anchor.Parent!.InsertBefore(doc.CreateTextNode(SpaceTextFor(anchor, anchor.NextSibling)), anchor.NextSibling);

        DropIfEmptied(anchor);
        return true;
    }

    /// <summary>
    /// Returns a plain space, or a space followed by U+200B when the nearest content on either side
    /// is an embedded element such as an image.
    /// </summary>
    private static string SpaceTextFor(INode? leftFrom, INode? rightFrom)
        => EdgeIsEmbedded(leftFrom, forward: false) || EdgeIsEmbedded(rightFrom, forward: true)
            ? " \u200B"
            : " ";

    /// <summary>
    /// Walks siblings from the given node in one direction and stops at the first one holding
    /// visible content; the answer is whether that content is an embedded element. Blank text and
    /// empty elements are passed over.
    /// </summary>
    private static bool EdgeIsEmbedded(INode? from, bool forward)
    {
        for (var sib = from; sib != null; sib = forward ? sib.NextSibling : sib.PreviousSibling)
        {
            var content = EdgeContentNode(sib, forward);
            if (content != null)
                return content is IElement el && EmbeddedTags.Contains(el.LocalName);
        }

        return false;
    }

    /// <summary>
    /// Searches depth-first for the first (forward) or last non-blank text node or embedded element
    /// inside node. An embedded tag counts even when empty, and null means nothing visible was
    /// found.
    /// </summary>
    private static INode? EdgeContentNode(INode node, bool forward)
    {
        if (node is IText t)
            return t.Data.Trim().Length > 0 ? node : null;

        if (node is IElement el)
        {
            if (EmbeddedTags.Contains(el.LocalName))
                return node;

            var kids = el.ChildNodes;
            for (var i = 0; i < kids.Length; i++)
            {
                var child = EdgeContentNode(kids[forward ? i : kids.Length - 1 - i], forward);
                if (child != null)
                    return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes inline elements whose text content is empty and that hold no img, br, input, object
    /// or svg. Whitespace counts as text here, so &lt;b&gt; &lt;/b&gt; is kept even though
    /// HasContent treats it as empty.
    /// </summary>
    private static bool RemoveEmptyInlineTags(IElement root)
    {
        var removed = false;

        foreach (var el in root.QuerySelectorAll("*").ToList())
        {
            // Elements without a parent are skipped, since RemoveChild is called on the parent.
            if (el.Parent is null)
                continue;

            if (InlineTags.Contains(el.LocalName)
                && el.TextContent.Length == 0
                && !IsVoidContentTag(el.LocalName)
                && el.QuerySelector("img,br,input,object,svg") is null)
            {
                el.Parent.RemoveChild(el);
                removed = true;
            }
        }

        return removed;
    }

    /// <summary>
    /// Removes an element once it holds no non-blank text and no embedded element; text nodes are
    /// never removed here.
    /// </summary>
    private static void DropIfEmptied(INode node)
    {
        if (node is IElement el && el.Parent is not null && !HasContent(el))
            el.Parent.RemoveChild(el);
    }

    /// <summary>
    /// Collects text nodes in document order by recursing into every non-text child. The list is a
    /// snapshot, so space nodes inserted while hoisting are not visited themselves.
    /// </summary>
    private static void CollectTextNodes(INode node, List<IText> acc)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child is IText t)
                acc.Add(t);
            else
                CollectTextNodes(child, acc);
        }
    }

    /// <summary>
    /// True when no earlier sibling has content; blank text and empty inline elements before the
    /// node do not count.
    /// </summary>
    private static bool IsLeadingInParent(INode node)
    {
        for (var s = node.PreviousSibling; s != null; s = s.PreviousSibling)
            if (HasContent(s))
                return false;
        return true;
    }

    /// <summary>
    /// Mirror of IsLeadingInParent over later siblings.
    /// </summary>
    private static bool IsTrailingInParent(INode node)
    {
        for (var s = node.NextSibling; s != null; s = s.NextSibling)
            if (HasContent(s))
                return false;
        return true;
    }

    /// <summary>
    /// Content means non-blank text, an element with non-blank text, one of the void tags, or an
    /// element containing one; comments and other node kinds never count.
    /// </summary>
    private static bool HasContent(INode n)
    {
        if (n is IText t)
            return t.Data.Trim().Length > 0;

        return n is IElement el
               && (el.TextContent.Trim().Length > 0
                   || IsVoidContentTag(el.LocalName)
                   || el.QuerySelector("img,br,input,object,svg") != null);
    }

    /// <summary>
    /// Tags that show something without text content (img, br, input, object and svg), compared in
    /// any case.
    /// </summary>
    private static bool IsVoidContentTag(string name)
        => string.Equals(name, "img", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "br", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "input", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "object", StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, "svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the nearest earlier sibling that has any text, whitespace included, and reports
    /// whether it ends in whitespace. Siblings with empty text, such as images, are skipped. With
    /// no such sibling the result is false, so a space is inserted.
    /// </summary>
    private static bool PrecededByWhitespace(INode node)
    {
        for (var s = node.PreviousSibling; s != null; s = s.PreviousSibling)
        {
            var d = s is IText t ? t.Data : (s as IElement)?.TextContent;
            if (!string.IsNullOrEmpty(d))
                return char.IsWhiteSpace(d[d.Length - 1]);
        }

        return false;
    }

    /// <summary>
    /// Mirror of PrecededByWhitespace: reports whether the nearest later sibling with text starts
    /// with whitespace.
    /// </summary>
    private static bool FollowedByWhitespace(INode node)
    {
        for (var s = node.NextSibling; s != null; s = s.NextSibling)
        {
            var d = s is IText t ? t.Data : (s as IElement)?.TextContent;
            if (!string.IsNullOrEmpty(d))
                return char.IsWhiteSpace(d[0]);
        }

        return false;
    }

    /// <summary>
    /// Adds document defaults with DefaultFontName at DefaultFontSizePt, creating the styles part
    /// and its Styles root when they are missing. If any DocDefaults already exist they are left
    /// alone. Failures are traced and otherwise ignored.
    /// </summary>
    private static void EnsureDefaultFont(MainDocumentPart main)
    {
        try
        {
            var stylesPart = main.StyleDefinitionsPart
                             ?? main.AddNewPart<StyleDefinitionsPart>();

            stylesPart.Styles ??= new Styles();
            var styles = stylesPart.Styles;

            if (styles.Elements<DocDefaults>().Any())
                return;

            // Sizes are stored in half-points: 13 × 2 = 26, rounded and written as an integer
            // string.
            var halfPoints = ((int)Math.Round(DefaultFontSizePt * 2)).ToString();
            var docDefaults = new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts
                        {
                            Ascii = DefaultFontName,
                            HighAnsi = DefaultFontName,
                            ComplexScript = DefaultFontName,
                            EastAsia = DefaultFontName
                        },
                        new FontSize { Val = halfPoints },
                        new FontSizeComplexScript { Val = halfPoints })),
                new ParagraphPropertiesDefault());

            // Inserted as the first child of Styles, where the schema expects docDefaults to sit
            // before style definitions.
            styles.InsertAt(docDefaults, 0);
            stylesPart.Styles.Save();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
        }
    }

    /// <summary>
    /// Looks at every table in the body, headers and footers. A table that names a table style but
    /// has no explicit table borders gets explicit none borders on all six edges, so the style's
    /// borders are not drawn. Tables with their own borders or without table properties are
    /// untouched.
    /// </summary>
    private static void StripTableStyleBorders(MainDocumentPart main)
    {
        try
        {
            foreach (var story in AllStoryParts(main))
                foreach (var table in story.Descendants<Table>())
                {
                    var tableProps = table.GetFirstChild<TableProperties>();
                    if (tableProps is null)
                        continue;

                    if (tableProps.TableBorders is null && tableProps.TableStyle is not null)
                        tableProps.TableBorders = NoBorders();
                }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
        }
    }

    /// <summary>
    /// A new set is built for each table, because one OpenXML element cannot belong to two parents.
    /// </summary>
    private static TableBorders NoBorders() => new(
        new TopBorder { Val = BorderValues.None, Size = 0 },
        new LeftBorder { Val = BorderValues.None, Size = 0 },
        new BottomBorder { Val = BorderValues.None, Size = 0 },
        new RightBorder { Val = BorderValues.None, Size = 0 },
        new InsideHorizontalBorder { Val = BorderValues.None, Size = 0 },
        new InsideVerticalBorder { Val = BorderValues.None, Size = 0 });

    /// <summary>
    /// Shrinks any table whose widest row, summed over dxa cell widths, exceeds textWidth. Every
    /// cell width and grid column is multiplied by textWidth divided by that row's width, then
    /// floored, with a minimum of 1. With textWidth 9360 and a widest row of 12000 the factor is
    /// 0.78, so a 3000 cell becomes 2340. Percentage and auto widths add nothing to the sum and are
    /// not scaled.
    /// </summary>
    private static void FitTablesToPage(MainDocumentPart main, int textWidth)
    {
        if (textWidth <= 0)
            return;

        try
        {
            foreach (var story in AllStoryParts(main))
                foreach (var table in story.Descendants<Table>())
                {
                    // Only rows that are direct children of the table are summed.
                    var rows = table.Elements<TableRow>().ToList();
                    if (rows.Count == 0)
                        continue;

                    var declared = 0;
                    foreach (var row in rows)
                    {
                        var sum = row.Elements<TableCell>()
                            .Sum(c => DxaWidth(c.TableCellProperties?.TableCellWidth));
                        if (sum > declared)
                            declared = sum;
                    }

                    if (declared <= textWidth)
                        continue;

                    var factor = (double)textWidth / declared;

                    // Descendants also reaches cells of nested tables, which are scaled by this
                    // table's factor; each nested table is then visited again on its own by the
                    // outer loop.
                    foreach (var cell in table.Descendants<TableCell>())
                    {
                        var width = cell.TableCellProperties?.TableCellWidth;
                        var dxa = DxaWidth(width);
                        if (dxa > 0 && width is not null)
                            width.Width = Math.Max(1, (int)Math.Floor(dxa * factor)).ToString();
                    }

                    var grid = table.GetFirstChild<TableGrid>();
                    if (grid is not null)
                        foreach (var col in grid.Elements<GridColumn>())
                            if (int.TryParse(col.Width?.Value, out var w) && w > 0)
                                col.Width = Math.Max(1, (int)Math.Floor(w * factor)).ToString();
                }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
        }
    }

    /// <summary>
    /// Width of a cell in twips when its type is absent or dxa; pct, auto, nil and unparsable
    /// values give 0.
    /// </summary>
    private static int DxaWidth(TableCellWidth? w)
    {
        if (w?.Width is null)
            return 0;
        if (w.Type is not null &&
            w.Type.Value != TableWidthUnitValues.Dxa)
            return 0;
        return int.TryParse(w.Width.Value, out var v)
            ? v
            : 0;
    }

    /// <summary>
    /// Scales down each inline drawing in the body that is wider than the room where it sits. That
    /// room is the section or cell text width in twips, less its paragraph's left and right
    /// indents, converted to EMU; height keeps the aspect ratio. For example, 9360 twips give
    /// 5,943,600 EMU, so an 8,000,000 × 4,000,000 image gets factor 0.74295 and a height of
    /// 2,971,800. Anchored drawings, headers and footers are not examined.
    /// </summary>
    internal static void FitImagesToPage(MainDocumentPart main)
    {
        var body = main?.Document?.Body;
        if (body is null)
            return;

        try
        {
            var inlines = body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().ToList();
            if (inlines.Count == 0)
                return;
            // Built once per call, so each image can look up its section without rescanning the
            // body.
            var section = SectionOfBlocks(body);

            foreach (var inline in inlines)
            {
                var extent = inline.Extent;
                if (extent?.Cx is null || extent.Cy is null)
                    continue;

                var cx = extent.Cx.Value;
                var cy = extent.Cy.Value;
                if (cx <= 0 || cy <= 0)
                    continue;

                var para = inline.Ancestors<Paragraph>().FirstOrDefault();
                // The indent comes from the innermost paragraph that contains the drawing.
                var available = AvailableWidth(inline, section) - ParagraphIndent(para);
                if (available <= 0)
                    continue;

                var maxCx = available * EmuPerTwip;
                if (cx <= maxCx)
                    continue;

                var factor = (double)maxCx / cx;
                extent.Cx = maxCx;
                extent.Cy = Math.Max(1L, (long)Math.Round(cy * factor));

                // Inner drawing extents, such as the picture's shape size, are scaled by the same
                // factor so they stay in step with the outer extent.
                foreach (var xfrmExtent in inline.Descendants<DocumentFormat.OpenXml.Drawing.Extents>())
                {
                    if (xfrmExtent.Cx != null)
                        xfrmExtent.Cx = Math.Max(1L, (long)Math.Round(xfrmExtent.Cx.Value * factor));
                    if (xfrmExtent.Cy != null)
                        xfrmExtent.Cy = Math.Max(1L, (long)Math.Round(xfrmExtent.Cy.Value * factor));
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
        }
    }

    /// <summary>
    /// Maps each top-level body child to the section properties that govern it. Walking backwards,
    /// a paragraph carrying sectPr closes a section, so that paragraph and the blocks before it,
    /// back to the previous such paragraph, get its sectPr. Blocks after the last such paragraph
    /// get the body's final sectPr. For [p1, p2 with A, table, p3, sectPr B], p3 and the table map
    /// to B, and p2 and p1 map to A.
    /// </summary>
    private static Dictionary<OpenXmlElement, SectionProperties?> SectionOfBlocks(Body body)
    {
        // Keys compare by reference, so elements with equal content stay distinct.
        var map = new Dictionary<OpenXmlElement, SectionProperties?>(ReferenceEqualityComparer.Instance);
        var lastSectPr = body.Elements<SectionProperties>().LastOrDefault();

        var children = body.ChildElements.ToList();
        for (var i = children.Count - 1; i >= 0; i--)
        {
            if (children[i] is Paragraph p && p.ParagraphProperties?.SectionProperties is { } sp)
                lastSectPr = sp;
            map[children[i]] = lastSectPr;
        }

        return map;
    }

    /// <summary>
    /// Width in twips available to an element. Inside a table cell, it first finds the width
    /// available to the table itself, which may be another cell. It then takes the table's width
    /// and the cell's width capped by it, and subtracts the cell's left and right margins. Outside
    /// tables it climbs to the body-level block and returns its section's text width, or the
    /// default when that block is not in the map.
    /// </summary>
    private static int AvailableWidth(OpenXmlElement el, Dictionary<OpenXmlElement, SectionProperties?> sections)
    {
        var cell = el.Ancestors<TableCell>().FirstOrDefault();
        if (cell is not null)
        {
            var table = cell.Ancestors<Table>().FirstOrDefault();
            var tbl = table is not null ? AvailableWidth(table, sections) : WordLetterTextWidth;
            var tableWidth = TableWidth(table, tbl);
            return Math.Min(CellWidth(cell, table!, tableWidth), tableWidth) - CellMarginX(cell, table!);
        }

        OpenXmlElement top = el;
        while (top.Parent is not null && top.Parent is not Body)
            top = top.Parent;
        sections.TryGetValue(top, out var sec);
        return SectionTextWidth(sec);
    }

    /// <summary>
    /// Page width less the left, right and gutter margins, with 12240 and 1440 as defaults, which
    /// gives 9360 when nothing is set. With unequal columns the narrowest positive column width is
    /// used. With equal columns the gaps (720 by default) are removed and the rest is divided, so
    /// 9360 in two columns with a 720 gap gives 4320.
    /// </summary>
    private static int SectionTextWidth(SectionProperties? sec)
    {
        if (sec is null)
            return WordLetterTextWidth;
        var size = sec.GetFirstChild<PageSize>();
        var margin = sec.GetFirstChild<PageMargin>();
        var textWidth = (int)((size?.Width?.Value ?? 12240u)
                              - (margin?.Left?.Value ?? 1440u)
                              - (margin?.Right?.Value ?? 1440u)
                              - (margin?.Gutter?.Value ?? 0u));
        var columns = sec.GetFirstChild<Columns>();
        if (columns is null)
            return textWidth;

        if (columns.EqualWidth?.Value == false)
        {
            var widths = columns.Elements<Column>()
                .Select(c => int.TryParse(c.Width?.Value, out var w) ? w : 0)
                .Where(v => v > 0).ToList();
            return widths.Count > 0 ? widths.Min() : textWidth;
        }

        var count = columns.ColumnCount?.Value ?? 1;
        if (count <= 1)
            return textWidth;
        var gap = int.TryParse(columns.Space?.Value, out var sp) ? sp : 720;
        return (textWidth - gap * (count - 1)) / count;
    }

    /// <summary>
    /// Width of a table within outer twips. It uses a positive dxa or untyped width, else a
    /// percentage of outer, else the grid's sum when every column is positive, each capped at
    /// outer; outer itself is the last fallback. For example, 50% of 9360 gives 4680.
    /// </summary>
    private static int TableWidth(Table? table, int outer)
    {
        var declared = table?.GetFirstChild<TableProperties>()?.TableWidth;
        if (declared?.Width is not null)
        {
            if ((declared.Type?.Value is null || declared.Type.Value == TableWidthUnitValues.Dxa) &&
                int.TryParse(declared.Width.Value, out var twips) && twips > 0)
                return Math.Min(twips, outer);

            if (declared.Type?.Value == TableWidthUnitValues.Pct &&
                TryPct(declared.Width.Value, out var pct))
                return Math.Min(outer, (int)(outer * pct));
        }

        var grid = GridWidths(table);
        return grid.Count > 0 && grid.All(g => g > 0)
            ? Math.Min(grid.Sum(), outer)
            : outer;
    }

    /// <summary>
    /// A cell's declared width when known, otherwise an even share of what the declared cells in
    /// its row leave over. With tableWidth 9000 and cells 3000, unknown and unknown, each unknown
    /// cell gets 3000. When declared cells already fill the table, the cell gets tableWidth divided
    /// by the row's cell count.
    /// </summary>
    private static int CellWidth(TableCell cell, Table table, int tableWidth)
    {
        var declared = DeclaredCellWidth(cell, table, tableWidth);
        if (declared > 0)
            return declared;

        if (cell.Parent is not TableRow row)
            return tableWidth;

        int used = 0, unknown = 0;
        foreach (var sibling in row.Elements<TableCell>())
        {
            var w = DeclaredCellWidth(sibling, table, tableWidth);
            if (w > 0)
                used += w;
            else
                unknown++;
        }

        var remaining = tableWidth - used;
        return remaining <= 0 || unknown <= 0
            ? tableWidth / Math.Max(1, row.Elements<TableCell>().Count())
            : remaining / unknown;
    }

    /// <summary>
    /// Declared width of a cell, taken from dxa, then a percentage of tableWidth, then the grid
    /// columns it covers. Its first grid column is the row's gridBefore plus the spans of earlier
    /// cells. For grid [1000, 2000, 1500, 3000] with gridBefore 1 and one earlier cell spanning 2,
    /// a cell spanning 1 starts at column 3 and gets 3000. Returns 0 when the span leaves the grid
    /// or covers a column without a positive width.
    /// </summary>
    private static int DeclaredCellWidth(TableCell cell, Table? table, int tableWidth)
    {
        var cellWidth = cell.TableCellProperties?.TableCellWidth;
        var dxa = DxaWidth(cellWidth);
        if (dxa > 0)
            return dxa;

        if (cellWidth?.Type?.Value == TableWidthUnitValues.Pct
            && TryPct(cellWidth.Width?.Value, out var pct))
            return (int)(tableWidth * pct);

        var grid = GridWidths(table);
        if (grid.Count == 0 || cell.Parent is not TableRow row)
            return 0;

        var before = row.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0;
        foreach (var sibling in row.Elements<TableCell>())
        {
            if (sibling == cell)
                break;
            before += sibling.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
        }

        var span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
        if (before < 0 || before + span > grid.Count)
            return 0;

        int total = 0;
        for (var c = before; c < before + span; c++)
        {
            if (grid[c] <= 0)
                return 0;
            total += grid[c];
        }

        return total;
    }

    /// <summary>
    /// Grid column widths in order, with 0 for unparsable ones; the list is empty when the table or
    /// grid is missing.
    /// </summary>
    private static List<int> GridWidths(Table? table)
        => table?.GetFirstChild<TableGrid>()
               ?.Elements<GridColumn>()
               .Select(g => int.TryParse(g.Width?.Value, out var w)
                   ? w
                   : 0).ToList()
           ?? new List<int>();

    /// <summary>
    /// Parses a percentage into a fraction capped at 1. "50%" gives 0.5, and a bare number is read
    /// in fiftieths of a percent, so "2500" also gives 0.5. Zero, negative or unparsable values
    /// return false.
    /// </summary>
    private static bool TryPct(string? s, out double fraction)
    {
        fraction = 0;
        if (string.IsNullOrWhiteSpace(s))
            return false;

        s = s.Trim();
        bool ok;
        if (s.EndsWith("%"))
            ok = double.TryParse(s.TrimEnd('%'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out fraction)
                 && (fraction /= 100.0) > 0;
        else if (double.TryParse(s, NumberStyles.Float,
                     CultureInfo.InvariantCulture, out fraction))
            ok = (fraction /= 5000.0) > 0;
        else
            ok = false;

        if (fraction > 1)
            fraction = 1;
        return ok;
    }

    /// <summary>
    /// Sum of a cell's left and right margins in twips. Each side looks first at the cell's own
    /// margin (left or start, right or end), then at the table's default margin on that side, and
    /// finally at 108, so a cell with nothing declared takes 216. Negative values count as 0.
    /// </summary>
    private static int CellMarginX(TableCell cell, Table table)
    {
        var own = cell.TableCellProperties?.TableCellMargin;
        var dflt = table?.GetFirstChild<TableProperties>()?.TableCellMarginDefault;

        var left = Twip(own?.LeftMargin?.Width?.Value ?? own?.StartMargin?.Width?.Value)
                   ?? (int?)dflt?.TableCellLeftMargin?.Width?.Value
                   ?? Twip(dflt?.StartMargin?.Width?.Value)
                   ?? WordCellMarginX;
        var right = Twip(own?.RightMargin?.Width?.Value ?? own?.EndMargin?.Width?.Value)
                    ?? (int?)dflt?.TableCellRightMargin?.Width?.Value
                    ?? Twip(dflt?.EndMargin?.Width?.Value)
                    ?? WordCellMarginX;

        return Math.Max(0, left) + Math.Max(0, right);
    }

    /// <summary>
    /// Gives null rather than 0 when parsing fails, so the caller moves on to its next fallback.
    /// </summary>
    private static int? Twip(string? s)
        => int.TryParse(s, out var v)
            ? v
            : null;

    /// <summary>
    /// Left (or start) plus right (or end) paragraph indent in twips, with negatives clamped to 0;
    /// first-line and hanging indents are not counted.
    /// </summary>
    private static int ParagraphIndent(Paragraph? p)
    {
        var ind = p?.ParagraphProperties?.Indentation;
        if (ind is null)
            return 0;

        var left = Twip(ind.Left?.Value ?? ind.Start?.Value) ?? 0;
        var right = Twip(ind.Right?.Value ?? ind.End?.Value) ?? 0;
        return Math.Max(0, left) + Math.Max(0, right);
    }

    /// <summary>
    /// Lazily yields the body, then each header and footer root, for passes that must cover every
    /// story.
    /// </summary>
    private static IEnumerable<OpenXmlElement> AllStoryParts(MainDocumentPart main)
    {
        if (main.Document?.Body is { } body)
            yield return body;

        foreach (var hp in main.HeaderParts)
            if (hp.Header is not null)
                yield return hp.Header;

        foreach (var fp in main.FooterParts)
            if (fp.Footer is not null)
                yield return fp.Footer;
    }

    /// <summary>
    /// Cached MathML-to-OMML transform; it stays null after a failed or skipped load.
    /// </summary>
    private static XslCompiledTransform? _mml2omml;
    /// <summary>
    /// Set before the load is attempted, so a missing file or a load error is not retried for the
    /// rest of the process.
    /// </summary>
    private static bool _xslTried;
    private static readonly object _xslLock = new();

    /// <summary>
    /// Loads xslt/mml2omml.xsl from the application base directory once, using double-checked
    /// locking so concurrent callers wait for a single load. The stylesheet is compiled with
    /// document() and scripts disabled. A null result makes math fall back to flattened text.
    /// </summary>
    private static XslCompiledTransform? GetXsl()
    {
        if (_xslTried)
            return _mml2omml;
        lock (_xslLock)
        {
            if (_xslTried)
                return _mml2omml;
            _xslTried = true;
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "xslt", "mml2omml.xsl");
                if (File.Exists(path))
                {
                    var xsl = new XslCompiledTransform();
                    xsl.Load(path, new XsltSettings(enableDocumentFunction: false, enableScript: false), new XmlUrlResolver());
                    _mml2omml = xsl;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
                _mml2omml = null;
            }

            return _mml2omml;
        }
    }

    /// <summary>
    /// Matches an mspace, with optional namespace prefix, that is self-closing or holds only
    /// whitespace; its attributes are captured in group a.
    /// </summary>
    private static readonly Regex MspaceTag = new(
        @"<(?<p>[\w-]+:)?mspace\b(?<a>[^>]*?)(?:/>|>\s*</(?:[\w-]+:)?mspace\s*>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex WidthAttr = new(
        @"\bwidth\s*=\s*[""'](?<v>[^""']*)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches an mo marked stretchy="false" whose only content is one bracket, bar or fence
    /// character, capturing its prefix and that character.
    /// </summary>
    private static readonly Regex FixedFenceMo = new(
        @"<(?<p>[\w-]+:)?mo\b(?=[^>]*\bstretchy\s*=\s*[""']false[""'])[^>]*>\s*(?<c>[()\[\]{}|‖∣⟨⟩⌊⌋⌈⌉⟦⟧])\s*</(?:[\w-]+:)?mo\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches three consecutive mo elements holding ‖, ⋅ and ‖, keeping each one's prefix and the
    /// whitespace between them.
    /// </summary>
    private static readonly Regex NormOfDot = new(
        @"<(?<open>\w+-?:)?mo\b[^>]*>\s*‖\s*</(?:[\w-]+:)?mo\s*>(?<ws1>\s*)<(?<middle>\w+-?:)?mo\b[^>]*>\s*⋅\s*</(?:[\w-]+:)?mo\s*>(?<ws2>\s*)<(?<close>\w+-?:)?mo\b[^>]*>\s*‖\s*</(?:[\w-]+:)?mo\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A math element with a closing tag, matched lazily up to the first &lt;/math&gt;; the
    /// lookbehind rejects a self-closing &lt;math/&gt;.
    /// </summary>
    private static readonly Regex MathTag = new(
        @"<math\b[^>]*(?<!/)>[\s\S]*?</math\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex StrayMathTag = new(
        @"</?math\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any tag; used to flatten MathML to its text.
    /// </summary>
    private static readonly Regex AnyTag = new(
        @"<[^>]+>",
        RegexOptions.Compiled);

    /// <summary>
    /// Replaces each math block with ⌘MATH, its index and a closing ⌘, and stores the markup in
    /// maths at that index, so the second block becomes ⌘MATH1⌘. Without the transform, blocks are
    /// flattened to span text instead and maths stays empty.
    /// </summary>
    private static string ExtractMathToTokens(string html, List<string> maths)
    {
        if (string.IsNullOrEmpty(html) || !MathTag.IsMatch(html))
            return html;

        return GetXsl() == null ? NeutralizeMathML(html) : MathTag.Replace(html, m =>
        {
            maths.Add(m.Value);
            return MathToken + (maths.Count - 1) + "⌘";
        });
    }

    private const string MathToken = "⌘MATH";

    /// <summary>
    /// Finds placeholders in each w:t of the main document and splits the text's run into pieces.
    /// Clones of the run hold the text between placeholders, and OfficeMath elements stand for the
    /// formulas; the pieces are inserted before the run, and then the run is removed. A placeholder
    /// is found only when it lies within a single w:t. An out-of-range index stays as literal text,
    /// and a formula that fails to convert is written as flattened text.
    /// </summary>
    private static void ReplaceTokensWithOmml(MainDocumentPart main, List<string> maths)
    {
        if (GetXsl() == null)
            return;

        var rx = new Regex(Regex.Escape(MathToken) + @"(\d+)⌘");

        // Texts are listed first because runs are replaced during the loop.
        foreach (var text in main.Document.Descendants<Text>().ToList())
        {
            var raw = text.Text ?? "";
            var matches = rx.Matches(raw);
            if (matches.Count == 0)
                continue;

            // This also skips texts whose run was already removed while handling an earlier text
            // of the same run.
            if (text.Parent is not Run run || run.Parent is null)
                continue;

            var pieces = new List<OpenXmlElement>();
            var buf = new StringBuilder();
            var pos = 0;

            foreach (Match m in matches)
            {
                buf.Append(raw, pos, m.Index - pos);
                pos = m.Index + m.Length;

                if (!int.TryParse(m.Groups[1].Value, out var k) || k < 0 || k >= maths.Count)
                {
                    buf.Append(m.Value);
                    continue;
                }

                var om = BuildOfficeMath(maths[k]);
                if (om is null)
                {
                    buf.Append(StripTags(maths[k]));
                    continue;
                }

                // Pending text is flushed as its own run before the math element, so the original
                // order is kept.
                if (buf.Length > 0)
                {
                    pieces.Add(CloneRunWithText(run, buf.ToString()));
                    buf.Clear();
                }

                pieces.Add(om);
            }

            buf.Append(raw, pos, raw.Length - pos);
            if (buf.Length > 0)
                pieces.Add(CloneRunWithText(run, buf.ToString()));

            foreach (var p in pieces)
                run.Parent.InsertBefore(p, run);
            run.Remove();
        }
    }

    /// <summary>
    /// Builds an OfficeMath element by parsing the OMML string; returns null when conversion yields
    /// nothing or the XML is rejected.
    /// </summary>
    private static OMath? BuildOfficeMath(string mathml)
    {
        var omml = ToOmml(mathml);
        if (string.IsNullOrEmpty(omml))
            return null;

        try
        {
            return new OMath(omml);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Deep-clones the run so its run properties and non-text children are kept, then replaces all
    /// its w:t with one space-preserving text.
    /// </summary>
    private static Run CloneRunWithText(Run run, string s)
    {
        var clone = (Run)run.CloneNode(true);
        foreach (var t in clone.Elements<Text>().ToList())
            t.Remove();
        clone.AppendChild(new Text(s) { Space = SpaceProcessingModeValues.Preserve });
        return clone;
    }

    /// <summary>
    /// Applies three textual rewrites to the MathML, then runs the XSLT, reading and writing as XML
    /// fragments. The output counts only if it contains oMath; otherwise, or on any error, the
    /// result is null.
    /// </summary>
    private static string? ToOmml(string mathml)
    {
        var xsl = GetXsl();
        if (xsl == null || string.IsNullOrWhiteSpace(mathml))
            return null;

        mathml = MspaceToText(mathml);
        mathml = NormOfDotToText(mathml);
        mathml = FixedFencesToText(mathml);

        try
        {
            using var xin = new StringReader(mathml);
            using var reader = XmlReader.Create(xin, new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            });
            var sw = new StringWriter();
            using (var writer = XmlWriter.Create(sw, new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment
            }))
            {
                xsl.Transform(reader, writer);
            }

            var outStr = sw.ToString();
            return outStr.Contains("oMath") ? outStr : null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            return null;
        }
    }


    /// <summary>
    /// Replaces an empty mspace that has a width attribute with an mtext of Unicode spaces of about
    /// that width, keeping the namespace prefix. Widths that yield no spaces leave the element as
    /// it is.
    /// </summary>
    private static string MspaceToText(string mathml)
    {
        if (mathml.IndexOf("mspace", StringComparison.OrdinalIgnoreCase) < 0)
            return mathml;
        return MspaceTag.Replace(mathml, m =>
        {
            var attrs = WidthAttr.Match(m.Groups["a"].Value);
            if (!attrs.Success)
                return m.Value;
            var spaces = SpacesForWidth(attrs.Groups["v"].Value);
            if (spaces.Length == 0)
                return m.Value;
            var p = m.Groups["p"].Value;
            return "<" + p + "mtext>" + spaces + "</" + p + "mtext>";
        });
    }

    /// <summary>
    /// Rewrites each non-stretchy single-fence mo as an mi with normal variant, so the character
    /// reaches the transform as a plain identifier.
    /// </summary>
    private static string FixedFencesToText(string mathml)
    {
        if (mathml.IndexOf("stretchy", StringComparison.OrdinalIgnoreCase) < 0)
            return mathml;
        return FixedFenceMo.Replace(mathml, m =>
        {
            var p = m.Groups["p"].Value;
            return "<" + p + "mi mathvariant=\"normal\">" + m.Groups["c"].Value + "</" + p + "mi>";
        });
    }

    /// <summary>
    /// Rewrites the ‖ ⋅ ‖ sequence the same way; here the prefix groups accept only word characters
    /// with an optional hyphen before the colon.
    /// </summary>
    private static string NormOfDotToText(string mathml)
    {
        if (mathml.IndexOf("‖", StringComparison.Ordinal) < 0 ||
            mathml.IndexOf("⋅", StringComparison.Ordinal) < 0)
            return mathml;
        return NormOfDot.Replace(mathml, m =>
        {
            var o = m.Groups["open"].Value;
            var x = m.Groups["middle"].Value;
            var c = m.Groups["close"].Value;
            return "<" + o + "mi mathvariant=\"normal\">‖</" + o + "mi>" + m.Groups["ws1"].Value +
                   "<" + x + "mi mathvariant=\"normal\">⋅</" + x + "mi>" + m.Groups["ws2"].Value +
                   "<" + c + "mi mathvariant=\"normal\">‖</" + c + "mi>";
        });
    }


    /// <summary>
    /// Converts an mspace width into a run of Unicode spaces. Named widths are eighteenths of an
    /// em; a number is in em by default, ex counts as half an em, pt assumes 12pt per em, px 16px
    /// per em, and mu is 1/18 em. Whole ems become em spaces, capped at 20, and the remainder picks
    /// one narrower space, so 1.3em gives one em space plus a three-per-em space. Widths of 0.03 em
    /// or less, negative values and unparsable values give an empty string.
    /// </summary>
    private static string SpacesForWidth(string width)
    {
        var w = (width ?? "").Trim().ToLowerInvariant();
        double em;
        switch (w)
        {
            case "veryverythinmathspace": em = 1.0 / 18; break;
            case "verythinmathspace": em = 2.0 / 18; break;
            case "thinmathspace": em = 3.0 / 18; break;
            case "mediummathspace": em = 4.0 / 18; break;
            case "thickmathspace": em = 5.0 / 18; break;
            case "verythickmathspace": em = 6.0 / 18; break;
            case "veryverythickmathspace": em = 7.0 / 18; break;
            default:
                var m = Regex.Match(w, @"^(-?[\d.]+)\s*(em|ex|pt|px|mu)?$");
                if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    return "";
                em = m.Groups[2].Value switch
                {
                    "ex" => n / 2,
                    "pt" => n / 12,
                    "px" => n / 16,
                    "mu" => n / 18,
                    _ => n
                };
                break;
        }

        if (em <= 0.03)
            return "";
        var sb = new StringBuilder();
        var wholeEms = (int)Math.Min(em, 20);
        sb.Append('\u2003', wholeEms);
        var rem = em - wholeEms;
        if (rem >= 0.40) sb.Append('\u2002');
        else if (rem >= 0.30) sb.Append('\u2004');
        else if (rem >= 0.22) sb.Append('\u2005');
        else if (rem >= 0.13) sb.Append('\u2009');
        else if (rem >= 0.05) sb.Append('\u200A');
        return sb.ToString();
    }

    /// <summary>
    /// Flattens MathML to plain text: tags become spaces, entities are decoded and runs of
    /// whitespace collapse to a single space.
    /// </summary>
    private static string StripTags(string mathml)
        => Regex.Replace(WebUtility.HtmlDecode(AnyTag.Replace(mathml ?? "", " ")), @"\s+", " ").Trim();


    /// <summary>
    /// Fallback when OMML conversion is unavailable: flattens MathML to
    /// plain <c>&lt;span&gt;</c> text content.
    /// </summary>
    public static string NeutralizeMathML(string html)
    {
        if (string.IsNullOrEmpty(html) || !MathTag.IsMatch(html))
            return html;

        return MathTag.Replace(html, m =>
        {
            // Text is decoded here and encoded again below, so a character such as < in the
            // formula stays literal inside the span.
            var core = AnyTag.Replace(m.Value, " ");
            core = WebUtility.HtmlDecode(core);
            core = Regex.Replace(core, @"\s+", " ").Trim();
            // A block with no text is removed entirely.
            return core.Length == 0 ? "" : "<span>" + WebUtility.HtmlEncode(core) + "</span>";
        });
    }
}
