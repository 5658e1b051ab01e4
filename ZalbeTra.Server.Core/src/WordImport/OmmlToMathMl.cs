/*
 * Converts Office Math XML to presentation MathML strings by recursive descent. Convert hands the
 * children to Row. Row splits runs into one token element per letter, number or operator, and
 * passes every other element to Node. Node maps each OMML construct onto its MathML counterpart
 * (fraction, scripts, radical, delimiter, n-ary, function, accent, bar, group character, limits,
 * matrix, equation array, boxes) and recurses through Arg and Row for its parts. Elements outside
 * the math namespace and property elements produce nothing, and all text is HTML-encoded.
 */
using System.Net;
using System.Xml.Linq;

namespace ZalbeTra.Server.Core.WordImport;

/// <summary>Office Math (OMML) → presentation MathML, for the equations of an imported Word test.</summary>
internal static class OmmlToMathMl
{
    /// <summary>
    /// Every lookup is qualified with this namespace, so Node skips elements from other namespaces.
    /// </summary>
    private static readonly XNamespace Mn = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    /// <summary>The MathML content (without the &lt;math&gt; element) of an m:oMath element.</summary>
    public static string Convert(XElement oMath) => Row(oMath.Elements());

    private static XElement? C(XElement e, string name) => e.Element(Mn + name);
    private static string? Val(XElement? e) => e?.Attribute(Mn + "val")?.Value;
    private static string? Prop(XElement e, string pr, string name) => Val(C(e, pr)?.Element(Mn + name));
    /// <summary>
    /// A missing argument becomes an empty &lt;mrow/&gt;, so layout elements such as &lt;msup&gt;
    /// still get the two children MathML expects.
    /// </summary>
    private static string Arg(XElement e, string name) => C(e, name) is { } a ? Row(a.Elements()) : "<mrow/>";
    /// <summary>
    /// An empty string yields no &lt;mo&gt;, which lets an empty begChr or endChr drop that
    /// delimiter.
    /// </summary>
    private static string Mo(string s) => s.Length == 0 ? "" : $"<mo>{WebUtility.HtmlEncode(s)}</mo>";

    private static string Row(IEnumerable<XElement> items)
    {
        // A run gives one token per letter/number/operator, so "mv" alone is two parts of an <mrow>.
        var parts = items.SelectMany(e => e.Name == Mn + "r" ? Run(e) : [Node(e)]).Where(s => s.Length > 0).ToList();
        // A single part is returned unwrapped; no parts give an empty <mrow></mrow>.
        return parts.Count == 1 ? parts[0] : "<mrow>" + string.Concat(parts) + "</mrow>";
    }

