/*
 * Keeps a fill-text answer as one string, counted as answered when non-blank, and exposes option
 * ids as blank ids; BlankText reads one blank when the string is a JSON object keyed by id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Shared.Exam;
using System.Text.Json;

namespace ZalbeTra.Paper;

/// <summary>
/// <para>`BlankIds` — id opcji w kolejności; puste, gdy pytanie nie jest fill-text albo ma
/// mniej niż dwie opcje.</para>
/// </summary>
public sealed partial class FillTextQuestionViewModel : QuestionViewModel
{
    [ObservableProperty]
    private string _text = "";

    public IReadOnlyList<int> BlankIds { get; }

    public override bool IsAnswered => !string.IsNullOrWhiteSpace(Text);

    public FillTextQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        // Options with ids 3 and 7 give [3, 7], while a single option gives an empty list.
        BlankIds = q.Type == QuestionType.FillText && q.Options.Count > 1
            ? q.Options.Select(o => o.Id).ToList()
            : Array.Empty<int>();
    }

    /// <summary>Tekst blanku danego id — pusty, gdy brak.</summary>
    public string BlankText(int blankId)
    {
        // Only text starting with '{' after whitespace reaches the JSON parser.
        if (string.IsNullOrWhiteSpace(Text) || Text.TrimStart()[0] != '{') return "";
        try
        {
            using var doc = JsonDocument.Parse(Text);
            return doc.RootElement.TryGetProperty(blankId.ToString(), out var v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? ""
                    : "";
        }
        catch (JsonException) { return ""; }
    }

    public override void Restore(string? answersText)
    {
        // Setting Text runs OnTextChanged when the value differs, so a restored answer is emitted
        // too.
        Text = answersText ?? "";
    }

    partial void OnTextChanged(string value)
    {
        Emit(value);
    }
}
