/*
 * Fills an add-or-edit form for one candidate in a subject and saves it through the server. The
 * constructor builds the room, slot and test pick lists first, then copies an existing candidate
 * from the state snapshot when an id is given. SaveAsync validates against the same snapshot and
 * then calls either the update method or the add method.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Thêm hoặc sửa một thí sinh của môn: SBD, mã HS, họ tên, ngày sinh, giới tính, phòng, ca, đề.</summary>
public sealed partial class CandidateDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// A null id means a new candidate is being added. This value decides both the title and which
    /// server call SaveAsync makes.
    /// </summary>
    private readonly long? _candidateId;

    public string Title { get; }
    [ObservableProperty] private string _sbd = "";
    [ObservableProperty] private string _candidateCode = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _dateOfBirth = "";
    public IReadOnlyList<string> Genders { get; } = ["(không ghi)", "Nam", "Nữ"];
    [ObservableProperty] private int _genderIndex;

    public ObservableCollection<RoomPick> Rooms { get; } = [];
    [ObservableProperty] private RoomPick? _selectedRoom;
    public ObservableCollection<SlotPick> Slots { get; } = [];
    [ObservableProperty] private SlotPick? _selectedSlot;
    /// <summary>
    /// The list always starts with the "no slot" entry, so slots count as present only when there
    /// is more than one item.
    /// </summary>
    public bool HasSlots => Slots.Count > 1;
    public ObservableCollection<TestPick> Tests { get; } = [];
    [ObservableProperty] private TestPick? _selectedTest;
    /// <summary>
    /// Tests have no placeholder entry, so an empty list means the subject has no tests.
    /// </summary>
    public bool HasTests => Tests.Count > 0;

    [ObservableProperty] private string _error = "";
    public bool HasError => Error.Length > 0;
    /// <summary>
    /// HasError is computed from Error, so its change must be raised by hand here.
    /// </summary>
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary><paramref name="candidateId"/> null = thêm mới.</summary>
    public CandidateDialogViewModel(AppState state, int subjectId, long? candidateId = null)
    {
        _state = state; _subjectId = subjectId; _candidateId = candidateId;
        Title = candidateId is null ? "Thêm thí sinh" : "Sửa thí sinh";
        var srv = state.Server;
        // The null-id placeholder sits at index 0, and index 0 is the fallback whenever no match
        // is found.
        Rooms.Add(new RoomPick { Id = null, Name = "(chưa xếp phòng)" });
        // Only rooms scheduled for this subject are listed. When the subject has no schedules,
        // every room is listed.
        var scheduled = srv.SchedulesOf(subjectId).Select(s => s.RoomId).ToHashSet();
        foreach (var r in srv.Rooms().Where(r => scheduled.Count == 0 || scheduled.Contains(r.Id)))
            Rooms.Add(new RoomPick { Id = r.Id, Name = r.Name });
        Slots.Add(new SlotPick { Id = null, Name = "(không ca)" });
        // The slot time is added to the label only when it is not blank.
        foreach (var s in srv.Slots()) Slots.Add(new SlotPick { Id = s.Id, Name = string.IsNullOrWhiteSpace(s.SlotTime) ? s.Name : $"{s.Name} · {s.SlotTime}" });
        // Every variant of every root test of the subject becomes one pick.
        foreach (var root in srv.SubjectTests(subjectId))
            foreach (var v in srv.TestVariants(root.TestId))
                Tests.Add(new TestPick { Id = v.TestId, Name = v.Name });
        // SelectedTest is null when the subject has no tests.
        SelectedRoom = Rooms[0]; SelectedSlot = Slots[0]; SelectedTest = Tests.FirstOrDefault();

        // If the id is not in the snapshot, the form stays blank with the default picks.
        if (candidateId is { } id && state.Snapshot().Candidates.FirstOrDefault(c => c.Id == id) is { } c)
        {
            Sbd = c.Sbd; CandidateCode = c.Code ?? ""; FullName = c.FullName; DateOfBirth = c.Birthday;
            GenderIndex = c.Gender switch { "Nam" => 1, "Nữ" => 2, _ => 0 };
            SelectedRoom = Rooms.FirstOrDefault(r => r.Id == c.RoomId) ?? Rooms[0];
            SelectedSlot = Slots.FirstOrDefault(s => s.Id == c.SlotId) ?? Slots[0];
            // The test is matched by name, not by id. If no test has that name, the first test
            // stays selected.
            SelectedTest = Tests.FirstOrDefault(t => t.Name == c.TestName) ?? SelectedTest;
        }
    }

    public async Task<(bool Ok, string? Error)> SaveAsync()
    {
        var sbd = Sbd.Trim();
        if (sbd.Length == 0) return (false, "Nhập số báo danh.");
        if (string.IsNullOrWhiteSpace(FullName)) return (false, "Nhập họ tên thí sinh.");
        // A test is required only when adding. An edit with no test sends test id 0.
        if (_candidateId is null && SelectedTest is null) return (false, "Môn chưa có đề: thêm đề ở thẻ “Đề thi” trước.");
        // The SBD check covers this subject only, ignores case and skips the candidate being
        // edited, so "a01" clashes with an existing "A01".
        if (_state.Snapshot().Candidates.Any(c => c.SubjectId == _subjectId && c.Id != _candidateId && string.Equals(c.Sbd, sbd, StringComparison.OrdinalIgnoreCase)))
            return (false, $"SBD {sbd} đã có trong môn này.");
        string? gender = GenderIndex switch { 1 => "Nam", 2 => "Nữ", _ => null };
        var code = CandidateCode.Trim();
        try
        {
            // An update passes empty code and birth date strings as they are. An add turns them
            // into null.
            if (_candidateId is { } id)
                await _state.Server.UpdateCandidateAsync(id, sbd, FullName.Trim(), code, DateOfBirth.Trim(),
                    SelectedRoom?.Id, SelectedSlot?.Id, SelectedTest?.Id ?? 0, gender);
            else
                await _state.Server.AddCandidateAsync(_subjectId, SelectedTest!.Id, sbd, FullName.Trim(),
                    code.Length == 0 ? null : code, DateOfBirth.Trim().Length == 0 ? null : DateOfBirth.Trim(), SelectedRoom?.Id, SelectedSlot?.Id, gender);
            // Server errors come back as their message instead of propagating.
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
