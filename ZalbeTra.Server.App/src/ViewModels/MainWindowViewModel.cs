using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Cửa sổ chính: các trang cấp app (dashboard, kỳ thi, phòng, thí sinh, đề thi) và vỏ của kỳ thi đang mở.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    public AppContext App { get; }

    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private string _activeKey = "";
    [ObservableProperty] private bool _isExamOpen;
    [ObservableProperty] private bool _isBusy;

    public bool IsDashboard => ActiveKey == "dashboard";
    public bool IsExams => ActiveKey == "exams";
    public bool IsRooms => ActiveKey == "rooms";
    public bool IsStudents => ActiveKey == "students";
    public bool IsTests => ActiveKey == "tests";

    /// <summary>Gắn bởi cửa sổ: chạy việc dài kèm hộp "đang đóng…" không tắt tay được.</summary>
    public Func<string, Func<Task>, Task>? RunWithProgress { get; set; }
    /// <summary>Gắn bởi cửa sổ: mở hộp cấu hình đơn vị (tile "Cấu hình" của dashboard).</summary>
    public Func<Task>? OpenConfig { get; set; }

    public MainWindowViewModel(AppContext app)
    {
        App = app;
        Navigate("dashboard");
    }

    partial void OnCurrentPageChanged(ViewModelBase? oldValue, ViewModelBase? newValue) => (oldValue as IDisposable)?.Dispose();

    partial void OnActiveKeyChanged(string value)
    {
        OnPropertyChanged(nameof(IsDashboard)); OnPropertyChanged(nameof(IsExams)); OnPropertyChanged(nameof(IsRooms));
        OnPropertyChanged(nameof(IsStudents)); OnPropertyChanged(nameof(IsTests));
    }

    [RelayCommand]
    public void Navigate(string key)
    {
        // While an exam is open the shell owns the window; leaving goes through its Back.
        if (IsExamOpen) return;
        if (key == "config") { _ = OpenConfig?.Invoke(); return; }
        ActiveKey = key;
        CurrentPage = key switch
        {
            "exams" => new ExamsListViewModel(App, e => _ = OpenExamAsync(e)),
            "rooms" => new RoomsLibraryViewModel(App),
            "students" => new StudentsLibraryViewModel(App),
            "tests" => new TestsLibraryViewModel(App),
            _ => new AppDashboardViewModel(App, Navigate, CreateExamAsync),
        };
    }

    /// <summary>Tạo kỳ thi đầu tiên từ dashboard: đi qua danh sách kỳ thi để dùng cùng quy tắc đặt tên.</summary>
    private async Task CreateExamAsync()
    {
        Navigate("exams");
        if (CurrentPage is ExamsListViewModel list) await list.CreateExamCommand.ExecuteAsync(null);
    }

    /// <summary>Mở kỳ thi: khởi động máy chủ (AppState) rồi hiện vỏ kỳ thi.</summary>
    public async Task OpenExamAsync(ExamEntry entry)
    {
        if (IsExamOpen || IsBusy) return;
        IsBusy = true;
        try
        {
            var state = await AppState.OpenAsync(App, entry);
            IsExamOpen = true;
            ActiveKey = "exam";
            CurrentPage = new ExamShellViewModel(state, () => _ = CloseExamAsync());
        }
        catch (Exception ex)
        {
            Program.LogCrash("open-exam", ex);
            if (CurrentPage is ExamsListViewModel list) list.Status = "Không mở được kỳ thi: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Đóng kỳ thi đang mở (dừng máy chủ, in nốt phiếu) rồi về danh sách kỳ thi.</summary>
    public async Task CloseExamAsync()
    {
        if (CurrentPage is not ExamShellViewModel shell) return;
        var work = shell.CloseAsync;
        if (RunWithProgress is { } run) await run("Đang dừng máy chủ thi và lưu dữ liệu…", work);
        else { try { await work(); } catch (Exception ex) { Program.LogCrash("close-exam", ex); } }
        IsExamOpen = false;
        Navigate("exams");
    }
}
