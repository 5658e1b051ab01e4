using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Server.App.Reports;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Cửa sổ "Cấu hình tự in" — bind thẳng vào <see cref="AutoPrintSettings"/>: bật/tắt,
/// máy in mặc định, 2 cửa sổ ngưng rung + giới hạn 1 lượt, nút in thử. Tự in ra GIẤY ⇒ cần gói in báo
/// cáo (LicenseGate).</summary>
public sealed partial class AutoPrintConfigViewModel : ViewModelBase
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _printerName;
    [ObservableProperty] private decimal? _quietSeconds;
    [ObservableProperty] private decimal? _maxWaitSeconds;
    [ObservableProperty] private decimal? _maxBatch;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    public ObservableCollection<string> Printers { get; } = [];

    /// <summary>Nạp cài đặt hiện tại lên form.</summary>
    public AutoPrintConfigViewModel()
    {
        var s = AutoPrintSettings.Current;
        Enabled = s.Enabled;
        PrinterName = s.PrinterName;
        QuietSeconds = s.QuietSeconds;
        MaxWaitSeconds = s.MaxWaitSeconds;
        MaxBatch = s.MaxBatch;
        if (s.PrinterName is { } saved) Printers.Add(saved); // hiện ngay tên đã chọn, không chờ quét máy in
        // Fire-and-forget: the constructor cannot await, and the scan fills the list later.
        _ = RefreshPrintersAsync();
    }

    /// <summary>Quét lại danh sách máy in máy chủ — bấm ↻ hoặc lúc mở form.</summary>
    public async Task RefreshPrintersAsync()
    {
        var keep = PrinterName; // giữ lựa chọn đang nhập nếu máy in đó hiện offline/ẩn
        var list = await SilentPrinter.ListPrintersAsync();
        Printers.Clear();
        foreach (var p in list) Printers.Add(p);
        // Re-inserting the kept name at the top keeps a saved printer selectable even when the
        // scan no longer reports it, so the binding does not drop it.
        if (keep is not null && !Printers.Contains(keep)) Printers.Insert(0, keep);
        // Clearing the collection can reset the bound selection, so the name captured before the
        // await is written back afterwards.
        PrinterName = keep;
        if (list.Count == 0) Status = "Không tìm thấy máy in nào trên máy chủ. Cài máy in rồi bấm ↻.";
    }

    /// <summary>Lưu cài đặt từ form. Bật tự in mới cần thoả: đủ license in báo cáo + đã chọn máy in
    /// (lỗi ⇒ Status báo lý do, ko lưu). Trả true nếu đã lưu.</summary>
    public async Task<bool> SaveAsync(Window? owner)
    {
        // Both checks apply only when enabling; saving with auto-print off needs neither a printer
        // nor the licence.
        if (Enabled)
        {
            if (string.IsNullOrWhiteSpace(PrinterName))
            {
                Status = "Chọn máy in trước khi bật tự in.";
                return false;
            }
            if (!await LicenseGate.RequireExportReportAsync(owner))
            {
                Status = "Gói bản quyền hiện tại không cho in báo cáo — chưa bật tự in.";
                return false;
            }
        }
        // A failed save is logged and reported in Status, and the method returns false, so the
        // caller can keep the window open.
        try { AutoPrintSettings.Save(ToSettings()); }
        catch (Exception ex)
        {
            Program.LogCrash("auto-print-settings", ex);
            Status = "Không lưu được cài đặt: " + ex.Message;
            return false;
        }
        Status = Enabled ? "Đã lưu ✓ Tự in đang BẬT, in ra \"" + PrinterName + "\"." : "Đã lưu ✓ Tự in đang TẮT.";
        return true;
    }

    /// <summary>🖨 In thử 1 tờ phiếu mẫu (dữ liệu mẫu) ra máy in đang chọn.</summary>
    public async Task TestPrintAsync(Window? owner)
    {
        if (string.IsNullOrWhiteSpace(PrinterName))
        {
            Status = "Chọn máy in trước.";
            return;
        }
        // The licence check returns without setting Status, leaving any message to the gate
        // itself.
        if (!await LicenseGate.RequireExportReportAsync(owner)) return;

        IsBusy = true;
        Status = "Đang in thử…";
        try
        {
            var def = ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition();
            var html = AnswerSheetReport.Compile(def, AnswerSheetReport.SampleData(), ReportStore.LoadOrg());
            // The third argument is true only when the definition's page size is exactly
            // "A4-landscape"; any other value prints portrait.
            var r = await SilentPrinter.PrintHtmlAsync(html, PrinterName, def.PageSize == "A4-landscape");
            Status = r.Ok ? "Đã gửi 1 tờ in thử tới \"" + PrinterName + "\" ✓" : "In thử lỗi: " + r.Message;
        }
        finally
        {
            // Runs even if compiling or printing throws, so the form never stays stuck busy.
            IsBusy = false;
        }
    }

    /// <summary>DTO cài đặt hiện tại từ form (null ⇒ giữ mặc định ô đó).</summary>
    public AutoPrintSettings ToSettings() => new()
    {
        Enabled = Enabled,
        PrinterName = PrinterName,
        QuietSeconds = (int)(QuietSeconds ?? 2),
        MaxWaitSeconds = (int)(MaxWaitSeconds ?? 15),
        MaxBatch = (int)(MaxBatch ?? 30),
    };
}
