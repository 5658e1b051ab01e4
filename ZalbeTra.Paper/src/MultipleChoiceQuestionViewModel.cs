/*
 * Wraps a multiple-answer question: it builds one option ViewModel per DTO option and watches each
 * for IsChecked changes, so every tick or untick re-emits the full list of checked ids through the
 * base Emit. Restore rebuilds the checks from a saved comma list.
 */
using System.Collections.ObjectModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Multiple-choice (multiple-answer) question. Any number of options can be
/// checked; the emitted value is a comma-joined string of option ids.
/// </summary>
public sealed class MultipleChoiceQuestionViewModel : QuestionViewModel
{
    public ObservableCollection<OptionViewModel> Options { get; }

    public override bool IsAnswered => Options.Any(o => o.IsChecked);

    public MultipleChoiceQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Options = new ObservableCollection<OptionViewModel>(
            q.Options.Select(o => new OptionViewModel { Id = o.Id, Html = o.Html }));
        foreach (var o in Options)
            o.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OptionViewModel.IsChecked)) EmitCsv();
            };
    }

    private void EmitCsv()
        => Emit(string.Join(",", Options.Where(o => o.IsChecked).Select(o => o.Id)));

    public override void Restore(string answersText)
    {
        // Entries that are not integers become -1, so they match no option unless one has that id;
        // for example "3, x,7" gives {3,-1,7}.
        var set = (answersText ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) ? id : -1)
            .ToHashSet();
        foreach (var o in Options) o.IsChecked = set.Contains(o.Id);
    }
}
