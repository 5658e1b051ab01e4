/*
 * Rounds scores under a rule and formats them with the matching decimal count. Apply first adds
 * 1e-11 so values that float arithmetic left just below a step land on it. Round25 and Round50
 * then snap the fractional part to quarter or half steps, and any other rule value rounds half
 * away from zero to a digit count clamped to 0–5. DisplayDigits gives 2 decimals for quarters and
 * 1 for halves, and Format prints with the invariant culture's dot.
 */
using System.Globalization;

namespace ZalbeTra.Shared.Exam;

public static class ScoreRounding
{
    public static double Apply(double score, ScoreRoundingRule rule, int digit)
    {
        score += 1e-11;   // tránh lỗi dấu phẩy động (2.9999999999, 0.30000000004)
        switch (rule)
        {
            case ScoreRoundingRule.Round25:
                {
                    // Tròn đến 0.25: làm tròn theo 4 mức 0 / 0.25 / 0.5 / 0.75
                    var floor = Math.Floor(score);
                    var frac = score - floor;
                    // Example: 7.3 leaves a fraction of about 0.3, which is below 0.375, so it
                    // becomes 7.25, while a fraction of 0.9 goes up to the next whole number.
                    if (frac < 0.125) return floor;
                    if (frac < 0.375) return floor + 0.25;
                    if (frac < 0.625) return floor + 0.5;
                    if (frac < 0.875) return floor + 0.75;
                    return floor + 1;
                }
            case ScoreRoundingRule.Round50:
                {
                    // Tròn đến 0.50: làm tròn theo 3 mức 0 / 0.5 / 1
                    var floor = Math.Floor(score);
                    var frac = score - floor;
                    if (frac < 0.25) return floor;
                    if (frac < 0.75) return floor + 0.5;
                    return floor + 1;
                }
            default:
                return Math.Round(score, Math.Clamp(digit, 0, 5), MidpointRounding.AwayFromZero);
        }
    }

    public static double Apply(double score, int rule, int digit)
        => Apply(score, (ScoreRoundingRule)(byte)rule, digit);

    public static int DisplayDigits(ScoreRoundingRule rule, int digit)
    {
        return rule switch
        {
            ScoreRoundingRule.Round25 => 2,
            ScoreRoundingRule.Round50 => 1,
            _ => Math.Clamp(digit, 0, 5)
        };
    }

    public static int DisplayDigits(int rule, int digit)
        => DisplayDigits((ScoreRoundingRule)(byte)rule, digit);

    public static string Format(double score, int displayDigits)
        => score.ToString("F" + Math.Clamp(displayDigits, 0, 5), CultureInfo.InvariantCulture);

    public static string Format(double score, ScoreRoundingRule rule, int digit)
        => Format(score, DisplayDigits(rule, digit));
}
