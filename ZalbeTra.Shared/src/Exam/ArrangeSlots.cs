using System;

namespace ZalbeTra.Shared.Exam;

/// <summary>
/// Slot markers (A), (B), ... embedded in question text indicating drop positions.
/// Platform-independent.
/// </summary>
public static class ArrangeSlots
{
    /// <summary>Returns the placeholder token to embed in question text for slot <paramref name="index"/> (0-based): "(A)", "(B)", ...</summary>
    public static string Token(int index) => "(" + (char)('A' + index) + ")";

    /// <summary>
    /// Finds the ordinal (character) position of each slot token (0-based index) in plain text.
    /// Token "(A)" → index 0, "(B)" → index 1, etc.
    /// </summary>
    public static int[]? Positions(string html, int pieceCount)
    {
        // Returns null when the count is outside 1–26 or when any token is absent. There is never
        // a partial result.
        if (pieceCount <= 0 || pieceCount > 26)
        {
            return null;
        }

        // Positions are offsets in the stripped text, not in the HTML. For example, "<p>(A) x
        // (B)</p>" gives [0, 6].
        var text = RemoveHtmlTag(html ?? "");
        var positions = new int[pieceCount];
        for (var i = 0; i < pieceCount; i++)
        {
            // Only the first occurrence of each token counts.
            positions[i] = text.IndexOf(Token(i), StringComparison.Ordinal);
            if (positions[i] < 0)
            {
                return null;
            }
        }

        return positions;
    }

    /// <summary>
    /// Strips HTML tags from text, preserving plain content.
    /// </summary>
    private static string RemoveHtmlTag(string html)
    {
        while (true)
        {
            var start = html.IndexOf('<');
            if (start < 0)
            {
                break;
            }

            var end = html.IndexOf('>', start);
            html = (start > 0 ? html.Substring(0, start) : "")
                   + (end > 0 && end < html.Length - 1 ? html.Substring(end + 1) : "");
        }

        // Tabs and line breaks are deleted rather than replaced, and &nbsp; becomes one space.
        // Other entities stay as written and count at full length.
        return html.Replace("\t", "")
            .Replace("\n", "")
            .Replace("\r", "")
            .Replace("&nbsp;", " ")
            .Trim();
    }
}
