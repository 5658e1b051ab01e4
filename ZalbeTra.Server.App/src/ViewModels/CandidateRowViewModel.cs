using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Shared.Exam;
using Avalonia.Media;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>One candidate row with cached presentation state.</summary>
public sealed partial class CandidateRowViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public CandidateRowViewModel(DashboardCandidate d) => Update(d);

    // Cập nhật trực tiếp trên cùng đối tượng thay vì tạo lại hàng, rồi báo thay đổi
    // cho các property dẫn xuất từ Data.
    public void Update(DashboardCandidate d)
    {
        Data = d;
        var (st, br) = Visual(d);
        StatusText = st;
        StatusBrush = br;
        OnPropertyChanged(nameof(Sbd));
        OnPropertyChanged(nameof(FullName));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ScoreText));
        OnPropertyChanged(nameof(HasPenalty));
        OnPropertyChanged(nameof(PenaltyText));
        OnPropertyChanged(nameof(PenaltyLine));
        OnPropertyChanged(nameof(OnlineText));
        OnPropertyChanged(nameof(RoomName));
        OnPropertyChanged(nameof(SlotName));
        OnPropertyChanged(nameof(SeatNo));
        OnPropertyChanged(nameof(TestName));
        OnPropertyChanged(nameof(Warn));
        OnPropertyChanged(nameof(HasPassword));
        OnPropertyChanged(nameof(Password));
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(HasCode));
        OnPropertyChanged(nameof(IdentitySub));
        OnPropertyChanged(nameof(HasIdentitySub));
    }

    public DashboardCandidate Data { get; private set; }

    // Passthrough accessors for the row bindings.
    public long Id => Data.Id;
    public string Sbd => Data.Sbd;
    public string FullName => Data.FullName;
    public string RoomName => Data.RoomName;
    public string SlotName => Data.SlotName;
    public string SeatNo => Data.SeatNo;
    public string TestName => Data.TestName;
    public int SubjectId => Data.SubjectId;

    // Mã đề: cột riêng.
    public string Code => Data.Code;
    public bool HasCode => !string.IsNullOrWhiteSpace(Data.Code);
    public bool HasPassword => Data.HasPassword;
    public string Password => Data.Password;
    public bool HasIdentitySub => HasCode || HasPassword;

    /// <summary>Thông tin phụ ở ô tiêu đề: mã đề và mật khẩu.</summary>
    public string IdentitySub =>
        HasCode && HasPassword ? $"Mã: {Code}, MK: {Password}" :
        HasCode ? "Mã: " + Code :
        HasPassword ? "MK: " + Password : "";

    public string Progress => $"{Data.AnsweredCount}/{Data.QuestionCount}";

    public string ScoreText => Data.Score is { } v ? ScoreRounding.Format(v, Data.ScoreDigits) : "—";

    /// <summary>Penalized (as a shortfall %) and final score; both empty when no penalty was applied.</summary>
    public bool HasPenalty => Data.Penalty > 0;
    /// <summary>
    /// Penalties of 100 or more all display as "−100%"; for example, 120 shows "−100%".
    /// </summary>
    public string PenaltyText => Data.Penalty > 0
        ? (Data.Penalty >= 100 ? "−100%" : $"−{Data.Penalty}%")
        : "";
    /// <summary>
    /// With a final score this shows, for example, "−20% → 6.4". Without one, only the percentage
    /// is shown.
    /// </summary>
    public string PenaltyLine => Data.Penalty > 0 && Data.FinalScore is { } fs
        ? PenaltyText + " → " + ScoreRounding.Format(fs, Data.ScoreDigits)
        : (Data.Penalty > 0 ? PenaltyText : "");

    public string OnlineText => Data.Online ? "●" : "○";

    /// <summary>
    /// Integer division to minutes: 90 seconds shows "+1'" and 30 seconds shows "+0'".
    /// </summary>
    public string Warn => Data.ExtraSeconds > 0 ? $"+{Data.ExtraSeconds / 60}'" : "";

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private IBrush _statusBrush = Brushes.Gray;

    /// <summary>Ẩn/hiện cột Phòng và Ca thi.</summary>
    [ObservableProperty] private bool _showRoomColumn = true;
    [ObservableProperty] private bool _showSlotColumn = true;

    /// <summary>Trạng thái hiển thị và màu tương ứng.</summary>
    private static (string, IBrush) Visual(DashboardCandidate d)
    {
        // This is checked before the switch, so an offline "Testing" candidate shows lost
        // connection instead of testing.
        if (d.Status == "Testing" && !d.Online) return ("Mất kết nối", B("#E65100"));
        return d.Status switch
        {
            "Testing" => ("Đang thi", B("#1565C0")),
            "Finished" => ("Đã nộp", B("#2E7D32")),
            "Suspension" => ("Đình chỉ", B("#C62828")),
            "Absent" => ("Vắng", B("#9AA0A6")),
            "NotLogin" when !d.Online => ("Chưa vào", B("#9AA0A6")),
            "NotLogin" => ("Đã vào", B("#9AA0A6")),
            _ => (d.Status, B("#9AA0A6")),
        };
    }

    /// <summary>
    /// Each call parses the hex string and creates a new brush.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
}
