/*
 * Decides whether free-text answers are math expressions and grades a typed answer against a
 * stored one. Text first passes a character and letter-run screen (LooksLikeMath). It is then
 * lowercased and split into tokens, and a recursive-descent Parser builds a tree of Node
 * subclasses. Without a leading '~' on the stored answer, both trees become canonical strings that
 * fold numeric constants and sort terms and factors, and the strings must match exactly. With '~',
 * both trees are evaluated in complex arithmetic at seeded random variable values and must agree
 * numerically. TryConstantValue uses the same parser and evaluator to get the real value of an
 * expression with no variables.
 */
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace ZalbeTra.Server.Core.Scoring;

public static class MathExpression
{
    /// <summary>
    /// A leading '~' on a stored answer switches Matches from exact canonical comparison to numeric
    /// equivalence; the mark is removed before the answer is parsed.
    /// </summary>
    public const char EquivalentMark = '~';

    /// <summary>
    /// Parse-tree nodes, built by the Parser, Negate and Equivalent and read by Canonical,
    /// CollectVars and Eval.
    /// </summary>
    private abstract class Node
    {
    }

    private sealed class Num : Node
    {
        public double V;
    }

    private sealed class Var : Node
    {
        public string Name = "";
    }

    /// <summary>
    /// Subtraction is stored as a term wrapped by Negate, so a Sum only ever adds its terms.
    /// </summary>
    private sealed class Sum : Node
    {
        public List<Node> Terms = new();
    }

    /// <summary>
    /// Division is stored as a factor raised to -1, so a Prod only ever multiplies its factors.
    /// </summary>
    private sealed class Prod : Node
    {
        public List<Node> Factors = new();
    }

    private sealed class Pow : Node
    {
        public Node B = null!;

        public Node E = null!;
    }

    private sealed class Func : Node
    {
        /// <summary>
        /// Holds the normalized name: the parser turns tg into tan, cotg into cot and √ into sqrt.
        /// </summary>
        public string Name = "";

        public Node Arg = null!;
    }

    /// <summary>
    /// An equation; Equation reads at most one '=' per expression.
    /// </summary>
    private sealed class Eq : Node
    {
        public Node L = null!;

        public Node R = null!;
    }

    /// <summary>
    /// Both LooksLikeMath and Tokenize take the first entry that matches, so "cotg" is listed
    /// before its prefix "cot"; in LooksLikeMath this lets "cotgx" pass as cotg followed by x.
    /// </summary>
    private static readonly string[] Functions =
        {
            "arcsin", "arccos", "arctan", "sqrt", "cotg", "sin", "cos", "tan", "cot",
            "abs", "exp", "log", "ln", "tg",
        };

    /// <summary>
    /// Every character must come from this set; ',' is allowed because Tokenize reads it as a
    /// decimal separator, as in "1,5".
    /// </summary>
    private static readonly Regex MathChars = new(@"^[0-9a-zA-Z.,+\-*/^()=√π\s~]+$");

    /// <summary>
    /// Requires at least one operator, bracket, π or a digit next to a letter such as "2x", so a
    /// bare number like "12" or a single letter is not treated as math.
    /// </summary>
    private static readonly Regex MathSignal =
        new(@"[+\-*/^=√()π]|\d[a-zA-Z]|[a-zA-Z]\d");

    private static readonly Regex LetterRun = new(@"[a-zA-Z]{3,}");

    /// <summary>
    /// Eval reads the variable names i and e as constants, and Equivalent leaves them out of the
    /// random sampling.
    /// </summary>
    private const string ImaginaryUnit = "i";

    private const string EulerConstant = "e";

    /// <summary>
    /// Only screens characters and the shape of letter runs without parsing, so text that passes
    /// can still fail in Parse.
    /// </summary>
    public static bool LooksLikeMath(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !MathChars.IsMatch(text) || !MathSignal.IsMatch(text))
        {
            return false;
        }

        // Each run of 3+ letters must be made of function names back to back, optionally ending in
        // one variable letter, e.g. "sincos" and "sinx" pass and "abc" fails. This keeps plain
        // words from being graded as math.
        foreach (Match run in LetterRun.Matches(text))
        {
            var s = run.Value.ToLowerInvariant();
            var i = 0;
            while (i < s.Length)
            {
                // Looks for a function name starting at position i, taking the first entry in
                // Functions order.
                var fn = Functions.FirstOrDefault(x =>
                    string.CompareOrdinal(s, i, x, 0, x.Length) == 0);
                if (fn == null)
                {
                    if (i == s.Length - 1)
                    {
                        break;
                    }

                    return false;
                }

                i += fn.Length;
            }
        }

