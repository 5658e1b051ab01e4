using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Arrange-paragraphs question (MultipleChoices + DisplayType 7).
///
/// The student reorders the clientset's paragraphs to form a coherent
/// passage. The persisted answer is the order string as it stands.
/// </summary>
public sealed partial class ArrangeQuestionViewModel : QuestionViewModel
{
    public IReadOnlyList<OptionViewModel> Options { get; }

    [ObservableProperty]
    private string _order = "";

    public override bool IsAnswered => !string.IsNullOrWhiteSpace(Order);

    public ArrangeQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Options = q.Options.Select(o => new OptionViewModel { Id = o.Id, Html = o.Html }).ToList();
    }

    public override void Restore(string answersText)
    {
        // Emits through OnOrderChanged only when the value actually differs from the current
        // order.
        Order = answersText ?? "";
    }

    /// <summary>
    /// The order string is passed through unparsed and unvalidated.
    /// </summary>
    partial void OnOrderChanged(string value) => Emit(value);
}
