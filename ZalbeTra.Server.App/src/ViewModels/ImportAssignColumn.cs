using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một đích có thể gán cho thí sinh (phòng thi, ca coi); Id null nghĩa là bỏ qua.</summary>
public sealed record AssignTarget(int? Id, string Name);

public sealed partial class ImportValueMap : ObservableObject
{
    public string Value { get; init; } = "";
    [ObservableProperty] private AssignTarget? _target;
}

/// <summary>
/// Cột phân công trên bảng xem trước nhập thí sinh: chọn cột nguồn và bảng gán giá trị → đích
/// khi kỳ thi có 2+ đích (phòng thi, ca coi).
/// </summary>
public sealed partial class ImportAssignColumn : ObservableObject
{
    public string Label { get; }
    /// <summary>Có từ 2 đích trở lên → cần chọn cột và lập bảng gán.</summary>
    public bool Active { get; }
    public int? AutoId { get; }
    public string AutoNote { get; }

    public ObservableCollection<AssignTarget> Targets { get; } = new();
    public ObservableCollection<ColumnOption> ColumnChoices { get; }
    public ObservableCollection<ImportValueMap> Maps { get; } = new();

    [ObservableProperty]
    private ColumnOption? _column;

    /// <summary>Chỉ hiện bảng gán khi có 2+ đích và đã chọn cột; kỳ thi chỉ có 1 đích thì tự gán.</summary>
    public bool ShowMaps => Active && Column is { Index: >= 0 };
    public int UnmatchedCount => ShowMaps ? Maps.Count(m => m.Target?.Id == null) : 0;

    public ImportAssignColumn(string label, IReadOnlyList<AssignTarget> targets,
                              ObservableCollection<ColumnOption> columnChoices)
    {
        Label = label;
        ColumnChoices = columnChoices;
        // Targets[0] is always the skip entry with a null Id. Unmatched values fall back to it,
        // and UnmatchedCount counts it.
        Targets.Add(new AssignTarget(null, "(bỏ qua)"));
        foreach (var t in targets) Targets.Add(t);
        Active = targets.Count > 1;
        // With exactly one target, Resolve gives every row its Id whatever the column. With none,
        // AutoId stays null.
        AutoId = targets.Count == 1 ? targets[0].Id : null;
        AutoNote = targets.Count == 1 ? "Tự gán " + label.ToLowerInvariant() + ": " + targets[0].Name : "";
    }

    /// <summary>Dựng lại bảng giá trị → đích theo cột chọn: giá trị khác nhau, đích thử khớp tên.</summary>
    public void RebuildMaps(List<string[]> grid, int headerRow)
    {
        // Detach the handlers first so discarded maps no longer raise MapEdited.
        foreach (var m in Maps) m.PropertyChanged -= OnMapChanged;
        Maps.Clear(); OnPropertyChanged(nameof(ShowMaps));
        if (!ShowMaps) return;
        var idx = Column!.Index;
        // The first headerRow rows are skipped, and blank cells and short rows are dropped. Values
        // are deduplicated and sorted ignoring case, so "A1", "a1 ", "B2" give "A1", "B2".
        var vals = grid.Skip(headerRow).Select(r => idx >= 0 && idx < r.Length ? (r[idx] ?? "").Trim() : "")
                       .Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                       .OrderBy(v => v, StringComparer.OrdinalIgnoreCase);
        foreach (var v in vals)
        {
            var match = Targets.FirstOrDefault(t => t.Id != null
                      && string.Equals(t.Name.Trim(), v, StringComparison.OrdinalIgnoreCase));
            var m = new ImportValueMap { Value = v, Target = match ?? Targets[0] };
            m.PropertyChanged += OnMapChanged;
            Maps.Add(m);
        }
    }

    private void OnMapChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImportValueMap.Target)) MapEdited?.Invoke();
    }

    /// <summary>Đích của một dòng: đích duy nhất (tự gán) hoặc theo bảng gán; null nếu bỏ qua/chưa khớp.</summary>
    public int? Resolve(string[] row)
    {
        if (AutoId != null) return AutoId;
        if (!ShowMaps) return null;
        var idx = Column!.Index;
        var v = idx >= 0 && idx < row.Length ? (row[idx] ?? "").Trim() : "";
        if (v.Length == 0) return null;
        // This uses the same case-insensitive comparison as RebuildMaps, so "a1" finds the "A1"
        // entry. A value not in Maps gives null.
        var m = Maps.FirstOrDefault(x => string.Equals(x.Value, v, StringComparison.OrdinalIgnoreCase));
        return m is { Target: { } t } ? t.Id : null;
    }

    public event System.Action? MapEdited;
    public event System.Action? ColumnPicked;
    /// <summary>
    /// Changing the column does not rebuild Maps. RebuildMaps has to be called with the grid.
    /// </summary>
    partial void OnColumnChanged(ColumnOption? value) { OnPropertyChanged(nameof(ShowMaps)); ColumnPicked?.Invoke(); }
}

/// <summary>Lựa chọn cột nguồn trong dropdown; Index âm nghĩa là không dùng cột.</summary>
public sealed class ColumnOption
{
    public int Index { get; init; }
    public string Display { get; init; } = "";
}
