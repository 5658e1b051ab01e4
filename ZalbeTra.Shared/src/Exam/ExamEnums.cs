/*
 * Shared exam enums whose members are numbered from 0 in declaration order, so ScoreRounding's int
 * casts map 0, 1 and 2 to Digits, Round25 and Round50.
 */
namespace ZalbeTra.Shared.Exam;

public enum ExamDisplayMode : byte { All, ByPart, ByQuestion, ByPartTimed, ByQuestionTimed }

public enum ViewScoreMode : int { No = 0, Total = 1, Detail = 2, DetailWithAnswers = 3 }

public enum QuestionType : byte
{
    YesNo, SingleChoice, MultipleChoices, FillText, Essay,
    Matching, Paragraph, Choices, AllTypes
}

public enum ScoreRoundingRule : byte { Digits, Round25, Round50 }