    private static string Node(XElement e)
    {
        if (e.Name.Namespace != Mn) return "";
        switch (e.Name.LocalName)
        {
            case "r": return string.Concat(Run(e));
            case "f":
                // Type "lin" gives an inline a/b, "noBar" a fraction with zero line thickness, and
                // any other or missing type a normal fraction with a bar.
                return Prop(e, "fPr", "type") == "lin"
                    ? $"<mrow>{Arg(e, "num")}<mo>/</mo>{Arg(e, "den")}</mrow>"
                    : $"<mfrac{(Prop(e, "fPr", "type") == "noBar" ? " linethickness=\"0\"" : "")}>{Arg(e, "num")}{Arg(e, "den")}</mfrac>";
            case "sSup": return $"<msup>{Arg(e, "e")}{Arg(e, "sup")}</msup>";
            case "sSub": return $"<msub>{Arg(e, "e")}{Arg(e, "sub")}</msub>";
            case "sSubSup": return $"<msubsup>{Arg(e, "e")}{Arg(e, "sub")}{Arg(e, "sup")}</msubsup>";
            case "sPre": return $"<mmultiscripts>{Arg(e, "e")}<mprescripts/>{Arg(e, "sub")}{Arg(e, "sup")}</mmultiscripts>";
            case "rad":
            {
                var deg = C(e, "deg");
                // The degree is hidden when degHide is 1, on or true, or when m:deg is missing or
                // has no children; the result is then <msqrt> instead of <mroot>.
                bool hide = Prop(e, "radPr", "degHide") is "1" or "on" or "true" || deg == null || !deg.Elements().Any();
                return hide ? $"<msqrt>{Arg(e, "e")}</msqrt>" : $"<mroot>{Arg(e, "e")}{Arg(e, "deg")}</mroot>";
            }
            case "d":
            {
                var pr = C(e, "dPr");
                string beg = Val(pr?.Element(Mn + "begChr")) ?? "(", end = Val(pr?.Element(Mn + "endChr")) ?? ")";
                string sep = Val(pr?.Element(Mn + "sepChr")) ?? "|";
                // When the separator is "|" (also the default) and there are two or more m:e, the
                // arguments are joined by a comma, giving (a,b) rather than a|b. A given sepChr
                // such as ";" is used as it is.
                var inner = string.Join(Mo(sep == "|" && e.Elements(Mn + "e").Count() > 1 ? "," : sep),
                    e.Elements(Mn + "e").Select(x => Row(x.Elements())));
                return $"<mrow>{Mo(beg)}{inner}{Mo(end)}</mrow>";
            }
            case "nary":
            {
                var op = Mo(Prop(e, "naryPr", "chr") ?? "∫");
                bool subHide = Prop(e, "naryPr", "subHide") is "1" or "on", supHide = Prop(e, "naryPr", "supHide") is "1" or "on";
                // limLoc undOvr places the limits above and below the operator; any other value
                // attaches them as sub- and superscripts.
                bool under = Prop(e, "naryPr", "limLoc") == "undOvr";
                string sub = Arg(e, "sub"), sup = Arg(e, "sup"), body = Arg(e, "e");
                string head = (subHide, supHide) switch
                {
                    (true, true) => op,
                    (false, true) => under ? $"<munder>{op}{sub}</munder>" : $"<msub>{op}{sub}</msub>",
                    (true, false) => under ? $"<mover>{op}{sup}</mover>" : $"<msup>{op}{sup}</msup>",
                    _ => under ? $"<munderover>{op}{sub}{sup}</munderover>" : $"<msubsup>{op}{sub}{sup}</msubsup>"
                };
                return $"<mrow>{head}{body}</mrow>";
            }
            // U+2061 is the invisible function-application operator, placed between the function
            // name and its argument.
            case "func": return $"<mrow>{Arg(e, "fName")}<mo>&#x2061;</mo>{Arg(e, "e")}</mrow>";
            // Without m:chr the accent is U+0302, the combining circumflex.
            case "acc": return $"<mover accent=\"true\">{Arg(e, "e")}{Mo(Prop(e, "accPr", "chr") ?? "\u0302")}</mover>";
            case "bar":
                return Prop(e, "barPr", "pos") == "top"
                    ? $"<mover>{Arg(e, "e")}<mo>&#x203E;</mo></mover>"
                    : $"<munder>{Arg(e, "e")}<mo>_</mo></munder>";
            case "groupChr":
            {
                var chr = Mo(Prop(e, "groupChrPr", "chr") ?? "⏟");
                return Prop(e, "groupChrPr", "pos") == "top" ? $"<mover>{Arg(e, "e")}{chr}</mover>" : $"<munder>{Arg(e, "e")}{chr}</munder>";
            }
            case "limLow": return $"<munder>{Arg(e, "e")}{Arg(e, "lim")}</munder>";
            case "limUpp": return $"<mover>{Arg(e, "e")}{Arg(e, "lim")}</mover>";
            case "m":
                return "<mtable>" + string.Concat(e.Elements(Mn + "mr").Select(r =>
                    "<mtr>" + string.Concat(r.Elements(Mn + "e").Select(c => "<mtd>" + Row(c.Elements()) + "</mtd>")) + "</mtr>")) + "</mtable>";
            case "eqArr":
                return "<mtable>" + string.Concat(e.Elements(Mn + "e").Select(c => "<mtr><mtd>" + Row(c.Elements()) + "</mtd></mtr>")) + "</mtable>";
            case "borderBox": return $"<menclose notation=\"box\">{Arg(e, "e")}</menclose>";
            // Both emit only their m:e content, with no wrapper.
            case "box": case "phant": return Arg(e, "e");
            case "oMath": case "e": case "num": case "den": case "sub": case "sup": case "deg": case "lim": case "fName":
                return Row(e.Elements());
            default:
                // Property elements (names ending in Pr) produce nothing; any other element
                // becomes a row of its children.
                return e.Name.LocalName.EndsWith("Pr") ? "" : Row(e.Elements());
        }
    }

    private static List<string> Run(XElement r)
    {
        var text = string.Concat(r.Elements(Mn + "t").Select(t => t.Value));
        // A run is plain when rPr has m:nor or the style "p". Plain letters group into one upright
        // <mi>, so "sin" stays one token; otherwise each letter is its own <mi>.
        bool plain = r.Element(Mn + "rPr")?.Element(Mn + "nor") != null || Val(r.Element(Mn + "rPr")?.Element(Mn + "sty")) == "p";
        var tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // Whitespace produces no token.
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (char.IsDigit(c))
            {
                int s = i;
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] is '.' or ',') && i + 1 < text.Length && char.IsDigit(text[i + 1]))) i++;
                tokens.Add("<mn>" + WebUtility.HtmlEncode(text[s..i]) + "</mn>");
            }
            else if (char.IsLetter(c))
            {
                if (plain)
                {
                    int s = i;
                    while (i < text.Length && char.IsLetter(text[i])) i++;
                    tokens.Add("<mi mathvariant=\"normal\">" + WebUtility.HtmlEncode(text[s..i]) + "</mi>");
                }
                else { tokens.Add("<mi>" + WebUtility.HtmlEncode(c.ToString()) + "</mi>"); i++; }
            }
            else { tokens.Add(Mo(c.ToString())); i++; }
        }
        return tokens;
    }
}
