using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core.Scoring;

namespace ZalbeTra.Server.App.ViewModels;

public sealed partial class PartEditDialogViewModel : ObservableObject
{
    // (idx → điểm/câu) cho các câu Đúng/Sai. Rỗng → hint ẩn.
    private readonly IReadOnlyList<(int Idx, double Points)> _yesNo;

    public int Ordinal { get; }

    /// <summary>Hint điểm ĐÚNG/SAI hiển thị dưới ô điểm, dựng bằng PartScoreHint.
    /// CHỈ hiển thị — KHÔNG validate/chặn Lưu.</summary>
    public string YesNoHint => string.Join(Environment.NewLine,
        PartScoreHint.YesNoLines(Score, _yesNo));

    public bool HasYesNoHint => _yesNo.Count > 0;

    /// <summary>Đọc sau khi dialog đóng OK: true nếu người dùng bấm Lưu chứ không Huỷ.</summary>
    public bool Saved { get; private set; }

    public string Title => $"Sửa phần {Ordinal}";

    public int Port { get; }
    public string BaseUri { get; }

    [ObservableProperty] private string _html = "";
    [ObservableProperty] private string _score = "";

    /// <summary>yesNoQuestions (Idx + điểm/câu) — nguồn suy hint. null/rỗng → hint ẩn; dialog vẫn
    /// mở bình thường.</summary>
    public PartEditDialogViewModel(int ordinal, string html, string score, int port, string baseUri,
        IReadOnlyList<(int Idx, double Points)>? yesNoQuestions = null)
    {
        // Null becomes empty, which keeps HasYesNoHint false and the hint hidden.
        _yesNo = yesNoQuestions ?? [];
        Ordinal = ordinal;
        Html = html ?? "";
        // A blank or whitespace-only score defaults to "1".
        Score = string.IsNullOrWhiteSpace(score) ? "1" : score;
        Port = port;
        BaseUri = baseUri;
    }

    /// <summary>
    /// YesNoHint is computed from Score, so it must be raised on every edit.
    /// </summary>
    partial void OnScoreChanged(string value) => OnPropertyChanged(nameof(YesNoHint));

    [RelayCommand]
    private void Save() => Saved = true;
}
