using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using ZalbeTra.Server.Core.Discovery;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Discovery;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Khởi động máy chủ thi: mở CSDL của kỳ thi, nạp thiết lập và danh mục, chạy hàng đợi ghi,
/// web host (Kestrel + SignalR: /hub/exam, /hub/operate, tiền tải, thực hành, telemetry, /assets)
/// và trả lời LAN discovery; dừng và giải phóng theo thứ tự ngược lại.
/// </summary>
public sealed partial class ExamServer
{
    /// <summary>Cổng web mặc định (máy trạm, LanPresence và màn hình kết nối đều dùng 5000).</summary>
    public const int DefaultPort = 5000;

    /// <summary>Cổng web đang nghe (cổng thật khi khởi động với cổng 0).</summary>
    public int Port { get; private set; }

    /// <summary>Thư mục kỳ thi (chứa CSDL, assets/, practical/, .export-secret).</summary>
    public string ExamDir => Path.GetDirectoryName(Path.GetFullPath(DbPath)) ?? AppContext.BaseDirectory;
    public string ExamDirectory => ExamDir;

    /// <summary>Gốc web cho trang xem trước trên máy chủ (HTML đề trỏ "assets/...").</summary>
    public string ExamBaseUri => $"http://127.0.0.1:{Port}/";

    private readonly SemaphoreSlim _reloadGate = new(1, 1);

    /// <summary>Mở kỳ thi ở <paramref name="dbPath"/> và bắt đầu phục vụ trên 0.0.0.0:<paramref name="port"/>.</summary>
    public async Task StartAsync(string dbPath, int port = DefaultPort)
    {
        DbPath = Path.GetFullPath(dbPath);
        _repo = new ExamRepository(DbPath);
        await _repo.InitializeAsync();
        _exportKeys = ExportKeyProvider.LoadOrCreate(ExamDir);
        await LoadOperateSettingsAsync();
        await LoadWebSettingsAsync();
        await ReloadAsync();
        foreach (var (candidateId, attempt) in await _repo.LoadMaxAttemptsAsync())
            State.SeedAttempt(candidateId, attempt);
        _queue = new PersistenceQueue(_repo, WriteStats);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = ExamDir });
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Any, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The app that opens the exam owns the process: the web host must not take over Ctrl+C/SIGTERM.
        builder.Services.AddSingleton<IHostLifetime, AppOwnedLifetime>();
        // Lô đáp án của một thí sinh có thể vượt 32 KB mặc định.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 4 * 1024 * 1024);
        builder.Services.AddSingleton(this);
        builder.Services.AddSingleton(State);
        builder.Services.AddSingleton(_queue);
        builder.Services.AddSingleton<IClock, SystemClock>();
        builder.Services.AddSingleton(_catalogHolder);
        builder.Services.AddSingleton(LicenseService.Shared);
        builder.Services.AddSingleton(_repo);
        builder.Services.AddSingleton(_exportKeys);
        builder.Services.AddSingleton(_manifestHolder);
        builder.Services.AddSingleton(TemplateSource);
        var app = builder.Build();

        // /assets: máy chủ (loopback) được mọi tệp, máy khác chỉ tài nguyên công khai.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/assets") && !IsAssetRequestAllowed(ctx))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        Directory.CreateDirectory(AssetRoot);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(AssetRoot),
            RequestPath = "/assets",
            ServeUnknownFileTypes = true,
        });
        // Trang web đi kèm chương trình (wwwroot cạnh tệp chạy), vd. trang điều hành /operate/.
        var webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (Directory.Exists(webRoot))
        {
            var pages = new PhysicalFileProvider(webRoot);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = pages });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = pages });
        }
        app.MapHub<ExamHub>("/hub/exam");
        app.MapHub<OperateHub>(OperateHub.Path);
        MapPrefetchEndpoints(app);
        MapPracticalEndpoints(app);
        MapTelemetryEndpoint(app);

        await app.StartAsync();
        _app = app;
        Port = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses
            .Select(a => new Uri(a.Replace("0.0.0.0", "127.0.0.1")).Port).FirstOrDefault() is int p and > 0 ? p : port;
        _hubContext = app.Services.GetRequiredService<IHubContext<ExamHub>>();
        _operateHub = app.Services.GetRequiredService<IHubContext<OperateHub>>();
        State.Log($"Máy chủ thi '{ExamName}' đang chạy trên cổng {Port}.");

        if (AnnounceOnLan)
        {
            _discovery = new DiscoveryResponder(
                () => new ServerOffer(Environment.MachineName, OfferAddress(), Port, ExamName, DiscoveryProtocol.Version, true),
                State.Log);
            try { _discovery.Start(); }
            catch (Exception ex) { State.Log("Không mở được UDP discovery: " + ex.Message); }
        }
    }

    /// <summary>Nạp lại danh mục từ CSDL (sau khi các thay đổi đang chờ đã được ghi).</summary>
    public async Task ReloadAsync()
    {
        if (_repo is null) return;
        await _reloadGate.WaitAsync();
        try
        {
            if (_queue is not null) await _queue.FlushAsync();
            _catalog = await _repo.LoadCatalogAsync();
        }
        finally { _reloadGate.Release(); }
    }

    /// <summary>Dừng web host và discovery; CSDL vẫn mở.</summary>
    public async Task StopAsync()
    {
        if (_discovery is { } d) { _discovery = null; await d.DisposeAsync(); }
        if (_app is { } app)
        {
            _app = null;
            _hubContext = null;
            _operateHub = null;
            try { await app.StopAsync(); } catch (Exception ex) { State.Log("Dừng web host: " + ex.Message); }
            await app.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        if (_queue is { } q) { _queue = null; await q.DisposeAsync(); }
        _repo?.Dispose();
        _repo = null;
    }

    /// <summary>Địa chỉ báo trong gói trả lời discovery: ZALBETRA_DISCOVERY_ADDRESS nếu có
    /// (vd. 127.0.0.1 khi chạy thử trên một máy), không thì IPv4 LAN đầu tiên.</summary>
    private static string OfferAddress()
    {
        var configured = Environment.GetEnvironmentVariable("ZALBETRA_DISCOVERY_ADDRESS");
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                if (ua.Address.AddressFamily == AddressFamily.InterNetwork) return ua.Address.ToString();
        }
        return IPAddress.Loopback.ToString();
    }
}

/// <summary>Host lifetime that leaves process signals to the app hosting the exam server.</summary>
sealed class AppOwnedLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
