namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Descriptor of a report template.
/// </summary>
public sealed record ReportTemplateItem(string Key, string Name, string Icon, string Hint);
