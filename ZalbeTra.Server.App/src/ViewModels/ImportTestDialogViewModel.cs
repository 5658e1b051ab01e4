using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Hộp thoại nhập đề từ Word/TPK — tên đề, chọn file + xem trước (WebView2/HTML), nhập vào đề đích (local hoặc một đề trên slave).</summary>
public sealed partial class ImportTestDialogViewModel : ObservableObject
{
    private readonly ITestImportTarget _target;
    private ImportTest? _parsed;

    /// <summary>Nguồn file: Word (.docx) hoặc chuẩn QTI (.zip/.xml) hoặc đề đóng gói TPK (.tpk).</summary>
    public ImportSource Source { get; }
    /// <summary>True khi nguồn là Word — để code-behind rút đúng đuôi/bộ lọc + tên nguồn trên UI.</summary>
    public bool IsWord => Source == ImportSource.Word;
    /// <summary>True khi nguồn là đề đóng gói TPK.</summary>
    public bool IsTpk => Source == ImportSource.Tpk;
    /// <summary>True khi đích CHỈ là thư viện (portal có nhóm ôn tập + trường mã hoá): nhập cho các nhóm ôn tập — KHÔNG thời gian, KHÔNG mã, KHÔNG công bố.</summary>
    public bool IsLibraryTarget => !_target.SupportsDuration;
    /// <summary>True sau khi người dùng đã bấm Lưu thành công (để mở lại đề ngay).</summary>
    public bool Saved { get; private set; }
    /// <summary>URI gốc cho WebView2 (ảnh nhúng theo tham chiếu đường dẫn) — null nếu không có thư mục.</summary>
    public string? BaseUri => _target.PreviewBaseUri;
    /// <summary>Đường dẫn file Word mẫu đi kèm bản cài (Templates/Cac_mau_cau_hoi_vi_du.docx) — null nếu thiếu.</summary>
    public string? SampleFilePath
    {
        get
        {
            var p = Path.Combine(AppContext.BaseDirectory, "Templates", "Cac_mau_cau_hoi_vi_du.docx");
            // Null hides the sample-file link when the template was not installed.
            return File.Exists(p) ? p : null;
        }
    }

    [ObservableProperty] private string _testName = "";
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _previewHtml = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _hasFile;
    /// <summary>Mật khẩu giải mã khi nhập gói TPK (để trống nếu gói không có mật khẩu). Bỏ qua với Word/QTI.</summary>
    [ObservableProperty] private string _tpkPassword = "";

    /// <summary>Thời lượng QTI (phút) đọc từ manifest gói ngoài — 0 nếu không có/không nhập.</summary>
    [ObservableProperty] private double _qtiDurationMinutes;
    /// <summary>True khi có thời lượng QTI để hiện tuỳ chọn áp dụng (chỉ với đích có kích hoạt đồng bộ).</summary>
    [ObservableProperty] private bool _showApplyDuration;
    /// <summary>Có áp dụng thời lượng QTI cho đề đã nhập hay không (mặc định bật).</summary>
    [ObservableProperty] private bool _applyDuration = true;

    /// <summary>Nhãn hiển thị (tên nhóm ôn tập) khi đích CHỈ là thư viện — hộp thoại tự biết và chuyển sang chế độ “Lưu vào thư viện” kèm chọn nhóm (vd "Ôn tập theo môn/Tin học"); rỗng trên slave.</summary>
    [ObservableProperty] private string _subjectLabel = "";

