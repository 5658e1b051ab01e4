using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một hàng trong danh sách kỳ thi (đổi tên tại chỗ).</summary>
public sealed partial class ExamRowViewModel : ObservableObject
{
    public ExamRowViewModel(ExamEntry entry) { Entry = entry; _name = entry.Name; _info = entry.Info; }
    public ExamEntry Entry { get; set; }
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _info;
    [ObservableProperty] private string? _editName;
    [ObservableProperty] private bool _isEditing;
}
