using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Essay + DisplayType 5 (file submission).
///
/// The user attaches files via the upload dialog; the ViewModel doesn't
/// manage file content directly — just whether there are any.
/// <see cref="HasFiles"/> drives the green "answered" check.
/// </summary>
public partial class FileSubmissionQuestionViewModel : QuestionViewModel
{
    /// <summary>Template file names set by the shell.</summary>
    public IReadOnlyList<string> TemplateNames { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Changes to HasFiles also notify IsAnswered through OnHasFilesChanged below.
    /// </summary>
    [ObservableProperty]
    private bool _hasFiles;

    public FileSubmissionQuestionViewModel(int number, QuestionDto q) : base(number, q) { }

    public override bool IsAnswered => HasFiles;

    /// <summary>Called by the shell when files are added or removed so
    /// navigation highlights update.</summary>
    public void SetHasFiles(bool has) => HasFiles = has;

    public override void Restore(string answersText)
    {
        // Null, empty or whitespace means no files; no JSON parse is attempted.
        if (string.IsNullOrWhiteSpace(answersText)) { HasFiles = false; return; }
        try
        {
            using var doc = JsonDocument.Parse(answersText);
            // Only a numeric "count" above zero counts as answered, e.g. {"count":2} is true while
            // {"count":0} or {"count":"2"} is false.
            HasFiles = doc.RootElement.TryGetProperty("count", out var c)
                       && c.ValueKind == JsonValueKind.Number && c.GetInt32() > 0;
        }
        catch { HasFiles = false; }
    }

    /// <summary>
    /// IsAnswered is derived from HasFiles, so bindings on the answered dot need this extra
    /// notification.
    /// </summary>
    partial void OnHasFilesChanged(bool value) => OnPropertyChanged(nameof(IsAnswered));
}
