using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalbeTra.Server.App.Reports;

/// <summary>A printed page: a slice of rows under its own (possibly group-specific) header and
/// footer. A single page covers the whole document; grouped reports produce one page per group.</summary>
public sealed record ReportPage(string Label, IReadOnlyList<Dictionary<string, string>> Rows, string HeaderHtml, string FooterHtml);

/// <summary>
/// Compiles a table report (score sheet + candidate list) into one self-contained
/// HTML document, using the <see cref="TableReportSpec"/> contract.
///
/// <b>Grouping.</b> <c>TableDef.GroupBy = "RoomSlot"</c> splits the roster per (slot, room)
/// and emits one page per group, so every printed form carries its own room. The spec computes
/// the group's own vars before the shared header/footer is rendered.
///
/// <b>Header/footer variables.</b> The helper's <c>TableReportData.Vars</c> are substituted,
/// then the organisation's identity vars, which win over them.
///
/// <c>{ORG_LOGO}</c> becomes an inline <c>&lt;img&gt;</c> of the organisation's logo.
/// </summary>
public static class TableReportCompiler
{
    /// <summary>
    /// Matched against TableDef.GroupBy with case-sensitive equality, so any other spelling prints
    /// a single ungrouped page.
    /// </summary>
    public const string GroupByRoomSlot = "RoomSlot";

    /// <summary>The columns the helper actually supplies, in the report's configured order.</summary>
    public static List<ReportColumn> Columns(TableReportSpec spec, ReportDefinition def) =>
        def.Table.Columns.Where(c => spec.Find(c.Field) != null).ToList();

    /// <summary>Pages the report would print, before wrapping in a document — one per group.</summary>
    public static List<ReportPage> Pages(TableReportSpec spec, ReportDefinition def, TableReportData data, OrgConfig org)
    {
        var vars = new Dictionary<string, string>
        {
            ["ORG_NAME"] = org.Name, ["ORG_ADDRESS"] = org.Address, ["ORG_PARENT"] = org.ParentUnit,
            // The republic's motto line under the report's government-style header — a national
            // constant, identical on every form, so it isn't a configurable field.
            ["QUOC_HIEU"] = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM",
            ["QUOC_HIEU_2"] = "Độc lập - Tự do - Hạnh phúc",
        };
        var pages = new List<ReportPage>();

        // An empty roster also takes this path, so a report with no rows still prints one page
        // carrying its header and footer.
        if (def.Table.GroupBy != GroupByRoomSlot || data.Rows.Count == 0)
        {
            // Helper vars first, identity vars next (identity wins).
            var v = new Dictionary<string, string>(data.Vars);
            foreach (var kv in vars) v[kv.Key] = kv.Value;
            // Group tokens are set to empty rather than left out, because Substitute leaves
            // unknown tokens as typed and "{NHOM}" would print literally.
            v["NHOM"] = "";
            v["NHOM_LABEL"] = "";
            pages.Add(RenderPage(def, org, "", data.Rows, v));
            return pages;
        }

        // Rows without SlotName or RoomName fall into the "" key and form one group. Keys compare
        // case-sensitively, so "P101" and "p101" become separate pages, but the case-insensitive
        // ordering places them next to each other.
        var groups = data.Rows
            .GroupBy(r => (SlotOf(r), RoomOf(r)))
            .OrderBy(g => g.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.Item2, StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var rows = group.ToList();
            var v = new Dictionary<string, string>(data.Vars);
            foreach (var kv in vars) v[kv.Key] = kv.Value;
            // Runs after the identity vars are merged, so values the spec writes override both
            // helper and identity values. It also runs before RenderPage, so the header and footer
            // see them.
            spec.ComputeGroupVars(rows, v);

            var (slot, room) = group.Key;
            // Slot "Ca 1" with room "P101" gives "Ca 1 — P101". A room alone gives "P101", a slot
            // alone gives the slot. With neither, the label is "" and NHOM_LABEL stays empty.
            var label = slot.Length > 0 && room.Length > 0 ? slot + " — " + room
                      : room.Length > 0 ? room : slot;
            v["NHOM"] = label;
            v["NHOM_LABEL"] = label.Length > 0 ? "Phòng thi: " + label : "";
            pages.Add(RenderPage(def, org, label, rows, v));
        }
        return pages;
    }

