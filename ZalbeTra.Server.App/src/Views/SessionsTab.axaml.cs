namespace ZalbeTra.Server.App.Views;

/// <summary>An action of a quick pick: the machine key the action resolves,
/// an icon glyph, a display name and a hint.</summary>
public sealed record ActionPick(string Key, string Icon, string Name, string Hint);
