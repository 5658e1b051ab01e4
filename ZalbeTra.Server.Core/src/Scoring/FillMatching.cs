namespace ZalbeTra.Server.Core.Scoring;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Verifies what a student TYPED into a fill-in question against the authored
/// answer: numbers, fractions, ranges, tolerances, units, wildcard text,
/// order-free sets and math written as LaTeX or MathML.
/// </summary>
internal static class FillMatching
{
    /// <summary>
    /// Authored-set matching: the student supplies as many values as the set
    /// holds, order-free; each must match a distinct authored item, and every
    /// item must be used.
    /// </summary>
    internal static bool FillMatches(string answer, FillAnswerOptions o, string typed)
    {
        if (!o.Set)
            return FillValueMatches(answer, o, typed);

        var want = SplitFillSet(answer);
        var got = SplitFillSet(typed);
        // An empty authored set never matches, and a typed set of a different size is rejected
        // before any pairing.
        if (want.Count == 0 || want.Count != got.Count)
            return false;

        // Plain first-fit pairing could use up the only authored item a later typed value fits,
        // for example when ranges overlap. This search backtracks so that the set is accepted
        // whenever any one-to-one pairing exists.
        var taken = new bool[want.Count];
        bool Assign(int k)
        {
            if (k == got.Count)
                return true; // every typed value found its own authored item
            for (var i = 0; i < want.Count; i++)
            {
                if (taken[i] || !FillValueMatches(want[i], o, got[k]))
                    continue;
                taken[i] = true;
                if (Assign(k + 1))
                    return true;
                // Frees the item again, so a different typed value can claim it on another branch.
                taken[i] = false;
            }
            return false;
        }
        return Assign(0);
    }

