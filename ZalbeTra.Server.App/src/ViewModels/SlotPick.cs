/*
 * Pairs an optional numeric Id with a Name that defaults to empty.
 */
namespace ZalbeTra.Server.App.ViewModels;

public sealed class SlotPick
{
    public int? Id { get; init; }
    public string Name { get; init; } = "";
}
