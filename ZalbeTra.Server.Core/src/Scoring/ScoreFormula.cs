/*
 * Turns a raw score and its maximum into a percentage, a converted score on the subject's scale,
 * and a penalised final score, each rounded once with the subject's RoundRule and RoundDigit
 * through ScoreRounding.Apply. The record-based FinalScore prefers recomputing from raw values and
 * falls back to penalising the stored converted score. Evaluate bundles score, scale and percent
 * into one tuple.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Scoring;

/// <summary>
/// P=raw/rawMax*100
/// Scale = (科目有 maxScore) → maxScore，否則 Scale = rawMax
/// Converted = round(raw/rawMax*Scale, rule)   ← 不含逾時扣分
/// Final = raw/rawMax*Scale*(1-penalty%) 再依 rule 四捨五入     ← 含逾時扣分（無扣分時與 Converted 相同）
/// </summary>
public static class ScoreFormula
{
    /// <summary>
    /// A non-positive rawMax gives 0 rather than dividing by it.
    /// </summary>
    public static double Percent(double raw, double rawMax) => rawMax > 0 ? raw / rawMax * 100.0 : 0;

    /// <summary>
    /// When MaxScore is zero or negative the scale is rawMax, so the converted score equals the raw
    /// score before rounding.
    /// </summary>
    public static double Scale(SubjectRecord subject, double rawMax)
        => subject.MaxScore > 0 ? subject.MaxScore : rawMax;

    /// <summary>
    /// 換算分數（不含逾時扣分）。
    /// </summary>
    public static double Converted(double raw, double rawMax, SubjectRecord subject)
    {
        if (rawMax <= 0) return 0;
        return ScoreRounding.Apply(raw / rawMax * Scale(subject, rawMax), subject.RoundRule, subject.RoundDigit);
    }

    /// <summary>
    /// 實際得分（逾時扣分後）。penaltyPercent≤0 → = Converted 不變。
    /// </summary>
    public static double FinalScore(double raw, double rawMax, int penaltyPercent, SubjectRecord subject)
    {
        if (penaltyPercent <= 0) return Converted(raw, rawMax, subject);
        // A penalty of 100 or more returns 0 without rounding.
        if (penaltyPercent >= 100 || rawMax <= 0) return 0;
        // The penalty is applied before rounding, so rounding happens once: raw 30 of 40, scale
        // 100, penalty 20 gives 30/40*80/100*100 = 60 before rounding.
        return ScoreRounding.Apply(raw / rawMax * (100 - penaltyPercent) / 100.0 * Scale(subject, rawMax), subject.RoundRule, subject.RoundDigit);
    }

    /// <summary>
    /// 由作答紀錄計算最終得分。
    /// 有逾時扣分且能由原始／滿分推算時須重算，否則由換算分數套用扣分。
    /// 無成績回 null。
    /// </summary>
    public static double? FinalScore(CandidateRecord c, SubjectRecord subject)
    {
        // No stored Score gives null, and a zero or negative Penalty returns the stored Score as
        // is.
        if (c.Score is not { } converted) return null;
        if (c.Penalty <= 0) return converted;
        // Recomputing from raw values avoids rounding twice, which ApplyPenalty on an already
        // rounded score would do.
        if (c.RawScore is { } raw && c.RawMax is { } rawMax && rawMax > 0)
            return FinalScore(raw, rawMax, c.Penalty, subject);
        return ApplyPenalty(converted, c.Penalty, subject);
    }

    /// <summary>
    /// 逾時扣分：converted×(1−p%) 再依 rule 四捨五入。
    /// penaltyPercent≤0 回原值；≥100 視為 0。
    /// </summary>
    public static double ApplyPenalty(double converted, int penaltyPercent, SubjectRecord subject)
    {
        if (penaltyPercent <= 0) return converted;
        if (penaltyPercent >= 100) return 0;
        return ScoreRounding.Apply(converted * (100 - penaltyPercent) / 100.0, subject.RoundRule, subject.RoundDigit);
    }

    public static (double Converted, double Scale, double Percent) Evaluate(double raw, double rawMax, SubjectRecord subject)
        => (Converted(raw, rawMax, subject), Scale(subject, rawMax), Percent(raw, rawMax));

    /// <summary>逾時扣分後的版本。</summary>
    public static (double Score, double Scale, double Percent) Evaluate(double raw, double rawMax, SubjectRecord subject, int penaltyPercent)
        => (FinalScore(raw, rawMax, penaltyPercent, subject), Scale(subject, rawMax), Percent(raw, rawMax));
}
