/*
 * Wraps an exam-database test for the shared edit screen. The constructor loads the editable model
 * from the exam server. Previews are rendered by that server with paper layout and answer key.
 * Saving may rename the test, then stores its content through the server and turns the returned
 * counts into a status message.
 */
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Nguồn sửa cho bài THI (DB exam): Save lưu nội dung, đồng bộ mã đề con và báo các máy đang thi.</summary>
public sealed class ExamTestEditSource : ITestEditSource
{
    private readonly AppState _state;
    private readonly int _testId;
    private readonly string _originalName;

    public ExamTestEditSource(AppState state, int testId, string originalName)
    {
        _state = state;
        _testId = testId;
        _originalName = originalName;
        Model = state.Server.TestEditModel(testId);
    }

    public ImportTest Model { get; }

    /// <summary>
    /// The editor loads its assets from the local exam server over loopback, on the server's port.
    /// </summary>
    public string EditorBaseHref => $"http://127.0.0.1:{_state.Server.Port}/";

    public string PageBaseUri => _state.Server.ExamBaseUri;

    public string BuildPreviewHtml(ImportTest model, int scrollToOrdinal) =>
        _state.Server.BuildEditPreviewHtml(model, paperMode: true, answerKey: true, scrollToOrdinal: scrollToOrdinal);

    public async Task<string> SaveAsync(string name, ImportTest model, IReadOnlyList<int> changedExistingQids, int questionCount)
    {
        // An empty name, or one equal to the name given at construction, skips the rename; any
        // rename happens before the content save.
        if (name.Length > 0 && name != _originalName)
            await _state.Server.RenameTestAsync(_testId, name);
        var result = await _state.Server.SaveTestContentAsync(_testId, model, changedExistingQids);

        // Zero counts are left out, e.g. 10 questions, 2 changed, 0 variants and 0 notified
        // clients gives "✓ Đã lưu 10 câu · sửa nội dung 2 câu."
        var parts = new List<string> { $"✓ Đã lưu {questionCount} câu" };
        if (result.ChangedQuestions > 0) parts.Add($"sửa nội dung {result.ChangedQuestions} câu");
        if (result.VariantCount > 0) parts.Add($"đồng bộ {result.VariantCount} mã đề con");
        if (result.NotifiedClients > 0) parts.Add($"đã báo {result.NotifiedClients} máy đang thi");
        return string.Join(" · ", parts) + "." + (result.PushFailed ? " ⚠ Chưa báo được máy đang thi (mạng); máy sẽ cập nhật khi đồng bộ lại." : "");
    }

    public void Dispose()
    {
    }
}
