/*
 * Spells a score out in Vietnamese words. The double overload first formats through
 * ScoreRounding.Format so the words match the printed digits. The string overload accepts a comma
 * or a dot and an optional leading minus, and returns an empty string for anything it cannot
 * parse. The integer part is read in three-digit groups with nghìn, triệu and tỷ scale words, and
 * the decimals after "phẩy" are read as one number.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalbeTra.Shared.Exam;

public static class ScoreWords
{
    private static readonly string[] Digits =
        { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };

    private static readonly string[] Groups = { "", "nghìn", "triệu", "tỷ" };

    public static string Read(double score, int displayDigits)
        => Read(ScoreRounding.Format(score, displayDigits));

    public static string Read(string scoreText)
    {
        var text = (scoreText ?? "").Trim().Replace(',', '.');
        if (text.Length == 0) return "";

        var negative = text.StartsWith('-');
        if (negative) text = text[1..];

        var parts = text.Split('.');
        if (parts.Length > 2 ||
            !long.TryParse(parts[0].Length == 0 ? "0" : parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var intPart))
            return "";

        // Example: "8.50" leaves decimals "5" and reads "Tám phẩy năm", while "8.00" leaves no
        // decimals and reads just "Tám".
        var decimals = parts.Length == 2 ? parts[1].TrimEnd('0') : "";
        if (decimals.Length > 0 && !decimals.All(c => c is >= '0' and <= '9'))
            return "";

        var sb = new StringBuilder();
        if (negative) sb.Append("âm ");
        sb.Append(ReadInteger(intPart));
        if (decimals.Length > 0)
        {
            sb.Append(" phẩy");
            var zeros = 0;
            // Leading zeros would be lost by long.Parse, so each one is spoken: "0.05" reads
            // "Không phẩy không năm".
            while (zeros < decimals.Length && decimals[zeros] == '0')
            {
                sb.Append(" không");
                zeros++;
            }
            sb.Append(' ').Append(ReadInteger(long.Parse(decimals[zeros..], CultureInfo.InvariantCulture)));
        }
        var result = sb.ToString();
        return char.ToUpper(result[0], CultureInfo.GetCultureInfo("vi-VN")) + result[1..];
    }

    private static string ReadInteger(long n)
    {
        if (n == 0) return Digits[0];
        var groups = new List<int>();
        for (; n > 0; n /= 1000) groups.Add((int)(n % 1000));
        var parts = new List<string>();
        for (var i = groups.Count - 1; i >= 0; i--)
        {
            if (groups[i] == 0) continue;
            // full is true for every group below the highest, so inner groups keep their hundreds
            // and "lẻ": 1005 reads "một nghìn không trăm lẻ năm".
            parts.Add(ReadThree(groups[i], i < groups.Count - 1));
            if (i < Groups.Length && Groups[i].Length > 0) parts.Add(Groups[i]);
        }
        return string.Join(' ', parts);
    }

    private static string ReadThree(int n, bool full)
    {
        var (h, t, u) = (n / 100, n / 10 % 10, n % 10);
        var parts = new List<string>();
        if (full || h > 0) parts.Add(Digits[h] + " trăm");
        if (t == 0 && u > 0 && (full || h > 0)) parts.Add("lẻ");
        if (t == 1) parts.Add("mười");
        else if (t > 1) parts.Add(Digits[t] + " mươi");
        // The unit digit changes form after tens: 21 reads "hai mươi mốt", 24 reads "hai mươi tư"
        // and 15 reads "mười lăm".
        if (u > 0)
            parts.Add(u switch
            {
                1 when t > 1 => "mốt",
                4 when t > 1 => "tư",
                5 when t > 0 => "lăm",
                _ => Digits[u],
            });
        return string.Join(' ', parts);
    }
}