    /// <summary>True khi hộp thoại đang ở chế độ chuyển đổi đề Word → bảng (hiện vùng chọn nguồn/Lưu như nhập, nhưng nút Lưu lại là chuyển đổi).</summary>
    [ObservableProperty] private bool _showConvert;
    /// <summary>True khi đang chuyển đổi đề — ngừng bấm lại.</summary>
    [ObservableProperty] private bool _convertBusy;
    /// <summary>True khi đã chọn tệp nguồn để chuyển đổi — bật nút Lưu ra Word.</summary>
    [ObservableProperty] private bool _hasConvertSource;
    private string? _convertSourcePath;
    [ObservableProperty] private string _convertSourceName = "";
    [ObservableProperty] private string _convertStatus = "";
    [RelayCommand] private void GoConvert()
    {
        ShowConvert = true;
        // A status left from an earlier conversion is kept when the user returns to conversion
        // mode.
        if (string.IsNullOrEmpty(ConvertStatus))
            ConvertStatus = "Chọn tệp đề Word (kể cả đề trình bày tự do) → lưu ra Word DẠNG BẢNG, soát/sửa rồi quay lại nhập.";
    }

    [RelayCommand] private void BackToImport() => ShowConvert = false;

    public ImportTestDialogViewModel(ITestImportTarget target, ImportSource source = ImportSource.Word)
    {
        _target = target;
        Source = source;
        // The default name follows the existing count, e.g. 4 existing tests → "Đề 5".
        TestName = $"Đề {target.ExistingCount+1}";
        // Không tự nhập file ở khi mở (phía chọn): hiển thị nút chọn tệp, chọn xong mới đọc + xem trước.
        Status = source switch
        {
            ImportSource.Tpk => "Chọn gói đề (.tpk) và nhập mật khẩu nếu có, rồi bấm “Lưu đề thi”.",
            ImportSource.Qti => "Chọn gói QTI (.zip/.xml) để xem trước, rồi bấm “Lưu đề thi”.",
            _ => "Chọn tệp Word (.docx) để xem trước, rồi bấm “Lưu đề thi”.",
        };
    }

    /// <summary>Tiêu đề hiển thị của hộp thoại theo nguồn.</summary>
    public string DialogTitle => Source switch
    {
        ImportSource.Tpk => "Nhập đề từ gói TPK",
        ImportSource.Qti => "Nhập đề từ chuẩn QTI",
        _ => "Nhập đề thi từ Word",
    };

    /// <summary>Nạp file người dùng đã chọn — mở Word, dựng câu hỏi + xem trước ảnh; bật nút Lưu.</summary>
    public async Task LoadFileAsync(string path)
    {
        // Busy is shared with Save, so a file load and a save can never run at the same time;
        // repeated clicks while busy are ignored.
        if (Busy) return; Busy=true;
        Status=Source switch
        {
            ImportSource.Tpk => "Đang mở gói TPK…",
            ImportSource.Qti => "Đang đọc gói QTI…",
            _ => "Đang đọc đề từ Word… (có thể mất vài giây)",
        };
        // Clear any duration left by the previous file, so a Word or QTI file without a duration
        // never keeps an earlier package's time limit.
        ShowApplyDuration = false; QtiDurationMinutes = 0;
        try
        {
            // Gói vừa dựng dở (chưa kịp Lưu, vd đổi file) → đổi cho dọn phần ta đã sinh (ảnh tạm …):
            // tránh để mồ côi trong thư mục đích.
            if (_parsed is not null) _target.Discard(_parsed);
            // An empty password box is passed as null, so a package without a password is opened
            // without one.
            var pr = Source switch
            {
                ImportSource.Tpk => await _target.ParseTpkAsync(path, string.IsNullOrEmpty(TpkPassword)?null:TpkPassword),
                ImportSource.Qti => await _target.ParseQtiAsync(path),
                _ => await _target.ParseWordAsync(path),
            };
            var pd = pr.Test;
            _parsed = pd;
            var warns = pr.Warnings;
            // Thời lượng từ manifest QTI (nếu gói có) → mặc định luôn áp dụng khi đích có đồng bộ.
            if (pr.DurationMinutes > 0)
            {
                QtiDurationMinutes = pr.DurationMinutes;
                // The option is shown only when the target supports a duration; on a library
                // target the duration is read but never offered.
                ShowApplyDuration = _target.SupportsDuration;
                ApplyDuration = true;
            }
            FileName = Path.GetFileName(path); HasFile = true;
            // Only direct children of the top-level questions are counted, e.g. 10 top-level
            // questions with 3 children in total give "10 + 3".
            int total = pd.Questions.Count, child = 0;
            foreach (var q in pd.Questions) child += q.InverseParent.Count;
            PreviewHtml = _target.BuildPreviewHtml(pd);
            string msg = child > 0 ? $"✓ Đọc được {total} câu cấp cao + {child} câu con." : $"✓ Đọc được {total} câu.";
            // The count covers every warning, but only the first one's text is shown, to keep the
            // status line short.
            if (warns.Count > 0) msg += $" ⚠ {warns.Count} cảnh báo: {warns[0]}";
            Status = msg + " Kiểm tra xem trước rồi bấm “Lưu đề thi”.";
        }
        catch (Exception ex) { _parsed = null; HasFile = false; PreviewHtml = ""; Status = "Lỗi đọc đề: " + ex.Message; }
        finally { Busy=false; }
    }

