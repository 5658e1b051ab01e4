namespace ZalbeTra.Server.Core.Packaging;

/// <summary>One <c>&lt;answer id="..."&gt;</c> row of an exam paper.</summary>
public sealed record PkgAnswer(
    /// <summary><c>&lt;answer id="…"&gt;</c> attribute — pairs with <see cref="PkgQuestion.AnswerRefs"/>.</summary>
    int Id,
    /// <summary>Inner <c>&lt;answer&gt;</c> HTML body.</summary>
    string Html,
    /// <summary>Sort order matching <c>&lt;question_answer display_index="…"&gt;</c>.</summary>
    int DisplayIndex,
    /// <summary>Whether the answer was corrected (<c>corrected="1"</c>).</summary>
    bool IsCorrected,
    /// <summary>Whether the answer was fixed (<c>fix="1"</c>).</summary>
    bool IsFixed);