    /// <summary>Final HTML for the grouped document.</summary>
    public static string Compile(TableReportSpec spec, ReportDefinition def, TableReportData data, OrgConfig org)
    {
        // Columns are resolved once, so every page shares the same header row.
        var columns = Columns(spec, def);
        var landscape = def.PageSize == "A4-landscape";
        var html = new StringBuilder(8 * 1024);

        html.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>")
            .Append("@page{size:A4").Append(landscape ? " landscape" : "").Append(";margin:14mm}")
            .Append("html,body{margin:0;font:13px/1.5 'Segoe UI',Arial,sans-serif;color:#1F2937}")
            .Append("table.rpt{width:100%;border-collapse:collapse;margin-top:8px}")
            .Append("table.rpt th,table.rpt td{padding:5px 8px;")
            .Append(def.Table.Borders ? "border:1px solid #555}" : "border-bottom:1px solid #ccc}")
            .Append("table.rpt th{background:#f0f2f5}")
            .Append(".sheet{page-break-after:always}.sheet:last-child{page-break-after:auto}")
            .Append(".rpt-header .var,.rpt-footer .var{background:none;border:0;color:inherit;padding:0}")
            .Append("</style></head><body>");

        foreach (var page in Pages(spec, def, data, org))
        {
            html.Append("<div class=\"sheet\">");
            html.Append("<div class=\"rpt-header\">").Append(page.HeaderHtml).Append("</div>");

            html.Append("<table class=\"rpt\"><thead><tr>");
            if (def.Table.ShowIndex) html.Append("<th style=\"width:40px;text-align:center\">STT</th>");
            foreach (var col in columns)
            {
                html.Append("<th style=\"text-align:").Append(Align(col.Align)).Append('"');
                if (col.Width > 0) html.Append(" width=\"").Append(col.Width).Append('"');
                html.Append('>').Append(WebUtility.HtmlEncode(col.Header)).Append("</th>");
            }
            html.Append("</tr></thead><tbody>");

            // Numbering restarts at 1 on each page, so STT counts within a room or slot.
            int index = 1;
            foreach (var row in page.Rows)
            {
                html.Append("<tr>");
                if (def.Table.ShowIndex) html.Append("<td style=\"text-align:center\">").Append(index++).Append("</td>");
                foreach (var col in columns)
                {
                    // A field missing from the row renders as an empty cell.
                    var text = row.TryGetValue(col.Field, out var v) ? v : "";
                    html.Append("<td style=\"text-align:").Append(Align(col.Align)).Append("\">")
                        .Append(WebUtility.HtmlEncode(text)).Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");

            html.Append("<div class=\"rpt-footer\">").Append(page.FooterHtml).Append("</div>");
            html.Append("</div>");
        }

        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Only these three values reach the style attribute. Anything else, including different
    /// casing, becomes left.
    /// </summary>
    static string Align(string a) => a is "center" or "right" or "left" ? a : "left";

    internal static string SlotOf(Dictionary<string, string> r) =>
        r.TryGetValue("SlotName", out var s) ? s : "";

    internal static string RoomOf(Dictionary<string, string> r) =>
        r.TryGetValue("RoomName", out var s) ? s : "";

    static ReportPage RenderPage(
        ReportDefinition def, OrgConfig org, string label,
        IReadOnlyList<Dictionary<string, string>> rows, IReadOnlyDictionary<string, string> vars) =>
        new ReportPage(label, rows, Substitute(def.HeaderHtml, vars, org), Substitute(def.FooterHtml, vars, org));

    internal static string Substitute(string html, IReadOnlyDictionary<string, string> vars, OrgConfig org)
    {
        // A null or empty template yields an empty header or footer.
        if (string.IsNullOrEmpty(html)) return "";
        return Regex.Replace(html, @"\{(\w+)\}", m => {
            var key = m.Groups[1].Value;

            // Checked before the vars lookup, so a var named ORG_LOGO never replaces the image.
            // Without a logo the token vanishes.
            if (key == "ORG_LOGO")
                return !string.IsNullOrEmpty(org.LogoDataUri)
                    ? "<img src=\"" + org.LogoDataUri + "\" style=\"max-height:64px\"/>"
                    : "";

            if (vars.TryGetValue(key, out var v))
                return WebUtility.HtmlEncode(v);
            return m.Value;                         // unknown token: left as typed.
        });
    }
}
