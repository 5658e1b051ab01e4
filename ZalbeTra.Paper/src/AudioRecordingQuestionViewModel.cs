using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Essay + DisplayType 2 (audio recording).
///
/// Functionally the same as file submission, but exposed as its own
/// VM so the shell can mount a different pane.
/// </summary>
public sealed class AudioRecordingQuestionViewModel : FileSubmissionQuestionViewModel
{
    /// <summary>
    /// Adds no behaviour; the distinct type lets the shell pick a different pane.
    /// </summary>
    public AudioRecordingQuestionViewModel(int number, QuestionDto q) : base(number, q) { }
}
