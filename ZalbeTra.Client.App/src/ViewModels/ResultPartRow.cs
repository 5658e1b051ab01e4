/*
 * Immutable row of display values; Name, CountText and ScoreText must be set when it is created.
 */
namespace ZalbeTra.Client.App.ViewModels;

public sealed class ResultPartRow
{
    public required string Name { get; init; }
    public required string CountText { get; init; }
    public required string ScoreText { get; init; }
    public string PercentText { get; init; } = "";
    public double Percent { get; init; }
    public bool IsOk { get; init; }
}
