using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core.Content;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một ca thi (slot) — tick: phòng này thi ca nào.</summary>
public sealed partial class SlotToggle : ObservableObject
{
    public int? SlotId { get; init; }
    public string Name { get; init; } = "";
    [ObservableProperty]
    private bool _isChecked;
}

/// <summary>Một phòng trong lịch thi. Tick từng ca cụ thể; không có ca nào = phòng chạy mọi ca.</summary>
public sealed class RoomScheduleRow : ObservableObject
{
    public string RoomName { get; init; } = "";
    /// <summary>Sĩ số phòng.</summary>
    public int Capacity { get; init; }
    public int ExamRoomId { get; set; }
    /// <summary>Sơ đồ máy của phòng.</summary>
    public int Rows { get; init; }
    public int Cols { get; init; }
    public ObservableCollection<SlotToggle> Slots { get; } = new();
}

/// <summary>Một ca trong bảng ca (quản lý riêng, dùng lại được).</summary>
public sealed class SlotMgmtRow { public int Id { get; init; } public string Display { get; init; } = ""; }

/// <summary>Lịch thi (Phòng + Ca) của MỘT môn ĐÃ TỒN TẠI — mở từ dashboard "Phòng/lịch thi".
/// Không có ca nào → mỗi phòng là một dòng lịch không ca; có ca → mỗi ca được tick của phòng là một dòng lịch.
/// Sửa xong bấm "Lưu lịch thi".</summary>
public sealed partial class SubjectScheduleViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;

    [ObservableProperty] private bool _hasSlots;
    public ObservableCollection<RoomScheduleRow> Rooms { get; } = new();
    public ObservableCollection<SlotMgmtRow> SlotList { get; } = new();
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _newRoomName = "";
    [ObservableProperty] private int _newRoomCapacity = 40;
    [ObservableProperty] private string _newSlotName = "";
    [ObservableProperty] private string _newSlotTime = "";

    public SubjectScheduleViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        _ = LoadAsync();
    }

    /// <summary>Tạo hộp chọn "Thêm phòng từ danh sách phòng thi" — kèm các phòng đã có trong lịch.</summary>
    public RoomPickerDialogViewModel BuildRoomPicker()
        => new(_state, Rooms.Select(r => r.RoomName).ToHashSet(System.StringComparer.OrdinalIgnoreCase));

    /// <summary>Tải lại lịch thi — đảm bảo luôn thấy mới nhất.</summary>
    public void ReloadNow() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var slots = _state.Server.Slots();
        HasSlots = slots.Count > 0;
        SlotList.Clear();
        foreach (var s in slots)
            SlotList.Add(new SlotMgmtRow { Id = s.Id, Display = string.IsNullOrWhiteSpace(s.SlotTime) ? s.Name : s.Name + " · " + s.SlotTime });
        var roomMap = _state.Server.Rooms().ToDictionary(r => r.Id, r => r);
        var schedules = _state.Server.SchedulesOf(_subjectId);
        Rooms.Clear();
        // Each room gets one row however many slots it is scheduled for.
        foreach (var rid in schedules.Select(s => s.RoomId).Distinct())
        {
            // A schedule whose room is no longer in the room list gets no row.
            if (!roomMap.TryGetValue(rid, out var rm)) continue;
            var row = new RoomScheduleRow { RoomName = rm.Name, Capacity = rm.Capacity, ExamRoomId = rm.Id, Rows = rm.Rows, Cols = rm.Cols };
            if (slots.Count > 0)
            {
                foreach (var s in slots) row.Slots.Add(new SlotToggle { SlotId = s.Id, Name = s.Name, IsChecked = Has(rm.Id, s.Id) });
            }
            Rooms.Add(row);
        }
        Status = Rooms.Count == 0 ? "Chưa có phòng cho môn này. Bấm “Thêm phòng” để thêm." : "";

        // Slots are compared as nullable, so a slotless schedule only matches a null slot id.
        bool Has(int roomId, int? slotId) => schedules.Any(x => x.RoomId == roomId && x.SlotId == slotId);
    }

    private async Task PersistAsync()
    {
        var map = new System.Collections.Generic.List<(int, int?, string?)>();
        // This rebuilds the whole mapping from the rows on screen, and rows without a positive
        // room id are left out. When slots exist, a room with no ticked slot adds one slotless entry.
        foreach (var r in Rooms.Where(r => r.ExamRoomId > 0))
        {
            if (!HasSlots || !r.Slots.Any(s => s.IsChecked)) map.Add((r.ExamRoomId, null, null));
            else foreach (var s in r.Slots.Where(s => s.IsChecked)) map.Add((r.ExamRoomId, s.SlotId, null));
        }
        await _state.Server.SaveSubjectSchedulesAsync(_subjectId, map);
        // Reloading rebuilds the rows from what the server now returns.
        await LoadAsync();
    }

    /// <summary>Thêm nhiều phòng từ Picker vào lịch.
    /// Giữ nguyên các dòng đã có (không thêm trùng phòng-ca); không có ca nào thì thêm phòng không ca,
    /// có ca thì thêm (phòng, ca) cho từng ca.</summary>
    public async Task AddPickedRoomsAsync(System.Collections.Generic.IEnumerable<string> names)
    {
        var byName = _state.Server.Rooms().ToDictionary(r => r.Name, r => r.Id, System.StringComparer.OrdinalIgnoreCase);
        var slots = _state.Server.Slots();
        // The current schedules are carried into the map so they are kept. The third item is
        // always null.
        var map = _state.Server.SchedulesOf(_subjectId).Select(s => (s.RoomId, (int?)s.SlotId, (string?)null)).ToList();
        // This one set rejects both pairs that already exist and repeats within the picked names.
        var existed = new HashSet<(int r, int? s)>(map.Select(i => (i.Item1, i.Item2)));
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
        {
            // Names are trimmed and matched ignoring case. Names with no matching room are
            // skipped.
            if (!byName.TryGetValue(name.Trim(), out var rid)) continue;
            // Without slots a room gets one slotless entry. With slots it gets one entry per slot,
            // so every slot is ticked.
            if (slots.Count == 0) { if (existed.Add((rid, null))) map.Add((rid, null, null)); }
            else foreach (var s in slots) if (existed.Add((rid, s.Id))) map.Add((rid, s.Id, null));
        }
        await _state.Server.SaveSubjectSchedulesAsync(_subjectId, map);
        await LoadAsync();
    }

    [RelayCommand] private async Task RemoveRoom(RoomScheduleRow row)
    {
        if (row is null) return;
        // The row must leave Rooms before persisting, because PersistAsync builds the saved map
        // from Rooms.
        Rooms.Remove(row);
        await PersistAsync();
        // This is set after the reload, so it replaces the status that LoadAsync wrote.
        Status = $"Đã xóa phòng “{row.RoomName}” khỏi môn thi.";
    }

    [RelayCommand] private async Task AddSlot()
    {
        if (string.IsNullOrWhiteSpace(NewSlotName)) return;
        // The slot time is optional, and a blank entry is sent as null.
        await _state.Server.AddSlotAsync(NewSlotName.Trim(), null, string.IsNullOrWhiteSpace(NewSlotTime) ? null : NewSlotTime.Trim());
        NewSlotName = ""; NewSlotTime = "";
        await LoadAsync();
    }

    [RelayCommand] private async Task DeleteSlot(SlotMgmtRow? s)
    {
        if (s is null) return;
        await _state.Server.DeleteSlotAsync(s.Id);
        await LoadAsync();
    }

    [RelayCommand] private async Task AddRoom()
    {
        if (string.IsNullOrWhiteSpace(NewRoomName)) return;
        var name = NewRoomName.Trim();
        await _state.Library.AddRoomIfMissingAsync(name, NewRoomCapacity);
        // The room is also created in the exam and scheduled for this subject, so it shows in the list.
        if (!_state.Server.Rooms().Any(r => string.Equals(r.Name, name, System.StringComparison.OrdinalIgnoreCase)))
            await _state.Server.AddRoomAsync(name, NewRoomCapacity, null, 0, 0, null);
        // Capacity goes back to its default of 40 for the next room.
        NewRoomName = ""; NewRoomCapacity = 40;
        await AddPickedRoomsAsync([name]);
    }

    /// <summary>
    /// The message comes after the reload, so the count is the number of rooms the server returned.
    /// </summary>
    [RelayCommand] private async Task Save() { await PersistAsync(); Status = $"Đã lưu lịch thi ({Rooms.Count} phòng)."; }
}

/// <summary>Một ô trong sơ đồ chọn máy.</summary>
public sealed class SeatCellVm
{
    public bool Occupied { get; init; }
    /// <summary>
    /// A cell counts as having a machine unless set otherwise.
    /// </summary>
    public bool HasMachine { get; init; } = true;
    public string Sbd { get; init; } = "";
    public string Code { get; init; } = "";
    public IBrush Background { get; init; } = Brushes.Transparent;
}
