using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Nguồn nội dung cho trình sửa đề: một đề của kỳ thi hoặc một đề của thư viện.</summary>
public interface ITestEditSource : IDisposable
{
    ImportTest Model { get; }
    /// <summary>Gốc URL của trang trình sửa (các tệp /editor/...).</summary>
    string EditorBaseHref { get; }
    /// <summary>Gốc URL của tài nguyên (ảnh, âm thanh) trong nội dung đề.</summary>
    string PageBaseUri { get; }
    string BuildPreviewHtml(ImportTest model, int scrollToOrdinal);
    /// <summary>Lưu; trả câu thông báo kết quả.</summary>
    Task<string> SaveAsync(string name, ImportTest model, IReadOnlyList<int> changedExistingQids, int questionCount);
}
