using System;

namespace ZalbeTra.Server.Core.Scoring {
    /// <summary>Difficulty band of an item by its proportion correct (see <see cref="CttStatistics.Difficulty"/>).</summary>
    public enum DifficultyBand { VeryEasy, Easy, Medium, Hard, VeryHard }

    /// <summary>Discrimination band of an item by its item-rest correlation (see <see cref="CttStatistics.Discrimination"/>).</summary>
    public enum DiscriminationBand { Negative, VeryLow, Low, Moderate, Good, VeryGood }

    /// <summary>Overall item quality (see <see cref="CttStatistics.Quality"/>).</summary>
    public enum ItemQuality { Excellent, Good, Acceptable, Review, Poor }

    public static partial class CttStatistics {
        private static readonly double[] Lanczos = {
            676.5203681218851, -1259.1392167224028, 771.32342877765313, -176.61502916214059,
            12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7
        };

        /// <summary>ln Γ(x) for x &gt; 0 (Lanczos approximation, g = 7).</summary>
        private static double LogGamma(double x) {
            if (x < 0.5) {
                // Reflection: Γ(x)Γ(1−x) = π / sin(πx).
                return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
            }
            x -= 1;
            double a = 0.99999999999980993;
            double t = x + 7.5;
            for (int i = 0; i < Lanczos.Length; i++) {
                a += Lanczos[i] / (x + i + 1);
            }
            return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
        }
    }
}
