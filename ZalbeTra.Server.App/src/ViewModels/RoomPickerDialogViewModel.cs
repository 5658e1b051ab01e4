/*
 * Backs the room library screens with three view models. The picker dialog loads every library
 * room into a master list and shows a search-filtered subset. It counts checked rooms across the
 * whole list and copies the checked rooms into the exam server. A library row recomputes its
 * capacity and grid label from rows, cols and layout. The library page adds, saves layouts and
 * deletes rooms, reloading the list after each change. Both constructors start loading without
 * awaiting, so the lists stay empty until the library call finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core.Seating;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Hộp thoại chọn phòng từ Thư viện để thêm vào kỳ thi.</summary>
public sealed partial class RoomPickerDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly HashSet<string> _memberNames;
    /// <summary>
    /// Master list of all library rooms; Items holds only the filtered view, so a checked room that
    /// a later search hides stays checked and is still counted and added.
    /// </summary>
    private List<LibRoomPick> _all = new();

    [ObservableProperty] private bool _allChecked;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _newRoomName = "";
    [ObservableProperty] private string _newRoomCapacity = "40";

    /// <summary>Có phòng nào đã được thêm vào kỳ thi hay chưa.</summary>
    public bool Changed { get; private set; }

    public ObservableCollection<LibRoomPick> Items { get; } = new();

    /// <summary>Tên các phòng đã chọn thêm.</summary>
    public List<string> AddedNames { get; } = new();

    public RoomPickerDialogViewModel(AppState state, HashSet<string> memberNames)
    {
        _state = state;
        _memberNames = memberNames;
        // Not awaited: the dialog opens with no rooms and fills in once RoomsAsync completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var rooms = await _state.Library.RoomsAsync();
        _all = rooms.Select(r => new LibRoomPick
        {
            Name = r.Name,
            Capacity = r.Capacity,
            Rows = r.Rows,
            Cols = r.Cols,
            Layout = r.Layout,
            AlreadyIn = _memberNames.Contains(r.Name)
        }).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // An empty or whitespace-only search shows every room; otherwise it is a case-insensitive
        // substring test, so "a1" matches "A101".
        var q = Search.Trim();
        Items.Clear();
        foreach (var r in _all)
            if (q.Length <= 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                Items.Add(r);
        // If AllChecked was true, this change fires OnAllCheckedChanged(false), which unchecks the
        // newly visible rows; if it was already false, nothing is unchecked.
        AllChecked = false;
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // The visible count comes from Items, but the chosen count covers all of _all, including
        // rows the current filter hides.
        Status = $"{Items.Count} phòng · đã chọn {_all.Count(r => r.IsSelected && !r.AlreadyIn)}";
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnAllCheckedChanged(bool value)
    {
        // Only visible rows not yet in the exam are toggled; hidden rows keep their state.
        foreach (var r in Items.Where(r => !r.AlreadyIn))
            r.IsSelected = value;
        UpdateStatus();
    }

    [RelayCommand]
    private async Task AddNew()
    {
        var name = (NewRoomName ?? "").Trim();
        if (name.Length == 0)
        {
            Status = "Nhập tên phòng.";
            return;
        }
        // Any text that is not a positive integer, such as "0", "-5" or "abc", falls back to 40.
        int capacity = int.TryParse((NewRoomCapacity ?? "").Trim(), out var n) && n > 0 ? n : 40;
        await _state.Library.AddRoomIfMissingAsync(name, capacity, 0, 0, null);
        NewRoomName = "";
        NewRoomCapacity = "40";
        // Rebuilds _all from new LibRoomPick objects, so checks made before the add are not
        // carried over.
        await LoadAsync();
        Status = "Đã thêm '" + name + "' vào Thư viện.";
    }

    /// <summary>Thêm các phòng đã chọn vào kỳ thi; phòng đã có cùng tên thì bỏ qua.</summary>
    public async Task<bool> AddSelectedAsync()
    {
        // Blocks a second call while one is still running; Busy is cleared in the finally block.
        if (Busy) return false;
        var picked = _all.Where(r => r.IsSelected && !r.AlreadyIn).ToList();
        if (picked.Count == 0)
        {
            Status = "Chưa chọn phòng nào.";
            return false;
        }
        Busy = true;
        try
        {
            // Names are matched case-insensitively here, so an exam room "a101" stops "A101" from
            // being added again, yet "A101" is still recorded in AddedNames.
            var examNames = _state.Server.Rooms().Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var r in picked)
            {
                if (!examNames.Contains(r.Name))
                    await _state.Server.AddRoomAsync(r.Name, r.Capacity, null, r.Rows, r.Cols, r.Layout);
                AddedNames.Add(r.Name);
            }
            // Reached only if every add succeeds; an exception midway leaves earlier rooms added
            // while Changed stays false.
            Changed = true;
            return true;
        }
        catch (Exception ex)
        {
            Status = "Lỗi: " + ex.Message;
            return false;
        }
        finally
        {
            Busy = false;
        }
    }
}

/// <summary>Một dòng trong danh sách phòng của Thư viện.</summary>
public sealed partial class RoomLibRow : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = "";

    [ObservableProperty] private int _rows;
    [ObservableProperty] private int _cols;
    [ObservableProperty] private string? _layout;

    /// <summary>Tổng số máy — tính từ sơ đồ trên lưới rows×cols.</summary>
    public int Capacity => RoomLayout.Count(Layout, Rows, Cols);

    /// <summary>Kích thước lưới đang lưu, vd. "5×6 · 28 máy", hoặc "chưa đặt sơ đồ máy".</summary>
    public string GridText => Rows <= 0 || Cols <= 0
        ? "chưa đặt sơ đồ máy"
        : $"{Rows}×{Cols} · {Capacity} máy";

    /// <summary>
    /// Capacity and GridText are computed values with no stored field, so each change to rows, cols
    /// or layout must raise both notifications itself.
    /// </summary>
    partial void OnRowsChanged(int value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }

    partial void OnColsChanged(int value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }

    partial void OnLayoutChanged(string? value)
    {
        OnPropertyChanged(nameof(Capacity));
        OnPropertyChanged(nameof(GridText));
    }
}

/// <summary>Trang "Thư viện nội dung" — danh sách phòng, thay đổi được lưu ngay.</summary>
public sealed partial class RoomsLibraryViewModel : ViewModelBase
{
    private readonly AppContext _app;
    public ObservableCollection<RoomLibRow> Rooms { get; } = new();

    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private int _newRows = 5;
    [ObservableProperty] private int _newCols = 6;
    [ObservableProperty] private string _status = "";

    public RoomsLibraryViewModel(AppContext app)
    {
        _app = app;
        // Not awaited; Rooms fills after the library call returns.
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Cleared before the await, so the list is briefly empty during each reload.
        Rooms.Clear();
        foreach (var r in await _app.Library.RoomsAsync())
            Rooms.Add(new RoomLibRow { Id = r.Id, Name = r.Name, Rows = r.Rows, Cols = r.Cols, Layout = r.Layout });
    }

    [RelayCommand]
    private async Task Add()
    {
        if (string.IsNullOrWhiteSpace(NewName)) return;
        // A non-positive size becomes 0, and then no layout is built and the room is stored
        // without a seat map.
        int rows = NewRows > 0 ? NewRows : 0;
        int cols = NewCols > 0 ? NewCols : 0;
        var layout = rows > 0 && cols > 0 ? RoomLayout.AllOn(rows, cols) : null;
        int capacity = RoomLayout.Count(layout, rows, cols);
        if (capacity <= 0) capacity = 40;    // chưa có sơ đồ thì dùng số sĩ số mặc định
        await _app.Library.AddRoomAsync(NewName.Trim(), capacity, rows, cols, layout);
        NewName = "";
        await ReloadAsync();
    }

    /// <summary>Lưu sơ đồ máy của một phòng trong Thư viện — sĩ số được tính lại từ sơ đồ.</summary>
    public async Task ApplyLayoutAsync(RoomLibRow row, int rows, int cols, string layout)
    {
        // Capacity is derived from the layout just passed in, not from the row's stored values.
        int cap = RoomLayout.Count(layout, rows, cols);
        await _app.Library.UpdateRoomAsync(row.Id, row.Name, cap, rows, cols, layout);
        Status = $"Đã lưu sơ đồ phòng {row.Name}: {cap} máy ({rows}×{cols}).";
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task Delete(RoomLibRow? r)
    {
        // The command may pass null when no row is bound; that call is ignored.
        if (r == null) return;
        await _app.Library.DeleteRoomAsync(r.Id);
        await ReloadAsync();
    }
}
