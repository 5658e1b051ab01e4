/*
 * Shows the HTML report produced by an IReportSource in an embedded web host and lets the user
 * refresh it, print it, save it as PDF or export it to Excel. The constructor builds a toolbar
 * docked at the top, with the web host filling the rest, and OnOpened runs the first RefreshAsync.
 * Every action asks the source to compile the HTML again instead of reusing what is on screen.
 * Print, PDF and Excel first await LicenseGate.RequireExportReportAsync and stop if it returns
 * false. Failures are written into the status text, not thrown. CandidatePaperSource looks up one
 * candidate's paper by id on each access.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using ZalbeTra.Hosting;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Xem một báo cáo HTML (bảng điểm, danh sách, phiếu trả lời, thẻ dự thi, thống kê, phân tích) rồi in,
/// lưu PDF hoặc xuất Excel. In và xuất đi qua <see cref="LicenseGate"/>.
/// </summary>
public sealed class ReportViewerDialog : Window
{
    private readonly IReportSource _source;
    /// <summary>
    /// The same web host that displays the report is also handed to WebPrint when printing.
    /// </summary>
    private readonly WebHost _web = new();
    /// <summary>
    /// One status line is shared by progress, success and error messages; each action overwrites
    /// whatever the previous one left.
    /// </summary>
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };

    public ReportViewerDialog(IReportSource source)
    {
        _source = source;
        Title = source.Title;
        Width = 1000;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 10) };
        bar.Children.Add(new TextBlock { Text = source.Title, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(Btn("↻ Làm mới", async (_, _) => await RefreshAsync()));
        bar.Children.Add(Btn("🖨 In", OnPrint, "primary"));
        bar.Children.Add(Btn("📄 Lưu PDF", OnPdf));
        // The Excel button exists only when the source allows it, so OnExcel is never wired up for
        // sources such as CandidatePaperSource whose ExportExcel throws.
        if (source.CanExportExcel) bar.Children.Add(Btn("⤓ Xuất Excel", OnExcel));
        bar.Children.Add(Btn("Đóng", (_, _) => Close()));
        bar.Children.Add(_status);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        // Added last, the web host takes the space the docked bar leaves, because DockPanel fills
        // the remaining area with its last child by default.
        root.Children.Add(_web);
        Content = root;
    }

    private static Button Btn(string text, EventHandler<RoutedEventArgs> onClick, string? cls = null)
    {
        var b = new Button { Content = text };
        if (cls != null) b.Classes.Add(cls);
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// The first compile runs only once the window is shown, which keeps the constructor
    /// synchronous.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _status.Text = "Đang tạo báo cáo…";
        try
        {
            // Only the on-screen view goes through LicenseGate.ApplyCopyGuard; print and PDF take
            // the compiled HTML directly.
            _web.NavigateToString(LicenseGate.ApplyCopyGuard(await _source.CompileAsync()), null);
            _status.Text = "";
        }
        catch (Exception ex) { _status.Text = "Lỗi: " + ex.Message; }
    }

    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        // A failure while compiling or printing lands in the status line with the "Lỗi in" prefix.
        try { await WebPrint.NavigateAndPrintAsync(_web, await _source.CompileAsync()); }
        catch (Exception ex) { _status.Text = "Lỗi in: " + ex.Message; }
    }

    private async void OnPdf(object? sender, RoutedEventArgs e)
    {
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = _source.Title + ".pdf", DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
        });
        // A cancelled picker, or a chosen item that has no local path, ends the handler without
        // any message.
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            // The HTML is compiled again and rendered to PDF bytes, with the readyState check
            // passed as the condition to wait for.
            var bytes = await SilentPrinter.RenderPdfAsync(await _source.CompileAsync(), "document.readyState==='complete'");
            // The file is written only after rendering succeeds, so a rendering failure leaves no
            // file behind.
            await File.WriteAllBytesAsync(path, bytes);
            _status.Text = "Đã lưu " + Path.GetFileName(path);
        }
        catch (Exception ex) { _status.Text = "Lỗi PDF: " + ex.Message; }
    }

    private async void OnExcel(object? sender, RoutedEventArgs e)
    {
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = _source.Title + ".xlsx", DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            // Task.Run moves the export off the UI thread; any exception it throws comes back
            // through the await into the catch below.
            await Task.Run(() => _source.ExportExcel(path));
            _status.Text = "Đã xuất " + Path.GetFileName(path);
        }
        catch (Exception ex) { _status.Text = "Lỗi Excel: " + ex.Message; }
    }
}

/// <summary>Bài làm của một thí sinh (xem trong cửa sổ báo cáo).</summary>
public sealed class CandidatePaperSource : IReportSource
{
    private readonly AppState _state;
    private readonly long _id;
    public CandidatePaperSource(AppState state, long id) { _state = state; _id = id; }
    /// <summary>
    /// The candidate is looked up again on every read; an unknown id gives the plain "Bài làm"
    /// title.
    /// </summary>
    public string Title => _state.Server.CandidateDetail(_id) is { } d ? $"Bài làm · {d.Sbd} {d.FullName}" : "Bài làm";
    public bool Landscape => false;
    public bool CanExportExcel => false;
    public void ExportExcel(string path) => throw new NotSupportedException();
    /// <summary>
    /// The HTML is built synchronously and wrapped in a finished task; an unknown id yields a short
    /// not-found page instead of an exception.
    /// </summary>
    public Task<string> CompileAsync() => Task.FromResult(_state.Server.CandidateDetail(_id) is { } d
        ? Reports.CandidatePaperHtml.BuildView(d, _state.HubAddress + "/")
        : "<html><body>Không tìm thấy thí sinh.</body></html>");
}
