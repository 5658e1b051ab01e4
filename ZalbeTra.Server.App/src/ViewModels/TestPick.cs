/*
 * Pairs a non-nullable Id, zero when unset, with a Name defaulting to empty.
 */
namespace ZalbeTra.Server.App.ViewModels;

public sealed class TestPick
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
}
