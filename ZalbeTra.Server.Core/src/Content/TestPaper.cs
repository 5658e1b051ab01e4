namespace ZalbeTra.Server.Core.Content;

/// <summary>Metadata mã đề: id mã đề và danh sách câu theo thứ tự.</summary>
public sealed record TestPaper(int TestId, IReadOnlyList<int> QuestionIds);