    /// <summary>Chọn tệp Word nguồn cho chuyển đổi (chuyển đổi đề → bảng). Chọn xong enable nút Lưu.</summary>
    public void SetConvertSource(string path)
    {
        _convertSourcePath = path;
        ConvertSourceName = Path.GetFileName(path);
        HasConvertSource = true;
        ConvertStatus = "Đã chọn “" + ConvertSourceName + "”. Bấm “💾 Lưu ra Word (dạng bảng)” để chuyển đổi.";
    }

    /// <summary>Chuyển đổi đề Word nguồn đã chọn → Word dạng bảng, ghi ra destPath.</summary>
    public async Task ConvertToTableAsync(string destPath)
    {
        // ConvertBusy is separate from Busy, so a conversion can run while a file is loading or
        // saving.
        if (ConvertBusy) return;
        if (string.IsNullOrEmpty(_convertSourcePath)) { ConvertStatus = "Chưa chọn tệp nguồn để chuyển đổi."; return; }
        ConvertBusy = true;
        ConvertStatus = "Đang chuyển đổi sang dạng bảng… (giữ nguyên công thức/ảnh)";
        try
        {
            // The null-forgiving operator is backed by the empty check above.
            int n = await _target.ConvertWordToTableAsync(_convertSourcePath!, destPath);
            ConvertStatus = $"✓ Đã lưu “{Path.GetFileName(destPath)}” ({n} câu). Mở file Word để soát/sửa, sau đó quay lại nhập đề.";
        }
        catch (Exception ex) { ConvertStatus = "Lỗi chuyển đổi: " + ex.Message; }
        finally { ConvertBusy = false; }
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Busy) return;
        if (_parsed is null) { Status = "Chưa có đề để lưu — hãy chọn tệp Word trước."; return; }
        // A name made only of spaces is rejected here, so the trimmed name passed to SaveAsync is
        // never empty.
        if (string.IsNullOrWhiteSpace(TestName)) { Status = "Hãy nhập tên đề thi."; return; }
        Busy=true; Status="Đang lưu đề…";
        try
        {
            int q = await _target.SaveAsync(_parsed, TestName.Trim());
            // The saved test owns its assets now: a later load must not discard them.
            _parsed = null;
            string durMsg = "";
            // SupportsDuration and ShowApplyDuration are checked again here, so a library target
            // never receives a duration, even when ApplyDuration is still true.
            if (_target.SupportsDuration && ShowApplyDuration && ApplyDuration && QtiDurationMinutes > 0)
            {
                // The target takes whole seconds, so minutes are rounded after converting, e.g.
                // 45.5 min → 2730 s and 0.01 min → 1 s (0.6 rounds up).
                await _target.ApplyDurationAsync((int)Math.Round(QtiDurationMinutes * 60));
                durMsg = $" Đã đặt thời gian làm bài {QtiDurationMinutes:0.##} phút.";
            }
            Saved = true;
            Status = $"✓ Đã lưu đề “{TestName.Trim()}” ({q} câu).{durMsg}";
        }
        catch (Exception ex) { Status = "Lỗi lưu đề: " + ex.Message; }
        finally { Busy=false; }
    }
}
