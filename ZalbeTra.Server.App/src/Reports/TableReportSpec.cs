namespace ZalbeTra.Server.App.Reports;

/// <summary>Một cột có thể chọn trong báo cáo dạng bảng.</summary>
public sealed record ReportColumnDef(string Field, string Header, string Align);

/// <summary>Biến thay thế dùng trong mẫu báo cáo, hiển thị dạng {Token}.</summary>
public sealed record ReportVar(string Token, string Label)
{
    public string Display => "{" + Token + "}";
}

/// <summary>Dữ liệu của một báo cáo bảng: các dòng và giá trị biến.</summary>
public sealed class TableReportData
{
    public List<Dictionary<string, string>> Rows { get; } = new();
    public Dictionary<string, string> Vars { get; } = new();
}

/// <summary>Mô tả một báo cáo dạng bảng: danh mục cột, biến, bố cục mặc định và cách lấy dữ liệu.</summary>
public abstract class TableReportSpec
{
    public abstract string Key { get; }
    public abstract string Title { get; }
    public abstract IReadOnlyList<ReportColumnDef> Catalog { get; }
    public abstract IReadOnlyList<ReportVar> Variables { get; }
    public abstract ReportDefinition DefaultDefinition();
    public abstract TableReportData BuildData(AppState state, int subjectId, DateTime now);
    public abstract TableReportData SampleData();

    public ReportColumnDef? Find(string field) => Catalog.FirstOrDefault(c => c.Field == field);

    public virtual int VariantCount => 1;
    public virtual string VariantName(int variant) => Title;
    public virtual ReportDefinition DefaultDefinition(int variant) => DefaultDefinition();

    // Biến theo nhóm: SISO = số dòng trong nhóm
    public virtual void ComputeGroupVars(IReadOnlyList<Dictionary<string, string>> rows, IDictionary<string, string> vars)
        => vars["SISO"] = rows.Count.ToString();
}
