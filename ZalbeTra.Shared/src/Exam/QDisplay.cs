/*
 * Display-type codes are stored as ints next to a QuestionType, and the checks count a code only
 * for the question types they name. IsPracticalFile is true only for Essay with EssayAudio or
 * EssayFile, and IsChoiceLeftRight needs code 1 on SingleChoice, MultipleChoices or Choices.
 */
namespace ZalbeTra.Shared.Exam;

public static class QDisplay
{
    public const int Default = 0;
    public const int EssayFile = 5;
    public const int EssayAudio = 2;
    public const int ChoiceLeftRight = 1;
    public const int MatchingWire = 6;
    public const int MatchingDrag = 8;
    public const int Arrange = 7;
    public const int ParagraphGrid = 9;

    public static bool IsPracticalFile(QuestionType type, int displayType)
        => type == QuestionType.Essay && (displayType == EssayAudio || displayType == EssayFile);

    public static bool IsChoiceLeftRight(QuestionType type, int displayType)
        => displayType == ChoiceLeftRight &&
           (type == QuestionType.Choices
            || type == QuestionType.SingleChoice || type == QuestionType.MultipleChoices);
}
