/*
 * Builds an editable grid of candidates by essay questions from the server's manual score sheet,
 * and writes back only the cells that were edited. Each cell keeps its original formatted score,
 * so TryReadChanges can skip unchanged cells. SaveAsync checks every edited cell first and sends
 * nothing if any is invalid. Otherwise it sends the whole batch in one call while Busy is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một ô điểm TỰ LUẬN.</summary>
public sealed partial class ManualScoreCellViewModel : ObservableObject
{
    private readonly Action _openWork;

    public int QuestionId { get; }
    public double MaxScore { get; }
    public string Original { get; }

    [ObservableProperty] private string _scoreText;
    public string Label { get; }
    public string MaxText { get; }
    public bool CanOpen { get; }

    public ManualScoreCellViewModel(ManualScoreCell cell, Action openWork)
    {
        _openWork = openWork;
        QuestionId = cell.QuestionId;
        MaxScore = cell.MaxScore;
        // Invariant "0.##" formatting turns 8 into "8" and 7.5 into "7.5", and a missing score
        // becomes "". A blank cell therefore counts as unchanged.
        Original = cell.Score?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        // Starts equal to Original, so an untouched cell compares equal and is skipped when
        // saving.
        _scoreText = Original;
        Label = cell.HasWork ? $"Câu {cell.LeafNumber}" : $"Câu {cell.LeafNumber} (chưa có bài)";
        MaxText = "/ " + cell.MaxScore.ToString("0.##", CultureInfo.InvariantCulture);
        // Opening is offered only for file-type questions that already have submitted work.
        CanOpen = cell.IsFile && cell.HasWork;
    }

    [RelayCommand]
    private void Open() => _openWork();
}

/// <summary>Một DÒNG trong bảng TỰ LUẬN: thí sinh + 1 ô điểm/câu tự luận.</summary>
public sealed class ManualScoreRowViewModel
{
    public required long CandidateId { get; init; }
    public required string Sbd { get; init; }
    public required string FullName { get; init; }
    public required string ScoreText { get; init; }
    public required IReadOnlyList<ManualScoreCellViewModel> Cells { get; init; }
}

/// <summary>Bảng nhập điểm TỰ LUẬN: THÍ SINH × CÂU TỰ LUẬN, ô trống = bỏ điểm.
/// Ghi qua <see cref="AppState.Server"/>.</summary>
public sealed partial class ManualScoreDialogViewModel : ObservableObject
{
    private readonly AppState _state;

    public ObservableCollection<ManualScoreRowViewModel> Rows { get; }
    public bool IsEmpty => Rows.Count == 0;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    public ManualScoreDialogViewModel(AppState state, int subjectId)
    {
        _state = state;
        Rows = new ObservableCollection<ManualScoreRowViewModel>();
        foreach (var row in state.Server.ManualScoreSheet(subjectId))
        {
            Rows.Add(new ManualScoreRowViewModel
            {
                CandidateId = row.CandidateId,
                Sbd = row.Sbd,
                FullName = row.FullName,
                ScoreText = row.Score?.ToString("0.##", CultureInfo.CurrentCulture) ?? "Chưa có",
                Cells = row.Cells.Select(c => new ManualScoreCellViewModel(c,
                    () => state.Server.OpenPracticalFolder(subjectId, row.CandidateId, c.QuestionId))).ToList(),
            });
        }
    }

    private bool TryReadChanges(out List<(long CandidateId, int QuestionId, double? Score)> changes)
    {
        changes = new List<(long, int, double?)>();
        foreach (var row in Rows)
        foreach (var cell in row.Cells)
        {
            // A null text is treated as empty, and surrounding spaces are ignored.
            string v = (cell.ScoreText ?? "").Trim();
            // The comparison is on text, so retyping "7.50" over "7.5" counts as a change and is
            // saved again.
            if (v == cell.Original) continue; // không đổi
            // An emptied cell is sent as a null score, which clears it.
            if (v.Length == 0) { changes.Add((row.CandidateId, cell.QuestionId, null)); continue; }
            // A comma is turned into a dot, so "7,5" reads as 7.5. NaN and infinity are rejected,
            // and the range 0..MaxScore is inclusive.
            if (!double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s)
                || !double.IsFinite(s) || s < 0 || s > cell.MaxScore)
            {
                // MaxText "/ 10" is trimmed to "10" for the message.
                Status = $"{row.Sbd} {row.FullName}, {cell.Label}: điểm phải từ 0 đến {cell.MaxText.TrimStart('/', ' ')}.";
                // Stops at the first invalid cell. The partly filled list is then ignored by
                // SaveAsync.
                return false;
            }
            changes.Add((row.CandidateId, cell.QuestionId, s));
        }
        return true;
    }

    /// <summary>true = đã lưu xong (hoặc không có sửa); false = điểm nhập không hợp lệ.</summary>
    public async Task<bool> SaveAsync()
    {
        if (!TryReadChanges(out var changes)) return false;
        // With no edits it returns true without calling the server.
        if (changes.Count == 0) return true;
        Busy = true;
        // finally clears Busy even if the save throws, and the exception still reaches the caller.
        try { await _state.Server.SaveManualScoresAsync(changes); }
        finally { Busy = false; }
        return true;
    }
}
