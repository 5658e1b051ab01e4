using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.Core.FormatImport;
using System.Linq;
using System.Threading.Tasks;

namespace ZalbeTra.Server.App.Views;

/// <summary>Tóm tắt sau nhập kỳ thi .epk — liệt kê các cảnh báo khi nhập.</summary>
public partial class EpkImportSummaryDialog : Window
{
    public EpkImportSummaryDialog() => InitializeComponent();

    /// <summary>
    /// The OK button only closes; the dialog returns no result.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Hiện tóm tắt kết quả nhập <see cref="EpkImportResult"/> —
    /// tên kỳ thi, số liệu đã nhập và danh sách cảnh báo.</summary>
    public static async Task ShowAsync(Window? owner, EpkImportResult r)
    {
        var dlg = new EpkImportSummaryDialog();
        dlg.TitleText.Text = $"Đã nhập kỳ thi “{r.ExamName}”";
        dlg.CountsText.Text =
            $"Nguồn gói: {r.Source}\n" +
            $"Môn thi: {r.Subjects} · Phòng: {r.Rooms} · Ca: {r.Slots} · Lịch thi: {r.Schedules}\n" +
            $"Đề gốc: {r.RootTests} · Mã đề con: {r.VariantTests} · Câu hỏi: {r.Questions} · Tệp media: {r.MediaFiles}\n" +
            $"Học sinh: {r.Students} · Thí sinh: {r.Candidates}";
        if (r.Warnings.Count == 0)
        {
            // With no warnings the whole panel, title included, is hidden so no empty bordered box
            // shows.
            dlg.WarningsPanel.IsVisible = false;
        }
        else
        {
            dlg.WarningsTitle.Text = $"Cần lưu ý ({r.Warnings.Count}):";
            // Each warning becomes its own bullet line; the panel's ScrollViewer caps its height
            // at 240 so a long list scrolls instead of growing the window, which sizes to content.
            dlg.WarningsText.Text = string.Join("\n", r.Warnings.Select(w => "• " + w));
        }
        // The dialog is shown through DialogTelemetry.ShowTracked rather than shown directly.
        await DialogTelemetry.ShowTracked(dlg, owner);
    }
}
