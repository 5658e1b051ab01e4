/*
 * Shows one exam subject's settings, start eligibility and live statistics, and opens its dialogs
 * and reports. Reload runs LoadInfo, which reads the subject and its start check from the server,
 * then LoadStats, which counts the subject's candidates from an app-state snapshot and builds
 * percentages and a five-bin score histogram. The constructor, AfterConfigSaved, Start and Stop
 * all end in Reload so the page follows the server's state, while RefreshStats reruns only the
 * statistics. The Build methods create child view models that share the same state and subject id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Shared.Time;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Một môn thi: xem thông tin &amp; cấu hình, bắt đầu/dừng, xem thống kê,
/// mở các chức năng và báo cáo.
/// </summary>
public sealed partial class SubjectInfoViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// Callback run only by AfterConfigSaved, after this page has reloaded.
    /// </summary>
    private readonly System.Action _onSaved;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _durationText = "";
    [ObservableProperty] private string _modeText = "";
    [ObservableProperty] private string _examModeText = "";
    [ObservableProperty] private string _passScoreText = "";
    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private bool _canReport;
    [ObservableProperty]
    private bool _canStart;
    [ObservableProperty]
    private string _startBlockReason = "";

    public bool ShowStartBlock => !CanStart && !IsTesting;

    /// <summary>
    /// ShowStartBlock is computed, so these two handlers raise its change notification whenever
    /// either input changes; without them the block message would not appear or hide.
    /// </summary>
    partial void OnIsTestingChanged(bool value) => OnPropertyChanged(nameof(ShowStartBlock));

    partial void OnCanStartChanged(bool value) => OnPropertyChanged(nameof(ShowStartBlock));

    [ObservableProperty] private int _total;
    [ObservableProperty] private int _finished;
    [ObservableProperty] private int _testing;
    [ObservableProperty] private int _notStarted;
    [ObservableProperty] private string _avgScoreText = "—";
    [ObservableProperty] private string _maxScoreText = "—";
    [ObservableProperty] private string _minScoreText = "—";
    [ObservableProperty] private double _submitPercent;
    [ObservableProperty] private string _submitPercentText = "0%";
    [ObservableProperty] private double _passPercent;
    [ObservableProperty] private string _passPercentText = "—";
    [ObservableProperty] private bool _hasCandidates;
    [ObservableProperty] private bool _hasScores;

    public ObservableCollection<ScoreBar> ScoreBars { get; } = new();

    private const double ChartHeight = 120; // chiều cao phần vẽ cột
    private const int BinCount = 5;         // số khoảng: [0..S/5), …, [4S/5..S]

    public SubjectInfoViewModel(AppState state, int subjectId, System.Action onSaved)
    {
        _state = state;
        _subjectId = subjectId;
        _onSaved = onSaved;
        // Fields are assigned before this call because Reload reads them; loading here gives
        // bindings values on first display.
        Reload();
    }

    /// <summary>Nạp lại thông tin môn và thống kê (sau khi sửa cấu hình / dừng).</summary>
    public void Reload()
    {
        LoadInfo();
        LoadStats();
    }

    private void LoadInfo()
    {
        var subj = _state.Server.Subject(_subjectId);
        // An unknown subject leaves every info property at its previous value.
        if (subj == null) return;

        Title = subj.Title;
        // Integer division truncates, e.g. 5430 seconds shows as 90 minutes.
        DurationText = $"{subj.Time.DurationSec / 60} phút";
        ModeText = subj.Time.Mode switch
        {
            TimeMode.FixedStart => "Bắt đầu cố định",
            TimeMode.Fixed => "Cố định 2 đầu",
            TimeMode.FixedEnd => "Kết thúc cố định",
            _ => "Linh hoạt",
        };
        ExamModeText = subj.KioskMode
            ? "Kiosk — khóa máy, cấm tài liệu & Internet"
            : "Thi mở — cho phép tài liệu / tra cứu";
        // A pass score of zero or less means no threshold; 5.5 shows as "5.5" and 5 as "5".
        PassScoreText = subj.PassScore > 0
            ? subj.PassScore.ToString("0.##", CultureInfo.InvariantCulture)
            : "Không xét";

        StatusText = subj.Status switch
        {
            "Testing" => "Đang thi",
            "Stopped" => "Đã dừng",
            "Finished" => "Đã xong",
            _ => "Chuẩn bị",
        };
        IsTesting = subj.Status == "Testing";
        CanReport = subj.Status is "Testing" or "Stopped" or "Finished";
        (bool allowed, string reason) = _state.Server.CanStartSubject(_subjectId);
        // Start stays disabled while testing even if the server allows it; the reason text is
        // filled only when the server refuses.
        CanStart = allowed && !IsTesting;
        StartBlockReason = allowed ? "" : reason;
    }

    private void LoadStats()
    {
        var subj = _state.Server.Subject(_subjectId);
        // With no subject the pass score is 0, which turns off the pass percentage below.
        double passScore = subj?.PassScore ?? 0;
        var all = _state.Snapshot().Candidates;
        var cands = all.Where(c => c.SubjectId == _subjectId).ToList();

        Total = cands.Count;
        Finished = cands.Count(c => c.Status == "Finished");
        Testing = cands.Count(c => c.Status == "Testing");
        // Remainder, so every status other than Finished or Testing counts as not started.
        NotStarted = Total - Finished - Testing;
        HasCandidates = Total > 0;

        // Rounded to whole percent, e.g. 2 of 3 gives 67; zero candidates gives 0 instead of
        // dividing by zero.
        SubmitPercent = Total > 0 ? Math.Round(Finished * 100.0 / Total) : 0;
        SubmitPercentText = $"{SubmitPercent:0}% ({Finished}/{Total})";

        var scores = DashboardScores.FinalScores(cands).ToList();
        HasScores = scores.Count > 0;
        if (HasScores)
        {
            AvgScoreText = scores.Average().ToString("0.##", CultureInfo.InvariantCulture);
            MaxScoreText = scores.Max().ToString("0.##", CultureInfo.InvariantCulture);
            MinScoreText = scores.Min().ToString("0.##", CultureInfo.InvariantCulture);

            if (passScore > 0)
            {
                // Scores at or above the threshold pass, and the denominator is the number of
                // scores, not candidates: scores 4, 6, 8 with pass 5 give 2/3, shown as 67%.
                int passed = scores.Count(s => s >= passScore);
                PassPercent = Math.Round(passed * 100.0 / scores.Count);
                PassPercentText = $"{PassPercent:0}% đạt ({passed}/{scores.Count})";
            }
            else
            {
                PassPercent = 0;
                PassPercentText = "Môn không xét đạt/trượt";
            }
        }
        else
        {
            AvgScoreText = MaxScoreText = MinScoreText = "—";
            PassPercent = 0;
            PassPercentText = "Chưa có điểm";
        }

        // The histogram is rebuilt even with no scores, giving five empty bars over the chosen
        // scale.
        BuildHistogram(scores, ScoreScale(subj?.MaxScore ?? 0, scores));
    }

    /// <summary>Thang điểm dùng để vẽ trục X: ưu tiên thang điểm của môn,
    /// nếu chưa cấu hình thì suy ra từ danh sách đề hoặc điểm cao nhất.</summary>
    private double ScoreScale(double subjectMaxScore, List<double> scores)
    {
        double s = subjectMaxScore;
        if (s <= 0)
        {
            // DefaultIfEmpty keeps Max from throwing when the subject has no tests.
            s = _state.Server.SubjectTests(_subjectId).Select(t => t.MaxScore).DefaultIfEmpty(0).Max();
        }
        if (s <= 0 && scores.Count > 0)
            s = Math.Ceiling(scores.Max()); // dự phòng: làm tròn lên để trục đẹp hơn
        // Falls back to a 0–10 scale when nothing positive was found.
        return s > 0 ? s : 10;
    }

    private void BuildHistogram(List<double> scores, double scale)
    {
        double width = scale / BinCount;
        var counts = new int[BinCount];
        foreach (double v in scores)
        {
            // Floor division picks the bin: scale 10 gives width 2, so 7.5 lands in bin 3 (6–8);
            // 10 gives 5 and is clamped to 4, as is any score above the scale.
            int idx = width > 0 ? (int)(v / width) : 0;
            if (idx >= BinCount) idx = BinCount - 1; // điểm = scale thì rơi vào khoảng cuối
            if (idx < 0) idx = 0;
            counts[idx]++;
        }

        // The largest bin sets the scale so the tallest bar is ChartHeight high.
        int maxCount = counts.DefaultIfEmpty(0).Max();
        ScoreBars.Clear();
        for (int i = 0; i < BinCount; i++)
        {
            string from = (width * i).ToString("0.##", CultureInfo.InvariantCulture);
            string to = (width * (i + 1)).ToString("0.##", CultureInfo.InvariantCulture);
            // Cột luôn hiện ≥6px nếu có điểm, để thấy khoảng có dữ liệu.
            double h = maxCount > 0 && counts[i] > 0
                ? Math.Max(6, (double)counts[i] / maxCount * ChartHeight) : 0;
            // With counts 1 and 4 and maxCount 4, heights are 30 and 120; a count of 0 gets height
            // 0.
            ScoreBars.Add(new ScoreBar($"{from}–{to}", counts[i], h));
        }
    }

    [RelayCommand]
    private void RefreshStats() => LoadStats();

    // ----- Chức năng mở từ đây -----

    public SubjectConfigDialogViewModel BuildConfigDialog() =>
        new SubjectConfigDialogViewModel(_state, _subjectId);

    /// <summary>
    /// Both report views pass the same subject and train: 0, differing only in the spec object.
    /// </summary>
    public ReportDesignerViewModel BuildScoreSheetView() =>
        new ReportDesignerViewModel(_state, _subjectId, new ScoreSheetSpec(), train: 0);

    public ReportDesignerViewModel BuildCandidateListView() =>
        new ReportDesignerViewModel(_state, _subjectId, new CandidateListSpec(), train: 0);

    public EntryCardViewModel BuildEntryCards() => new EntryCardViewModel(_state, _subjectId);

    public SubjectStatsViewModel BuildStatsReport() => new SubjectStatsViewModel(_state, _subjectId);

    public AnalysisViewModel BuildAnalysis() => new AnalysisViewModel(_state, _subjectId);

    public StudentAnalysisViewModel BuildStudentAnalysis() =>
        new StudentAnalysisViewModel(_state, _subjectId);

    // ----- Lệnh -----

    /// <summary>Gọi sau khi sửa cấu hình từ dialog: nạp lại và báo cho bên gọi.</summary>
    public void AfterConfigSaved()
    {
        // The page reloads first, then the owner is notified.
        Reload();
        _onSaved();
    }

    [RelayCommand]
    private void Start()
    {
        // Eligibility is checked again at click time because it may have changed since the last
        // reload; on refusal Reload shows the current reason instead of starting.
        if (!_state.Server.CanStartSubject(_subjectId).Item1)
        {
            Reload();
            return;
        }
        _state.Server.StartSubject(_subjectId);
        Reload();
    }

    [RelayCommand]
    private async Task Stop()
    {
        // Reload waits for the stop to finish so the status reads as stopped.
        await _state.Server.StopSubjectAsync(_subjectId, "Giáo viên dừng thi");
        Reload();
    }
}
