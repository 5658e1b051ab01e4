using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>One statement inside a Type=0 question. Holds Yes / No / unanswered.</summary>
public sealed partial class YesNoStatementViewModel : ObservableObject
{
    public int Id { get; init; }
    public string? Html { get; init; }

    /// <summary>True=Yes, false=No, null=unanswered.</summary>
    [ObservableProperty]
    private bool? _value;
}

/// <summary>
/// Type 0 — a Yes/No question is a compound of N statements (A, B, C, D).
/// The student picks Yes or No for each one independently. Persisted as
/// a JSON object keyed by option id → "1"/"0".
///
/// Example: <c>{"101":"1","102":"1","103":"0","104":"1"} </c>
/// maps to student selections of Yes/Yes/No/Yes for A/B/C/D.
///
/// When no statement is answered, a null answer is emitted.
/// </summary>
public sealed class YesNoQuestionViewModel : QuestionViewModel
{
    public IReadOnlyList<YesNoStatementViewModel> Statements { get; }

    /// <summary>
    /// Answered only when every statement has a value; a partially answered or statement-less
    /// question is not.
    /// </summary>
    public override bool IsAnswered
        => Statements.Count > 0 && Statements.All(s => s.Value != null);

    public YesNoQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Statements = q.Options
            .Select(o => new YesNoStatementViewModel { Id = o.Id, Html = o.Html })
            .ToList();
    }

    public override void Restore(string answersText)
    {
        // Parse the JSON object {"id": "1"|"0"}; build a lookup once.
        var map = ParseMap(answersText);
        // Statements missing from the saved map are reset to unanswered rather than kept.
        foreach (var s in Statements)
            s.Value = map.TryGetValue(s.Id, out var v) ? v : (bool?)null;
        // Restore always emits, sending null when nothing was restored, so the save queue is
        // resynchronised.
        Emit(Statements.Any(s => s.Value != null) ? Serialize() : null!);
    }

    /// <summary>Builds the persisted JSON shape from the answered statements.</summary>
    public string Serialize()
        => "{" + string.Join(",", Statements
            .Where(s => s.Value != null)
            .Select(s => $"\"{s.Id}\":\"{(s.Value!.Value ? 1 : 0)}\"")) + "}";

    /// <summary>
    /// Never throws; any blank, non-object or malformed input yields an empty map.
    /// </summary>
    private static Dictionary<int, bool> ParseMap(string? json)
    {
        var dict = new Dictionary<int, bool>();
        // TrimStart on non-whitespace text always leaves at least one character, so indexing is
        // safe here.
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{')
            return dict;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Keys that are not integers are skipped.
                if (!int.TryParse(p.Name, out var id)) continue;
                // Accepts both "1" and the bare number 1; any other value is ignored.
                var v = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? p.Value.GetString()
                    : p.Value.ToString();
                if (v == "1") dict[id] = true;
                else if (v == "0") dict[id] = false;
            }
        }
        catch { /* malformed → start fresh */ }
        return dict;
    }
}
