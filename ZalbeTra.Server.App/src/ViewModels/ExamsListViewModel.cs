/*
 * Keeps an observable list of exam rows built from the app context and runs the list's commands:
 * open, inline rename, delete, create, archive export, and import from .epk or archive packages.
 * Every asynchronous operation sets Busy first and returns at once if Busy is already set, so at
 * most one runs at a time. Each operation reports progress or errors through Status. Operations
 * that add or remove exams call Reload to rebuild every row from the context.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;
using ZalbeTra.Server.Core.FormatImport;

namespace ZalbeTra.Server.App.ViewModels;

public sealed partial class ExamsListViewModel : ViewModelBase
{
    private readonly AppContext _app;
    /// <summary>
    /// Called with an exam entry when a row is opened and right after a new exam is created.
    /// </summary>
    private readonly Action<ExamEntry> _openExam;

    public ObservableCollection<ExamRowViewModel> Exams { get; } = new();

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    public ExamsListViewModel(AppContext app, Action<ExamEntry> openExam)
    {
        _app = app;
        _openExam = openExam;
        Reload();
    }

    private void Reload()
    {
        // The rows are rebuilt as new objects, so any inline edit that was open is dropped.
        Exams.Clear();
        foreach (var e in _app.ListExams()) Exams.Add(new ExamRowViewModel(e));
    }

    [RelayCommand]
    private void Open(ExamRowViewModel? r) { if (r is not null) _openExam(r.Entry); }

    /// <summary>Bắt đầu đổi tên tại chỗ (hiện ô nhập thay vì nhãn).</summary>
    [RelayCommand]
    private void BeginEdit(ExamRowViewModel? r)
    {
        if (r is null) return;
        // The editor starts from the current name, so cancelling never changes Name.
        r.EditName = r.Name;
        r.IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit(ExamRowViewModel? r) { if (r is not null) r.IsEditing = false; }

    [RelayCommand]
    private void ConfirmRename(ExamRowViewModel? r)
    {
        if (r is null) return;
        var name = (r.EditName ?? "").Trim();
        if (name.Length == 0 || name == r.Name) { r.IsEditing = false; return; } // không đổi → chỉ đóng ô nhập
        try
        {
            // Only the renamed row is updated from the returned entry, without a Reload, so the
            // other rows keep their state.
            var updated = _app.RenameExam(r.Entry, name);
            r.Entry = updated; r.Name = updated.Name; r.Info = updated.Info;
            r.IsEditing = false;
            Status = "Đã đổi tên thành “" + name + "”.";
        }
        catch (Exception ex) { Status = "Lỗi đổi tên: " + ex.Message; }
    }

    [RelayCommand]
    private async Task Delete(ExamRowViewModel? r)
    {
        // A delete requested while another operation runs is ignored without any status message.
        if (r is null || Busy) return;
        Busy = true; Status = $"Đang xóa “{r.Name}”…";
        // The message after Reload uses the old row object, which still holds the deleted exam's
        // name.
        try { await _app.DeleteExamAsync(r.Entry); Reload(); Status = $"Đã xóa “{r.Name}”."; }
        catch (Exception e) { Status = "Lỗi xóa: " + e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task CreateExam()
    {
        if (Busy) return;
        Busy = true; Status = "Đang tạo kỳ thi…";
        try
        {
            // The new exam is opened only after Reload succeeds; any failure leaves it unopened
            // and sets Status instead.
            var exam = await _app.CreateEmptyAsync(NextExamName());
            Reload();
            _openExam(exam);
        }
        catch (Exception ex) { Status = "Lỗi: " + ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>Tên mặc định "Kỳ thi N" với N là số nhỏ nhất chưa có kỳ thi nào dùng.</summary>
    private string NextExamName()
    {
        var existing = _app.ListExams().Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var n = 1;
        while (existing.Contains($"Kỳ thi {n}")) n++;
        return $"Kỳ thi {n}";
    }

    /// <summary>Xuất gói lưu trữ kỳ thi (sao lưu/di chuyển kỳ thi) ra đường dẫn đã chọn.</summary>
    public async Task<bool> ExportArchiveAsync(ExamRowViewModel row, string path)
    {
        // Returns false both when busy and on failure, so the caller cannot tell the two apart.
        if (Busy) return false;
        Busy = true; Status = $"Đang lưu trữ “{row.Name}”…";
        try
        {
            await _app.ExportArchiveAsync(row.Entry, path);
            Status = $"Đã lưu trữ “{row.Name}” → {path}";
            return true;
        }
        catch (Exception ex) { Status = "Lỗi lưu trữ: " + ex.Message; return false; }
        finally { Busy = false; }
    }

    /// <summary>Nhập kỳ thi từ gói .epk.
    /// Thiếu/sai mật khẩu ném <see cref="EpkPasswordException"/> cho view hỏi lại; thành công
    /// trả kết quả nhập.</summary>
    public async Task<EpkImportResult?> ImportEpkAsync(string path, string? password)
    {
        // Returns null both when busy and on any error other than a password error.
        if (Busy) return null;
        Busy = true; Status = "Đang nhập kỳ thi từ gói .epk…";
        try
        {
            var (exam, summary) = await _app.ImportEpkAsync(path, password);
            Reload(); Status = $"Đã nhập “{exam.Name}”.";
            return summary;
        }
        catch (EpkPasswordException) { Status = ""; throw; } // view hỏi mật khẩu rồi gọi lại
        catch (Exception ex) { Status = "Lỗi nhập gói .epk: " + ex.Message; return null; }
        finally { Busy = false; }
    }

    /// <summary>Khôi phục kỳ thi từ gói lưu trữ.</summary>
    public async Task ImportArchiveAsync(string path)
    {
        if (Busy) return;
        Busy = true; Status = "Đang khôi phục…";
        try
        {
            // Status names the restored exam as returned by the context, which may differ from the
            // archive file name.
            var exam = await _app.ImportArchiveAsync(path);
            Reload(); Status = $"Đã khôi phục “{exam.Name}”.";
        }
        catch (Exception ex) { Status = "Lỗi khôi phục: " + ex.Message; }
        finally { Busy = false; }
    }
}
