namespace ZalbeTra.Shared.Exam;

/// <summary>A question as the paper sends it; Children hold the questions of a paragraph.</summary>
public sealed record QuestionDto(
    int Id, QuestionType Type, string Html, double Score, int AllowedChoices,
    IReadOnlyList<AnswerOptionDto> Options, IReadOnlyList<QuestionDto>? Children,
    string? Code, int DisplayType, int ChildCols, string? Group);

/// <summary>Html is null for the blanks of a fill-in question.</summary>
public sealed record AnswerOptionDto(int Id, string? Html, int DisplayIndex);

public sealed record SavedAnswerDto(int QuestionId, string AnswersText);

public sealed record PracticalFolderDto(int QuestionId, string FolderName, IReadOnlyList<PracticalTemplateDto> Templates);

public sealed record PracticalTemplateDto(string Name, string Url, string Sha256);

/// <summary>Which lockdown checks the client runs during the exam.</summary>
[Flags]
public enum LockdownChecks
{
    None = 0,
    BannedApps = 1,
    MultiMonitor = 2,
    RemoteDesktop = 4,
    VirtualMachine = 8,
    All = BannedApps | MultiMonitor | RemoteDesktop | VirtualMachine,
}
