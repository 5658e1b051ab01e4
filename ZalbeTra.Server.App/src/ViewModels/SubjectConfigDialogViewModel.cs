/*
 * Edits a subject's configuration in a dialog. The constructor copies the stored SubjectRecord
 * into text and index fields. Validate checks those fields, RegradeCountIfSaved tells how many
 * finalised papers a save would regrade, and SaveAsync writes the changes through a sequence of
 * server update calls. The record read at construction stays the baseline for every comparison, so
 * some updates are skipped when their value is unchanged. If saving fails, the error is logged and
 * false is returned, and updates that already completed are not undone here.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Hộp "Sửa cấu hình môn": chung (tên, thời lượng, kiosk, tự in, kiểu hiển thị), chấm điểm, kết quả, thực hành.</summary>
public sealed partial class SubjectConfigDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private readonly SubjectRecord _s;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _durationMinutes;
    [ObservableProperty] private bool _kioskMode;
    public bool HasFileQuestions { get; }
    /// <summary>
    /// Kiosk settings are read-only when the subject has practical (file) questions, and SaveAsync
    /// then keeps the stored kiosk value.
    /// </summary>
    public bool CanEditKiosk => !HasFileQuestions;
    /// <summary>
    /// The kiosk sub-options are editable only when kiosk mode is on and kiosk is editable at all.
    /// </summary>
    public bool KioskOptionsEnabled => KioskMode && CanEditKiosk;
    partial void OnKioskModeChanged(bool value) => OnPropertyChanged(nameof(KioskOptionsEnabled));
    [ObservableProperty] private bool _killBannedApps;
    [ObservableProperty] private bool _blockMultiMonitor;
    [ObservableProperty] private bool _blockRemoteDesktop;
    [ObservableProperty] private bool _blockVirtualMachine;
    /// <summary>
    /// Nullable, so it has three states. It is passed to the server as-is when it differs from the
    /// stored value.
    /// </summary>
    [ObservableProperty] private bool? _autoPrintAnswerSheet;

    /// <summary>Thứ tự = giá trị DisplayLayout (0 từng câu, 1 từng phần, 2 cả đề).</summary>
    public IReadOnlyList<string> LayoutOptions { get; } = ["Từng câu một", "Từng phần", "Cả đề trên một trang"];
    [ObservableProperty] private int _layoutIndex;

    [ObservableProperty] private string _scaleText;
    /// <summary>Thứ tự = RoundRule (0 theo số chữ số, 1 đến 0,5, 2 đến số nguyên).</summary>
    public IReadOnlyList<string> RoundingOptions { get; } = ["Theo số chữ số thập phân", "Làm tròn đến 0,5", "Làm tròn đến số nguyên"];
    [ObservableProperty] private int _roundingIndex;
    public bool ShowDecimals => RoundingIndex == 0;
    partial void OnRoundingIndexChanged(int value) => OnPropertyChanged(nameof(ShowDecimals));
    [ObservableProperty] private string _decimalsText;

    [ObservableProperty] private bool _penalizeWrong;
    [ObservableProperty] private string _wrongEveryText;
    public IReadOnlyList<string> PenaltyModeOptions { get; } = ["Theo tỉ lệ", "Đủ nhóm mới trừ"];
    [ObservableProperty] private int _penaltyModeIndex;
    /// <summary>
    /// Example with N = 4 and 6 wrong answers: grouped mode deducts the points of one correct
    /// answer, while proportional mode deducts 6/4 = 1.5 of them.
    /// </summary>
    public string PenaltyModeHint => PenaltyModeIndex == 1
        ? "Chỉ trừ khi đủ một nhóm câu sai: cứ đủ N câu sai mới trừ điểm của 1 câu đúng, số dư không bị trừ."
        : "Trừ theo tỉ lệ: mỗi câu sai trừ 1/N điểm của một câu đúng.";
    partial void OnPenaltyModeIndexChanged(int value) => OnPropertyChanged(nameof(PenaltyModeHint));

    /// <summary>Thứ tự = ViewScore (0 không xem, 1 tổng điểm, 2 đúng/sai từng câu, 3 kèm đáp án).</summary>
    public IReadOnlyList<string> ResultVisibilityOptions { get; } = ["Không cho xem", "Chỉ tổng điểm", "Điểm + đúng/sai từng câu", "Đầy đủ kèm đáp án đúng"];
    [ObservableProperty] private int _resultVisibilityIndex;
    [ObservableProperty] private string _passScoreText;
    [ObservableProperty] private bool _allowBrowser;
    [ObservableProperty] private string _allowedAppsText;

    public SubjectConfigDialogViewModel(AppState state, int subjectId)
    {
        _state = state; _subjectId = subjectId;
        _s = state.Server.Subject(subjectId) ?? throw new InvalidOperationException("Không tìm thấy môn #" + subjectId);
        _name = _s.Title;
        // The stored duration is in seconds and integer division drops leftover seconds, so 5430 s
        // shows as 90.
        _durationMinutes = (_s.Time.DurationSec / 60).ToString(CultureInfo.InvariantCulture);
        HasFileQuestions = state.Server.SubjectHasPracticalQuestions(subjectId);
        _kioskMode = _s.KioskMode;
        var lc = _s.LockdownChecks;
        _killBannedApps = lc.HasFlag(LockdownChecks.BannedApps);
        _blockMultiMonitor = lc.HasFlag(LockdownChecks.MultiMonitor);
        _blockRemoteDesktop = lc.HasFlag(LockdownChecks.RemoteDesktop);
        _blockVirtualMachine = lc.HasFlag(LockdownChecks.VirtualMachine);
        _autoPrintAnswerSheet = _s.AutoPrint;
        // Stored indexes are clamped into each option list's range so the combo boxes always have
        // a valid selection.
        _layoutIndex = Math.Clamp(_s.DisplayLayout, 0, 2);
        _scaleText = _s.MaxScore.ToString("0.##", CultureInfo.InvariantCulture);
        _roundingIndex = Math.Clamp(_s.RoundRule, 0, 2);
        _decimalsText = _s.RoundDigit.ToString(CultureInfo.InvariantCulture);
        _penalizeWrong = _s.WrongPenaltyEvery > 0;
        // When penalties are off, the field still shows 4 as a starting value.
        _wrongEveryText = (_s.WrongPenaltyEvery > 0 ? _s.WrongPenaltyEvery : 4).ToString(CultureInfo.InvariantCulture);
        _penaltyModeIndex = _s.WrongPenaltyGrouped ? 1 : 0;
        _resultVisibilityIndex = Math.Clamp(_s.ViewScore, 0, 3);
        // A pass score of 0 or less shows as an empty field.
        _passScoreText = _s.PassScore > 0 ? _s.PassScore.ToString("0.##", CultureInfo.InvariantCulture) : "";
        // "Allow the browser" = every browser process is in the allowed list (PracticalDefaults removes them from the blacklist).
        var apps = PracticalDefaults.SplitApps(_s.AllowedApps ?? "").ToList();
        // The browser box is checked only when all browser processes are already allowed. In that
        // case those names are hidden from the text field, and SaveAsync adds them back.
        _allowBrowser = PracticalDefaults.BrowserProcesses.All(b => apps.Contains(b, StringComparer.OrdinalIgnoreCase));
        _allowedAppsText = string.Join(", ", _allowBrowser ? apps.Where(a => !PracticalDefaults.BrowserProcesses.Contains(a, StringComparer.OrdinalIgnoreCase)) : apps);
    }

    /// <summary>
    /// Commas become dots, so both 7,5 and 7.5 parse as 7.5 under the invariant culture.
    /// </summary>
    private static bool TryNum(string s, out double v) =>
        double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Lỗi nhập liệu đầu tiên, hoặc null nếu lưu được.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Tên môn không được để trống.";
        // The duration must be 1 to 1440 minutes, that is, at most one day.
        if (!int.TryParse(DurationMinutes.Trim(), out var d) || d < 1 || d > 1440) return "Thời lượng phải là số phút từ 1 đến 1440.";
        if (!TryNum(ScaleText, out var scale) || scale < 0) return "Thang điểm phải là số không âm.";
        // Decimals are checked only in the decimal-digits rounding mode.
        if (ShowDecimals && (!int.TryParse(DecimalsText.Trim(), out var dec) || dec < 0 || dec > 4)) return "Số chữ số sau dấu phẩy từ 0 đến 4.";
        if (PenalizeWrong && (!int.TryParse(WrongEveryText.Trim(), out var n) || n < 1 || n > Core.ExamServer.MaxWrongPenaltyEvery))
            return $"Số câu sai để trừ phải từ 1 đến {Core.ExamServer.MaxWrongPenaltyEvery}.";
        // The pass score is optional. It may not exceed the scale when the scale is positive, so a
        // scale of 0 accepts any non-negative pass score.
        if (PassScoreText.Trim().Length > 0 && (!TryNum(PassScoreText, out var pass) || pass < 0 || (scale > 0 && pass > scale)))
            return "Điểm đạt phải là số trong thang điểm.";
        return null;
    }

    /// <summary>
    /// Unparsable text counts as 0. SaveAsync validates first, so this fallback matters mostly for
    /// RegradeCountIfSaved.
    /// </summary>
    private double Scale => TryNum(ScaleText, out var v) ? v : 0;
    /// <summary>
    /// Outside the decimal mode the stored digit count is kept, so switching the rounding mode does
    /// not lose it.
    /// </summary>
    private int Digits => ShowDecimals && int.TryParse(DecimalsText.Trim(), out var v) ? v : _s.RoundDigit;
    /// <summary>
    /// 0 means no penalty, and the value is 0 whenever the penalty box is unchecked.
    /// </summary>
    private int WrongEvery => PenalizeWrong && int.TryParse(WrongEveryText.Trim(), out var v) ? v : 0;
    /// <summary>
    /// Grouped mode is saved only together with an active penalty.
    /// </summary>
    private bool Grouped => WrongEvery > 0 && PenaltyModeIndex == 1;

    /// <summary>Số bài đã chốt sẽ bị chấm lại nếu lưu (quy tắc trừ điểm câu sai hoặc công thức điểm đổi).</summary>
    public int RegradeCountIfSaved()
    {
        // These comparisons use the same derived values that SaveAsync writes, so the count
        // matches what a save changes.
        bool penalty = WrongEvery != _s.WrongPenaltyEvery || Grouped != _s.WrongPenaltyGrouped;
        bool formula = Scale != _s.MaxScore || RoundingIndex != _s.RoundRule || Digits != _s.RoundDigit;
        // Either kind of change regrades every finalised paper of the subject; no change returns
        // 0.
        return penalty || formula ? _state.Server.FinalizedCount(_subjectId) : 0;
    }

    public async Task<bool> SaveAsync()
    {
        // Invalid input returns false before anything is written; int.Parse below relies on
        // Validate having accepted the duration.
        if (Validate() is not null) return false;
        var srv = _state.Server;
        try
        {
            // The time mode and the latest-join time are written back unchanged; the join time is
            // passed in round-trip o format, or as null.
            await srv.UpdateSubjectConfigAsync(_subjectId, Name.Trim(), (int)_s.Time.Mode, int.Parse(DurationMinutes.Trim()) * 60,
                _s.LatestJoinUtc?.ToString("o", CultureInfo.InvariantCulture), HasFileQuestions ? _s.KioskMode : KioskMode);
            var checks = (KillBannedApps ? LockdownChecks.BannedApps : 0) | (BlockMultiMonitor ? LockdownChecks.MultiMonitor : 0)
                | (BlockRemoteDesktop ? LockdownChecks.RemoteDesktop : 0) | (BlockVirtualMachine ? LockdownChecks.VirtualMachine : 0);
            // The flags are rebuilt from the four check boxes, and the call is made only when they
            // changed.
            if (checks != _s.LockdownChecks) await srv.UpdateSubjectLockdownChecksAsync(_subjectId, checks);
            if (AutoPrintAnswerSheet != _s.AutoPrint) await srv.UpdateSubjectAutoPrintAsync(_subjectId, AutoPrintAnswerSheet);
            if (LayoutIndex != _s.DisplayLayout) await srv.UpdateSubjectLayoutAsync(_subjectId, LayoutIndex);
            // The formula, result config and penalty are written on every save, whether or not
            // they changed.
            await srv.UpdateSubjectScoreFormulaAsync(_subjectId, Scale, RoundingIndex, Digits);
            var pass = TryNum(PassScoreText, out var p) ? p : 0;
            await srv.UpdateSubjectResultConfigAsync(_subjectId, pass, ResultVisibilityIndex, Scale);
            await srv.UpdateSubjectWrongPenaltyAsync(_subjectId, WrongEvery, Grouped);
            var apps = PracticalDefaults.SplitApps(AllowedAppsText).ToList();
            // Browser process names go first when the browser is allowed, matching how the
            // constructor detects the box.
            if (AllowBrowser) apps.InsertRange(0, PracticalDefaults.BrowserProcesses);
            var joined = string.Join(",", apps);
            // Compared with the raw stored string, so a difference only in spacing or order still
            // triggers a write.
            if (joined != (_s.AllowedApps ?? "")) await srv.UpdateSubjectAllowedAppsAsync(_subjectId, joined);
            return true;
        }
        catch (Exception ex) { Program.LogCrash("subject-config", ex); return false; }
    }
}
