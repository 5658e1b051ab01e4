/*
 * Immutable records that summarize a subject's tests and variants and carry previewed answers with
 * correctness and score.
 */
namespace ZalbeTra.Server.Core;

public sealed record SubjectTestSummary(int TestId, string Name, int Count, double MaxScore, int VariantCount, IReadOnlyList<string> Briefs);

public sealed record TestVariantInfo(int TestId, string Name, int Count, bool IsRoot);

public sealed record PreviewAnswer(string Html, bool IsCorrect, double Score = 0);
