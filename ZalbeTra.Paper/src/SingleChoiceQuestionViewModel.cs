/*
 * Wraps a single-answer question. The Selected option is the answer, and each change to it emits
 * that option's id as text, or null when cleared, through the base Emit. Restore reselects from a
 * saved id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Single-choice A/B/C/D. Emits the answer as a stringified option id.
/// </summary>
public sealed partial class SingleChoiceQuestionViewModel : QuestionViewModel
{
    public ObservableCollection<OptionViewModel> Options { get; }

    public override bool IsAnswered => Selected != null;

    public SingleChoiceQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        // No default selection — the student must pick deliberately.
        Options = new ObservableCollection<OptionViewModel>(
            q.Options.Select(o => new OptionViewModel { Id = o.Id, Html = o.Html }));
    }

    [ObservableProperty]
    private OptionViewModel? _selected;

    partial void OnSelectedChanged(OptionViewModel? value)
        => Emit(value?.Id.ToString()!);

    public override void Restore(string answersText)
    {
        if (string.IsNullOrWhiteSpace(answersText)) { Selected = null; return; }
        // Text that is not an integer keeps the current selection; an integer with no matching
        // option clears it.
        if (int.TryParse(answersText, out var id))
            Selected = Options.FirstOrDefault(o => o.Id == id);
    }
}
