using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalbeTra.Shared.Exam;

/// <summary>Finds the code tokens of child questions, "(code)" and "[code]", in question HTML.</summary>
public static class HtmlTokens
{
    /// <summary>A child's "(code)" shows as "(number)" and its "[code]" as the bare number.</summary>
    public static string ReplaceCodeWithNumber(string html, string? code, int number)
    {
        if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(code)) return html;
        html = ReplaceTokenInHtml(html, "(" + code + ")", "(" + number + ")");
        return ReplaceTokenInHtml(html, "[" + code + "]", number.ToString());
    }

    /// <summary>
    /// Replaces every occurrence of a literal token, also where an editor split it with tags
    /// or wrote a character as an entity; the tags inside a replaced token are dropped.
    /// </summary>
    public static string ReplaceTokenInHtml(string html, string token, string replacement)
    {
        if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(token)) return html;
        if (html.Contains(token, StringComparison.Ordinal)) return html.Replace(token, replacement, StringComparison.Ordinal);
        var pattern = new StringBuilder();
        foreach (var ch in token)
        {
            if (pattern.Length > 0) pattern.Append(@"(?:<[^>]*>|\s*)*?");
            var encoded = WebUtility.HtmlEncode(ch.ToString());
            pattern.Append("(?:").Append(Regex.Escape(ch.ToString()))
                   .Append("|&#").Append((int)ch).Append(';')
                   .Append("|&#x").Append(((int)ch).ToString("x")).Append(';');
            if (encoded.Length > 1) pattern.Append('|').Append(Regex.Escape(encoded));
            pattern.Append(')');
        }
        return Regex.Replace(html, pattern.ToString(), _ => replacement, RegexOptions.IgnoreCase);
    }

    /// <summary>The text of an HTML fragment, tags removed and entities decoded.</summary>
    public static string DecodeText(string? html)
        => string.IsNullOrEmpty(html) ? "" : WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
}
