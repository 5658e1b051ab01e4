/*
 * Wraps one dashboard subject snapshot for display, deriving texts, counts, submit progress and
 * start flags from the held DashboardSubject on each read. Update swaps in a new snapshot, sets
 * the status label and colour, and raises change notifications so bound views re-read the derived
 * values. The constructor runs Update first, so Data is set before any getter is used.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Shared;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một hàng môn (dashboard).</summary>
public sealed partial class SubjectRowViewModel : ObservableObject
{
    public SubjectRowViewModel(DashboardSubject d) { Update(d); }

    /// <summary>
    /// Marked null! because the constructor always assigns it through Update.
    /// </summary>
    public DashboardSubject Data { get; private set; } = null!;
    public int Id => Data.Id;
    public string Title => Data.Title;
    /// <summary>
    /// DurationMin 45 with ExtraMin 5 gives "45' (+5')"; with ExtraMin 0 or below it gives "45'".
    /// </summary>
    public string DurationText => Data.DurationMin + "'" + (Data.ExtraMin > 0 ? $" (+{Data.ExtraMin}')" : "");
    public string ModeText => Data.ModeText;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private IBrush _statusBrush = Brushes.Gray;

    public string Counts => $"Đang thi {Data.Testing} · Đã nộp {Data.Finished} · Tổng {Data.Total}";
    public int Total => Data.Total; public int Finished => Data.Finished; public int Testing => Data.Testing; public int Disconnected => Data.Disconnected; public bool HasDiscon => Data.Disconnected > 0;
    /// <summary>
    /// A zero Total yields 0 instead of dividing by zero; 12 finished of 40 gives 0.3.
    /// </summary>
    public double SubmitProgress => Data.Total > 0 ? (double)Data.Finished / Data.Total : 0;
    public string SubmitText => $"Đã nộp {Data.Finished}/{Data.Total}";
    public bool IsTesting => Data.Status == "Testing";
    private bool IsStartable => Data.Status is "Ready" or "Prepare" or "Stopped";
    public bool CanStart => IsStartable && Data.ReadyToStart;
    public bool NoTest => !Data.HasTest;
    /// <summary>
    /// CanStart and ShowStartBlock split startable subjects by ReadyToStart, so at most one of them
    /// is true.
    /// </summary>
    public bool ShowStartBlock => IsStartable && !Data.ReadyToStart;
    public string StartBlockReason => Data.StartBlockReason;

    public void Update(DashboardSubject d)
    {
        Data = d;
        (StatusText, StatusBrush) = Visual(d.Status);
        OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(ModeText)); OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(DurationText)); OnPropertyChanged(nameof(Counts)); OnPropertyChanged(nameof(Finished)); OnPropertyChanged(nameof(Testing)); OnPropertyChanged(nameof(Disconnected)); OnPropertyChanged(nameof(HasDiscon));
        OnPropertyChanged(nameof(SubmitProgress)); OnPropertyChanged(nameof(SubmitText)); OnPropertyChanged(nameof(IsTesting)); OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(NoTest));
        OnPropertyChanged(nameof(ShowStartBlock)); OnPropertyChanged(nameof(StartBlockReason));
    }

    /// <summary>
    /// Any status not matched here, including "Prepare", falls to the grey "Chuẩn bị" entry. Each
    /// call creates a new brush.
    /// </summary>
    private static (string, IBrush) Visual(string status) => status switch
    {
        "Testing" => ("Đang thi", new SolidColorBrush(Color.Parse("#1565C0"))),
        "Stopped" => ("Đã dừng", new SolidColorBrush(Color.Parse("#E65100"))),
        "Finished" => ("Đã thu bài", new SolidColorBrush(Color.Parse("#2E7D32"))),
        "Ready" => ("Sẵn sàng", new SolidColorBrush(Color.Parse("#2E7D32"))),
        _ => ("Chuẩn bị", new SolidColorBrush(Color.Parse("#9AA0A6"))),
    };
}
