using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>Một phép chép ảnh khi nạp: mục trong .zip → đường dẫn dưới thư mục ảnh của kỳ thi mới.</summary>
internal sealed record EpkMediaCopy(string EntryName, string AssetPath);

/// <summary>Kế hoạch ghi + ảnh phải copy + báo cáo — kết quả của một lần dựng.</summary>
internal sealed record EpkBuilt(EpkWritePlan Plan, IReadOnlyList<EpkMediaCopy> Media, EpkImportResult Result);
