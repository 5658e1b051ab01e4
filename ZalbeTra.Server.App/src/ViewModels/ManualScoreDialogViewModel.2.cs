using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

public sealed partial class ManualScoreCellViewModel : ObservableObject
{
    private readonly Action _openWork;

    public ManualScoreCellViewModel(ManualScoreCell cell, Action openWork)
    {
        _openWork = openWork;
        QuestionId = cell.QuestionId;
        MaxScore = cell.MaxScore;
        // Original is the baseline a cell is compared against when saving; it is formatted with
        // invariant culture and at most two decimals, e.g. 6.333 shows as "6.33", and it is an
        // empty string when there is no score yet.
        Original = cell.Score is { } score
            ? score.ToString("0.##", CultureInfo.InvariantCulture)
            : "";
        // Setting the backing field directly skips change notification during construction;
        // because ScoreText starts equal to Original, an untouched cell is not treated as a
        // change.
        _scoreText = Original;
        Label = cell.HasWork ? $"Câu {cell.LeafNumber}" : $"Câu {cell.LeafNumber} (chưa có bài)";
        MaxText = "/ " + cell.MaxScore.ToString("0.##", CultureInfo.InvariantCulture);
        // The open button only applies to file-based questions that already have submitted work.
        CanOpen = cell.IsFile && cell.HasWork;
    }

    public int QuestionId { get; }
    public double MaxScore { get; }
    public string Original { get; }
    public string Label { get; }
    public string MaxText { get; }
    public bool CanOpen { get; }

    [ObservableProperty]
    private string _scoreText;

    [RelayCommand]
    private void Open() => _openWork();
}

public sealed class ManualScoreRowViewModel
{
    public required long CandidateId { get; init; }
    public required string Sbd { get; init; }
    public required string FullName { get; init; }
    public required string ScoreText { get; init; }
    public required IReadOnlyList<ManualScoreCellViewModel> Cells { get; init; }
}

/// <summary>Popup nhập điểm theo (thí sinh × câu).</summary>
public sealed partial class ManualScoreDialogViewModel : ObservableObject
{
    private readonly AppState _state;

    public ManualScoreDialogViewModel(AppState state, int subjectId)
    {
        _state = state;
        foreach (ManualScoreRow row in state.Server.ManualScoreSheet(subjectId))
        {
            Rows.Add(new ManualScoreRowViewModel
            {
                CandidateId = row.CandidateId,
                Sbd = row.Sbd,
                FullName = row.FullName,
                ScoreText = row.Score?.ToString("0.##", CultureInfo.CurrentCulture) ?? "Chưa có",
                Cells = row.Cells
                    .Select(c => new ManualScoreCellViewModel(c,
                        () => state.Server.OpenPracticalFolder(subjectId, row.CandidateId, c.QuestionId)))
                    .ToList()
            });
        }
    }

    public ObservableCollection<ManualScoreRowViewModel> Rows { get; } = new();
    /// <summary>
    /// IsEmpty raises no change notification; Rows is filled only in the constructor.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    [ObservableProperty]
    private string _status = "";
    [ObservableProperty]
    private bool _busy;

    /// <summary>Gom các ô giáo viên sửa thành thay đổi (candidateId, questionId, score hoặc null=xóa).</summary>
    private bool TryReadChanges(out List<(long Candidate, int Question, double? Score)> changes)
    {
        changes = new();
        foreach (ManualScoreRowViewModel row in Rows)
        {
            foreach (ManualScoreCellViewModel cell in row.Cells)
            {
                // A null entry is treated like an empty one.
                var text = (cell.ScoreText ?? "").Trim();
                // The comparison is textual, so typing "7.50" over an Original of "7.5" still
                // counts as a change.
                if (text == cell.Original) continue;
                if (text.Length == 0)
                {
                    // A cleared cell becomes a null score, meaning the stored score is deleted.
                    changes.Add((row.CandidateId, cell.QuestionId, null));
                    continue;
                }
                // Replacing commas lets "7,5" parse as 7.5; NaN, infinity and values outside 0 to
                // MaxScore inclusive are rejected.
                if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double score)
                    || !double.IsFinite(score) || score < 0 || score > cell.MaxScore)
                {
                    // Checking stops at the first invalid cell; the message shows the maximum by
                    // stripping the leading "/ " from MaxText.
                    Status = $"{row.Sbd} {row.FullName}, {cell.Label}: điểm phải từ 0 đến {cell.MaxText.TrimStart('/', ' ')}.";
                    return false;
                }
                changes.Add((row.CandidateId, cell.QuestionId, score));
            }
        }
        return true;
    }

    public async Task<bool> SaveAsync()
    {
        if (!TryReadChanges(out var changes)) return false;
        // With nothing edited, saving succeeds without calling the server.
        if (changes.Count == 0) return true;
        // The finally block clears Busy even if the save throws; the exception then reaches the
        // caller.
        Busy = true;
        try
        {
            await _state.Server.SaveManualScoresAsync(changes);
            return true;
        }
        finally { Busy = false; }
    }
}
