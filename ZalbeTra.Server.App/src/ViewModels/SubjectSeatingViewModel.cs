/*
 * Turns the server's seating snapshot for one subject into per-room grids of colored cells for
 * display, and offers two commands that change server state: saving a room's grid size and running
 * the arrange. Each successful command calls Load again, which clears and rebuilds every room from
 * a fresh snapshot, so cells are never edited locally. A shared Busy flag keeps the two commands
 * from overlapping, and Status holds the latest result or error text.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>One room's seating grid: its size (editable) and a snapshot of cells to draw.</summary>
public sealed partial class RoomGridVm : ObservableObject
{
    public int RoomId { get; init; }
    public string RoomName { get; init; } = "";
    public ObservableCollection<SeatCellVm> Cells { get; } = new();

    [ObservableProperty] private int _rows;
    [ObservableProperty] private int _cols;

    /// <summary>Human summary line, e.g. "(lưới 4×6)" or "(chưa đặt lưới)".</summary>
    public string GridText => Rows <= 0 || Cols <= 0 ? "(chưa đặt lưới — đặt ở Thư viện Phòng)" : $"(lưới {Rows}×{Cols})";
}

/// <summary>
/// Seating board for one subject. Rooms are assigned and students assigned/imported in
/// <c>ExamScheduleViewModel</c>; here you set each room's seat-grid size and run
/// the arrange so random SBD draws become real seat assignments.
/// </summary>
public sealed partial class SubjectSeatingViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public ObservableCollection<RoomGridVm> Rooms { get; } = new();
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    /// <summary>Pastel backgrounds distinguishing contiguous subject blocks.</summary>
    private static readonly string[] Palette =
        ["#E3F2FD", "#FFF3E0", "#E8F5E9", "#F3E5F5", "#FFEBEE", "#E0F7FA", "#FCE4EC", "#F9FBE7", "#EDE7F6", "#E0F2F1"];
    private static readonly IBrush EmptyBrush = new SolidColorBrush(Color.Parse("#F5F5F5"));
    private static readonly IBrush NoMachineBrush = new SolidColorBrush(Color.Parse("#ECEFF1"));

    public SubjectSeatingViewModel(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
        Load();
    }

    private void Load()
    {
        var seating = _state.Server.SubjectSeating(_subjectId);
        var codeBrush = new Dictionary<string, IBrush>();
        int next = 0;
        // Gives each distinct Code one brush, in order of first appearance within a single Load.
        // The dictionary and counter are rebuilt on every Load, so a code's color can change after
        // a reload. With ten palette entries, the eleventh distinct code reuses the first color
        // (10 % 10 = 0).
        IBrush BrushFor(string code)
        {
            if (codeBrush.TryGetValue(code, out var b))
                return b;
            b = new SolidColorBrush(Color.Parse(Palette[next % Palette.Length]));
            next++;
            codeBrush[code] = b;
            return b;
        }

        Rooms.Clear();
        foreach (var room in seating)
        {
            var vm = new RoomGridVm { RoomId = room.RoomId, RoomName = room.RoomName, Rows = room.Rows, Cols = room.Cols };
            foreach (var cell in room.Cells)
            {
                // A seat counts as occupied only when Sbd is neither null nor empty.
                bool occ = !string.IsNullOrEmpty(cell.Sbd);
                // Background precedence: a seat without a machine gets NoMachineBrush whatever it
                // holds. An occupied seat with a non-empty code gets that code's palette color.
                // Anything else, such as an empty seat or an occupied one with no code, gets
                // EmptyBrush.
                vm.Cells.Add(new SeatCellVm
                {
                    Occupied = occ,
                    HasMachine = cell.HasMachine,
                    Sbd = cell.Sbd ?? "",
                    Code = cell.Code ?? "",
                    Background = !cell.HasMachine ? NoMachineBrush
                        : occ && !string.IsNullOrEmpty(cell.Code) ? BrushFor(cell.Code) : EmptyBrush,
                });
            }
            Rooms.Add(vm);
        }

        if (Rooms.Count == 0)
            Status = "Chưa có phòng cho môn. Vào “Lịch thi” gán phòng, thêm thí sinh, rồi quay lại xếp chỗ.";
    }

    /// <summary>Set a room's seat grid (rows × cols) and apply it.</summary>
    [RelayCommand]
    private async Task SaveGrid(RoomGridVm? room)
    {
        // A null room, or a command already running, makes this a no-op rather than queueing a
        // second request.
        if (room is null || Busy)
            return;
        Busy = true;
        try
        {
            // Negative sizes are sent as 0, which GridText treats as no grid set.
            await _state.Server.SetRoomGridAsync(room.RoomId, Math.Max(0, room.Rows), Math.Max(0, room.Cols));
            Status = $"Đã lưu lưới {room.Rows}×{room.Cols} cho phòng {room.RoomName}.";
            // Reload so the cells reflect the grid as the server now lays it out.
            Load();
        }
        catch (Exception ex)
        {
            Status = "Lỗi lưu lưới: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Write the arranged seating plan to an .xlsx at <paramref name="path"/>.</summary>
    public void ExportTo(string path)
    {
        // Exceptions from the export are not caught here and reach the caller. Status changes only
        // after the export returns.
        _state.Server.ExportSeating(_subjectId, path);
        Status = "Đã xuất bố trí: " + System.IO.Path.GetFileName(path);
    }

    [RelayCommand]
    private async Task Arrange()
    {
        if (Busy)
            return;
        Busy = true;
        // Set before the await so it shows while the arrange runs. On success it is replaced by
        // the server's own message.
        Status = "Đang xếp chỗ & gán mã đề…";
        try
        {
            var res = await _state.Server.ArrangeSubjectAsync(_subjectId);
            Status = res.Message;
            Load();
        }
        catch (Exception ex)
        {
            Status = "Lỗi xếp chỗ: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
