/*
 * Collects a practice lesson's title, duration, instructions and optional task files for a dialog;
 * CreateAsync validates them and passes them to AppState.AddPracticeLessonAsync. Validation and
 * file-copy errors are reported through Status, and Busy is true only while that call runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Dialog tạo tiết thực hành: tên, thời lượng, yêu cầu văn bản và các tệp đề (tuỳ chọn).
/// </summary>
public sealed partial class PracticeLessonDialogViewModel : ObservableObject
{
    /// <summary>Id môn vừa tạo sau CreateAsync thành công.</summary>
    public int CreatedSubjectId { get; private set; }

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private int _durationMin = 45;
    [ObservableProperty] private string _instructions = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    public ObservableCollection<string> Files { get; } = new();

    private readonly AppState _state;

    public PracticeLessonDialogViewModel(AppState state) => _state = state;

    /// <summary>Nhận thêm file. Bỏ qua file trùng đường dẫn (không phân biệt hoa thường).</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Files grows during the loop, so a repeat within the same batch is also skipped, e.g.
        // "A.txt" after "a.txt".
        foreach (var p in paths)
            if (!Files.Contains(p, StringComparer.OrdinalIgnoreCase))
                Files.Add(p);
    }

    [RelayCommand]
    private void RemoveFile(string path)
    {
        // Removal uses exact string equality, unlike the case-insensitive check in AddFiles.
        if (path != null) Files.Remove(path);
    }

    public async Task<bool> CreateAsync()
    {
        var title = Title.Trim();
        if (title.Length == 0) { Status = "Hãy đặt tên cho tiết thực hành."; return false; }
        if (DurationMin <= 0) { Status = "Thời lượng phải lớn hơn 0 phút."; return false; }
        // Either non-blank instructions or at least one file is enough.
        if (string.IsNullOrWhiteSpace(Instructions) && Files.Count == 0)
        {
            Status = "Hãy nhập yêu cầu hoặc chọn ít nhất một tệp đề."; return false;
        }

        // Only the first missing file is reported.
        var missing = Files.FirstOrDefault(f => !File.Exists(f));
        if (missing != null)
        {
            Status = $"Không tìm thấy tệp {Path.GetFileName(missing)}."; return false;
        }

        Busy = true;
        try
        {
            CreatedSubjectId = await _state.AddPracticeLessonAsync(title, DurationMin, Instructions, Files.ToList());
            // A returned id of zero or less counts as failure, and Status is left unchanged.
            return CreatedSubjectId > 0;
        }
        catch (IOException ex)
        {
            // Only IOException is caught; other exceptions propagate after finally resets Busy.
            Status = $"Không chép được tệp đề: {ex.Message}";
            return false;
        }
        finally
        {
            Busy = false;
        }
    }
}
