/*
 * Loads the library students matching Search into Students and keeps SelectedCount, HasSelection
 * and the header AllSelected checkbox in step with row selection. Add, delete, bulk-group and
 * Excel import actions call the library repository and then reload the list. Because a reload
 * rebuilds every row, selection is lost after each one. The _suppress flag keeps the header
 * handler and the row callback from triggering each other during bulk changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core.Library;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Dedicated "Thư viện thí sinh" screen: searchable / deletable / groupable
/// student list + single add + Excel import. Independent of any exam.
/// </summary>
public sealed partial class StudentsLibraryViewModel : ViewModelBase
{
    private readonly AppContext _app;
    public LibraryRepository Library => _app.Library;

    public ObservableCollection<StudentRow> Students { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _newCode = "";
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newGroup = "";
    [ObservableProperty] private bool _allSelected;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _bulkGroup = "";
    [ObservableProperty] private string _status = "";
    public bool HasSelection => SelectedCount > 0;

    public StudentsLibraryViewModel(AppContext app)
    {
        _app = app;
        // Fire-and-forget initial load.
        _ = ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        var list = await _app.Library.StudentsAsync(Search);
        // While the list is rebuilt, OnRowToggled callbacks are ignored, and a single Recount runs
        // at the end.
        _suppress = true;
        Students.Clear();
        foreach (var s in list) Students.Add(new StudentRow(s, OnRowToggled));
        _suppress = false;
        TotalCount = Students.Count;
        Recount();
    }

    private bool _suppress;

    private void OnRowToggled()
    {
        if (!_suppress) Recount();   // row checkbox ⇒ recount (not via the header bulk handler)
    }

    private void Recount()
    {
        SelectedCount = Students.Count(s => s.IsSelected);
        OnPropertyChanged(nameof(HasSelection));
        // AllSelected is set under _suppress so OnAllSelectedChanged does not push it back onto
        // the rows. For example, 3 rows with 2 selected give false without unchecking the other
        // two. An empty list gives false.
        _suppress = true; AllSelected = Students.Count > 0 && SelectedCount == Students.Count; _suppress = false;
    }

    /// <summary>
    /// Each change to the search text starts a reload without awaiting it.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = ReloadAsync();
    partial void OnAllSelectedChanged(bool value)
    {
        // When Recount caused the change, return at once. Otherwise copy the header value to every
        // row and recount once.
        if (_suppress) return;
        _suppress = true;
        foreach (var s in Students) s.IsSelected = value;
        _suppress = false;
        Recount();
    }

    private int[] SelectedIds() => Students.Where(s => s.IsSelected).Select(s => s.Id).ToArray();

    [RelayCommand]
    private async Task Add()
    {
        // Only the code is required; name and group may be empty, and a blank group is stored as
        // null.
        if (string.IsNullOrWhiteSpace(NewCode)) { Status = "Nhập mã thí sinh trước khi thêm."; return; }
        await _app.Library.AddStudentAsync(NewCode.Trim(), NewName.Trim(),
            string.IsNullOrWhiteSpace(NewGroup) ? null : NewGroup.Trim(), null, null);
        NewCode = ""; NewName = ""; NewGroup = "";
        await ReloadAsync();
        Status = "✓ Đã thêm thí sinh.";
    }

    public async Task DeleteAsync(StudentRow s)
    {
        await _app.Library.DeleteStudentAsync(s.Id);
        await ReloadAsync();
        Status = $"Đã xóa “{s.Code}”.";
    }

    public async Task DeleteSelectedAsync()
    {
        var ids = SelectedIds();
        // Does nothing when no row is selected. The status shows the count that the repository
        // returns.
        if (ids.Length == 0) return;
        var n = await _app.Library.DeleteStudentsAsync(ids);
        await ReloadAsync();
        Status = $"Đã xóa {n} thí sinh.";
    }

    public async Task ApplyBulkGroupAsync()
    {
        var ids = SelectedIds();
        if (ids.Length == 0) return;
        // A blank bulk group becomes null, which clears the group of the selected students; the
        // status message reflects which case ran.
        var grp = string.IsNullOrWhiteSpace(BulkGroup) ? null : BulkGroup.Trim();
        var n = await _app.Library.SetStudentGroupAsync(ids, grp);
        BulkGroup = "";
        await ReloadAsync();
        Status = grp == null ? $"Đã xóa lớp/nhóm của {n} thí sinh." : $"Đã đặt lớp/nhóm “{grp}” cho {n} thí sinh.";
    }

    public void ClearSelection()
    {
        _suppress = true;
        // Rows are cleared under _suppress so the callback does not recount once per row.
        foreach (var s in Students) s.IsSelected = false;
        _suppress = false;
        Recount();
    }

    /// <summary>Build the Excel import dialog scoped to the library (no exam).</summary>
    public ExcelImportDialogViewModel BuildImportDialog(string path)
        => new(path, "Import học sinh vào Thư viện",
            async rows =>
            {
                // Students are added one at a time and each is counted. The result carries that
                // count first and zeros in the other three positions.
                int n = 0;
                foreach (var r in rows)
                {
                    await _app.Library.AddStudentAsync(r.Code, r.Name, r.Group, r.Birthday, r.Gender);
                    n++;
                }
                return new ZalbeTra.Server.Core.Persistence.ImportResult(n, 0, 0, 0);
            }, null, null, false);

    /// <summary>
    /// Reloads the list so that students added through the import dialog appear.
    /// </summary>
    public Task RefreshAfterImport() => ReloadAsync();
}
