using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Library;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một cột của biểu đồ phân bố điểm.</summary>
public sealed record ScoreBar(string Label, int Count, double Height);

/// <summary>Một mã đề (bản hoán vị) trong hộp "Mã đề".</summary>
public sealed partial class VariantRowVm : ObservableObject
{
    public int TestId { get; init; }
    public string Name { get; init; } = "";
    public int Count { get; init; }
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string? _editName;
    [ObservableProperty] private bool _isEditing;
}

/// <summary>Một phòng của Thư viện trong hộp chọn phòng.</summary>
public sealed partial class LibRoomPick : ObservableObject
{
    public string Name { get; init; } = "";
    public int Capacity { get; init; }
    public int Rows { get; init; }
    public int Cols { get; init; }
    public string? Layout { get; init; }
    /// <summary>Phòng đã có trong lịch thi của môn.</summary>
    public bool AlreadyIn { get; init; }
    public string Display => AlreadyIn ? $"{Name} · {Capacity} chỗ (đã có)" : $"{Name} · {Capacity} chỗ";
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Một học sinh trong Thư viện thí sinh.</summary>
public sealed partial class StudentRow : ObservableObject
{
    private readonly Action _onToggled;
    public StudentRow(LibStudent s, Action onToggled) { Student = s; _onToggled = onToggled; }
    public LibStudent Student { get; }
    public int Id => Student.Id;
    public string Code => Student.Code;
    public string FullName => Student.FullName;
    public string Group => Student.Group;
    public string Birthday => Student.Birthday ?? "";
    public string Gender => Student.Gender ?? "";
    [ObservableProperty] private bool _isSelected;
    partial void OnIsSelectedChanged(bool value) => _onToggled();
}
