/*
 * Wraps a library template test for the shared edit screen without touching the exam database. The
 * constructor numbers every question and answer, then starts a private preview host whose assets
 * and uploads are scoped to this library test. Previews and editor links use that host's URL.
 * Saving copies the edited questions and parts into the held model and writes it to the library
 * store. Dispose stops the host.
 */
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Preview;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Nguồn sửa cho đề mẫu Thư viện: Save ghi lại vào thư viện, không đụng bài thi đang chạy.</summary>
public sealed class LibraryTestEditSource : ITestEditSource
{
    private readonly LibraryTestStore _store;
    private readonly int _libTestId;
    private readonly PaperPreviewHost _host;

    public LibraryTestEditSource(LibraryTestStore store, int libTestId, ImportTest model)
    {
        _store = store;
        _libTestId = libTestId;
        Model = model;
        AssignTempIds(model);
        _host = new PaperPreviewHost(Path.Combine(AppContext.BaseDirectory, "wwwroot"))
        {
            AssetRootDir = store.LibRoot,
            UploadScope = LibraryTestStore.AssetScopeOf(libTestId),
        };
        _host.Start();
    }

    public ImportTest Model { get; }

    public string EditorBaseHref => _host.BaseUrl ?? "";

    public string PageBaseUri => _host.BaseUrl;

    public string BuildPreviewHtml(ImportTest model, int scrollToOrdinal) =>
        ExamServer.BuildTestPreviewHtml(model, _host.BaseUrl ?? "", paperMode: true, answerKey: true, scrollToOrdinal: scrollToOrdinal);

    public async Task<string> SaveAsync(string name, ImportTest model, IReadOnlyList<int> changedExistingQids, int questionCount)
    {
        // Only questions and parts are copied back, so the held model keeps its other fields, such
        // as its name.
        Model.Questions = model.Questions;
        Model.Parts = model.Parts;
        // An empty name falls back to the model's stored name, or to an empty string if that is
        // null.
        await _store.UpdateContentAsync(_libTestId, Model, name.Length > 0 ? name : Model.Name ?? "");
        return $"✓ Đã lưu {questionCount} câu vào thư viện.";
    }

    public void Dispose() => _host.Dispose();

    /// <summary>Đánh id nội bộ cho mọi câu hỏi/đáp án (editor dùng id để nhận diện câu đang mở).</summary>
    private static void AssignTempIds(ImportTest test)
    {
        int qid = 0, aid = 0;
        void Assign(ImportQuestion q)
        {
            // Numbering is depth-first with pre-increment, so ids start at 1. A root with two
            // answers and one child gets id 1 and answers 1 and 2; the child gets id 2.
            q.Id = ++qid;
            foreach (var a in q.Answers) a.Id = ++aid;
            foreach (var child in q.InverseParent) Assign(child);
        }
        foreach (var root in test.Questions) Assign(root);
    }
}
