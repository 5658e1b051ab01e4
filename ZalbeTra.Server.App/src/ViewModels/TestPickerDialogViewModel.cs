/*
 * Runs the dialog for choosing library tests to copy into a subject. LoadAsync wraps every library
 * test in a LibTestPick whose selection change calls Recount. Filter narrows Items by search text,
 * while _all keeps the full list, so selections survive a change of filter. The _suppress flag
 * breaks the loop between the "select all visible" checkbox and the individual selections.
 * AddSelectedAsync checks out each picked test into the exam directory, imports it into the
 * subject, and counts the successes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Library;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một đề của thư viện trong hộp chọn.</summary>
public sealed partial class LibTestPick : ObservableObject
{
    public LibTestPick(LibTest t, Action onToggled) { Test = t; _onToggled = onToggled; }
    private readonly Action _onToggled;
    public LibTest Test { get; }
    public string Display => $"{Test.Name}" + (string.IsNullOrWhiteSpace(Test.SubjectLabel) ? "" : $" · {Test.SubjectLabel}")
        + $" · {Test.QuestionCount} câu · {Test.MaxScore:0.##} điểm";
    [ObservableProperty] private bool _isSelected;
    partial void OnIsSelectedChanged(bool value) => _onToggled();
}

/// <summary>Chọn đề từ thư viện dùng chung để thêm vào một môn (mỗi đề được chép sang kỳ thi).</summary>
public sealed partial class TestPickerDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private List<LibTestPick> _all = [];
    private bool _suppress;

    public ObservableCollection<LibTestPick> Items { get; } = [];
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _selectAllFiltered;
    [ObservableProperty] private string _selectionSummary = "";
    [ObservableProperty] private bool _isBusy;
    /// <summary>Số đề đã thêm sau AddSelectedAsync.</summary>
    public int AddedCount { get; private set; }

    public TestPickerDialogViewModel(AppState state, int subjectId)
    {
        _state = state; _subjectId = subjectId;
        // The load is not awaited, so Items stays empty until the library list returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var list = await _state.LibraryTests.ListAsync();
        _all = list.Select(t => new LibTestPick(t, Recount)).ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectAllFilteredChanged(bool value)
    {
        // When Recount sets SelectAllFiltered to mirror the items, this guard stops that change
        // from reselecting or clearing every item.
        if (_suppress) return;
        _suppress = true;
        // Suppressed so that toggling each item does not run Recount once per item. A single
        // Recount follows the loop.
        foreach (var i in Items) i.IsSelected = value;
        _suppress = false;
        Recount();
    }

    private void Filter()
    {
        var q = SearchText.Trim();
        Items.Clear();
        // An empty query shows everything. Matching is case-insensitive over the whole display
        // text, so a query such as "40 câu" matches on question count.
        foreach (var t in _all.Where(t => q.Length == 0 || t.Display.Contains(q, StringComparison.OrdinalIgnoreCase))) Items.Add(t);
        Recount();
    }

    private void Recount()
    {
        if (_suppress) return;
        // Counts selections across _all, so the summary includes selected tests hidden by the
        // filter. The checkbox below reflects only the visible items.
        var n = _all.Count(t => t.IsSelected);
        SelectionSummary = n == 0 ? $"{_all.Count} đề trong thư viện" : $"Đã chọn {n} đề";
        _suppress = true;
        // An empty filtered list leaves the checkbox unticked.
        SelectAllFiltered = Items.Count > 0 && Items.All(i => i.IsSelected);
        _suppress = false;
    }

    /// <summary>Chép các đề đã chọn vào môn. Trả true nếu đã thêm ít nhất một đề.</summary>
    public async Task<bool> AddSelectedAsync()
    {
        var picked = _all.Where(t => t.IsSelected).ToList();
        // A call made while another is still running returns false with this message.
        if (picked.Count == 0 || IsBusy) { SelectionSummary = "Chọn ít nhất một đề."; return false; }
        IsBusy = true;
        try
        {
            foreach (var p in picked)
            {
                var test = await _state.LibraryTests.CheckOutAsync(p.Test.Id, _state.Server.ExamDirectory);
                // A test the library cannot check out is skipped and not counted.
                if (test is null) continue;
                await _state.Server.ImportSubjectTestAsync(_subjectId, test, p.Test.Name);
                // AddedCount accumulates across calls. If an exception stops the loop, tests
                // imported earlier stay in the subject and in the count.
                AddedCount++;
            }
            return AddedCount > 0;
        }
        catch (Exception ex) { SelectionSummary = "Lỗi thêm đề: " + ex.Message; return false; }
        finally { IsBusy = false; }
    }
}
