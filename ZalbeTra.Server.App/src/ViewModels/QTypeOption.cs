namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Descriptor of a question type: its stored value and display label.
/// </summary>
public sealed record QTypeOption(int Value, string Label)
{
    /// <summary>
    /// Menus without an item template display ToString, so show the label, not record syntax.
    /// </summary>
    public override string ToString() => Label;
}
