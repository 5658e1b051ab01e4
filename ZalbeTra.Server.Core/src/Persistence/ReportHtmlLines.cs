/*
 * Turns an HTML fragment into a list of lines, where each line is a list of parts: usually one
 * part, several side by side for table rows and row flex boxes, or null for an empty gap row.
 * Parse wraps the fragment, then walks the body with Walk, which carries an inherited Style down
 * the tree. Apply updates that Style from tag names, the align attribute and inline CSS read by
 * ParseStyle. A Builder gathers text runs into the current part and emits it when a block, break
 * or image closes it. Columns lays out each cell through its own Builder and then zips the cells
 * row by row into the shared line list.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Flattens rendered report HTML into drawable lines of styled runs and images.
///
/// Only inline <c>style</c> is honored — the class stylesheet is not parsed.
/// </summary>
internal static class ReportHtmlLines
{
    public static List<List<ReportPart>> Parse(string html, double baseSizePt)
    {
        var lines = new List<List<ReportPart>>();
        if (string.IsNullOrWhiteSpace(html)) return lines;
        // Wrapping the fragment makes the parser place all of its content under one body, so a
        // single walk over the body's children covers it.
        var wrapped = "<html><body>" + html + "</body></html>";
        var doc = new HtmlParser().ParseDocument(wrapped);
        var body = doc.Body;
        if (body is null) return lines;

        var b = new Builder(lines);
        foreach (var node in body.ChildNodes)
            Walk(node, new Style(false, false, false, baseSizePt, "left", false), b);
        // Without this final flush, inline text after the last block would stay in the builder and
        // never reach the lines.
        b.FlushBlock();
        return lines;
    }

    /// <summary>Tags whose box closes the inline flow — content after one starts a line.</summary>
    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "div", "p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "section",
        "header", "footer", "center", "blockquote", "article",
    };

    /// <summary>
    /// Inherited formatting. It is passed by value, so changes made for one element never leak to
    /// its siblings.
    /// </summary>
    private readonly record struct Style(
        bool Bold, bool Italic, bool Underline, double SizePt, string Align, bool Upper);

    private static void Walk(INode node, Style s, Builder b)
    {
        if (node is IText t)
        {
            b.AddText(t.Data, s);
            return;
        }
        if (node is not IElement el) return;

        var css = ParseStyle(el.GetAttribute("style"));
        // Hidden elements don't render.
        if (css.TryGetValue("display", out var disp) && disp == "none") return;

        // The element's own style is applied before the tag checks, so an img or table already
        // sees its own align and font settings.
        s = Apply(el, css, s);
        var tag = el.LocalName;

        if (tag == "br") { b.Break(); return; }

        if (tag == "img")
        {
            var bytes = DecodeImage(el.GetAttribute("src"));
            if (bytes is not null) b.AddImage(bytes, s.Align);
            return;
        }

        // A top margin of at least 10px (after unit conversion in Px) turns the usual block break
        // into a blank gap row.
        var gap = Px(css, "margin-top") >= 10;

        if (tag == "table")
        {
            // Only this table's own rows are laid out; each row becomes side-by-side cells.
            if (gap) b.BlankLine(); else b.FlushBlock();
            // The Closest check skips rows that belong to nested tables; those rows are still laid
            // out when the walk reaches their enclosing cell.
            foreach (var row in el.QuerySelectorAll("tr").Where(r => r.Closest("table") == el))
                Columns(row.Children.Where(c => c.LocalName is "td" or "th"), s, b);
            return;
        }

        if (css.TryGetValue("display", out var disp2) && disp2 == "flex")
        {
            // A row flex lays its children side by side; a column flex stacks them like
            // ordinary blocks.
            if (!css.TryGetValue("flex-direction", out var dir) || !dir.StartsWith("column", StringComparison.Ordinal))
            {
                if (gap) b.BlankLine(); else b.FlushBlock();
                // `justify-content:flex-end` on a single-item row pushes it to the right.
                bool rightAnchored = el.Children.Length == 1 && css.TryGetValue("justify-content", out var jc)
                    && jc is "flex-end" or "end" or "right";
                Columns(el.Children, s, b, padLeft: rightAnchored);
                return;
            }
        }

        // disp2 is null when no display is set, so the result then depends only on the tag.
        bool block = BlockTags.Contains(tag) || disp2 == "block";
        if (block) { if (gap) b.BlankLine(); else b.FlushBlock(); }

        foreach (var child in el.ChildNodes) Walk(child, s, b);

        if (block)
        {
            b.FlushBlock();
            // The bottom gap is added after the flush, so it comes after the block's last line.
            if (Px(css, "margin-bottom") >= 10) b.BlankLine();
        }
    }

    /// <summary>
    /// Lays cells side by side on one row. `padLeft` puts an empty first cell before the
    /// others.
    /// </summary>
    private static void Columns(IEnumerable<IElement> cells, Style parent, Builder b, bool padLeft = false)
    {
        // One entry per cell, each holding that cell's lines. The optional empty first cell only
        // takes up a column position.
        var grid = new List<List<ReportPart>>();
        if (padLeft) grid.Add([]);
        foreach (var td in cells)
        {
            var inner = new List<List<ReportPart>>();
            var tb = new Builder(inner);
            // Each cell starts from the row's inherited style plus the cell's own tag and inline
            // style, and writes to a separate line list.
            foreach (var child in td.ChildNodes) Walk(child, Apply(td, ParseStyle(td.GetAttribute("style")), parent), tb);
            tb.FlushBlock();
            // Single-part lines are kept as they are; longer lines drop their empty parts.
            grid.Add(inner.SelectMany(l => l.Count == 1 ? l : l.Where(p => p != null)).ToList());
        }
        if (grid.Count == 0) return;
        // Shorter cells are padded with null. For example, a cell with two lines next to a cell
        // with one gives rows [A0, B0] and [A1, null].
        int rows = grid.Max(c => c.Count);
        for (int i = 0; i < rows; i++)
            b.Lines.Add(grid.Select(c => i < c.Count ? c[i] : null).ToList());
    }

    private static Style Apply(IElement e, Dictionary<string, string> css, Style s)
    {
        s = e.LocalName switch
        {
            "strong" or "b" or "th" => s with { Bold = true },
            "em" or "i" => s with { Italic = true },
            "u" => s with { Underline = true },
            "center" => s with { Align = "center" },
            "h1" => s with { Bold = true, SizePt = 18 },
            "h2" => s with { Bold = true, SizePt = 15 },
            "h3" => s with { Bold = true, SizePt = 13 },
            "h4" or "h5" or "h6" => s with { Bold = true },
            _ => s,
        };

        // The align attribute is applied after the tag defaults, so it overrides the left or
        // center alignment set by a tag.
        if (e.GetAttribute("align") is { } al && al.ToLowerInvariant() is "left" or "center" or "right")
            s = s with { Align = al.ToLowerInvariant() };

        if (css.TryGetValue("font-weight", out var fw))
            s = s with { Bold = fw is "bold" or "bolder" || (int.TryParse(fw, out var n) && n >= 600) };
        if (css.TryGetValue("font-style", out var fs))
            s = s with { Italic = fs is "italic" or "oblique" };
        if (css.TryGetValue("text-decoration", out var td) || css.TryGetValue("text-decoration-line", out td))
            s = s with { Underline = td.Contains("underline", StringComparison.Ordinal) };
        if (css.TryGetValue("text-align", out var ta) && ta is "left" or "center" or "right")
            s = s with { Align = ta };
        if (css.TryGetValue("text-transform", out var tt))
            s = s with { Upper = tt == "uppercase" };
        if (css.TryGetValue("font-size", out var fz) && FontPt(fz, s.SizePt) is { } pt)
            s = s with { SizePt = pt };

        return s;
    }

    private static Dictionary<string, string> ParseStyle(string? style)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(style)) return d;
        foreach (var decl in style.Split(';'))
        {
            var i = decl.IndexOf(':');
            // Names and values are lowercased, and a later declaration of the same property
            // replaces an earlier one.
            if (i > 0) d[decl[..i].Trim().ToLowerInvariant()] = decl[(i + 1)..].Trim().ToLowerInvariant();
        }
        if (d.TryGetValue("margin", out var m))
        {
            // Shorthand margin: the first value is the top; the third (or else the first)
            // is the bottom. Explicit margin-top/margin-bottom win.
            var parts = m.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                // TryAdd leaves explicit margin-top and margin-bottom in place whatever their
                // order. For example, "10px 0 4px" gives a top of 10px and a bottom of 4px, while
                // "10px 0" gives 10px for both.
                d.TryAdd("margin-top", parts[0]);
                d.TryAdd("margin-bottom", parts.Length >= 3 ? parts[2] : parts[0]);
            }
        }
        return d;
    }

    private static double Px(Dictionary<string, string> css, string key)
    {
        if (!css.TryGetValue(key, out var v)) return 0;
        var m = Regex.Match(v, @"^(-?[\d.]+)(px|pt|em)?$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return 0;
        // Results are in px: pt is divided by 0.75, em counts as a fixed 13px, and a bare number
        // is taken as px. For example, "9pt" gives 12 and "1em" gives 13. Values that don't match
        // give 0.
        return m.Groups[2].Value switch { "pt" => n / 0.75, "em" => n * 13, _ => n };
    }

    /// <summary>Converts a CSS size in px, pt, em or % to points; em and % resolve against
    /// the inherited size.</summary>
    private static double? FontPt(string v, double current)
    {
        var m = Regex.Match(v, @"^([\d.]+)(px|pt|em|%)$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return null;
        return m.Groups[2].Value switch
        {
            "px" => Math.Round(n * 0.75 * 2) / 2,
            "pt" => n,
            "em" => current * n,
            _ => current * n / 100,
        };
    }

    /// <summary>Accepts a base64 data URI or a local file path.</summary>
    private static byte[]? DecodeImage(string? src)
    {
        if (string.IsNullOrWhiteSpace(src)) return null;
        try
        {
            var comma = src.IndexOf("base64,", StringComparison.Ordinal);
            if (comma >= 0)
                return Convert.FromBase64String(src[(comma + 7)..]);
            if (File.Exists(src)) return File.ReadAllBytes(src);
        }
        catch { }
        return null;
    }

    private sealed class Builder(List<List<ReportPart>> lines)
    {
        public List<List<ReportPart>> Lines { get; } = lines;
        /// <summary>
        /// The part being filled. _started becomes true only after the first text that is not
        /// whitespace, and that text's alignment sets the part's alignment.
        /// </summary>
        private ReportPart _cur = new();
        private bool _started;

        public void AddText(string text, Style s)
        {
            // HTML whitespace collapses, and leading space at the start of a line is dropped.
            text = Regex.Replace(text, @"\s+", " ");
            if (!_started)
            {
                text = text.TrimStart();
                if (text.Length == 0) return;
                _cur.Align = s.Align;
                _started = true;
            }
            // Uppercasing uses the vi-VN culture's casing rules.
            if (s.Upper) text = text.ToUpper(CultureInfo.GetCultureInfo("vi-VN"));
            _cur.Runs.Add(new ReportRun(text, s.Bold, s.Italic, s.Underline, s.SizePt));
        }

        public void AddImage(byte[] bytes, string align)
        {
            FlushBlock();
            Lines.Add( [ new ReportPart { Image = bytes, Align = align } ] );
        }

        /// <summary>
        /// Unlike FlushBlock, this emits even when nothing has started, so consecutive br elements
        /// produce empty rows.
        /// </summary>
        public void Break() { Emit(); _cur = new(); _started = false; }

        public void FlushBlock()
        {
            // Blocks with no visible text emit nothing, so empty elements add no lines.
            if (_started) Emit();
            _cur = new(); _started = false;
        }

        public void BlankLine()
        {
            FlushBlock();
            // A gap before any content adds nothing.
            if (Lines.Count > 0) Lines.Add( [ null! ] ); // null marks the gap row.
        }

        private void Emit()
        {
            // Trailing whitespace of the line is dropped.
            if (_cur.Runs.Count > 0)
            {
                var last = _cur.Runs[^1];
                _cur.Runs[^1] = last with { Text = last.Text.TrimEnd() };
            }
            // A part that reports IsEmpty is emitted as null, the same marker used for gap rows.
            Lines.Add( [ _cur.IsEmpty ? null : _cur ] );
        }
    }
}
