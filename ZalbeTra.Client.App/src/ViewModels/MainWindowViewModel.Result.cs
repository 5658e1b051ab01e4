/*
 * Builds the result page for one subject from the server's result detail and runs its auto-logout
 * countdown. ShowResultAsync fetches the detail and copies it into flat properties for the result
 * view to bind. It then reloads the subject list to choose between a back button and a timed exit,
 * and only after that switches the screen and sets ResultDetail. The shared one-second tick calls
 * ResultTick while the result screen shows; ResultTick counts _resultExitLeft down and logs out at
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.App.ViewModels;

/// <summary>The result screen (ResultView, ResultHtmlBuilder) and the locked-machine card.</summary>
public sealed partial class MainWindowViewModel
{
    [ObservableProperty] private bool _mainIsLocked;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _resultExitCountdownText = "";
    [ObservableProperty] private bool _showResultExit;
    [ObservableProperty] private bool _showResultBack;
    [ObservableProperty] private bool _hasScore;
    [ObservableProperty] private bool _isScoreHidden;
    [ObservableProperty] private bool _showSubmittedAnswered;
    [ObservableProperty] private string _submittedAnsweredText = "";
    [ObservableProperty] private bool _hasReviewQuestions;
    [ObservableProperty] private ResultDetailDto? _resultDetail;

    public bool ShowChoiceEssaySplit { get; private set; }
    public IReadOnlyList<ResultQuestionDto> ResultQuestions { get; private set; } = Array.Empty<ResultQuestionDto>();
    public IReadOnlyList<ResultPartRow> ResultParts { get; private set; } = Array.Empty<ResultPartRow>();
    public double ResultRingPercent { get; private set; }
    public string ResultRingPercentText { get; private set; } = "";
    public double ResultHeadlineScore { get; private set; }
    public string ResultRawText { get; private set; } = "";
    public bool ShowPassFail { get; private set; }
    public bool ResultPassed { get; private set; }
    public string ResultWrongPenaltyText { get; private set; } = "";
    public bool HasResultPenalty { get; private set; }
    public string ResultPenaltyText { get; private set; } = "";
    public string ChoiceAnsweredText { get; private set; } = "";
    public string ChoiceScoreText { get; private set; } = "";
    public double ChoicePercent { get; private set; }
    public string EssayAnsweredText { get; private set; } = "";
    public string EssayScoreText { get; private set; } = "";
    public double EssayPercent { get; private set; }
    public string TotalAnsweredText { get; private set; } = "";
    public string TotalRawScoreText { get; private set; } = "";

    /// <summary>
    /// Seconds left before automatic logout. Each ShowResultAsync resets it to 60, and each
    /// ResultTick lowers it by one.
    /// </summary>
    private int _resultExitLeft;

    private static string N(double v) => PointsText.Number(v);
    /// <summary>
    /// Percent of a over b, clamped to 0–100, and 0 when b is not positive: Pct(7.5, 10) gives 75,
    /// Pct(12, 10) gives 100, and Pct(3, 0) gives 0.
    /// </summary>
    private static double Pct(double a, double b) => b > 0 ? Math.Clamp(a / b * 100.0, 0, 100) : 0;

    /// <summary>
    /// Ask the server for this subject's result and fill the page's members. ResultView redraws on
    /// ResultDetail, so it is set last.
    /// </summary>
    private async Task ShowResultAsync(int subjectId)
    {
        ResultDetailResult? r = null;
        // A call that throws is handled like a failed one: r stays null, d becomes null, and the
        // page still opens with no score.
        try { r = await _hub.GetMyResultAsync(subjectId); }
        catch (Exception) { }
        var d = r is { Ok: true } ? r.Detail : null;

        MainIsLocked = false;
        // A ViewScore of zero hides the score. The candidate then sees only how many questions
        // were answered, and only when the paper had at least one question.
        HasScore = d is { ViewScore: > 0 };
        IsScoreHidden = !HasScore;
        ShowSubmittedAnswered = d is { TotalCount: > 0 } && !HasScore;
        SubmittedAnsweredText = d is null ? "" : $"Đã làm {d.AnsweredCount}/{d.TotalCount} câu";
        if (d is not null)
        {
            ShowChoiceEssaySplit = d.ChoiceTotal > 0 && d.EssayTotal > 0;
            ResultQuestions = d.Questions ?? Array.Empty<ResultQuestionDto>();
            ResultHeadlineScore = d.FinalScore;
            // The ring uses FinalScore against MaxScore, so 6 of 8 gives 75. With no MaxScore it
            // falls back to the server's Percent, clamped to 0–100.
            ResultRingPercent = d.MaxScore > 0 ? Pct(d.FinalScore, d.MaxScore) : Math.Clamp(d.Percent, 0, 100);
            ResultRingPercentText = ResultRingPercent.ToString("0.#") + "%";
            ResultRawText = $"Điểm thô: {N(d.RawScore)} / {N(d.RawMaxScore)}";
            ShowPassFail = d.PassScore > 0;
            ResultPassed = d.IsPassed;
            ResultWrongPenaltyText = d.WrongDeduction > 0 ? $"Trừ {N(d.WrongDeduction)} điểm ({d.WrongCount} câu sai)" : "";
            HasResultPenalty = d.Penalty > 0;
            ResultPenaltyText = HasResultPenalty ? $"Điểm trừ của giám thị: {N(d.Penalty)}%" : "";
            ChoiceAnsweredText = $"{d.ChoiceAnswered}/{d.ChoiceTotal} câu";
            ChoiceScoreText = $"{N(d.ChoiceEarned)} / {N(d.ChoiceMax)}";
            ChoicePercent = Pct(d.ChoiceEarned, d.ChoiceMax);
            EssayAnsweredText = $"{d.EssayAnswered}/{d.EssayTotal} câu";
            EssayScoreText = $"{N(d.EssayEarned)} / {N(d.EssayMax)}";
            EssayPercent = Pct(d.EssayEarned, d.EssayMax);
            TotalAnsweredText = $"{d.AnsweredCount}/{d.TotalCount} câu";
            TotalRawScoreText = $"{N(d.RawScore)} / {N(d.RawMaxScore)}";
            ResultParts = (d.Parts ?? Array.Empty<PartScoreDto>()).Select(p => new ResultPartRow
            {
                Name = p.Name ?? "",
                CountText = $"{p.CorrectCount}/{p.QuestionCount}",
                ScoreText = $"{N(p.EarnedScore)} / {N(p.MaxScore)}",
                Percent = Pct(p.EarnedScore, p.MaxScore),
                PercentText = Pct(p.EarnedScore, p.MaxScore).ToString("0.#") + "%",
                IsOk = p.MaxScore > 0 && p.EarnedScore * 2 >= p.MaxScore,
            }).ToList();
        }
        else ResultQuestions = Array.Empty<ResultQuestionDto>();

        // More subjects to take: back to the list; all done: exit with a countdown.
        await RefreshSubjectsAsync();
        // Any other subject not yet Finished or in Suspension means there is more to take. The
        // current subject is left out, so its own stale status cannot bring back the back button.
        var more = Subjects.Any(s => s.CandidateStatus is not ("Finished" or "Suspension") && s.SubjectId != subjectId);
        ShowResultBack = more;
        ShowResultExit = !more;
        // The countdown restarts at 60 on every visit. ResultTick ignores it unless the exit
        // button is shown.
        _resultExitLeft = 60;
        ResultExitCountdownText = ShowResultExit ? $"Tự đăng xuất sau {_resultExitLeft} giây" : "";
        ShowScreen(Screen.Result);
        HasReviewQuestions = ResultQuestions.Count > 0;
        // ResultDetail is set after the screen and the review flag, so the view redraws with
        // everything in place. The explicit notification forces a redraw even when the same value
        // is assigned again, which the generated setter would skip.
        ResultDetail = d;
        OnPropertyChanged(nameof(ResultDetail));
    }

    private void ResultTick()
    {
        // The countdown pauses while the machine is locked, and does nothing while the back button
        // is shown instead.
        if (!ShowResultExit || MainIsLocked) return;
        _resultExitLeft--;
        ResultExitCountdownText = $"Tự đăng xuất sau {Math.Max(0, _resultExitLeft)} giây";
        // Logout switches to the login screen, so OnTick stops calling this method from then on.
        if (_resultExitLeft <= 0) Logout();
    }

    [RelayCommand]
    private async Task BackToSubjects()
    {
        LeaveExamState();
        ShowScreen(Screen.SubjectList);
        await RefreshSubjectsAsync();
    }

    /// <summary>"Thoát" on the result screen: back to the login screen (the app keeps running).</summary>
    [RelayCommand]
    private void ExitApp() => Logout();
}
