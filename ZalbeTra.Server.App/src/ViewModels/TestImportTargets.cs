/*
 * Provides two ITestImportTarget implementations for the import dialog. Each parses a Word, QTI or
 * .tpk file into an ImportTest, previews it as a paper with the answer key, and then saves or
 * discards it. LibraryImportTarget works against the shared LibraryTestStore and its library root
 * and ignores durations. ExamImportTarget writes into the open exam's directory and one of its
 * subjects, and can set that subject's duration. Formats that report no warnings or duration are
 * wrapped in a ParsedTest with an empty warning list and a duration of 0.
 */
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.WordImport;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Kết quả đọc một tệp đề: đề, cảnh báo, thời lượng (phút, 0 = không có).</summary>
public sealed record ParsedTest(ImportTest Test, IReadOnlyList<string> Warnings, double DurationMinutes);

/// <summary>Nhập đề vào thư viện đề dùng chung (data.db, tài nguyên dưới thư mục library/).</summary>
public sealed class LibraryImportTarget : ITestImportTarget
{
    private readonly LibraryTestStore _store;
    private readonly string? _subjectLabel;

    public LibraryImportTarget(LibraryTestStore store, int existingCount, string? subjectLabel = null)
    {
        _store = store;
        ExistingCount = existingCount;
        _subjectLabel = subjectLabel;
    }

    public string TargetName => "Thư viện đề";
    public string PreviewBaseUri => new Uri(Path.GetFullPath(_store.LibRoot) + Path.DirectorySeparatorChar).AbsoluteUri;
    public int ExistingCount { get; }
    public bool SupportsDuration => false;

    public async Task<ParsedTest> ParseWordAsync(string path) => new(await _store.ParseWordAsync(path), Array.Empty<string>(), 0);

    public async Task<ParsedTest> ParseQtiAsync(string path)
    {
        var r = await _store.ParseQtiAsync(path);
        return new ParsedTest(r.Test, r.Warnings, r.DurationMinutes);
    }

    /// <summary>
    /// A null password is passed on as an empty string.
    /// </summary>
    public async Task<ParsedTest> ParseTpkAsync(string path, string password) =>
        new((await _store.ParseTpkAsync(path, password ?? "")).Test, Array.Empty<string>(), 0);

    public string BuildPreviewHtml(ImportTest test) =>
        ExamServer.BuildTestPreviewHtml(test, PreviewBaseUri, paperMode: true, answerKey: true, scrollToOrdinal: 0);

    public Task<int> ConvertWordToTableAsync(string srcPath, string destPath) => new WordImportService().ConvertToTableAsync(srcPath, destPath);

    public async Task<int> SaveAsync(ImportTest test, string name)
    {
        // The question count is taken from the parsed test before saving, and that count is what
        // is returned, not anything from the store.
        var count = CountQuestions(test);
        await _store.SaveParsedAsync(test, name, _subjectLabel, name, DateTime.UtcNow);
        return count;
    }

    /// <summary>
    /// Does nothing, matching SupportsDuration being false for the library.
    /// </summary>
    public Task ApplyDurationAsync(int seconds) => Task.CompletedTask;
    public void Discard(ImportTest test) => _store.DiscardParsed(test);

    /// <summary>
    /// Each top-level question counts 1 plus the entries in its InverseParent. A question with 3
    /// such children counts 4.
    /// </summary>
    internal static int CountQuestions(ImportTest test) => test.Questions.Sum(q => 1 + q.InverseParent.Count);
}

/// <summary>Nhập đề thẳng vào một môn của kỳ thi đang mở (tài nguyên trong thư mục kỳ thi).</summary>
public sealed class ExamImportTarget : ITestImportTarget
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public ExamImportTarget(AppState state, int subjectId)
    {
        _state = state;
        _subjectId = subjectId;
    }

    private string Root => _state.Server.ExamDirectory;
    public string TargetName => _state.Server.Subject(_subjectId)?.Title ?? "Môn thi";
    public string PreviewBaseUri => new Uri(Path.GetFullPath(Root) + Path.DirectorySeparatorChar).AbsoluteUri;
    /// <summary>
    /// Queried from the server on every read, unlike the library target's count, which is fixed at
    /// construction.
    /// </summary>
    public int ExistingCount => _state.Server.SubjectTests(_subjectId).Count;
    public bool SupportsDuration => true;

    public async Task<ParsedTest> ParseWordAsync(string path) => new(await TestImporter.WordAsync(path, Root), Array.Empty<string>(), 0);

    public async Task<ParsedTest> ParseQtiAsync(string path)
    {
        var r = await TestImporter.QtiAsync(path, Root);
        return new ParsedTest(r.Test, r.Warnings, r.DurationMinutes);
    }

    public async Task<ParsedTest> ParseTpkAsync(string path, string password) =>
        new((await TestImporter.TpkAsync(path, password ?? "", Root)).Test, Array.Empty<string>(), 0);

    public string BuildPreviewHtml(ImportTest test) =>
        ExamServer.BuildTestPreviewHtml(test, PreviewBaseUri, paperMode: true, answerKey: true, scrollToOrdinal: 0);

    public Task<int> ConvertWordToTableAsync(string srcPath, string destPath) => new WordImportService().ConvertToTableAsync(srcPath, destPath);

    /// <summary>
    /// The number saved is the Count of whatever the server's import returns.
    /// </summary>
    public async Task<int> SaveAsync(ImportTest test, string name) =>
        (await _state.Server.ImportSubjectTestAsync(_subjectId, test, name)).Count;

    public Task ApplyDurationAsync(int seconds) => _state.Server.SetSubjectDurationAsync(_subjectId, seconds);

    public void Discard(ImportTest test)
    {
        // Removes the files stored under the test's asset scope in the exam directory. A test with
        // no scope has nothing to remove.
        if (!string.IsNullOrEmpty(test.AssetScope)) TestAssetScope.DeleteScope(Root, test.AssetScope);
    }
}