        return true;
    }

    /// <summary>
    /// Strips leading whitespace and all leading '~' marks, then requires both the screen and a
    /// full parse to succeed.
    /// </summary>
    public static bool IsGradable(string text)
    {
        var body = (text ?? "").TrimStart().TrimStart('~');
        return LooksLikeMath(body) && Parse(body) != null;
    }

    /// <summary>
    /// answer is the stored key and typed is the submitted text; only answer may carry the '~'
    /// mark. A '~' in typed passes the character screen but makes Tokenize return null, so the
    /// result is false.
    /// </summary>
    public static bool Matches(string answer, string typed)
    {
        if (string.IsNullOrWhiteSpace(answer) || string.IsNullOrWhiteSpace(typed))
        {
            return false;
        }

        // Only one '~' is removed here; the rest of the answer must then pass the same screen and
        // parse as typed.
        var equivalent = answer.TrimStart()[0] == EquivalentMark;
        if (equivalent)
        {
            answer = answer.TrimStart().Substring(1);
        }

        if (!LooksLikeMath(answer) || !LooksLikeMath(typed))
        {
            return false;
        }

        var x = Parse(answer);
        var y = Parse(typed);
        if (x == null || y == null)
        {
            return false;
        }

        // Canonical strings fold numbers and order terms but do not merge like terms, so "2x+3x"
        // and "5x" differ in exact mode, while Equivalent accepts them.
        return equivalent ? Equivalent(x, y) : Canonical(x) == Canonical(y);
    }

    /// <summary>Giá trị số (thuần thực) của một biểu thức hằng.</summary>
    public static bool TryConstantValue(string text, out double value)
    {
        value = 0;
        var body = (text ?? "").TrimStart().TrimStart(EquivalentMark);
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // The text does not go through LooksLikeMath here, so a bare number such as "12" parses
        // and yields 12.
        var node = Parse(body);
        if (node == null || node is Eq)
        {
            return false;
        }

        var vars = new SortedSet<string>(StringComparer.Ordinal);
        CollectVars(node, vars);
        // Only e is removed, so a remaining i or any other letter counts as a variable and the
        // text is rejected.
        vars.Remove(EulerConstant);
        if (vars.Count > 0)
        {
            return false;
        }

        var c = Eval(node, new Dictionary<string, Complex>());
        // A value with a non-zero imaginary part fails; for example, "sqrt(-1)" evaluates to i, so
        // the method returns false.
        if (!Finite(c) || Math.Abs(c.Imaginary) > 1e-12)
        {
            return false;
        }

        value = c.Real;
        return true;
    }

    /// <summary>
    /// Negates a numeric literal in place, so "-3" stays a Num and folds in Canonical; any other
    /// node is multiplied by -1.
    /// </summary>
    private static Node Negate(Node n)
    {
        return n is Num num
            ? new Num { V = -num.V }
            : new Prod { Factors = { new Num { V = -1 }, n } };
    }

    /// <summary>
    /// Expects the lowercased text from Parse and returns null on any character it cannot place,
    /// such as '~' or a lone ','.
    /// </summary>
    private static List<string>? Tokenize(string s)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Reads digits plus at most one ',' or '.' followed by digits, so "1,5" becomes a
            // single token.
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                var j = i;
                while (j < s.Length && char.IsDigit(s[j]))
                {
                    j++;
                }

                if (j + 1 < s.Length && (s[j] == ',' || s[j] == '.') && char.IsDigit(s[j + 1]))
                {
                    j++;
                    while (j < s.Length && char.IsDigit(s[j]))
                    {
                        j++;
                    }
                }

                tokens.Add(s.Substring(i, j - i));
                i = j;
                continue;
            }

            // "pi" becomes π only when no letter follows it, so "pix" is read as three one-letter
            // variables.
            if ((c == 'p' || c == 'P') && i + 1 < s.Length && (s[i + 1] == 'i' || s[i + 1] == 'I')
                && (i + 2 >= s.Length || !char.IsLetter(s[i + 2])))
            {
                tokens.Add("π");
                i += 2;
                continue;
            }

            // π is excluded because char.IsLetter counts it as a letter; the symbol branch below
            // handles it.
            if (char.IsLetter(c) && c != 'π')
            {
                // A function name matches when it ends the text, is followed by a non-letter or by
                // another function name, or is at most three letters long. So "sinx" gives sin and
                // x, while a longer name followed by a plain letter is not taken.
                var fn = Functions.FirstOrDefault(x =>
                    string.CompareOrdinal(s, i, x, 0, x.Length) == 0 && (i + x.Length >= s.Length ||
                        !char.IsLetter(s[i + x.Length]) ||
                        Functions.Any(y => string.CompareOrdinal(s, i + x.Length, y, 0, y.Length) == 0) ||
                        x.Length <= 3));
                if (fn != null)
                {
                    tokens.Add(fn);
                    i += fn.Length;
                    continue;
                }

                // Any other letter is a one-letter variable, so "xy" becomes x and y, which the
                // parser multiplies implicitly.
                tokens.Add(c.ToString());
                i++;
                continue;
            }

            if ("+-*/^()=√π".IndexOf(c) >= 0)
            {
                tokens.Add(c.ToString());
                i++;
                continue;
            }

            return null;
        }

        return tokens;
    }

    /// <summary>
    /// Recursive-descent parser from lowest to highest precedence: Equation, Expr (+, -), Term (*,
    /// / and implicit multiplication), Unary (signs), Power (^), Primary. Each method returns null
    /// on a syntax error, and the null propagates up to Parse.
    /// </summary>
    private sealed class Parser
    {
        private readonly List<string> _t;

        /// <summary>
        /// Index of the next unread token; Peek returns null once it runs past the end.
        /// </summary>
        private int _i;

        public Parser(List<string> tokens)
        {
            _t = tokens;
        }

        private string? Peek => _i < _t.Count ? _t[_i] : null;

        private string Next() => _t[_i++];

        public bool Done => _i >= _t.Count;

        public Node? Equation()
        {
            var left = Expr();
            if (left == null)
            {
                return null;
            }

            // Consumes at most one '='; a second one is left unread and fails the Done check in
            // Parse.
            if (Peek == "=")
            {
                Next();
                var right = Expr();
                return right == null ? null : new Eq { L = left, R = right };
            }

            return left;
        }

        private Node? Expr()
        {
            var first = Term();
            if (first == null)
            {
                return null;
            }

            var sum = new Sum { Terms = { first } };
            while (Peek == "+" || Peek == "-")
            {
                var neg = Next() == "-";
                var t = Term();
                if (t == null)
                {
                    return null;
                }

                sum.Terms.Add(neg ? Negate(t) : t);
            }

            return sum.Terms.Count == 1 ? first : sum;
        }

        private Node? Term()
        {
            var first = Unary();
            if (first == null)
            {
                return null;
            }

            var prod = new Prod { Factors = { first } };
            while (true)
            {
                if (Peek == "*" || Peek == "/")
                {
                    var div = Next() == "/";
                    var f = Unary();
                    if (f == null)
                    {
                        return null;
                    }

                    prod.Factors.Add(div ? new Pow { B = f, E = new Num { V = -1 } } : f);
                    continue;
                }

                // Implicit multiplication: a token that can start a Primary continues the product,
                // so "2x" and "2sin x" are products. It calls Power, not Unary, so a following '-'
                // or '+' ends the term, and Expr reads it as subtraction or addition.
                if (Peek != null && StartsPrimary(Peek))
                {
                    var f = Power();
                    if (f == null)
                    {
                        return null;
                    }

                    prod.Factors.Add(f);
                    continue;
                }

                break;
            }

            return prod.Factors.Count == 1 ? first : prod;
        }

        /// <summary>
        /// A leading sign binds more loosely than '^', so "-x^2" is -(x^2).
        /// </summary>
        private Node? Unary()
        {
            if (Peek == "-")
            {
                Next();
                var u = Unary();
                return u == null ? null : Negate(u);
            }

            if (Peek == "+")
            {
                Next();
                return Unary();
            }

            return Power();
        }

        private Node? Power()
        {
            var b = Primary();
            if (b == null)
            {
                return null;
            }

            if (Peek == "^")
            {
                Next();
                // Reads the exponent with Unary, which recurses back into Power, so "2^-1" is
                // accepted and "2^3^2" groups as 2^(3^2).
                var e = Unary();
                return e == null ? null : new Pow { B = b, E = e };
            }

            return b;
        }

        private Node? Primary()
        {
            var t = Peek;
            if (t == null)
            {
                return null;
            }

            if (t == "(")
            {
                Next();
                var n = Expr();
                if (n == null || Peek != ")")
                {
                    return null;
                }

                Next();
                return n;
            }

            if (t == "√")
            {
                Next();
                // √ applies to a Power, so "√2x" is sqrt(2) times x and "√x^2" is sqrt(x^2).
                var a = Power();
                return a == null ? null : new Func { Name = "sqrt", Arg = a };
            }

            if (Functions.Contains(t))
            {
                Next();
                Node? exp = null;
                // An exponent written right after the name applies to the function value: "sin^2
                // x" becomes (sin x)^2.
                if (Peek == "^")
                {
                    Next();
                    exp = Peek == "-" ? Unary() : Primary();
                    if (exp == null)
                    {
                        return null;
                    }
                }

                // A parenthesized argument stops at ')', so "sin(x)y" is sin(x)*y; otherwise the
                // argument is a whole Term, so "sin 2x" is sin(2x).
                var arg = Peek == "(" ? Primary() : Term();
                if (arg == null)
                {
                    return null;
                }

                var func = new Func
                {
                    Name = t == "tg" ? "tan" : t == "cotg" ? "cot" : t,
                    Arg = arg,
                };
                return exp == null ? func : new Pow { B = func, E = exp };
            }

            if (t == "π")
            {
                Next();
                return new Num { V = Math.PI };
            }

            // Replaces ',' with '.' and parses with the invariant culture, so "1,5" is 1.5.
            if (char.IsDigit(t[0]))
            {
                Next();
                return double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? (Node)new Num { V = d } : null;
            }

            // Any single letter, including i and e, becomes a Var; Eval decides later whether it
            // stands for a constant.
            if (t.Length == 1 && char.IsLetter(t[0]))
            {
                Next();
                return new Var { Name = t };
            }

            return null;
        }

        private static bool StartsPrimary(string t) =>
            t == "(" || t == "√" || t == "π" || char.IsDigit(t[0]) || char.IsLetter(t[0]);
    }

    /// <summary>
    /// Lowercases the text first, so "X" and "x" are the same variable, and succeeds only when the
    /// whole token list is consumed.
    /// </summary>
    private static Node? Parse(string text)
    {
        var toks = Tokenize(text.Trim().ToLowerInvariant());
        if (toks == null || toks.Count == 0)
        {
            return null;
        }

        var p = new Parser(toks);
        var n = p.Equation();
        return n != null && p.Done ? n : null;
    }

    /// <summary>
    /// Values within 1e-12 of an integer print as that integer; other values use 12 significant
    /// digits, so 0.1+0.2 prints as "0.3".
    /// </summary>
    private static string Fmt(double v)
    {
        return Math.Abs(v - Math.Round(v)) < 1e-12
            ? Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("G12", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a normal-form string, and exact mode treats two trees as equal only when these
    /// strings are identical. Numbers go through Fmt, so numeric subtrees compare by their rounded
    /// value.
    /// </summary>
    private static string Canonical(Node n) => n switch
    {
        Num num => Fmt(num.V),
        Var v => v.Name,
        Eq eq => Ordered(Canonical(eq.L), Canonical(eq.R)),
        Func f => f.Name + "(" + Canonical(f.Arg) + ")",
        Pow pow => PowCanonical(pow),
        Sum sum => SumCanonical(sum),
        Prod prod => ProdCanonical(prod),
        _ => "?",
    };

    /// <summary>
    /// Puts the two sides in ordinal order, so "x=2" and "2=x" give the same string.
    /// </summary>
    private static string Ordered(string l, string r) =>
        string.CompareOrdinal(l, r) <= 0 ? l + "=" + r : r + "=" + l;

    private static string PowCanonical(Pow p)
    {
        var b = Canonical(p.B);
        var e = Canonical(p.E);
        // Folds only when both parts canonicalize to plain numbers, so 2^3 becomes "8" and 1/4
        // (stored as 4^-1) becomes "0.25".
        if (TryNumber(b, out var bv) && TryNumber(e, out var ev))
        {
            return Fmt(Math.Pow(bv, ev));
        }

        // Drops an exponent of 1; otherwise both parts are bracketed, e.g. x^2 gives "(x)^(2)".
        return e == "1" ? b : "(" + b + ")^(" + e + ")";
    }

    /// <summary>
    /// Flattens nested sums and products so grouping does not matter: "(x+1)+y" and "x+(1+y)" both
    /// give "[1+x+y]".
    /// </summary>
    private static IEnumerable<Node> Flatten(Sum s) => s.Terms.SelectMany(t => t is Sum s2 ? Flatten(s2) : new[] { t });

    private static IEnumerable<Node> Flatten(Prod p) =>
        p.Factors.SelectMany(f => f is Prod p2 ? Flatten(p2) : new[] { f });

    private static string SumCanonical(Sum s)
    {
        var c = 0.0;
        var xs = new List<string>();
        foreach (var node in Flatten(s))
        {
            var cc = Canonical(node);
            if (TryNumber(cc, out var v))
            {
                c += v;
            }
            else
            {
                xs.Add(cc);
            }
        }

        // Keeps the folded constant only if it is non-zero or the only term, so "x+1-1" gives "x"
        // and "1-1" gives "0".
        if (Math.Abs(c) > 1e-12 || xs.Count == 0)
        {
            xs.Add(Fmt(c));
        }

        // Sorts terms in ordinal order, so "1+x" and "x+1" both give "[1+x]".
        xs.Sort(string.CompareOrdinal);
        return xs.Count == 1 ? xs[0] : "[" + string.Join("+", xs) + "]";
    }

    private static string ProdCanonical(Prod p)
    {
        var c = 1.0;
        var xs = new List<string>();
        foreach (var node in Flatten(p))
        {
            var cc = Canonical(node);
            if (TryNumber(cc, out var v))
            {
                c *= v;
            }
            else
            {
                xs.Add(cc);
            }
        }

        // A zero coefficient collapses the whole product to "0", whatever the other factors are.
        if (Math.Abs(c) < 1e-12)
        {
            return "0";
        }

        // Sorts the factors before inserting the coefficient, so a coefficient other than 1 always
        // comes first, e.g. "y*2*x" gives "{2*x*y}".
        xs.Sort(string.CompareOrdinal);
        if (Math.Abs(c - 1) > 1e-12 || xs.Count == 0)
        {
            xs.Insert(0, Fmt(c));
        }

        return xs.Count == 1 ? xs[0] : "{" + string.Join("*", xs) + "}";
    }

    /// <summary>
    /// Recognizes canonical strings that are plain numbers; this is how folded constants pass up
    /// through PowCanonical, SumCanonical and ProdCanonical.
    /// </summary>
    private static bool TryNumber(string s, out double v)
    {
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    private static bool Equivalent(Node a, Node b)
    {
        if (a is Eq ea && b is Eq eb)
        {
            // Compares equations through L - R; the second call accepts the sides swapped but no
            // other scale factor, so "x=2" matches "2=x" while "2x=4" does not match "x=2".
            Node Diff(Eq e) => new Sum { Terms = { e.L, Negate(e.R) } };
            return Equivalent(Diff(ea), Diff(eb)) || Equivalent(Diff(ea), Negate(Diff(eb)));
        }

        if (a is Eq || b is Eq)
        {
            return false;
        }

        // Pools the variables from both sides, so a variable that appears on only one side is
        // still sampled for both.
        var vars = new SortedSet<string>(StringComparer.Ordinal);
        CollectVars(a, vars);
        CollectVars(b, vars);
        vars.Remove(ImaginaryUnit);
        vars.Remove(EulerConstant);
        // Random assignment with fixed seed: deterministic, identical for all students.
        var rng = new Random(20261018);
        var tested = 0;
        // Runs up to 40 trials and stops after 8 finite comparisons; a trial where either side is
        // not finite is skipped rather than counted as a mismatch.
        for (var trial = 0; trial < 40 && tested < 8; trial++)
        {
            // Each variable gets a real value in [0.3, 2.7), drawn in the SortedSet's ordinal name
            // order, so the same expression always gets the same values.
            var env = vars.ToDictionary(v => v, _ => new Complex(0.3 + rng.NextDouble() * 2.4, 0));
            var x = Eval(a, env);
            var y = Eval(b, env);
            if (!Finite(x) || !Finite(y))
            {
                continue;
            }

            // Uses a relative tolerance of 1e-9 times the larger magnitude, with an absolute floor
            // of 1e-9 when both magnitudes are below 1.
            if ((x - y).Magnitude > 1e-9 * Math.Max(1, Math.Max(x.Magnitude, y.Magnitude)))
            {
                return false;
            }

            tested++;
        }

        // Requires at least 3 finite comparisons. With no variables every trial gives the same
        // values, so a finite constant gets 8 identical checks and a non-finite one returns false.
        return tested >= 3;
    }

    /// <summary>
    /// Eval returns this for unknown variables, unknown function names and unhandled nodes, and
    /// Finite then rejects it.
    /// </summary>
    private static readonly Complex NaN = new(double.NaN, 0);

    private static bool Finite(Complex c) =>
        !double.IsNaN(c.Real) && !double.IsNaN(c.Imaginary) && !double.IsInfinity(c.Real) &&
        !double.IsInfinity(c.Imaginary);

    // Integer exponent: use integer power so
    // (-2)^3 is exactly -8, consistent with Canonical.
    private static Complex Power(Complex b, Complex e)
    {
        // The bound of 64 caps the multiplication loop; larger or non-integer exponents take the
        // general branch below.
        if (e.Imaginary == 0 && Math.Abs(e.Real) <= 64 && e.Real == Math.Round(e.Real))
        {
            var n = (int)Math.Abs(e.Real);
            var r = Complex.One;
            for (var k = 0; k < n; k++)
            {
                r *= b;
            }

            return e.Real < 0 ? Complex.One / r : r;
        }

        // A non-negative real base with a real exponent stays real via Math.Pow; otherwise
        // Complex.Pow gives the principal value, so (-8)^(1/3) comes out as a complex number, not
        // -2.
        return b.Imaginary == 0 && e.Imaginary == 0 && b.Real >= 0
            ? new Complex(Math.Pow(b.Real, e.Real), 0)
            : Complex.Pow(b, e);
    }

    /// <summary>
    /// Adds every Var name in the tree, including i and e; callers remove the names they treat as
    /// constants.
    /// </summary>
    private static void CollectVars(Node n, ISet<string> vars)
    {
        switch (n)
        {
            case Var v:
                vars.Add(v.Name);
                break;
            case Sum s:
                foreach (var t in s.Terms)
                {
                    CollectVars(t, vars);
                }

                break;
            case Prod p:
                foreach (var f in p.Factors)
                {
                    CollectVars(f, vars);
                }

                break;
            case Pow p:
                CollectVars(p.B, vars);
                CollectVars(p.E, vars);
                break;
            case Func f:
                CollectVars(f.Arg, vars);
                break;
            case Eq e:
                CollectVars(e.L, vars);
                CollectVars(e.R, vars);
                break;
        }
    }

    private static Complex Eval(Node n, IDictionary<string, Complex> env)
    {
        // i and e evaluate as constants, other names are looked up in env, and a missing name
        // gives NaN. log is base 10, ln is natural, cot is 1/tan, and abs returns the magnitude as
        // a real number.
        return n switch
        {
            Num num => new Complex(num.V, 0),
            Var v => v.Name == ImaginaryUnit ? Complex.ImaginaryOne
                : v.Name == EulerConstant ? new Complex(Math.E, 0)
                : env.TryGetValue(v.Name, out var c) ? c : NaN,
            Sum s => s.Terms.Aggregate(Complex.Zero, (acc, t) => acc + Eval(t, env)),
            Prod p => p.Factors.Aggregate(Complex.One, (acc, f) => acc * Eval(f, env)),
            Pow p => Power(Eval(p.B, env), Eval(p.E, env)),
            Func f => f.Name switch
            {
                "sqrt" => Complex.Sqrt(Eval(f.Arg, env)),
                "sin" => Complex.Sin(Eval(f.Arg, env)),
                "cos" => Complex.Cos(Eval(f.Arg, env)),
                "tan" => Complex.Tan(Eval(f.Arg, env)),
                "cot" => Complex.One / Complex.Tan(Eval(f.Arg, env)),
                "arcsin" => Complex.Asin(Eval(f.Arg, env)),
                "arccos" => Complex.Acos(Eval(f.Arg, env)),
                "arctan" => Complex.Atan(Eval(f.Arg, env)),
                "abs" => new Complex(Complex.Abs(Eval(f.Arg, env)), 0),
                "exp" => Complex.Exp(Eval(f.Arg, env)),
                "ln" => Complex.Log(Eval(f.Arg, env)),
                "log" => Complex.Log10(Eval(f.Arg, env)),
                _ => NaN,
            },
            _ => NaN,
        };
    }
}
