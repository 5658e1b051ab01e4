/*
 * Manages login passwords for the exam's students. ReloadAsync loads rows with stats from the
 * server into _all. ApplyFilter then copies the rows that match the search text into Students and
 * recomputes the summary. Passwords can be set for one row, by a chosen mode for every row
 * currently shown, or to each student's code for everyone. Busy stops commands from overlapping,
 * every command reports into Status, and the bulk commands reload the list afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang "Thí sinh" của kỳ thi: mật khẩu đăng nhập của từng học sinh; đặt một người hoặc hàng loạt theo kiểu.</summary>
public sealed partial class StudentsPasswordViewModel : ViewModelBase
{
    private readonly AppState _state;
    private List<StudentPwRow> _all = [];

    public ObservableCollection<StudentPwRow> Students { get; } = [];
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _summary = "";

    /// <summary>Kiểu mật khẩu khi đặt hàng loạt (cùng thứ tự với <see cref="Modes"/>).</summary>
    public IReadOnlyList<string> ModeOptions { get; } = ["Cùng một mật khẩu", "Mã học sinh", "Ngày sinh (ddMMyyyy)", "Ngẫu nhiên"];
    /// <summary>
    /// Must stay in the same order as ModeOptions, because ModeIndex indexes both.
    /// </summary>
    private static readonly PasswordMode[] Modes = [PasswordMode.Fixed, PasswordMode.Code, PasswordMode.Birthday, PasswordMode.Random];
    /// <summary>
    /// Starts at index 1, the student-code mode.
    /// </summary>
    [ObservableProperty] private int _modeIndex = 1;
    [ObservableProperty] private string _fixedValue = "";
    [ObservableProperty] private int _randomLength = 6;
    [ObservableProperty] private bool _overwrite;
    public bool IsFixedMode => ModeIndex == 0;
    public bool IsRandomMode => ModeIndex == 3;
    /// <summary>
    /// Both visibility flags derive from ModeIndex, so each change raises them.
    /// </summary>
    partial void OnModeIndexChanged(int value) { OnPropertyChanged(nameof(IsFixedMode)); OnPropertyChanged(nameof(IsRandomMode)); }

    public StudentsPasswordViewModel(AppState state)
    {
        _state = state;
        // Starts the first load without awaiting it; the list stays empty until the server
        // answers, and the returned task is discarded.
        _ = ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        var rows = await _state.Server.GetStudentsWithStatsAsync();
        _all = rows.Select(r => new StudentPwRow(r.StudentId, r.Code, r.FullName, r.SubjectCount, r.HasPassword, r.PasswordOnline)).ToList();
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchText.Trim();
        Students.Clear();
        // Case-insensitive substring match on code or full name, and an empty query keeps every
        // row; for example, the query an matches code AN01 and the name Lan.
        foreach (var r in _all.Where(r => q.Length == 0 || r.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || (r.FullName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)))
            Students.Add(r);
        // The summary counts all loaded rows, not only the filtered ones.
        Summary = $"{_all.Count} học sinh · {_all.Count(r => r.HasPassword)} đã có mật khẩu";
    }

    [RelayCommand]
    private async Task SetPassword(StudentPwRow? row)
    {
        if (row is null || Busy) return;
        var pw = row.NewPassword.Trim();
        if (pw.Length == 0) { Status = "Nhập mật khẩu mới cho " + row.Code + "."; return; }
        Busy = true;
        try
        {
            await _state.Server.SetStudentPasswordAsync(row.Id, pw);
            // Updates the row in place instead of reloading, and then only recounts the summary.
            row.NewPassword = ""; row.HasPassword = true;
            Status = $"Đã đặt mật khẩu cho {row.Code}.";
            ApplyFilterSummary();
        }
        catch (Exception ex) { Status = "Lỗi: " + ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>Đặt mật khẩu theo kiểu cho các học sinh đang hiện trong danh sách.</summary>
    [RelayCommand]
    private async Task ApplyMode()
    {
        // Targets only the rows visible under the current search, so an active filter narrows who
        // is changed.
        if (Busy || Students.Count == 0) return;
        if (IsFixedMode && FixedValue.Trim().Length == 0) { Status = "Nhập mật khẩu dùng chung."; return; }
        Busy = true;
        try
        {
            // ModeIndex is clamped into the range of Modes and the random length is raised to at
            // least 4, so 2 becomes 4. Overwrite is passed through to the server unchanged.
            var n = await _state.Server.SetStudentsPasswordByModeAsync(Students.Select(s => s.Id).ToList(), Modes[Math.Clamp(ModeIndex, 0, Modes.Length - 1)],
                FixedValue.Trim(), Math.Max(4, RandomLength), Overwrite);
            Status = $"Đã đặt mật khẩu cho {n} học sinh.";
            await ReloadAsync();
        }
        catch (Exception ex) { Status = "Lỗi: " + ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task SetAllToCode()
    {
        if (Busy) return;
        Busy = true;
        try
        {
            // Applies to every student, not just the filtered list; the server returns how many it
            // changed.
            var n = await _state.Server.SetDefaultPasswordsToCodeAsync(Overwrite);
            Status = $"Đã đặt mật khẩu = mã học sinh cho {n} học sinh.";
            await ReloadAsync();
        }
        catch (Exception ex) { Status = "Lỗi: " + ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Produces the same text as the summary in ApplyFilter, without rebuilding Students.
    /// </summary>
    private void ApplyFilterSummary() => Summary = $"{_all.Count} học sinh · {_all.Count(r => r.HasPassword)} đã có mật khẩu";
}
