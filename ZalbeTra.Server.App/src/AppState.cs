using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Shared.Time;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App;

/// <summary>
/// Một kỳ thi đang mở: ExamServer (CSDL exam.db trong thư mục kỳ thi, web host trên cổng Port),
/// thư viện dùng chung và địa chỉ LAN để thí sinh kết nối.
/// </summary>
public sealed class AppState : IAsyncDisposable
{
    /// <summary>Cổng web của máy chủ thi: biến môi trường ZALBETRA_PORT, mặc định 5000.</summary>
    public static int DefaultPort => int.TryParse(Environment.GetEnvironmentVariable("ZALBETRA_PORT"), out var p) && p > 0 ? p : ExamServer.DefaultPort;

    public AppContext Context { get; }
    public ExamEntry Entry { get; }
    public ExamServer Server { get; }
    public LibraryRepository Library => Context.Library;
    public LibraryTestStore LibraryTests => Context.Tests;
    public string ExamName => Entry.Name;
    public string LanIp { get; set; } = LanAddress.GetLocalIPv4();
    public string HubAddress => $"http://{LanIp}:{Server.Port}";

    private AppState(AppContext context, ExamEntry entry, ExamServer server)
    {
        Context = context; Entry = entry; Server = server;
    }

    /// <summary>Mở kỳ thi: khởi động máy chủ, nối báo cáo cho giám thị web và trả lời LAN discovery.</summary>
    public static async Task<AppState> OpenAsync(AppContext context, ExamEntry entry)
    {
        // LanPresence already answers discovery for the whole app, so the server must not start a second responder.
        var server = new ExamServer { ExamName = entry.Name, AnnounceOnLan = false };
        var state = new AppState(context, entry, server);
        await server.StartAsync(entry.DbPath, DefaultPort);
        server.OperateReportProvider = req => WebOperateReports.Build(state, req);
        LanPresence.SetExam(server);
        return state;
    }

    public SubjectsOverview SubjectsOverview() => Server.BuildSubjects();
    public DashboardSnapshot Snapshot() => Server.BuildDashboard();

    /// <summary>Thêm môn với cấu hình mặc định: 45 phút, giờ linh hoạt, thang điểm 10.</summary>
    public Task<int> AddSubjectWithDefaultsAsync(string title)
        => Server.AddSubjectAsync(title, (int)TimeMode.Flexible, 45 * 60, 10, 0);

    /// <summary>Tạo môn "tiết thực hành": một môn mới + một đề nộp tệp; trả id môn (0 nếu không tạo được).</summary>
    public async Task<int> AddPracticeLessonAsync(string title, int durationMin, string instructions, IReadOnlyList<string> files)
    {
        var id = await Server.AddSubjectAsync(title, (int)TimeMode.Flexible, Math.Max(1, durationMin) * 60, 10, 0);
        if (id <= 0) return 0;
        await Server.AddPracticeLessonTestAsync(id, title, instructions, files);
        return id;
    }

    public async ValueTask DisposeAsync()
    {
        LanPresence.ClearExam(Server);
        await Server.DisposeAsync();
    }
}
