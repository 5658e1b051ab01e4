/*
 * Backs a subject's test tab. SubjectTestViewModel lists the subject's root tests from the server
 * and builds the view models for the dialogs that add, import, preview, edit or show the variants
 * of a test. It also deletes a test together with its variants. Each action that changes data ends
 * with Reload, so Tests and Status match the server after every call. TestPreviewDialogViewModel
 * renders a printable HTML view of one variant and rebuilds it whenever the selected variant or
 * the answer-key toggle changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Thẻ "Đề thi" của một môn: các đề gốc, thêm từ thư viện, mã đề, xem đề, xóa đề.</summary>
public sealed partial class SubjectTestViewModel : ViewModelBase
{
    private readonly AppState _state;
    public int SubjectId { get; }
    public ObservableCollection<SubjectTestSummary> Tests { get; } = [];
    [ObservableProperty] private string _status = "";

    public SubjectTestViewModel(AppState state, int subjectId)
    {
        _state = state; SubjectId = subjectId;
        // Loads at construction, so Tests is already filled when the view first binds.
        Reload();
    }

    public void Reload()
    {
        Tests.Clear();
        foreach (var t in _state.Server.SubjectTests(SubjectId)) Tests.Add(t);
        // The empty-list hint is cleared only when it is the current message. A status such as a
        // delete result set just before Reload therefore survives the refresh. Deleting the last
        // test still replaces it with the hint.
        const string none = "Môn chưa có đề. Thêm đề từ Thư viện đề thi.";
        if (Tests.Count == 0) Status = none;
        else if (Status == none) Status = "";
    }

    public TestPickerDialogViewModel BuildPicker() => new(_state, SubjectId);
    public ImportTestDialogViewModel BuildImport(ImportSource source) => new(new ExamImportTarget(_state, SubjectId), source);
    public VariantsDialogViewModel BuildVariants(SubjectTestSummary t) => new(_state, t.TestId);
    /// <summary>
    /// The root id serves as both the variant-list source and the initial selection, so the preview
    /// opens on the root's own entry when the variant list contains it.
    /// </summary>
    public TestPreviewDialogViewModel BuildPreview(SubjectTestSummary t) => new(_state, t.TestId, t.TestId);
    public ExamTestEditSource BuildEditSource(SubjectTestSummary t) => new(_state, t.TestId, t.Name);
    public PartEditDialogViewModel BuildPartEdit(ImportPart part, int ordinal) =>
        new(ordinal, part.Html ?? "", part.Score ?? "", _state.Server.Port, _state.Server.ExamBaseUri);

    /// <summary>Lưu nội dung đề sau khi sửa các phần (đồng bộ mã đề con, báo máy đang thi).</summary>
    public async Task SaveEditedAsync(ExamTestEditSource source)
    {
        // The status shown is the message SaveAsync returns. A failure becomes a status message
        // instead of propagating, and Reload runs in both cases.
        try { Status = await source.SaveAsync("", source.Model, [], source.Model.Questions.Count); }
        catch (Exception ex) { Status = "Lỗi lưu đề: " + ex.Message; }
        Reload();
    }

    [RelayCommand]
    private async Task Delete(SubjectTestSummary? t)
    {
        if (t is null) return;
        // Collects the id of every variant of this root. Any entry equal to the root's own id is
        // filtered out below, so the root is deleted separately and last.
        var ids = _state.Server.TestVariants(t.TestId).Select(v => v.TestId).ToList();
        // If any variant has submissions, the whole deletion is refused before anything is
        // removed, so this check never leaves some variants deleted and others kept.
        if (ids.Any(_state.Server.TestHasSubmissions)) { Status = $"Không thể xóa “{t.Name}”: đã có thí sinh làm bài."; return; }
        try
        {
            // Variants first, then the root test.
            foreach (var id in ids.Where(i => i != t.TestId)) await _state.Server.DeleteTestAsync(id);
            // If a variant deletion throws, this line is skipped and the root stays. The catch
            // reports the error, and Reload shows what remains.
            await _state.Server.DeleteTestAsync(t.TestId);
            Status = $"Đã xóa đề “{t.Name}”.";
        }
        catch (Exception ex) { Status = "Lỗi xóa đề: " + ex.Message; }
        Reload();
    }
}

/// <summary>Xem trước một đề (hoặc một mã đề của nó) dạng đề in, kèm đáp án.</summary>
public sealed partial class TestPreviewDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    public IReadOnlyList<TestVariantInfo> Variants { get; }
    [ObservableProperty] private TestVariantInfo? _selected;
    [ObservableProperty] private bool _answerKey = true;
    [ObservableProperty] private string _html = "";
    public Uri? BaseUri { get; }

    public TestPreviewDialogViewModel(AppState state, int rootTestId, int testId)
    {
        _state = state;
        Variants = state.Server.TestVariants(rootTestId);
        // BaseUri stays null when ExamBaseUri is not an absolute URI.
        BaseUri = Uri.TryCreate(state.Server.ExamBaseUri, UriKind.Absolute, out var u) ? u : null;
        // Prefers the requested variant and falls back to the first one. Setting Selected fires
        // OnSelectedChanged and then Build, so Html is ready once construction ends. With no
        // variants, Selected stays null and Html stays empty.
        Selected = Variants.FirstOrDefault(v => v.TestId == testId) ?? Variants.FirstOrDefault();
    }

    partial void OnSelectedChanged(TestVariantInfo? value) => Build();
    partial void OnAnswerKeyChanged(bool value) => Build();

    private void Build()
    {
        if (Selected is null) { Html = ""; return; }
        // The exception text is HTML-encoded so it is shown as text inside the preview and not
        // read as markup.
        try { Html = _state.Server.BuildEditPreviewHtml(_state.Server.TestEditModel(Selected.TestId), paperMode: true, answerKey: AnswerKey, scrollToOrdinal: 0); }
        catch (Exception ex) { Html = "<p>Không dựng được bản xem trước: " + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p>"; }
    }
}
