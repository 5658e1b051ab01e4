using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class TestsLibraryView : UserControl
{
    private static readonly FilePickerFileType TpkType = new("Gói đề thi")
    {
        Patterns = new[] { "*.tpk" },
    };

    public TestsLibraryView() => InitializeComponent();

    private async void OnInfoChanged(object? sender, RoutedEventArgs e)
    {
        // Fires on LostFocus of either the name or the subject box, so one row can be applied
        // twice when focus moves between its two fields.
        if (sender is Control { DataContext: LibTestRow t } &&
            DataContext is TestsLibraryViewModel vm)
            await vm.ApplyInfoAsync(t);
    }

    private async void OnTrial(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row } ||
            DataContext is not TestsLibraryViewModel vm)
            return;
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var dialogVm = await vm.BuildTrialAsync(row);
        // A null result means the test could not be built; the view model has already set the
        // status text, so nothing more is shown here.
        if (dialogVm == null)
            return;    // đề không dựng được — trạng thái đã báo ở thanh trên
        var dialog = new TrialExamDialog { DataContext = dialogVm };
        await DialogTelemetry.ShowTracked(dialog, owner);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row } ||
            DataContext is not TestsLibraryViewModel vm)
            return;
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        // Đề đang được kỳ thi nào lấy về vẫn còn đề đó của kỳ thi ấy — chỉ nói
        // thẳng điều hệ quả mới là điều duy nhất đáng nói.
        bool ok = await ConfirmDialog.AskAsync(
            owner,
            $"Xóa đề “{row.Name}”?",
            "Đề sẽ bị xóa khỏi Thư viện cùng ảnh/âm thanh của nó. " +
            "Các kỳ thi ĐÃ lấy đề này không bị ảnh hưởng, vì mỗi kỳ thi giữ bản chép riêng.",
            "Xóa", danger: true);
        // Deletion runs only after an explicit confirmation; closing the dialog counts as a
        // refusal.
        if (ok)
            vm.DeleteCommand.Execute(row);
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibTestRow row } ||
            DataContext is not TestsLibraryViewModel vm)
            return;
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        // Nhập mật khẩu TRƯỚC khi hỏi nơi lưu — ngược lại hộp lưu hiện ra rồi mới
        // đòi mật khẩu, ấn Hủy nửa chừng là mất công chọn thư mục.
        var password = await TextPromptDialog.AskExportPasswordAsync(owner, row.Name);
        // Null means the password prompt was cancelled; an empty string is a real answer and must
        // not stop the export.
        if (password == null)
            return;    // Hủy

        var picked = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Xuất đề ra gói .tpk",
            SuggestedFileName = SanitizeFileName(row.Name),
            DefaultExtension = "tpk",
            FileTypeChoices = new[] { TpkType },
        });
        var path = picked?.TryGetLocalPath();
        // A picked file with no local path, such as one from a non-file storage provider, cannot
        // be written to, so the export stops here.
        if (string.IsNullOrEmpty(path))
            return;
        // An empty password from the prompt means export without protection, so it is passed on as
        // null; only a non-empty string protects the package.
        await vm.ExportAsync(row, path, string.IsNullOrEmpty(password) ? null : password);
    }

    // Ba cổng vào của Thư viện vào đúng Phần cần nhập, cùng một cổng nhập ấy —
    // nguồn khác nhau không được ép phải đi qua nhau.
    private void OnImportWord(object? sender, RoutedEventArgs e)
        => _ = OpenImportAsync(ImportSource.Word);

    private void OnImportTpk(object? sender, RoutedEventArgs e)
        => _ = OpenImportAsync(ImportSource.Tpk);

    private void OnImportQti(object? sender, RoutedEventArgs e)
        => _ = OpenImportAsync(ImportSource.Qti);

    private async Task OpenImportAsync(ImportSource source)
    {
        if (DataContext is not TestsLibraryViewModel vm)
            return;
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var dialogVm = vm.BuildImport(source);
        await DialogTelemetry.ShowTracked(new ImportTestDialog { DataContext = dialogVm }, owner);
        // The library is reloaded only when the dialog reports a save; closing without saving
        // leaves the list as it is.
        if (dialogVm.Saved)
            await vm.ReloadAsync();    // dựng lại từ thư viện — Word/TPK hay QTI
    }

    // Thay ký tự không hợp lệ trong tên file bằng '_'.
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A name made only of invalid characters or spaces would leave nothing, so "de-thi" is
        // used as the fallback file name.
        return string.IsNullOrEmpty(clean) ? "de-thi" : clean;
    }
}