    /// <summary>Splits an authored set on ';' at bracket depth 0.</summary>
    private static List<string> SplitFillSet(string text)
    {
        var inner = text.Trim();
        if (inner.Length >= 2 && inner[0] == '{' && inner[^1] == '}')
            inner = inner[1..^1];

        var items = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < inner.Length; i++)
        {
            var ch = inner[i];
            // The depth count keeps a range such as "[1; 2]" in one piece. Using "<= 0" lets
            // splitting continue after a stray closing bracket.
            if (ch == '(' || ch == '[') depth++;
            else if (ch == ')' || ch == ']') depth--;
            else if (ch == ';' && depth <= 0)
            {
                items.Add(inner[start..i]);
                start = i + 1;
            }
        }
        items.Add(inner[start..]);
        // Empty items are dropped, so a trailing ";" or ";;" adds no value.
        return items.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>Matches ONE authored value (numbers, ranges, "~" values,
    /// math, text).</summary>
    internal static bool FillValueMatches(
        string answer, FillAnswerOptions o, string typed)
    {
        // "~" (written with the value or set in the options) marks the value
        //  as EQUIVALENT.
        var equiv = o.Equivalent || answer.StartsWith('~');
        answer = StripFillUnit(answer.TrimStart('~'), o.Unit);
        typed  = StripFillUnit(typed, o.Unit);
        // An answer that is empty once the unit is gone never matches.
        if (answer.Length == 0 || typed.Length == 0)
            return false;

        // Without a tolerance, numbers must be equal up to NumberClose's relative slack.
        var tolerance = o.Tol ?? 0;
        // A leading "variable=" prefix ("a=12") on the typed side is dropped
        //  before the number is read.
        var typedNumberText = FillNumberText(typed, true);
        var typedNumber = PlainNumber(typedNumberText);
        var answerNumberText = FillNumberText(answer, false);
        var answerNumber = PlainNumber(answerNumberText);

        // A numeric answer: equal numbers match (simplified answers also
        //  demand the same number form), integers accept digit-grouped
        //  thousands (1 000 000 = 1000000).
        if (answerNumber is { } want)
        {
            if (typedNumber is { } got && NumberClose(want, got, tolerance))
                return !o.Simplified || SameNumberForm(answerNumberText, typedNumberText);
            // Only integer answers of 1000 or more are checked this way. A typed "1.000" or
            // "1,000" reads as the decimal 1.0 above, but here it counts as 1000.
            if (Math.Abs(want) >= 1000 && want == Math.Round(want)
                && ThousandsNumber(typedNumberText) == want)
                return true;
            // With a tolerance, a typed constant formula ("sqrt(2)") is
            //  accepted when its value lies within it.
            return tolerance > 0 && !o.Simplified && typedNumber is null
                && MathExpression.TryConstantValue(typed, out var constant)
                && NumberClose(want, constant, tolerance);
        }

        // Authored ranges decide typed numbers on their own.
        if (typedNumber is not null
            && NumberMatches(answer, null))
            return NumberMatches(answer, typedNumber);

        // With a tolerance or an equivalent value, a typed number matches an
        //  authored constant formula within the tolerance.
        if (tolerance > 0 || equiv)
        {
            // When only "equivalent" is set, the tolerance is 0 here, so the constant must equal
            // the typed number within the relative slack.
            if (typedNumber is { } near && MathExpression.TryConstantValue(answer, out var constant)
                && NumberClose(constant, near, tolerance))
                return true;
        }

        // Symbolic expected forms: "2*sqrt(3)" stays this form.
        if (MathExpression.LooksLikeMath(typed)
            && MathExpression.Matches(equiv ? "~" + answer : answer, typed))
            return true;

        if (TextMatches(answer, typed))
            return true;
        // Authors may keep a decimal comma where the typed number uses a
        //  point ("71,1*" vs "71.1").
        return answer.Contains('*') && typedNumber is not null
            && TextMatches(answer.Replace(',', '.'), typed.Replace(',', '.'));
    }

    /// <summary>
    /// There is a small relative slack on top of the tolerance, so rounding noise still matches
    /// when the tolerance is zero. For want 1000 and tol 0, a difference up to 1e-6 passes.
    /// </summary>
    private static bool NumberClose(double want, double got, double tol) =>
        Math.Abs(want - got) <= tol + 1e-9 * Math.Max(1, Math.Abs(want));

    /// <summary>Removes the authored measurement unit from the END of an
    /// authored value or a typed answer ("9 %" -> "9", "60*sqrt(3) km" ->
    /// "60*sqrt(3)"), so a bare number is accepted.</summary>
    private static string StripFillUnit(string text, string unit)
    {
        if (string.IsNullOrEmpty(unit))
            return text;
        var suffix = FillCompareText(unit);
        // The unit is compared in its FillCompareText form against the raw text, ordinally. Text
        // made only of the unit stays unchanged instead of becoming empty.
        return suffix.Length > 0 && text.Length > suffix.Length
            && text.EndsWith(suffix, StringComparison.Ordinal)
            ? text[..^suffix.Length].TrimEnd()
            : text;
    }

    /// <summary>The number part of a value: a typed answer loses a leading
    /// "x=" prefix, and a trailing "%" or "°" is dropped ("8,04%" is the
    /// number 8,04).</summary>
    private static string FillNumberText(string text, bool typed)
    {
        // The lookahead keeps a bare "x=" as it is. Only a single letter is removed.
        var number = typed ? FillVariablePrefixRegex.Replace(text, "") : text;
        // A lone "%" or "°" is kept as text.
        return number.Length > 1 && number[^1] is '%' or '°'
            ? number[..^1].TrimEnd()
            : number;
    }

    /// <summary>The value, when digit-grouped ("1 000 000", "1.000.000"); group
    /// separators (space, point, comma) are layout, never a decimal mark here.</summary>
    private static double? ThousandsNumber(string text) =>
        ThousandsRegex.IsMatch(text)
            ? double.Parse(Regex.Replace(text, "[., ]", ""),
                CultureInfo.InvariantCulture)
            : null;

    /// <summary>The typed number has the same form as the authored one
    /// (integer, decimal, fraction, mixed number), and a typed fraction is in
    /// lowest terms.</summary>
    private static bool SameNumberForm(string answer, string typed) =>
        FillNumberForm(answer, out _) == FillNumberForm(typed, out var reduced) && reduced;

    /// <summary>Plain text of authored fill-in content: MathML and LaTeX math
    /// become linear syntax, tags are stripped, entities decoded and
    /// whitespace collapsed.</summary>
    internal static string FillPlainText(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // MathML becomes linear syntax before the remaining tags are stripped.
        var text = FillMathMlRegex.Replace(html, m => " " + MathMlToLinear(m.Value) + " ");
        text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>|</li>", " ",
            RegexOptions.IgnoreCase);
        // Tags are removed before entities are decoded, so a decoded "&lt;" survives as a
        // comparison sign.
        text = FillTagRegex.Replace(text, "");
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        // LaTeX spans are padded so they never fuse with a neighbouring token.
        text = FillLatexRegex.Replace(text, m => " " + LatexToLinear(m.Groups["t"].Value) + " ");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>Text in comparable form: standardized, lower case, NFC, angle
    /// brackets as ‹ ›, and no spaces around operators and separators.</summary>
    internal static string FillCompareText(string plain)
    {
        // Angle brackets become ‹ › before Standarlize runs. RemoveHtmlTag would otherwise take a
        // comparison like "x<3" as the start of a tag and drop its tail.
        var word = (plain ?? "").Replace('<', '‹').Replace('>', '›');
        word = Standarlize(word).ToLower().Normalize(System.Text.NormalizationForm.FormC);
        // Spaces around operators vanish: "x + 1" and "x+1" compare equal.
        return Regex.Replace(word, @"\s*([=+\-*/^()\[\]≤≥≠√±:;,%°‹›])\s*", "$1");
    }

    /// <summary>
    /// Wraps a multi-token operand in parentheses: "\frac{1}{2+x}" reads
    /// "1/(2+x)". A lone number or letter, or an already parenthesized group,
    /// stays as it is.
    /// </summary>
    private static string WrapGroup(string s)
    {
        s = (s ?? "").Trim();
        // "12", "3,5" and "x" stay bare; "2+x" becomes "(2+x)".
        return s.Length == 0 || Regex.IsMatch(s, @"^(\p{N}+([.,]\p{N}+)?|\p{L})$")
            || (s.StartsWith("(") && s.EndsWith(")"))
            ? s : "(" + s + ")";
    }

    internal static string LatexToLinear(string tex)
    {
        var s = tex ?? "";
        // Delimiter sizing and layout spacing carry no content.
        s = Regex.Replace(s,
            @"\\(left|right|displaystyle|textstyle|limits|big|Big|bigg|Bigg)(?![A-Za-z])", "");
        s = Regex.Replace(s, @"\\[,;:! ]|\\qquad|\\quad|~", " ");
        // \dfrac/\tfrac render exactly like \frac; "{,}" is a plain comma.
        s = s.Replace("{,}", ",").Replace(@"\dfrac", @"\frac").Replace(@"\tfrac", @"\frac");
        // Text wrappers ("\text{ km}", "\mathrm{m}", "\operatorname{max}") keep
        //  only their inner text.
        s = Regex.Replace(s,
            @"\\(?:text|mathrm|mathbf|mathit|operatorname|textbf|textit)\s*\{([^{}]*)\}",
            "$1");
        // A numeral directly before a fraction is a mixed number: "3\frac{1}{2}"
        //  reads "3 1/2".
        s = Regex.Replace(s, @"(\d)\s*\\frac", @"$1 \frac");
        // Each pass resolves only brace groups that hold no inner braces, so nesting unwinds one
        // level per pass. For example, "\frac{\sqrt{2}}{2}" becomes "\frac{√2}{2}" and then
        // "(√2)/2". Nesting deeper than 20 levels keeps its braces, which the step after the loop
        // drops.
        for (var i = 0; i < 20; i++)
        {
            var before = s;
            // Innermost braces first.
            s = Regex.Replace(s, @"\\frac\s*\{([^{}]*)\}\s*\{([^{}]*)\}", m =>
                WrapGroup(m.Groups[1].Value) + "/" + WrapGroup(m.Groups[2].Value));
            // Brace-less single-character fraction arguments ("\frac 6b").
            s = Regex.Replace(s, @"\\frac\s*([\p{L}\p{N}])\s*([\p{L}\p{N}])", "$1/$2");
            // "\sqrt[3]{x}" reads "x^(1/3)".
            s = Regex.Replace(s, @"\\sqrt\s*\[([^\]]*)\]\s*\{([^{}]*)\}", m =>
                WrapGroup(m.Groups[2].Value) + "^(1/" + m.Groups[1].Value.Trim() + ")");
            s = Regex.Replace(s, @"\\sqrt\s*\{([^{}]*)\}", m => "√" + WrapGroup(m.Groups[1].Value));
            // A superscript \circ is the degree sign.
            s = Regex.Replace(s, @"\^\s*\{\s*\\circ\s*\}|\^\s*\\circ", "°");
            s = Regex.Replace(s, @"\^\s*\{([^{}]*)\}", m => "^" + WrapGroup(m.Groups[1].Value));
            s = Regex.Replace(s, @"_\s*\{([^{}]*)\}", m => "_" + WrapGroup(m.Groups[1].Value));
            if (s == before) // No braced command left: drop leftover braces.
                break;
        }
        s = s.Replace("{", "").Replace("}", "");
        s = Regex.Replace(s, @"\\(cdot|times)(?![A-Za-z])", "*");
        // Comparison and other named symbols become their glyphs.
        s = Regex.Replace(s, @"\\(le|leq)(?![A-Za-z])", "≤");
        s = Regex.Replace(s, @"\\(ge|geq)(?![A-Za-z])", "≥");
        s = Regex.Replace(s, @"\\(ne|neq)(?![A-Za-z])", "≠");
        s = Regex.Replace(s, @"\\pm(?![A-Za-z])", "±");
        s = Regex.Replace(s, @"\\pi(?![A-Za-z])", "π");
        s = Regex.Replace(s, @"\\(circ|degree)(?![A-Za-z])", "°");
        s = s.Replace(@"\%", "%");
        // Named functions (\cos, \ln) keep their name but drop their backslash.
        s = Regex.Replace(s, @"\\([A-Za-z]+)", "$1 ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>
    /// MathML as the same linear syntax the typed answer uses: fractions as
    /// "1/2", subscripts as "_2", superscripts as "^2".
    /// </summary>
    internal static string MathMlToLinear(string mathml)
    {
        try
        {
            // Elements are matched by local name, so a MathML namespace makes no difference.
            var root = XElement.Parse(mathml);
            var linear = MathMlNode(root);
            return Regex.Replace(linear, @"\s+", " ").Trim();
        }
        catch (System.Xml.XmlException)
        {
            return FillTagRegex.Replace(mathml, ""); // last resort: raw tag strip
        }
    }

    private static string MathMlNode(XElement e)
    {
        var kids = e.Elements().ToList();
        string Kid(int i) => MathMlNode(kids[i]);
        switch (e.Name.LocalName)
        {
            case "mi":
            case "mn":
            case "ms":
                return e.Value.Trim();
            case "mtext":
                // Text is kept untrimmed, so spacing inside words survives.
                return e.Value.Replace('\u00A0', ' ');
            case "mo":
                var op = e.Value.Trim();
                return op switch
                {
                    "−" => "-",        // Minus sign
                    "·" or "×" or "∗" or "⋅" => "*",
                    // Invisible operators print nothing; function application
                    // keeps a space between the name and its argument.
                    "\u2061" => " ",
                    "\u2062" or "\u2063" or "\u2064" => "",
                    _ => op,
                };
            case "mfrac":
                return kids.Count == 2 ? WrapGroup(Kid(0)) + "/" + WrapGroup(Kid(1)) : MathMlJoin(kids);
            case "msqrt":
                return "√" + WrapGroup(MathMlJoin(kids));
            case "mroot":
                return kids.Count == 2
                    ? (Kid(1).Trim() is "" or "2"
                        ? "√" + WrapGroup(Kid(0))
                        : WrapGroup(Kid(0)) + "^(1/" + Kid(1).Trim() + ")")
                    : MathMlJoin(kids);
            case "msup":
                return kids.Count == 2
                    ? WrapGroup(Kid(0)) + (Kid(1).Trim() == "∘" ? "°" : "^" + WrapGroup(Kid(1)))
                    : MathMlJoin(kids);
            case "msub":
                return kids.Count == 2
                    ? Kid(0) + "_" + WrapGroup(Kid(1))
                    : MathMlJoin(kids);
            case "msubsup":
                return kids.Count == 3
                    ? Kid(0) + "_" + WrapGroup(Kid(1)) + "^" + WrapGroup(Kid(2))
                    : MathMlJoin(kids);
            case "mfenced":
                // Fences default to parentheses and a comma separator.
                var open = (string?)e.Attribute("open") ?? "(";
                var close = (string?)e.Attribute("close") ?? ")";
                var separators = (string?)e.Attribute("separators") ?? ",";
                // Only the first separator character is used between all children. An empty
                // attribute joins them with nothing.
                return open + string.Join(
                    separators.Length > 0 ? separators[..1] : "",
                    kids.Select(MathMlNode)) + close;
            // Only the first child of <semantics> is the presented math.
            case "semantics":
                return kids.Count > 0 ? MathMlNode(kids[0]) : "";
            // Annotations repeat the source and contribute nothing.
            case "annotation":
            case "annotation-xml":
                return "";
            case "mspace":
                return " ";
            default:
                // A leaf element of an unknown kind keeps its text; other elements join their
                // children.
                return kids.Count > 0 ? MathMlJoin(kids) : e.Value;
        }
    }

    private static string MathMlJoin(List<XElement> kids)
    {
        // A numeral followed by a fraction is a mixed number: keep one space
        // between them, as in "2 4/5".
        var sb = new System.Text.StringBuilder();
        foreach (var child in kids)
        {
            var node = MathMlNode(child);
            // The space is added only between a digit and a fraction that starts with a digit.
            // Joined, <mn>2</mn> and 4/5 would give "24/5" (4.8) instead of the mixed number "2
            // 4/5" (2.8).
            if (sb.Length > 0 && node.Length > 0 && char.IsDigit(sb[^1])
                && char.IsDigit(node[0]) && StartsWithFraction(child))
                sb.Append(' ');
            sb.Append(node);
        }
        return sb.ToString();
    }

    private static bool StartsWithFraction(XElement e)
    {
        while (true)
        {
            if (e.Name.LocalName == "mfrac")
                return true;
            // Only layout wrappers are descended, each through its first child.
            if (e.Name.LocalName is not ("mrow" or "mstyle" or "semantics"))
                return false;
            var first = e.Elements().FirstOrDefault();
            if (first is null)
                return false;
            e = first;
        }
    }

    /// <summary>Authored answer vs typed text: literal whole-text comparison
    /// after NFC normalization, where "*" is a wildcard.</summary>
    internal static bool TextMatches(string answer, string typed)
    {
        if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(answer))
            return false;
        answer = answer.Normalize(System.Text.NormalizationForm.FormC);
        typed = typed.Normalize(System.Text.NormalizationForm.FormC);
        // Without a wildcard, the match is exact, case-sensitive and ordinal.
        if (answer.IndexOf('*') < 0)
            return answer == typed;

        // Wildcards also span line breaks.
        var pattern = "^" + string.Join(
            ".*", answer.Split('*').Select(Regex.Escape)) + "$";
        return Regex.IsMatch(typed, pattern, RegexOptions.Singleline);
    }

    /// <summary>A leading single-letter "x=" prefix of a typed answer.</summary>
    private static readonly System.Text.RegularExpressions.Regex FillVariablePrefixRegex =
        new(@"^\p{L}=(?=.)");

    /// <summary>
    /// The backreference makes every group use the same separator. "1 000 000" matches; "1.000,000"
    /// does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThousandsRegex =
        new(@"^[+-]?\d{1,3}(?<sep>[., ])\d{3}(?:\k<sep>\d{3})*$");

    /// <summary>MathML anywhere in fill-in authored text.</summary>
    private static readonly System.Text.RegularExpressions.Regex FillMathMlRegex =
        new(@"<math\b[\s\S]*?</math>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>LaTeX math delimiters in authored text ("$$...$$", "$@...@$",
    /// "@[...]@", "\(...\)", "\[...\]").</summary>
    private static readonly System.Text.RegularExpressions.Regex FillLatexRegex =
        new(@"\$\$(?<t>[\s\S]+?)\$\$|\$@(?<t>[\s\S]+?)@\$|@\[(?<t>[\s\S]+?)\]@|\\\((?<t>[\s\S]+?)\\\)|\\\[(?<t>[\s\S]+?)\\\]");

    /// <summary>Plain tags WITHOUT math: "<" is a comparison sign in math.</summary>
    private static readonly System.Text.RegularExpressions.Regex FillTagRegex =
        new(@"<[^<>]*>");
    /// <summary>
    /// Group 1 is the sign, 2 the whole part of a mixed number (taken only when digits and "/"
    /// follow), 3 the numerator or decimal, 4 the denominator.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PlainNumberRegex =
        new(@"^([+-]?)(?:(\d+)\s+(?=\d+\s*/))?(\d+(?:[.,]\d+)?)(?:\s*/\s*(\d+(?:[.,]\d+)?))?$");

    /// <summary>The number, when the text is exactly ONE plain number: decimal
    /// ("12,5", "-0.8"), a simple fraction ("3/4"), or a mixed number
    /// ("2 1/2"); null for anything else.</summary>
    internal static double? PlainNumber(string text)
    {
        static double Read(string x) => double.Parse(x.Replace(',', '.'),
            System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The Unicode minus sign (U+2212) reads as "-".
        var t = PlainNumberRegex.Match(text.Trim().Replace('−', '-'));
        if (!t.Success)
            return null;
        var value = Read(t.Groups[3].Value);
        if (t.Groups[4].Success)
        {
            var denominator = Read(t.Groups[4].Value);
            // A zero denominator gives no number rather than infinity.
            if (denominator == 0)
                return null;
            value /= denominator;
        }
        if (t.Groups[2].Success)
            value += Read(t.Groups[2].Value);
        // The sign applies to the whole value: "-2 1/2" is -(1/2 + 2) = -2.5.
        return t.Groups[1].Value == "-" ? -value : value;
    }

    /// <summary>One authored value vs the typed number: an exact authored number
    /// demands that exact value; a range "[a; b]" / "(a; b)" (open at "(" or ")")
    /// accepts any number within it. A missing typed number only asks whether
    /// the authored value is such a number or range.</summary>
    private static bool NumberMatches(string answer, double? typed)
    {
        // With no typed number, this only reports whether the authored text is a plain number or a
        // well-formed range.
        if (PlainNumber(answer) is { } want)
            return typed is null || Math.Abs(want - typed.Value) <= 1e-9 * Math.Max(1, Math.Abs(want));

        if (answer.Length < 2 || (answer[0] != '[' && answer[0] != '(') ||
            (answer[^1] != ']' && answer[^1] != ')'))
            return false;
        // Exactly two bounds are required, and they may be written in either order.
        var bounds = answer[1..^1].Split(';');
        if (bounds.Length != 2 || PlainNumber(bounds[0]) is not { } lo || PlainNumber(bounds[1]) is not { } hi)
            return false;
        if (typed is null)
            return true;
        var min = Math.Min(lo, hi);
        var max = Math.Max(lo, hi);
        var value = typed.Value;
        // Interior values always match. A bound itself matches only on the bracket side: "(1; 5]"
        // accepts 5 but not 1.
        return (value > min && value < max)
            || (answer[0] == '[' && value == min)
            || (answer[^1] == ']' && value == max);
    }

    /// <summary>The checker's own normalization: strip markup, collapse
    /// whitespace, unify quotes, trim trailing sentence punctuation.</summary>
    internal static string Standarlize(string st)
    {
        const string separs = ".,! ;~?/";
        const string glue = "";
        if (string.IsNullOrWhiteSpace(st)) return "";
        var t = RemoveHtmlTag(st);
        t = t.Replace("&nbsp;", " ");
        t = t.Replace("’", "'");
        t = t.Replace("‘", "'");
        t = t.Replace("”", "\"");
        t = t.Replace("“", "\"");
        while (t.IndexOf("  ") >= 0) t = t.Replace("  ", " ");
        while (t.IndexOf(", ") >= 0) t = t.Replace(", ", ",");
        while (t.IndexOf(" ,") >= 0) t = t.Replace(" ,", ",");
        while (t.IndexOf(". ") >= 0) t = t.Replace(". ", ".");
        while (t.IndexOf(" .") >= 0) t = t.Replace(" .", ".");
        t = t.Trim();
        foreach (var c in glue.Split(','))
        {
            if (c.Length == 0) continue;
            var pair = c.Split('=');
            if (pair.Length == 2) t = t.Replace(pair[0], pair[1]);
        }
        // Trailing sentence punctuation, "/" and "~" are dropped: "Paris." reads "Paris".
        t = t.TrimEnd(separs.ToCharArray());
        t = t.Trim();
        if (t.Length > 0 && t[^1] == '.') t = t[..^1];
        return t;
    }

    internal static string RemoveHtmlTag(string htmlContent)
    {
        if (htmlContent == null) return "";
        int t;
        // Everything from "<" to the next ">" is removed. With no later ">", the rest of the text
        // from "<" on is lost.
        while ((t = htmlContent.IndexOf("<")) >= 0)
        {
            var p = htmlContent.IndexOf(">", t);
            htmlContent = (t > 0 ? htmlContent.Substring(0, t) : "")
                + (p > 0 && p < htmlContent.Length - 1 ? htmlContent.Substring(p + 1) : "");
        }
        // Tabs and line breaks are removed without a space, so words on separate lines join.
        htmlContent = htmlContent.Replace("\t", "");
        htmlContent = htmlContent.Replace("\n", "");
        htmlContent = htmlContent.Replace("\r", "");
        htmlContent = htmlContent.Replace("&nbsp;", " ");
        return htmlContent.Trim();
    }

    /// <summary>The form of a plain number: -1 none, 0 integer, 1 decimal,
    /// 2 fraction, 3 mixed number. <paramref name="reduced"/> tells whether a
    /// fraction is in lowest terms (and proper within a mixed number).</summary>
    internal static int FillNumberForm(string text, out bool reduced)
    {
        // Integers and decimals count as reduced.
        reduced = true;
        var match = PlainNumberRegex.Match(text.Trim().Replace('−', '-'));
        if (!match.Success)
            return -1;
        if (!match.Groups[4].Success)
            return match.Groups[3].Value.IndexOfAny(['.', ',']) >= 0 ? 1 : 0;

        // Only integer fractions can be reduced. The denominator must exceed 1 ("4/1" fails), the
        // gcd must be 1 ("2/4" fails), and a mixed number needs a proper fraction ("2 5/4" fails).
        reduced = long.TryParse(match.Groups[3].Value, out var numerator)
            && long.TryParse(match.Groups[4].Value, out var denominator)
            && denominator > 1
            && GreatestCommonDivisor(numerator, denominator) == 1
            && (!match.Groups[2].Success || numerator < denominator);
        return match.Groups[2].Success ? 3 : 2;
    }

    internal static long GreatestCommonDivisor(long a, long b)
    {
        while (b != 0)
        {
            var previous = b;
            b = a % b;
            a = previous;
        }
        // gcd(0, 5) = 5, so "0/5" counts as not reduced.
        return Math.Abs(a);
    }

}
