using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Base class for all question ViewModels. Each specialised subclass wraps
/// a <see cref="QuestionDto"/> and exposes typed properties (e.g.
/// <see cref="SingleChoiceQuestionViewModel.Options"/>) that the matching
/// XAML <see cref="Avalonia.Controls.DataTemplate"/> binds to.
/// </summary>
public abstract partial class QuestionViewModel : ObservableObject
{
    /// <summary>Question id from the clientset.</summary>
    public int Id { get; }

    /// <summary>1-based display number _within the exam session_.</summary>
    public int Number { get; }

    /// <summary>Number of original questions this VM represents.
    /// 1 for normal questions; more for a paragraph card.</summary>
    public virtual int LeafCount => 1;

    /// <summary>Display label for the navigation chip. For a multi-child
    /// paragraph, returns a range like <c>"25-27"</c>; otherwise just
    /// the single number.</summary>
    public string DisplayLabel
        => LeafCount <= 1 ? Number.ToString() : $"{Number}-{Number + LeafCount - 1}";

    public string Html { get; }
    public double Score { get; }
    public string? Code { get; }
    public QuestionType Type { get; }
    public int DisplayType { get; }
    public int ChildCols { get; }

    /// <summary>Set to true via binding when the user toggles the flag.</summary>
    [ObservableProperty]
    private bool _isFlagged;

    /// <summary>True when the exam shell has marked this VM as the
    /// currently-visible question.</summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>Locked during the grading phase — prevents further edits.</summary>
    [ObservableProperty]
    private bool _isLocked;

    /// <summary>True if the user has supplied at least one answer.</summary>
    public abstract bool IsAnswered { get; }

    /// <summary>Subclasses extract their answer payload (JSON string).</summary>
    public abstract void Restore(string answersText);

    /// <summary>
    /// Copies every display field once; the VM never re-reads the DTO, so later changes to it are
    /// not reflected.
    /// </summary>
    protected QuestionViewModel(int number, QuestionDto q)
    {
        Id = q.Id;
        Number = number;
        Html = q.Html;
        Score = q.Score;
        Type = q.Type;
        DisplayType = q.DisplayType;
        ChildCols = q.ChildCols;
        Code = q.Code;
    }

    /// <summary>Fired by subclasses whenever the answer changes so the
    /// exam shell can plug it into the save queue.</summary>
    public event Action<int, string>? AnswerChanged;
    protected void RaiseAnswer(int id, string text) => AnswerChanged?.Invoke(id, text);

    /// <summary>Convenience for subclasses: emit the answer AND notify
    /// observers that the question just transitioned answered/unanswered.
    /// Refreshing IsAnswered is critical — the exam shell's question
    /// navigator binds a green "answered" dot to that property, and the
    /// underlying AnswerChanged event only carries the new text.</summary>
    protected void Emit(string text)
    {
        // The event goes out before the IsAnswered notification, so a save handler sees the new
        // text first.
        RaiseAnswer(Id, text);
        OnPropertyChanged(nameof(IsAnswered));
    }

    /// <summary>Hook for composite questions to pass the current/locked
    /// state on to their children.</summary>
    protected virtual void MirrorStateToChildren() { }

    /// <summary>
    /// Composite subclasses override MirrorStateToChildren so that current and locked changes reach
    /// their children as well.
    /// </summary>
    partial void OnIsCurrentChanged(bool value) => MirrorStateToChildren();

    partial void OnIsLockedChanged(bool value) => MirrorStateToChildren();

    // -----------------------------------------------------------------
    //  Factory — maps Type and DisplayType to the concrete VM. DisplayType
    //  lets the same backend Type render differently per question.
    // -----------------------------------------------------------------
    public static QuestionViewModel Create(int number, QuestionDto q)
    {
        // Children win over any Type or DisplayType, so a DTO with children always becomes a
        // paragraph card.
        if (q.Children is { Count: > 0 })
            return new ParagraphQuestionViewModel(number, q);

        // File submission, audio recording and paragraph arranging have
        // their own VMs.
        if (q.Type == QuestionType.Essay && q.DisplayType == QDisplay.EssayFile)
            return new FileSubmissionQuestionViewModel(number, q);
        // DisplayType checks must come before the Type switch, otherwise these cases would fall
        // into FillText or MultipleChoice.
        if (q.Type == QuestionType.Essay && q.DisplayType == QDisplay.EssayAudio)
            return new AudioRecordingQuestionViewModel(number, q);
        if (q.Type == QuestionType.MultipleChoices
            && q.DisplayType == QDisplay.Arrange)
            return new ArrangeQuestionViewModel(number, q);

        // Any Type not listed, including future values, falls back to single choice.
        return q.Type switch
        {
            QuestionType.YesNo => new YesNoQuestionViewModel(number, q),
            QuestionType.MultipleChoices => new MultipleChoiceQuestionViewModel(number, q),
            QuestionType.FillText or QuestionType.Essay
                => new FillTextQuestionViewModel(number, q),
            _ => new SingleChoiceQuestionViewModel(number, q),
        };
    }
}
