/*
 * Hosts the exam-management screen around a running server. A string key picks which of four page
 * view models fills CurrentPage, and the nav flags are recomputed from that key. A one-second
 * dispatcher timer polls the online count and re-raises HubAddress. The auto-printer built on the
 * server reports through RefreshAutoPrint, which turns its counters into a status line. CloseAsync
 * tears everything down once: it stops polling, disposes the page, unhooks events, drains
 * printing, disposes the state, then detaches the printer and closes the print host.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Telemetry;

namespace ZalbeTra.Server.App.ViewModels;

// Bọc server + điều hướng 4 tab quản lý kỳ thi.
public sealed partial class ExamShellViewModel : ViewModelBase
{
    private readonly Action _backToApp;
    public AppState State { get; }
    private readonly DispatcherTimer _timer;
    public AnswerSheetAutoPrinter AutoPrint { get; }
    public string ExamName => State.ExamName;
    public string HubAddress => State.HubAddress;

    // Nav-active = bool phẳng, theo dõi ActiveKey.
    public bool IsDashboard => ActiveKey == "dashboard";
    public bool IsSubjects => ActiveKey == "subjects";
    public bool IsSchedules => ActiveKey == "schedules";
    public bool IsStudents => ActiveKey == "students";

    [ObservableProperty] private ViewModelBase _currentPage;
    [ObservableProperty] private string _activeKey = "";
    [ObservableProperty] private int _onlineCount;

    public ExamShellViewModel(AppState state, Action backToApp) {
        State = state; _backToApp = backToApp;
        // Navigate runs before _timer and AutoPrint are assigned, so it must not touch either of
        // them.
        Navigate("dashboard");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // HubAddress follows State.LanIp, which the overview page may change.
        _timer.Tick += (_, _) => { OnlineCount = State.SubjectsOverview().OnlineCount; OnPropertyChanged(nameof(HubAddress)); };
        _timer.Start();
        AutoPrint = new AnswerSheetAutoPrinter(state.Server);
        AutoPrint.StatusChanged += RefreshAutoPrint;
        // This handler is subscribed by type name and is removed again in CloseCoreAsync.
        AutoPrintSettings.Changed += RefreshAutoPrint;
        // Neither event has fired yet, so this call fills the status text once at startup.
        RefreshAutoPrint();
    }

    // Trang mở bài nằm trong vỏ. Back của OpenSubject trở về mục "Danh sách môn".
    public SubjectDetailViewModel? OpenSubjectPage => CurrentPage as SubjectDetailViewModel;
    public bool HasOpenSubject => OpenSubjectPage is not null;
    partial void OnCurrentPageChanged(ViewModelBase? oldValue, ViewModelBase newValue) {
        (oldValue as IDisposable)?.Dispose();
        OnPropertyChanged(nameof(OpenSubjectPage)); OnPropertyChanged(nameof(HasOpenSubject));
    }
    // Đổi ActiveKey thì phát lại các cờ nav.
    partial void OnActiveKeyChanged(string value) {
        OnPropertyChanged(nameof(IsDashboard)); OnPropertyChanged(nameof(IsSubjects));
        OnPropertyChanged(nameof(IsSchedules)); OnPropertyChanged(nameof(IsStudents));
    }

    [RelayCommand]
    private void Navigate(string key) {
        ActiveKey = key;
        // Telemetry errors are swallowed so a failing Track call never blocks navigation.
        try {
            var featureName = key switch {
                "dashboard" => "Kỳ thi · Tổng quan",
                "subjects" => "Kỳ thi · Danh sách môn",
                "schedules" => "Kỳ thi · Lịch thi",
                "students" => "Kỳ thi · Thí sinh",
                _ => "Kỳ thi · " + key
            };
            Track.Feature(featureName);
        } catch { }
        // An unknown key falls back to the overview page, but ActiveKey keeps the unknown value,
        // so no nav flag is true.
        CurrentPage = key switch {
            "dashboard" => new OverviewViewModel(State, OpenSubject),
            "subjects" => new SubjectsListViewModel(State, OpenSubject),
            "schedules" => new SchedulesViewModel(State),
            "students" => new StudentsPasswordViewModel(State),
            _ => new OverviewViewModel(State, OpenSubject)
        };
    }

    /// <summary>
    /// The detail page's back callback calls Navigate("subjects"), which replaces the page and so
    /// disposes it.
    /// </summary>
    private void OpenSubject(int subjectId) {
        ActiveKey = "subjects";
        CurrentPage = new SubjectDetailViewModel(State, subjectId, () => Navigate("subjects"));
    }

    // Trạng thái tự in.
    [ObservableProperty] private string _autoPrintText = "";
    [ObservableProperty] private string _autoPrintError = "";
    [ObservableProperty] private bool _autoPrintHasError;
    [ObservableProperty] private AutoPrintConfigViewModel? _autoPrintConfig;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private bool _isClosing;
    /// <summary>
    /// This caches the single close run that CloseAsync shares between callers.
    /// </summary>
    private Task? _closeTask;

    private void RefreshAutoPrint()
    {
        var enabled = AutoPrintSettings.Current.Enabled;
        var waiting = AutoPrint.WaitingCount;
        var failed = AutoPrint.FailedCount;
        // Suppose printing is enabled with 5 printed, 2 waiting and 1 failed. The text then ends
        // "đã in 5 · chờ 2 · lỗi 1". When printing is disabled and nothing is waiting, the suffix
        // is dropped even if failures exist.
        var suffix = failed > 0 ? $" · lỗi {failed}" : "";
        AutoPrintHasError = failed > 0;
        AutoPrintError = failed > 0 ? AutoPrint.LastError ?? "" : "";
        AutoPrintText = enabled
            ? $"🖨 Tự in · đã in {AutoPrint.PrintedCount} · chờ {waiting}{suffix}"
            : waiting > 0 ? $"🖨 Tự in: tắt · còn chờ {waiting}{suffix}" : "🖨 Tự in: tắt";
    }
    /// <summary>
    /// Each call builds a fresh config view model that replaces any open one.
    /// </summary>
    public void OpenAutoPrintPanel() => AutoPrintConfig = new AutoPrintConfigViewModel();

    [RelayCommand]
    private void RetryAutoPrint() => AutoPrint.RetryNow();

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => _backToApp();
    // Khóa Back trong lúc đóng: tránh dọn song song.
    private bool CanGoBack() => !IsClosing;

    // Server là tài nguyên sống; khi rời phải stop/dispose rõ ràng, chỉ một lần.
    public Task CloseAsync() => _closeTask ??= CloseCoreAsync();

    private async Task CloseCoreAsync()
    {
        // Through NotifyCanExecuteChangedFor, this disables BackCommand for the rest of the close.
        IsClosing = true;
        _timer.Stop();
        CurrentPage = null; // Dispose trang đang mở.
        AutoPrint.StatusChanged -= RefreshAutoPrint;
        AutoPrintSettings.Changed -= RefreshAutoPrint;
        // The finally block detaches the printer and closes the host even if draining or disposal
        // throws. Any such exception stays in the cached task, so later CloseAsync calls return
        // the same faulted task.
        try {
            await AutoPrint.DrainAsync();
            await State.DisposeAsync();
        }
        finally {
            AutoPrint.Detach();
            SilentPrinter.CloseHost();
        }
    }
}
