/*
 * Removes background highlighting from answer HTML with three regexes applied in a fixed order.
 * First, each quoted style attribute is rewritten without its background-related declarations.
 * Then bgcolor attributes and mark tags are deleted outright.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalbeTra.Shared.Exam;

public static class AnswerHtml
{
    private static readonly Regex StyleAttribute = new Regex(
        "\\sstyle\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)')",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches one declaration at the start of the style value or just after a semicolon. A
    /// url(...) is consumed whole, so a semicolon inside it does not end the match early.
    /// </summary>
    private static readonly Regex BackgroundDeclaration = new Regex(
        "(?:^|(?<=;))\\s*(?:background(?:-[a-z-]+)?|mso-highlight|mso-shading)\\s*:(?:url\\([^)]*\\)|[^;])*;?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BackgroundMarkup = new Regex(
        "\\sbgcolor\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+)|</?mark\\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Removes background highlighting (background style declarations, bgcolor
    /// attributes and mark tags) from answer HTML; other styling is preserved.
    /// </summary>
    public static string RemoveBackgrounds(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return html;
        }

        // Quick exit: if none of these substrings is present, no pattern can match.
        if (html.IndexOf("background", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("bgcolor", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("mso-", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("<mark", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return html;
        }

        html = StyleAttribute.Replace(html, static m =>
        {
            var style = BackgroundDeclaration.Replace(m.Groups["v"].Value, "").Trim();
            // A style left empty is dropped entirely; otherwise the attribute is rewritten with
            // double quotes.
            return style.Length == 0 ? "" : " style=\"" + style + "\"";
        });

        return BackgroundMarkup.Replace(html, "");
    }
}
