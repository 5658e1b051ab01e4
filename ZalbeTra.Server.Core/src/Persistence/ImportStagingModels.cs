/*
 * Mutable staging shapes for an imported test. An ImportTest owns a list of questions and a list
 * of parts. Each ImportQuestion owns its answers and holds child questions through InverseParent,
 * which forms a tree of any depth.
 */
namespace ZalbeTra.Server.Core.Persistence;

public sealed class ImportAnswer
{
    public int Id { get; set; }
    public string? HtmlContent { get; set; }
    public bool IsCorrected { get; set; }
    public bool IsFixed { get; set; }
    public float Score { get; set; }
    public int DisplayIndex { get; set; }
    public string? Note { get; set; }
    public string? FillOptions { get; set; }
}

public sealed class ImportQuestion
{
    public int Id { get; set; }
    /// <summary>
    /// As an sbyte, this field and the other sbyte fields can hold only -128 to 127.
    /// </summary>
    public sbyte QuestionType { get; set; }
    public string? HtmlContent { get; set; }
    public float Score { get; set; }
    public string? Code { get; set; }
    public sbyte AllowedChoices { get; set; }
    public sbyte DisplayType { get; set; }
    public int ChildCols { get; set; }
    /// <summary>
    /// Lists start empty, but their setters are public, so a caller can still assign null to them.
    /// </summary>
    public List<ImportQuestion> InverseParent { get; set; } = new();
    public bool MixChildren { get; set; }
    public List<ImportAnswer> Answers { get; set; } = new();
    /// <summary>
    /// This is the only flag here that defaults to true. A question built without setting it counts
    /// as mixable, while MixChildren starts false.
    /// </summary>
    public bool Mixable { get; set; } = true;
    public string? QuestionGroup { get; set; }
    public string? Note { get; set; }
}

public sealed class ImportPart
{
    public int DisplayIndex { get; set; }
    public string? GroupKey { get; set; }
    public string? Html { get; set; }
    /// <summary>
    /// Held as text, unlike the float Score on questions and answers, so nothing here parses or
    /// checks its value.
    /// </summary>
    public string? Score { get; set; }
    public float Duration { get; set; }
    public sbyte QuestionType { get; set; }
    public int LayoutCols { get; set; }
    public bool FixedOrder { get; set; }
}

public sealed class ImportTest
{
    public string? Name { get; set; }
    public List<ImportQuestion> Questions { get; set; } = new();
    public List<ImportPart> Parts { get; set; } = new();
    public string? AssetScope { get; set; }
    public int TimingScope { get; set; }
    public string? PartTimes { get; set; }
    public int QuestionSec { get; set; }
}
