using System.Text.Json;

namespace ZalbeTra.Server.App.Reports;

/// <summary>Thông tin đơn vị in ở đầu báo cáo ({ORG_*}).</summary>
public sealed class OrgConfig
{
    public string ParentUnit { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Footer { get; set; } = "";
    public string LogoDataUri { get; set; } = "";
}

/// <summary>Một cột đã chọn của báo cáo bảng.</summary>
public sealed class ReportColumn
{
    public string Field { get; set; } = "";
    public string Header { get; set; } = "";
    public string Align { get; set; } = "left";
    public int Width { get; set; }
}

/// <summary>Phần bảng của báo cáo: cột, gom nhóm ("RoomSlot"), kẻ ô, cột STT.</summary>
public sealed class TableDef
{
    public List<ReportColumn> Columns { get; set; } = new();
    public string? GroupBy { get; set; }
    public bool Borders { get; set; } = true;
    public bool ShowIndex { get; set; } = true;
}

/// <summary>Bố cục một báo cáo: khổ giấy ("A4" / "A4-landscape"), đầu trang, chân trang, bảng.</summary>
public sealed class ReportDefinition
{
    public string PageSize { get; set; } = "A4";
    public string HeaderHtml { get; set; } = "";
    public string FooterHtml { get; set; } = "";
    public TableDef Table { get; set; } = new();
}

/// <summary>Phần bài làm được in: cả bài, chỉ trắc nghiệm, chỉ tự luận.</summary>
public enum PaperContent { All, Choices, Essay }

/// <summary>Lưu thông tin đơn vị và bố cục báo cáo (JSON) trong thư mục dữ liệu của người dùng.</summary>
public static class ReportStore
{
    public static string Dir
    {
        get
        {
            var dir = Path.Combine(Hosting.AppContext.DefaultDataDir(), "reports");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string OrgPath => Path.Combine(Dir, "org.json");
    private static string DefinitionPath(string key) => Path.Combine(Dir, "report-" + key + ".json");

    public static OrgConfig LoadOrg() => Load<OrgConfig>(OrgPath) ?? new OrgConfig();
    public static void SaveOrg(OrgConfig org) => File.WriteAllText(OrgPath, JsonSerializer.Serialize(org));

    /// <summary>null = chưa lưu bố cục riêng (dùng mặc định của báo cáo).</summary>
    public static ReportDefinition? LoadDefinition(string key) => Load<ReportDefinition>(DefinitionPath(key));
    public static void SaveDefinition(string key, ReportDefinition def) => File.WriteAllText(DefinitionPath(key), JsonSerializer.Serialize(def));

    private static T? Load<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }
}
