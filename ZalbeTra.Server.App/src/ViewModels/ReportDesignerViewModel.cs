using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một báo cáo in được / xuất được trong cửa sổ xem báo cáo.</summary>
public interface IReportSource
{
    string Title { get; }
    bool Landscape { get; }
    Task<string> CompileAsync();
    /// <summary>false = báo cáo không có bản Excel.</summary>
    bool CanExportExcel { get; }
    void ExportExcel(string path);
}

/// <summary>
/// Báo cáo bảng (bảng điểm, danh sách dự thi): dữ liệu một môn, bố cục đã lưu (hoặc mặc định),
/// in HTML và xuất Excel. Không tạo đối tượng giao diện: được dựng cả trên luồng web.
/// </summary>
public sealed class ReportDesignerViewModel : ViewModelBase, IReportSource
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public TableReportSpec Spec { get; }
    public TableReportData Data { get; }
    public ReportDefinition Definition { get; }
    public string Title => Spec.VariantName(Variant);
    public int Variant { get; }
    public bool Landscape => Definition.PageSize == "A4-landscape";
    public bool CanExportExcel => true;

    public ReportDesignerViewModel(AppState state, int subjectId, TableReportSpec spec, int train = 0)
    {
        _state = state;
        _subjectId = subjectId;
        Spec = spec;
        Variant = train;
        Data = spec.BuildData(state, subjectId, DateTime.Now);
        Definition = ReportStore.LoadDefinition(spec.Key) ?? spec.DefaultDefinition(train);
    }

    /// <summary>1 = mỗi phòng × ca một trang; 0 = một bảng chung.</summary>
    public void SetPrintGroup(int group) => Definition.Table.GroupBy = group == 1 ? TableReportCompiler.GroupByRoomSlot : null;

    public string CompileSaved() => TableReportCompiler.Compile(Spec, Definition, Data, ReportStore.LoadOrg());

    public Task<string> CompileAsync() => Task.FromResult(CompileSaved());

    public void Save() => ReportStore.SaveDefinition(Spec.Key, Definition);

    /// <summary>Excel: đầu trang theo thông tin đơn vị, một bảng; nhiều phòng thì thêm cột nhóm ở đầu.</summary>
    public void ExportExcel(string path)
    {
        var org = ReportStore.LoadOrg();
        var columns = TableReportCompiler.Columns(Spec, Definition);
        var pages = TableReportCompiler.Pages(Spec, Definition, Data, org);
        var grouped = pages.Count > 1;
        var headers = new List<string>();
        if (grouped) headers.Add("Phòng / ca");
        if (Definition.Table.ShowIndex) headers.Add("STT");
        headers.AddRange(columns.Select(c => c.Header));
        var rows = new List<IReadOnlyList<string>>();
        foreach (var page in pages)
        {
            int i = 1;
            foreach (var r in page.Rows)
            {
                var cells = new List<string>();
                if (grouped) cells.Add(page.Label);
                if (Definition.Table.ShowIndex) cells.Add((i++).ToString());
                cells.AddRange(columns.Select(c => r.TryGetValue(c.Field, out var v) ? v : ""));
                rows.Add(cells);
            }
        }
        var title = Title.ToUpperInvariant();
        var banner = new ReportBanner(
            new[] { org.ParentUnit, org.Name }.Where(s => s.Length > 0).ToList(),
            new List<string> { "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc", title,
                "Môn: " + (Data.Vars.TryGetValue("MON", out var m) ? m : "") },
            LogoBytes(org.LogoDataUri),
            FooterNote: org.Footer.Length > 0 ? org.Footer : null);
        ExcelHelper.ExportTable(path, title, headers, rows, banner);
    }

    internal static byte[]? LogoBytes(string dataUri)
    {
        var i = dataUri.IndexOf("base64,", StringComparison.Ordinal);
        if (i < 0) return null;
        try { return Convert.FromBase64String(dataUri[(i + 7)..]); }
        catch (FormatException) { return null; }
    }
}
