/*
 * Runs the shared test library page. ReloadAsync replaces the rows with the store's results for
 * SearchText; it runs at construction and on every change to the search text. Rows hold edited
 * names and subjects locally until ApplyInfoAsync writes them back. A trial run renders the test
 * as a candidate sees it, without the answer key. Export writes a .tpk file, and imports go
 * through a LibraryImportTarget on the same store.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Library;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một đề trong thư viện; tên và môn sửa tại chỗ.</summary>
public sealed partial class LibTestRow : ObservableObject
{
    public int Id { get; }
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _subject;
    public string Summary { get; }
    public string UpdatedText { get; }

    public LibTestRow(LibTest t)
    {
        Id = t.Id;
        _name = t.Name;
        _subject = t.SubjectLabel ?? "";
        // The invariant culture always uses a dot as the decimal separator. A maximum score of 7.5
        // shows as "7.5" and 10.0 as "10".
        Summary = $"{t.QuestionCount} câu · {t.MaxScore.ToString("0.##", CultureInfo.InvariantCulture)} điểm";
        // The UTC creation time is converted to local time and shown day first.
        UpdatedText = t.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    }
}

/// <summary>Thi thử một đề của thư viện: đề hiện như thí sinh thấy (không đáp án).</summary>
public sealed record TrialExamViewModel(string Title, string Html, string BaseUri);

/// <summary>Trang "Đề thi (thư viện dùng chung)": tìm, nhập (Word / .tpk / QTI), sửa tên, thi thử, xuất .tpk, xóa.</summary>
public sealed partial class TestsLibraryViewModel : ViewModelBase
{
    private readonly LibraryTestStore _store;

    public ObservableCollection<LibTestRow> Tests { get; } = new();
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    public TestsLibraryViewModel(AppContext app)
    {
        _store = app.Tests;
        _ = ReloadAsync();
    }

    /// <summary>
    /// Each change to the search text starts a new reload without awaiting it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadAsync();

    public async Task ReloadAsync()
    {
        try
        {
            var list = await _store.ListAsync(SearchText);
            // Rows are cleared only after the list arrives, so the old rows stay visible while
            // loading and after a read error.
            Tests.Clear();
            foreach (var t in list) Tests.Add(new LibTestRow(t));
        }
        catch (Exception ex) { Status = "Lỗi đọc thư viện: " + ex.Message; }
    }

    public async Task ApplyInfoAsync(LibTestRow row)
    {
        // A blank or whitespace-only name is rejected before reaching the store. The name is saved
        // trimmed, and the subject is saved as typed.
        if (string.IsNullOrWhiteSpace(row.Name)) { Status = "Tên đề không được để trống."; return; }
        await _store.UpdateInfoAsync(row.Id, row.Name.Trim(), row.Subject);
        Status = $"Đã lưu “{row.Name.Trim()}”.";
    }

    public async Task<TrialExamViewModel?> BuildTrialAsync(LibTestRow row)
    {
        var test = await _store.LoadAsync(row.Id);
        // When the store returns no test, the failure goes to Status and the caller receives null.
        if (test == null) { Status = "Không mở được đề “" + row.Name + "”."; return null; }
        // Built the same way as LibraryImportTarget.PreviewBaseUri, so relative assets resolve
        // inside the library root.
        var baseUri = new Uri(Path.GetFullPath(_store.LibRoot) + Path.DirectorySeparatorChar).AbsoluteUri;
        return new TrialExamViewModel("Thi thử · " + row.Name,
            ExamServer.BuildTestPreviewHtml(test, baseUri, paperMode: false, answerKey: false, scrollToOrdinal: 0), baseUri);
    }

    [RelayCommand]
    private async Task Delete(LibTestRow row)
    {
        // The row is removed locally without reloading from the store.
        await _store.DeleteAsync(row.Id);
        Tests.Remove(row);
        Status = $"Đã xóa “{row.Name}”.";
    }

    public async Task ExportAsync(LibTestRow row, string path, string? password)
    {
        IsBusy = true;
        // A false result from the export is reported as the test not being found.
        try { Status = await _store.ExportTpkAsync(row.Id, path, password) ? $"✓ Đã xuất “{Path.GetFileName(path)}”." : "Không tìm thấy đề."; }
        catch (Exception ex) { Status = "Lỗi xuất đề: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The existing count passed in is the number of rows currently listed, which depends on the
    /// active search text.
    /// </summary>
    public ImportTestDialogViewModel BuildImport(ImportSource source) =>
        new(new LibraryImportTarget(_store, Tests.Count), source);
}
