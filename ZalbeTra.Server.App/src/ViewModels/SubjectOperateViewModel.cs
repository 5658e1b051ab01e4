/*
 * Drives the live operate tab of one subject. A DispatcherTimer calls Refresh every 1.5 seconds,
 * and every filter, sort, search change or command also ends in Refresh. Refresh reads a fresh
 * snapshot, recomputes counters and permissions, resyncs the slot and room chips and the switch
 * and exit request lists, and reconciles Participants in place with the filtered, sorted
 * candidates. The filter state lives in _filter, _slot, _room, _sortKey and _sortDesc, and Matches
 * and Ordered apply it on each refresh. Bulk actions work on the selected rows through OnSelected,
 * and Dispose must be called to stop the timer.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Tab "Điều hành" của một môn: danh sách thí sinh cập nhật trực tiếp (lọc theo trạng thái, ca, phòng,
/// tìm kiếm, sắp xếp), yêu cầu đổi máy / xin thoát, mở và thu bài môn, thao tác hàng loạt.
/// </summary>
public sealed partial class SubjectOperateViewModel : ViewModelBase, IDisposable
{
    private readonly AppState _state;
    private readonly DispatcherTimer _timer;
    private readonly Action? _onChanged;
    /// <summary>
    /// Null means all; otherwise one of Finished, Testing, Discon or NotLogin, where Discon means
    /// still testing but offline.
    /// </summary>
    private string? _filter;
    /// <summary>
    /// Null means no slot or room filter; otherwise the exact name a candidate must have.
    /// </summary>
    private string? _slot, _room;
    private string _sortKey = "Sbd";
    private bool _sortDesc;

    public int SubjectId { get; }
    public ExamServer Server => _state.Server;
    public AppState State => _state;

    public ObservableCollection<CandidateRowViewModel> Participants { get; } = new();
    public ObservableCollection<FilterChip> SlotChips { get; } = new();
    public ObservableCollection<FilterChip> RoomChips { get; } = new();
    public ObservableCollection<ExamSwitchRequest> SwitchRequests { get; } = new();
    public ObservableCollection<ExamExitRequest> ExitRequests { get; } = new();

    [ObservableProperty] private string _infoText = "";
    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private string _readinessText = "";
    [ObservableProperty] private string _exitCode = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _finishedCount;
    [ObservableProperty] private int _testingCount;
    [ObservableProperty] private int _disconCount;
    [ObservableProperty] private int _notLoginCount;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _canStart;
    [ObservableProperty] private bool _canDistribute;
    [ObservableProperty] private bool _canAssignRoom;
    [ObservableProperty] private bool _canAssignSlot;
    [ObservableProperty] private bool _canAssignTest;
    [ObservableProperty] private bool _showRoomColumn;
    [ObservableProperty] private bool _showSlotColumn;

    public string ReportsLabel => "📊 Báo cáo ▾";
    public bool HasDiscon => DisconCount > 0;
    public bool HasReadinessIssue => ReadinessText.Length > 0;
    public bool HasExitCode => IsRunning && ExitCode.Length > 0;
    public bool HasSelection => SelectedCount > 0;
    /// <summary>
    /// Chips show only when there are at least two values to choose from.
    /// </summary>
    public bool HasSlotChips => SlotChips.Count > 1;
    public bool HasRoomChips => RoomChips.Count > 1;
    public bool HasSwitchRequests => SwitchRequests.Count > 0;
    public bool HasExitRequests => ExitRequests.Count > 0;
    public bool IsFilterAll => _filter == null;
    public bool IsFilterFinished => _filter == "Finished";
    public bool IsFilterTesting => _filter == "Testing";
    public bool IsFilterDiscon => _filter == "Discon";
    public bool IsFilterNotLogin => _filter == "NotLogin";

    /// <summary>Id của các hàng đang được chọn.</summary>
    public IReadOnlyList<long> SelectedIds => Participants.Where(r => r.IsSelected).Select(r => r.Id).ToList();
    /// <summary>Id của mọi thí sinh của môn (không theo bộ lọc).</summary>
    public IReadOnlyList<long> AllIds { get; private set; } = Array.Empty<long>();
    /// <summary>Id của thí sinh đã nộp bài (cho in phiếu / xuất bài làm).</summary>
    public IReadOnlyList<long> FinishedIds { get; private set; } = Array.Empty<long>();

    public SubjectOperateViewModel(AppState state, int subjectId, Action? onChanged = null)
    {
        _state = state;
        SubjectId = subjectId;
        _onChanged = onChanged;
        Refresh();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The tick runs on the UI thread, so Refresh can modify the observable collections
        // directly.
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    /// <summary>
    /// Only stops the timer; SubjectDetailViewModel calls it when this tab is replaced.
    /// </summary>
    public void Dispose() => _timer.Stop();

    partial void OnSearchTextChanged(string value) => Refresh();
    partial void OnDisconCountChanged(int value) => OnPropertyChanged(nameof(HasDiscon));
    partial void OnReadinessTextChanged(string value) => OnPropertyChanged(nameof(HasReadinessIssue));
    partial void OnExitCodeChanged(string value) => OnPropertyChanged(nameof(HasExitCode));
    /// <summary>
    /// HasExitCode depends on both IsRunning and ExitCode, so both change hooks raise it.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(HasExitCode));
    partial void OnSelectedCountChanged(int value) => OnPropertyChanged(nameof(HasSelection));

    /// <summary>Đọc lại ảnh chụp của máy chủ và đồng bộ mọi phần của trang tại chỗ.</summary>
    public void Refresh()
    {
        // The optional callback runs on every refresh, including each timer tick, which keeps the
        // parent header current.
        _onChanged?.Invoke();
        var snap = _state.Snapshot();
        var subject = snap.Subjects.FirstOrDefault(s => s.Id == SubjectId);
        var all = snap.Candidates.Where(c => c.SubjectId == SubjectId).ToList();
        AllIds = all.Select(c => c.Id).ToList();
        // AllIds and FinishedIds ignore the filters and search, unlike Participants.
        FinishedIds = all.Where(c => c.Status == "Finished").Select(c => c.Id).ToList();

        TotalCount = all.Count;
        FinishedCount = all.Count(c => c.Status == "Finished");
        TestingCount = all.Count(c => c.Status == "Testing");
        // Disconnected is a subset of testing: Testing status with Online false.
        DisconCount = all.Count(c => c.Status == "Testing" && !c.Online);
        NotLoginCount = all.Count(c => c.Status == "NotLogin");

        IsRunning = subject?.Status == "Testing";
        CanStart = !IsRunning && subject?.ReadyToStart == true;
        // The block reason shows only before the start; a running or missing subject gives an
        // empty string.
        ReadinessText = !IsRunning && subject is { ReadyToStart: false } ? subject.StartBlockReason : "";
        // The release pin is fetched only while the subject is running.
        ExitCode = IsRunning ? Server.ReleasePin(SubjectId) : "";
        InfoText = subject == null ? "" :
            $"⏱ {subject.DurationMin} phút · {subject.ModeText}" + (subject.ExtraMin > 0 ? $" · cộng thêm {subject.ExtraMin}'" : "")
            + (subject.PrefetchReady > 0 ? $" · {subject.PrefetchReady} máy đã tải sẵn đề" : "");
        SummaryText = IsRunning ? $"● Đang thi · {all.Count(c => c.Online)} máy kết nối" : FinishedCount > 0 ? "Đã thu bài" : "Chưa mở thi";

        var schedules = Server.SchedulesOf(SubjectId);
        var roomCount = schedules.Select(s => s.RoomId).Distinct().Count();
        // Schedules without a slot do not count as a slot.
        var slotCount = schedules.Where(s => s.SlotId != null).Select(s => s.SlotId).Distinct().Count();
        // Distribution needs more than one room and more than one slot; for example, 2 rooms and 1
        // slot disables it.
        CanDistribute = roomCount > 1 && slotCount > 1;
        CanAssignRoom = roomCount > 0;
        CanAssignSlot = slotCount > 0;
        CanAssignTest = Server.SubjectTests(SubjectId).Count > 0;
        ShowRoomColumn = all.Any(c => c.RoomName.Length > 0);
        ShowSlotColumn = all.Any(c => c.SlotName.Length > 0);

        // Passing the filter fields by ref lets SyncChips clear a filter whose value has vanished
        // from the data.
        SyncChips(SlotChips, all.Select(c => c.SlotName), ref _slot, nameof(HasSlotChips));
        SyncChips(RoomChips, all.Select(c => c.RoomName), ref _room, nameof(HasRoomChips));
        Sync(SwitchRequests, Server.SwitchRequestsFor(SubjectId), nameof(HasSwitchRequests));
        Sync(ExitRequests, Server.ExitRequestsFor(SubjectId), nameof(HasExitRequests));

        // Filters first, then sorts, then brings Participants in line with the result.
        var shown = Ordered(all.Where(Matches)).ToList();
        Reconcile.Candidates(Participants, shown);
        // Rows are moved into the order of shown rather than recreated, so the row objects are
        // kept; each row also receives the current column flags.
        for (int i = 0; i < shown.Count; i++)
        {
            var at = IndexOf(shown[i].Id);
            if (at != i) Participants.Move(at, i);
            Participants[i].ShowRoomColumn = ShowRoomColumn;
            Participants[i].ShowSlotColumn = ShowSlotColumn;
        }
        // The selection count is recomputed because rows may have left the list.
        SelectionChanged();
    }

    private int IndexOf(long id)
    {
        for (int i = 0; i < Participants.Count; i++) if (Participants[i].Id == id) return i;
        return -1;
    }

    private bool Matches(DashboardCandidate c)
    {
        var okStatus = _filter switch
        {
            "Finished" => c.Status == "Finished",
            "Testing" => c.Status == "Testing",
            "Discon" => c.Status == "Testing" && !c.Online,
            "NotLogin" => c.Status == "NotLogin",
            _ => true,
        };
        // The status, slot and room filters combine with AND, and slot and room compare exact
        // names.
        if (!okStatus || (_slot != null && c.SlotName != _slot) || (_room != null && c.RoomName != _room)) return false;
        var q = SearchText.Trim();
        // Search is a culture-aware, case-insensitive substring match on Sbd, full name or code;
        // an empty query matches everything.
        return q.Length == 0 || c.Sbd.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || c.FullName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (c.Code ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private IEnumerable<DashboardCandidate> Ordered(IEnumerable<DashboardCandidate> rows)
    {
        // Each sort key is boxed as object so one comparer can handle both names and scores. Rows
        // with neither a final nor a raw score use -1, so they come before any non-negative score
        // in ascending order.
        Func<DashboardCandidate, object> key = _sortKey switch
        {
            "FullName" => c => LastWord(c.FullName),
            "RoomName" => c => c.RoomName,
            "SlotName" => c => c.SlotName,
            "TestName" => c => c.TestName,
            "Status" => c => c.Status,
            "Score" => c => c.FinalScore ?? c.Score ?? -1,
            _ => c => c.Sbd,
        };
        // Two strings compare by the current culture; any other pair falls back to the default
        // comparer.
        var cmp = Comparer<object>.Create((a, b) => a is string x && b is string y
            ? StringComparer.CurrentCulture.Compare(x, y) : Comparer<object>.Default.Compare(a, b));
        var ordered = _sortDesc ? rows.OrderByDescending(key, cmp) : rows.OrderBy(key, cmp);
        // An ordinal Sbd sort breaks ties, so rows with equal keys keep a fixed order between
        // refreshes.
        return ordered.ThenBy(c => c.Sbd, StringComparer.Ordinal);
    }

    /// <summary>Tên người Việt sắp theo tên (chữ cuối), rồi họ đệm.</summary>
    private static string LastWord(string name)
    {
        // Example: Nguyễn Văn An becomes An Nguyễn Văn; a name without a space is returned
        // unchanged.
        var i = name.TrimEnd().LastIndexOf(' ');
        return i < 0 ? name : name[(i + 1)..] + " " + name[..i];
    }

    private void SyncChips(ObservableCollection<FilterChip> chips, IEnumerable<string> values, ref string? active, string hasName)
    {
        // Empty names are dropped, duplicates removed, and the rest sorted by the current culture.
        var names = values.Where(v => v.Length > 0).Distinct().OrderBy(v => v, StringComparer.CurrentCulture).ToList();
        if (active != null && !names.Contains(active)) active = null;
        // The chip list is rebuilt only when the names change, so chips are not recreated on every
        // tick; IsActive is refreshed either way.
        if (!chips.Select(c => c.Value).SequenceEqual(names))
        {
            chips.Clear();
            foreach (var n in names) chips.Add(new FilterChip(n, n, n == active));
            OnPropertyChanged(hasName);
        }
        foreach (var c in chips) c.IsActive = c.Value == active;
    }

    private void Sync<T>(ObservableCollection<T> col, IReadOnlyList<T> items, string hasName)
    {
        // Compares with the default equality of T, and on any difference replaces the whole list.
        if (col.SequenceEqual(items)) return;
        col.Clear();
        foreach (var i in items) col.Add(i);
        OnPropertyChanged(hasName);
    }

    [RelayCommand]
    private void Filter(string? status)
    {
        _filter = status;
        // All five flags are raised because any of them may have changed.
        OnPropertyChanged(nameof(IsFilterAll)); OnPropertyChanged(nameof(IsFilterFinished)); OnPropertyChanged(nameof(IsFilterTesting));
        OnPropertyChanged(nameof(IsFilterDiscon)); OnPropertyChanged(nameof(IsFilterNotLogin));
        Refresh();
    }

    /// <summary>Bấm chip ca / phòng: chọn, bấm lại để bỏ lọc.</summary>
    public void ToggleSlot(FilterChip chip) { _slot = _slot == chip.Value ? null : chip.Value; Refresh(); }
    public void ToggleRoom(FilterChip chip) { _room = _room == chip.Value ? null : chip.Value; Refresh(); }

    [RelayCommand]
    private void Sort(string key)
    {
        // Clicking the current column flips the direction, and a new column starts ascending. For
        // example, Sbd ascending, then a click on Sbd gives descending, then a click on Score
        // gives Score ascending.
        _sortDesc = _sortKey == key && !_sortDesc;
        _sortKey = key;
        Refresh();
    }

    public void SelectionChanged() => SelectedCount = Participants.Count(r => r.IsSelected);

    public void SelectAll(bool on)
    {
        foreach (var r in Participants) r.IsSelected = on;
        SelectionChanged();
    }

    [RelayCommand]
    private void ClearSelection() => SelectAll(false);

    [RelayCommand]
    private void Start()
    {
        // If the server refuses the start, the view is only refreshed, so the block reason shows.
        if (!Server.CanStartSubject(SubjectId).Item1) { Refresh(); return; }
        Server.StartSubject(SubjectId);
        Refresh();
    }

    [RelayCommand]
    private async Task Collect()
    {
        await Server.StopSubjectAsync(SubjectId, "Giám thị thu bài môn");
        Refresh();
    }

    [RelayCommand]
    private async Task ApproveAllSwitches() { await Server.ApproveSwitchAsync(SwitchRequests.Select(r => r.Id).ToList()); Refresh(); }

    [RelayCommand]
    private async Task ApproveAllExits() { await Server.ApproveExitAsync(ExitRequests.Select(r => r.Id).ToList()); Refresh(); }

    /// <summary>
    /// Each approval or rejection refreshes the page, so the handled request leaves its list.
    /// </summary>
    public async Task ApproveSwitchAsync(long id) { await Server.ApproveSwitchAsync(id); Refresh(); }
    public void RejectSwitch(long id) { Server.RejectSwitch(id); Refresh(); }
    public async Task ApproveExitAsync(long id) { await Server.ApproveExitAsync(id); Refresh(); }

    // ----- Thao tác hàng loạt trên các hàng đã chọn -----

    /// <summary>Chạy một thao tác với các thí sinh đang chọn rồi tải lại trang.</summary>
    private async Task OnSelected(Func<IReadOnlyList<long>, Task> action)
    {
        // The ids are taken once before the action runs. With nothing selected, neither the action
        // nor Refresh runs.
        var ids = SelectedIds;
        if (ids.Count == 0) return;
        await action(ids);
        Refresh();
    }

    /// <summary>
    /// Minutes are converted to seconds for the server, so 5 becomes 300.
    /// </summary>
    public Task AddTimeAsync(int minutes) => OnSelected(ids => Server.AddTimeToCandidatesAsync(ids, minutes * 60));
    public Task SetPasswordAsync(PasswordMode mode, string fixedValue, int randomLength) =>
        OnSelected(ids => Server.SetCandidatesPasswordByModeAsync(ids, mode, fixedValue, randomLength));
    public Task MessageAsync(string text) => OnSelected(ids => Server.MessageCandidatesAsync(ids, text));
    public Task CollectSelectedAsync() => OnSelected(ids => Server.ForceCollectCandidatesAsync(ids));
    /// <summary>
    /// ResetCandidates is synchronous, so it is wrapped in a completed task to fit OnSelected.
    /// </summary>
    public Task ReLoginSelectedAsync() => OnSelected(ids => { Server.ResetCandidates(ids); return Task.CompletedTask; });
    public Task PenaltyAsync(int percent, string reason) => OnSelected(ids => Server.ApplyPenaltyAsync(ids, percent, reason));
    public Task StopNoPenaltyAsync() => OnSelected(ids => Server.StopCandidatesNoPenaltyAsync(ids));
    public Task SuspendAsync() => OnSelected(ids => Server.SuspendCandidatesAsync(ids));
    public Task DeleteSelectedAsync() => OnSelected(ids => Server.DeleteCandidatesAsync(ids));
    public Task AssignTestAsync(int testId) => OnSelected(ids => Server.SetCandidatesTestAsync(ids, testId));
    public Task AssignSlotAsync(int? slotId) => OnSelected(ids => Server.SetCandidatesSlotAsync(ids, slotId));
    public Task AssignRoomAsync(int roomId) => OnSelected(ids =>
    {
        // Giữ ca hiện có của từng thí sinh khi đổi phòng.
        var slots = _state.Snapshot().Candidates.ToDictionary(c => c.Id, c => c.SlotId);
        // The slot map covers every candidate in the snapshot, so each selected candidate keeps
        // its slot; an id missing from the map gets the default slot value.
        return Server.SetCandidatesRoomSlotAsync(ids.Select(id => (id, roomId, slots.GetValueOrDefault(id))).ToList());
    });

    // Lựa chọn cho các hộp chọn phòng / ca / đề: chỉ những phòng, ca đã xếp lịch cho môn này.
    public IReadOnlyList<RoomPick> RoomOptions()
    {
        // Only rooms that have a schedule for this subject are offered.
        var ids = Server.SchedulesOf(SubjectId).Select(s => s.RoomId).ToHashSet();
        return Server.Rooms().Where(r => ids.Contains(r.Id)).Select(r => new RoomPick { Id = r.Id, Name = r.Name }).ToList();
    }

    public IReadOnlyList<SlotPick> SlotOptions()
    {
        var ids = Server.SchedulesOf(SubjectId).Select(s => s.SlotId).ToHashSet();
        return Server.Slots().Where(s => ids.Contains(s.Id)).Select(s => new SlotPick { Id = s.Id, Name = s.Name }).ToList();
    }

    public IReadOnlyList<TestPick> TestOptions() =>
        Server.SubjectTests(SubjectId).Select(t => new TestPick { Id = t.TestId, Name = t.Name }).ToList();

    /// <summary>
    /// Xếp lịch: chia đều các thí sinh (theo SBD) vào từng ô Phòng × Ca đã xếp cho môn, lần lượt theo ca rồi phòng.
    /// Trả số thí sinh đã xếp.
    /// </summary>
    public async Task<int> DistributeAsync()
    {
        // Cells run in slot order and then room order, which is the order candidates fill them.
        var cells = Server.SchedulesOf(SubjectId).OrderBy(s => s.SlotId).ThenBy(s => s.RoomId).ToList();
        var ids = _state.Snapshot().Candidates.Where(c => c.SubjectId == SubjectId)
            .OrderBy(c => c.Sbd, StringComparer.Ordinal).Select(c => c.Id).ToList();
        // With no schedule cells or no candidates, nothing is written and 0 is returned.
        if (cells.Count == 0 || ids.Count == 0) return 0;
        var items = new List<(long Id, int RoomId, int? SlotId)>();
        // Each cell gets per candidates, and the first extra cells get one more. For example, 10
        // candidates and 3 cells give per 3 and extra 1, so the cells get 4, 3 and 3.
        int per = ids.Count / cells.Count, extra = ids.Count % cells.Count, k = 0;
        for (int i = 0; i < cells.Count; i++)
            for (int n = 0; n < per + (i < extra ? 1 : 0); n++)
                items.Add((ids[k++], cells[i].RoomId, cells[i].SlotId));
        await Server.SetCandidatesRoomSlotAsync(items);
        Refresh();
        return items.Count;
    }

    public async Task<ImportResult> ImportExcelAsync(string path)
    {
        // The import targets this subject, and the result is returned to the caller after a
        // refresh.
        var r = await Server.ImportCandidatesFromExcelAsync(path, SubjectId);
        Refresh();
        return r;
    }

    /// <summary>Thêm thí sinh từ học sinh trong thư viện của tổ chức.</summary>
    public async Task<ImportResult> AddFromLibraryAsync(IReadOnlyList<ZalbeTra.Server.Core.Library.LibStudent> students)
    {
        // Each library student becomes a candidate of this subject, with the code and full name
        // copied over.
        var r = await Server.AddCandidatesAsync(students.Select(s => new NewCandidate(s.Code, s.FullName, SubjectId, 0, null)).ToList());
        Refresh();
        return r;
    }
}
