/*
 * Computes classical test theory statistics for scored test items and turns them into bands,
 * quality verdicts and Vietnamese report text; the same file also parses the JSON options for
 * fill-in answers. Reliability takes one score row per examinee, sums each row into a total, and
 * derives Cronbach's alpha and alpha-if-deleted from sample variances through Variance and Alpha.
 * Pearson and CorrelationTTest give a correlation and its t statistic, whose p value comes from
 * IncompleteBeta and BetaContinuedFraction. Difficulty, Discrimination, Quality, ItemIssues,
 * OptionIssue and Recommendation map p and r values to categories and messages, which the Text
 * overloads and ReliabilityText label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZalbeTra.Server.Core.Scoring {
    /// <summary>
    /// Alpha is null when it cannot be computed; AlphaIfDeleted has one slot per item, null
    /// wherever no value was computed; TotalSd is the sample standard deviation of the row totals.
    /// </summary>
    public sealed record ReliabilityResult(double? Alpha, double?[] AlphaIfDeleted, double TotalMean, double TotalSd);

    public static partial class CttStatistics {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Minimum examinee count before OptionIssue reports that a distractor is rarely chosen.
        /// </summary>
        public const int MinSampleForSelection = 30;

        /// <summary>
        /// Rows are indexed [examinee][item]; each row's total is the sum of all its entries, while
        /// the item loops read only indices below itemCount.
        /// </summary>
        public static ReliabilityResult Reliability(IReadOnlyList<double[]> rows, int itemCount) {
            int n = rows.Count;
            int k = itemCount;
            double[] totals = new double[n];
            for (int i = 0; i < n; i++) {
                totals[i] = rows[i].Sum();
            }
            // An empty row list gives mean 0 and, through Variance, SD 0, rather than calling
            // Average on an empty sequence.
            double totalMean = n > 0 ? totals.Average() : 0;
            double totalVar = Variance(totals);
            double?[] perItem = new double?[k];
            // With fewer than two examinees or fewer than two items, alpha and every
            // alpha-if-deleted slot stay null.
            if (n < 2 || k < 2) {
                return new ReliabilityResult(null, perItem, totalMean, Math.Sqrt(totalVar));
            }
            var itemVar = new double[k];
            // One buffer is reused for every item column and is fully overwritten before each
            // Variance call.
            var col = new double[n];
            for (int j = 0; j < k; j++) {
                for (int i = 0; i < n; i++) {
                    col[i] = rows[i][j];
                }
                itemVar[j] = Variance(col);
            }
            double sumItemVar = itemVar.Sum();
            // α with item j removed (Cronbach's alpha if item deleted) — needs ≥3 items.
            if (k >= 3) {
                // restTotals is reused; for item j it holds each examinee's total minus that item,
                // and alpha is recomputed over the remaining k−1 items. With k = 2 only one item
                // would remain, where the k/(k−1) factor is undefined, so the slots stay null.
                var restTotals = new double[n];
                for (int j = 0; j < k; j++) {
                    for (int i = 0; i < n; i++) {
                        restTotals[i] = totals[i] - rows[i][j];
                    }
                    perItem[j] = Alpha(k - 1, sumItemVar - itemVar[j], Variance(restTotals));
                }
            }
            return new ReliabilityResult(Alpha(k, sumItemVar, totalVar), perItem, totalMean, Math.Sqrt(totalVar));
        }

        /// <summary>
        /// Returns k/(k−1)·(1 − sum of item variances / total variance). Example: k = 2, item
        /// variances 0.25 and 0.25, total variance 0.8 gives 2·(1 − 0.5/0.8) = 0.75.
        /// </summary>
        private static double? Alpha(int k, double sumItemVar, double totalVar) {
            // Written as a negated comparison so that a NaN total variance returns null, as does a
            // near-zero one, which avoids dividing by zero.
            if (!(totalVar > 1e-12)) {
                return null;
            }
            return (k / (k - 1.0)) * (1 - sumItemVar / totalVar);
        }

        /// <summary>
        /// Sample variance with an n−1 denominator; fewer than two values give 0. Example: 1, 2, 3
        /// have mean 2 and squared deviations summing to 2, so the variance is 2/2 = 1.
        /// </summary>
        public static double Variance(IReadOnlyList<double> xs) {
            int n = xs.Count;
            if (n < 2) {
                return 0;
            }
            double mean = xs.Average();
            double ss = 0;
            foreach (double v in xs) {
                ss += (v - mean) * (v - mean);
            }
            return ss / (n - 1);
        }

        /// <summary>Pearson r between two aligned series; null when undefined (n &lt; 3 or a
        /// series is constant).</summary>
        public static double? Pearson(IReadOnlyList<double> x, IReadOnlyList<double> y) {
            int n = x.Count;
            // Series of different lengths are treated the same as too small a sample.
            if (n < 3 || y.Count != n) {
                return null;
            }
            double mx = x.Average();
            double my = y.Average();
            double sxy = 0;
            double sxx = 0;
            double syy = 0;
            for (int i = 0; i < n; i++) {
                double dx = x[i] - mx;
                double dy = y[i] - my;
                sxy += dx * dy;
                sxx += dx * dx;
                syy += dy * dy;
            }
            // A near-constant series would make the denominator zero, so r is reported as
            // undefined.
            if (sxx < 1e-12 || syy < 1e-12) {
                return null;
            }
            return sxy / Math.Sqrt(sxx * syy);
        }

        /// <summary>Significance of a correlation: t = r√(n−2)/√(1−r²), df = n−2;
        /// (t, one-tailed p) or null when n &lt; 3.</summary>
        public static (double t, double p)? CorrelationTTest(double r, int n) {
            if (n < 3) {
                return null;
            }
            int df = n - 2;
            // Math.Max keeps the denominator positive when r is ±1, giving a very large t instead
            // of a division by zero.
            double t = r * Math.Sqrt(df / Math.Max(1e-12, 1 - r * r));
            // one-tailed p via the incomplete beta: p = ½·I(df/(df+t²); df/2, 1/2)
            double p = 0.5 * IncompleteBeta(df / 2.0, 0.5, df / (df + (t * t)));
            // Only t² enters x, so r and −r give the same p; t = 0 gives x = 1, I = 1 and p = 0.5.
            return (t, p);
        }

        /// <summary>
        /// Regularized incomplete beta I_x(a, b); values of x at or outside 0 and 1 return 0 or 1
        /// directly.
        /// </summary>
        private static double IncompleteBeta(double a, double b, double x) {
            if (x <= 0) {
                return 0;
            }
            if (x >= 1) {
                return 1;
            }
            // Prefactor x^a·(1−x)^b/B(a, b), built in log space through LogGamma so that large a
            // and b do not overflow.
            double bt = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + (a * Math.Log(x)) + (b * Math.Log(1 - x)));
            // The continued fraction converges quickly only for x below (a+1)/(a+b+2); above that
            // point the symmetry I_x(a, b) = 1 − I_{1−x}(b, a) is evaluated instead.
            if (x < (a + 1) / (a + b + 2)) {
                return bt * BetaContinuedFraction(a, b, x) / a;
            }
            return 1 - (bt * BetaContinuedFraction(b, a, 1 - x) / b);
        }

        /// <summary>
        /// Evaluates the incomplete beta continued fraction by the modified Lentz method; each
        /// iteration applies an even term and then an odd term to the running product h.
        /// </summary>
        private static double BetaContinuedFraction(double a, double b, double x) {
            const int maxIter = 300;
            const double eps = 1e-14;
            double qab = a + b;
            double qap = a + 1;
            double qam = a - 1;
            double c = 1;
            double d = 1 - (qab * x / qap);
            // Any intermediate within 1e-300 of zero is replaced by 1e-300 so the reciprocals
            // never divide by zero; the same guard repeats for c and d at each step.
            d = 1 / (Math.Abs(d) < 1e-300 ? 1e-300 : d);
            double h = d;
            for (int m = 1; m <= maxIter; m++) {
                int m2 = 2 * m;
                double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
                d = 1 + (aa * d);
                d = 1 / (Math.Abs(d) < 1e-300 ? 1e-300 : d);
                c = 1 + (aa / c);
                if (Math.Abs(c) < 1e-300) {
                    c = 1e-300;
                }
                h *= d * c;
                aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                d = 1 + (aa * d);
                d = 1 / (Math.Abs(d) < 1e-300 ? 1e-300 : d);
                c = 1 + (aa / c);
                if (Math.Abs(c) < 1e-300) {
                    c = 1e-300;
                }
                double del = d * c;
                h *= del;
                // Stops when the latest factor changes h by less than 1e-14 relative to its value,
                // or after 300 iterations, returning the current estimate either way.
                if (Math.Abs(del - 1) < eps) {
                    break;
                }
            }
            return h;
        }

        /// <summary>
        /// Above 0.9 is very easy, above 0.7 easy, 0.3 to 0.7 medium, 0.1 to below 0.3 hard, and
        /// below 0.1 very hard; so p = 0.7 is Medium and p = 0.1 is Hard.
        /// </summary>
        public static DifficultyBand Difficulty(double p) {
            if (p > 0.9) {
                return DifficultyBand.VeryEasy;
            }
            if (p > 0.7) {
                return DifficultyBand.Easy;
            }
            if (p >= 0.3) {
                return DifficultyBand.Medium;
            }
            if (p >= 0.1) {
                return DifficultyBand.Hard;
            }
            return DifficultyBand.VeryHard;
        }

        // Bands: <0 negative; <0.1 very low; <0.2 low; <0.3 moderate;
        // <0.4 good; ≥0.4 very good.
        public static DiscriminationBand Discrimination(double r) {
            if (r < 0) {
                return DiscriminationBand.Negative;
            }
            if (r < 0.1) {
                return DiscriminationBand.VeryLow;
            }
            if (r < 0.2) {
                return DiscriminationBand.Low;
            }
            if (r < 0.3) {
                return DiscriminationBand.Moderate;
            }
            if (r < 0.4) {
                return DiscriminationBand.Good;
            }
            return DiscriminationBand.VeryGood;
        }

        /// <summary>
        /// Any negative r is Poor. An extreme p (above 0.95 or below 0.05) together with r below
        /// 0.1 is also Poor, and either condition alone is Review. Otherwise Excellent needs r ≥
        /// 0.3 and p in [0.2, 0.8], and Good needs r ≥ 0.2 and p in [0.1, 0.9]. Example: p = 0.85,
        /// r = 0.35 fails Excellent on p and lands in Good.
        /// </summary>
        public static ItemQuality Quality(double p, double r) {
            bool diff = p > 0.95 || p < 0.05;
            if (r < 0 || (r < 0.1 && diff)) {
                return ItemQuality.Poor;
            }
            if (r < 0.1 || diff) {
                return ItemQuality.Review;
            }
            if (r >= 0.3 && p >= 0.2 && p <= 0.8) {
                return ItemQuality.Excellent;
            }
            if (r >= 0.2 && p >= 0.1 && p <= 0.9) {
                return ItemQuality.Good;
            }
            return ItemQuality.Acceptable;
        }

        /// <summary>
        /// Returns at most two messages, one for r (negative or below 0.1) and one for p (above
        /// 0.95 or below 0.05), using the same cut points as Quality; an empty list means neither
        /// condition fired.
        /// </summary>
        public static IReadOnlyList<string> ItemIssues(double p, double r) {
            var issues = new List<string>();
            if (r < 0) {
                issues.Add("Độ phân biệt âm — thí sinh giỏi làm sai nhiều hơn, kiểm tra lại đáp án");
            } else if (r < 0.1) {
                issues.Add("Độ phân biệt quá thấp — câu không tách được thí sinh giỏi/yếu");
            }

            if (p > 0.95) {
                issues.Add("Câu quá dễ — gần như mọi thí sinh đều làm đúng");
            } else if (p < 0.05) {
                issues.Add("Câu quá khó — gần như không thí sinh nào làm đúng");
            }

            return issues;
        }

        /// <summary>
        /// Both alphas are formatted with three decimals in invariant culture, so the decimal
        /// separator is always a dot.
        /// </summary>
        public static string AlphaGainIssue(double alpha, double alphaIfDeleted)
            => "Bỏ câu này α tăng từ " + alpha.ToString("0.000", Inv) + " lên " + alphaIfDeleted.ToString("0.000", Inv);

        /// <summary>
        /// selectPercent is on a 0–100 scale. A null r makes the comparisons false, so it never
        /// produces a correlation message.
        /// </summary>
        public static string? OptionIssue(bool isCorrect, double selectPercent, double? r, int examinees) {
            if (isCorrect) {
                return r < 0 ? "Đáp án đúng có tương quan âm — kiểm tra lại đáp án" : null;
            }
            // Rarely chosen distractors are flagged only when examinees is at least
            // MinSampleForSelection, so small samples skip this check.
            if (examinees >= MinSampleForSelection && selectPercent < 5) {
                return "Ít thí sinh chọn (< 5%) — mồi nhử chưa hấp dẫn";
            }
            // For a distractor, r above 0.05 triggers this message; the low-selection message
            // takes precedence when both apply.
            if (r > 0.05) {
                return "Tương quan dương (" + r.Value.ToString("0.00", Inv) + ") — thí sinh giỏi cũng chọn";
            }
            return null;
        }

        /// <summary>
        /// Poor, and any value not listed, falls to the default branch.
        /// </summary>
        public static string Recommendation(ItemQuality q, bool hasOptionIssue) {
            switch (q) {
                case ItemQuality.Excellent:
                case ItemQuality.Good:
                    return hasOptionIssue ? "Giữ, cải thiện phương án nhiễu" : "Giữ nguyên";
                case ItemQuality.Acceptable:
                    return hasOptionIssue ? "Cải thiện phương án nhiễu" : "Có thể cải thiện";
                case ItemQuality.Review:
                    return "Cần chỉnh sửa";
                default:
                    return "Loại bỏ hoặc sửa lại";
            }
        }

        // Vietnamese band labels.
        public static string Text(DifficultyBand b) => b switch {
            DifficultyBand.VeryEasy => "Rất dễ",
            DifficultyBand.Easy => "Dễ",
            DifficultyBand.Medium => "Trung bình",
            DifficultyBand.Hard => "Khó",
            _ => "Rất khó"
        };

        public static string Text(DiscriminationBand b) => b switch {
            DiscriminationBand.Negative => "Âm",
            DiscriminationBand.VeryLow => "Rất thấp",
            DiscriminationBand.Low => "Thấp",
            DiscriminationBand.Moderate => "Trung bình",
            DiscriminationBand.Good => "Tốt",
            _ => "Rất tốt"
        };

        public static string Text(ItemQuality q) => q switch {
            ItemQuality.Excellent => "Xuất sắc",
            ItemQuality.Good => "Tốt",
            ItemQuality.Acceptable => "Chấp nhận",
            ItemQuality.Review => "Xem xét",
            _ => "Kém"
        };

        /// <summary>
        /// Thresholds are inclusive lower bounds at 0.9, 0.8, 0.7 and 0.6, so an alpha of exactly
        /// 0.8 takes the second label.
        /// </summary>
        public static string ReliabilityText(double alpha) {
            if (alpha >= 0.9) {
                return "Xuất sắc";
            }

            if (alpha >= 0.8) {
                return "Tốt";
            }

            if (alpha >= 0.7) {
                return "Chấp nhận được";
            }

            if (alpha >= 0.6) {
                return "Có vấn đề";
            }

            return "Không đạt";
        }
    }

    /// <summary>
    /// Tùy chọn chấm đáp án điền/gõ, đọc từ JSON:
    ///
    /// • match — "simplified" hoặc "equivalent"; giá trị khác → null.
    /// • tol — số &gt; 0 (số JSON hoặc chuỗi số); ≤ 0, NaN hoặc không đọc được → null.
    /// • unit — chuỗi đơn vị, đã trim; rỗng → null.
    /// • set — true (boolean hoặc chuỗi "true"); mặc định false.
    /// </summary>
    public sealed class FillAnswerOptions {
        public const string MatchSimplified = "simplified";
        public const string MatchEquivalent = "equivalent";

        /// <summary>Rỗng/null/sai định dạng → mặc định (= không cấu hình gì).</summary>
        public static readonly FillAnswerOptions Default = new();

        /// <summary>null = "exact" (mặc định).</summary>
        public string? Match { get; private init; }
        /// <summary>null = không cho sai (mặc định).</summary>
        public double? Tol { get; private init; }
        /// <summary>Đã trim; null nếu rỗng.</summary>
        public string? Unit { get; private init; }
        public bool Set { get; private init; }

        /// <summary>
        /// Both flags compare against the already validated Match, so at most one of them is true.
        /// </summary>
        public bool Simplified => Match == MatchSimplified;
        public bool Equivalent => Match == MatchEquivalent;

        /// <summary>JSON stored string → immutable options, or <see cref="Default"/>
        /// when blank/invalid/not an object or nothing is configured. Unknown keys and
        /// invalid values are ignored.</summary>
        public static FillAnswerOptions Parse(string? json) {
            if (string.IsNullOrWhiteSpace(json)) {
                return Default;
            }

            try {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) {
                    return Default;
                }

                string? match = null, unit = null;
                double? tol = null;
                bool set = false;
                // Keys are matched case-sensitively, and a repeated key overwrites the earlier
                // value. Values of the wrong JSON type read as null through ReadString and
                // ReadDouble.
                foreach (JsonProperty p in doc.RootElement.EnumerateObject()) {
                    switch (p.Name) {
                        case "match": match = ReadString(p.Value); break;
                        case "unit": unit = ReadString(p.Value); break;
                        case "tol": tol = ReadDouble(p.Value); break;
                        case "set":
                            // bool.TryParse accepts "true" in any letter case; every other value
                            // leaves set false.
                            set = p.Value.ValueKind == JsonValueKind.True
                                || (p.Value.ValueKind == JsonValueKind.String && bool.TryParse(p.Value.GetString(), out bool flag) && flag);
                            break;
                    }
                }

                if (match != MatchSimplified && match != MatchEquivalent) {
                    match = null;
                }

                // NaN is listed separately because it fails the <= 0 comparison.
                if (tol is null or <= 0 or double.NaN) {
                    tol = null;
                }

                unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
                // When no setting survives validation, the shared Default instance is returned
                // rather than a new object.
                return match != null || tol != null || unit != null || set
                    ? new FillAnswerOptions { Match = match, Tol = tol, Unit = unit, Set = set }
                    : Default;
            } catch (JsonException) {
                // Malformed JSON falls back to the defaults instead of propagating the parse
                // error.
                return Default;
            }
        }

        internal static string? ReadString(JsonElement e)
            => e.ValueKind == JsonValueKind.String ? e.GetString() : null;

        // Numbers from either JSON numbers (0.001) or strings ("0.001", invariant culture).
        internal static double? ReadDouble(JsonElement e) {
            switch (e.ValueKind) {
                case JsonValueKind.Number:
                    return e.GetDouble();
                // NumberStyles.Float accepts a sign, decimal point, exponent and surrounding
                // whitespace but no thousands separator, so "1,5" yields null.
                case JsonValueKind.String when double.TryParse(e.GetString(),
                    System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double d):
                    return d;
                default:
                    return null;
            }
        }
    }
}
