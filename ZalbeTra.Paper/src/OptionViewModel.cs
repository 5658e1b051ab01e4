using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Paper;

/// <summary>One answer option of a choice/arrange question: id, HTML and the checked state.</summary>
public sealed partial class OptionViewModel : ObservableObject
{
    public int Id { get; init; }
    public string? Html { get; init; }

    [ObservableProperty]
    private bool _isChecked;
}
