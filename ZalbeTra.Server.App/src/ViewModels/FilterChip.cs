/*
 * Pairs a fixed label and value with an active flag whose changes notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

public sealed partial class FilterChip : ObservableObject
{
    public string Label { get; }
    public string Value { get; }

    [ObservableProperty] private bool _isActive;

    public FilterChip(string label, string value, bool active)
    {
        Label = label;
        Value = value;
        // Writing the field bypasses the generated IsActive setter, so construction raises no
        // change notification.
        _isActive = active;
    }
}
