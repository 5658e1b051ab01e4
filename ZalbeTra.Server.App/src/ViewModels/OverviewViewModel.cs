using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Scoring;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang "Tổng quan" của admin — nơi vào hầu hết mọi ngày thi.</summary>
public sealed partial class OverviewViewModel : SectionViewModel
{
    /// <summary>Callback mở môn thi (do shell gán).</summary>
    private readonly Action<int> _openSubject;

    [ObservableProperty] private int _onlineCount;
    [ObservableProperty] private int _totalCandidates;
    [ObservableProperty] private int _testingCount;
    [ObservableProperty] private int _finishedCount;
    [ObservableProperty] private int _notStartedCount;
    [ObservableProperty] private int _disconCount;
    [ObservableProperty] private int _subjectsDone;
    [ObservableProperty] private int _subjectsTotal;
    [ObservableProperty] private bool _allowMobile;
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private IpOption? _selectedIpCandidate;
    [ObservableProperty] private string _hubAddress = "";

    /// <summary>Tình trạng kiểm tra trước giờ thi — 3 dòng theo ngày thật: test, máy+mạng, phòng.</summary>
    [ObservableProperty] private string _checkTest = "";
    [ObservableProperty] private string _checkRoom = "";

    /// <summary>Bảng tiến độ nộp bài của từng môn — phần lớn thời gian giám thị chỉ nhìn vào đây.</summary>
    public ObservableCollection<SubjectRowViewModel> Subjects { get; } = [];
    public ObservableCollection<IpOption> IpCandidates { get; } = [];

    public bool HasDiscon => DisconCount > 0;
    /// <summary>
    /// Returns 0 when there are no candidates, avoiding division by zero. For example, 30 finished
    /// of 40 gives 0.75.
    /// </summary>
    public double SubmitProgress => TotalCandidates <= 0 ? 0 : (double)FinishedCount / TotalCandidates;
    public string SubmitText => $"Đã nộp {FinishedCount}/{TotalCandidates} bài";

    /// <summary>Số môn thi đã hoàn thành trên tổng số môn (2/4 môn đã thi).</summary>
    public double SubjectsProgress => SubjectsTotal <= 0 ? 0 : (double)SubjectsDone / SubjectsTotal;
    public string SubjectsProgressText => $"{SubjectsDone}/{SubjectsTotal} môn đã hoàn thành";

    [ObservableProperty] private string _webOperateSummary = "";

    /// <summary>
    /// IpCandidates is filled only in the constructor, so this value never needs a change
    /// notification.
    /// </summary>
    public bool HasMultipleIps => IpCandidates.Count > 1;

    public MachineCheckDialogViewModel BuildMachineCheck() => new(State);

    public OverviewViewModel(AppState state, Action<int> openSubject) : base(state)
    {
        _openSubject = openSubject;
        foreach (var a in LanAddress.GetCandidates())
        {
            IpCandidates.Add(new IpOption(a.Ip, a.Label));
        }
        // Falls back to the first address when the saved LAN IP is no longer offered, and is null
        // when there are none. Setting the field directly skips OnSelectedIpCandidateChanged, so
        // construction never writes State.LanIp.
        _selectedIpCandidate = IpCandidates.FirstOrDefault(c => c.Ip == state.LanIp) ?? IpCandidates.FirstOrDefault();
        HubAddress = state.HubAddress;
        // The field is set directly so OnAllowMobileChanged does not run and call
        // SetAllowMobileAsync at startup. That is why the QR code is generated explicitly below.
        _allowMobile = state.Server.AllowMobile;
        if (_allowMobile)
        {
            GenerateQr();
        }
        StartTimer(1500);
    }

    private void GenerateQr() => QrImage = QrImages.Create(HubAddress);

    public WebOperateDialogViewModel BuildWebOperate() => new(State);

    [RelayCommand]
    private void OpenSubject(SubjectRowViewModel? row)
    {
        if (row is not null)
        {
            _openSubject(row.Id);
        }
    }

    protected override void Refresh()
    {
        var o = State.SubjectsOverview();
        OnlineCount = o.OnlineCount;
        TotalCandidates = o.TotalCandidates;
        TestingCount = o.Subjects.Sum(s => s.Testing);
        FinishedCount = o.Subjects.Sum(s => s.Finished);
        NotStartedCount = o.Subjects.Sum(s => s.NotStarted);
        DisconCount = o.DisconnectedCount;
        SubjectsTotal = o.Subjects.Count;
        // Only these two status strings count as done. Any other status, including unknown ones,
        // counts as not done.
        SubjectsDone = o.Subjects.Count(s => s.Status is "Finished" or "Stopped");
        var noTest = o.Subjects.Count(s => !s.HasTest);
        // With no subjects, noTest is 0 and this reads "0/0".
        CheckTest = noTest == 0 ? $"Đã có đề cho {o.Subjects.Count}/{o.Subjects.Count} môn" : $"{noTest} môn CHƯA có đề";
        var noRoom = o.NoRoomCount;
        CheckRoom = noRoom == 0 ? $"{o.TotalCandidates} thí sinh đã gán phòng" : $"{noRoom} thí sinh CHƯA gán phòng";
        // Cập nhật in-place (khớp id/Id) — thay cả danh sách đang gắn ListBox làm vỡ dropdown ComboBox trong hàng; gõ trong ô giám thị bị mất focus mỗi 1,5 giây.
        Reconcile.Subjects(Subjects, o.Subjects);
        var operatorsOnline = State.Server.OperatorsOnline().Count;
        // Checks run in order: switched off, then licence, then operator count. The licence
        // message only shows while the feature is switched on.
        WebOperateSummary = !State.Server.OperateEnabled
            ? "Đang tắt. Bật để giám thị từng phòng theo dõi và can thiệp thí sinh bằng trình duyệt trên máy riêng."
            : !LicenseGate.CanWebOperate
                ? "Đã bật, nhưng gói bản quyền hiện tại không có tính năng này nên giám thị chưa đăng nhập được."
            : operatorsOnline == 0
                ? "Đang bật. Chưa có ai đăng nhập."
                : $"Đang bật. {operatorsOnline} người đang điều hành.";
    }

    /// <summary>
    /// SubmitProgress and SubmitText are computed, so every count they read has to raise their
    /// change notifications.
    /// </summary>
    partial void OnTotalCandidatesChanged(int value)
    {
        OnPropertyChanged(nameof(SubmitProgress));
        OnPropertyChanged(nameof(SubmitText));
    }

    partial void OnFinishedCountChanged(int value)
    {
        OnPropertyChanged(nameof(SubmitProgress));
        OnPropertyChanged(nameof(SubmitText));
    }

    partial void OnDisconCountChanged(int value) => OnPropertyChanged(nameof(HasDiscon));

    partial void OnSubjectsDoneChanged(int value)
    {
        OnPropertyChanged(nameof(SubjectsProgress));
        OnPropertyChanged(nameof(SubjectsProgressText));
    }

    partial void OnSubjectsTotalChanged(int value)
    {
        OnPropertyChanged(nameof(SubjectsProgress));
        OnPropertyChanged(nameof(SubjectsProgressText));
        // HasNoSubjects is computed from SubjectsTotal, so it is notified here.
        OnPropertyChanged(nameof(HasNoSubjects));
    }

    public bool HasNoSubjects => SubjectsTotal == 0;

    partial void OnAllowMobileChanged(bool value)
    {
        // Fire-and-forget: the QR image changes at once, whatever the outcome of the server call.
        _ = State.Server.SetAllowMobileAsync(value);
        if (value)
        {
            GenerateQr();
        }
        else
        {
            QrImage = null;
        }
    }

    [RelayCommand]
    private void StartSubject(SubjectRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        State.Server.StartSubject(row.Id);
        // Refreshes at once instead of waiting for the next timer tick.
        Refresh();
    }

    [RelayCommand]
    private async Task AddSubject()
    {
        var id = await State.AddSubjectWithDefaultsAsync("Môn mới");
        Refresh();
        // The new subject opens only when a positive id comes back. The list refreshes either way.
        if (id > 0)
        {
            _openSubject(id);
        }
    }

    partial void OnSelectedIpCandidateChanged(IpOption? value)
    {
        // A null selection leaves the current LAN IP and QR code unchanged.
        if (value is null)
        {
            return;
        }
        State.LanIp = value.Ip;
        // HubAddress is derived from State.LanIp, so it has to be read after the assignment above
        // and before GenerateQr, which encodes it.
        HubAddress = State.HubAddress;
        if (AllowMobile)
        {
            GenerateQr();
        }
    }
}

// Repeat copy of PartEditDialogViewModel.cs (EditorBaseHref variant), kept out of the build: PartEditDialog uses Port.
#if PART_EDIT_COPY
/// <summary>Sửa nội dung một phần (phần 1, 2, 3...) của đề tự luận AI.</summary>
public sealed partial class PartEditDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<(int Ord, double Steps)> _yesNo;
    /// <summary>Thứ tự phần (1, 2, 3...) để hiển thị tiêu đề dialog.</summary>
    public int Ordinal { get; }

    /// <summary>Gợi ý biểu chấm trắc nghiệm ngay khi giao viên nhập cả bài — phần cuối dạng 1-2-3-4.</summary>
    public string YesNoHint => string.Join(Environment.NewLine,
        PartScoreHint.YesNoLines(Score, _yesNo));

    public bool HasYesNoHint => _yesNo.Count > 0;

    /// <summary>True nếu admin bấm Lưu (thay vì Hủy) — đặt bởi command Save.</summary>
    public bool Saved { get; private set; }

    public string Title => $"Sửa phần {Ordinal}";
    /// <summary>URI của thư mục lưu editor.html — mỗi phần problem-test cần có riêng.</summary>
    public string EditorBaseHref { get; }
    /// <summary>URI gốc của cả đề AI — chung cho mọi phần (đổi cết hình trong một phần cần hiện ở phần khác).</summary>
    public string BaseUri { get; }

    /// <summary>Nội dung edit HTML (problem-test nguyên bản).</summary>
    [ObservableProperty]
    private string _html = "";

    /// <summary>Điểm chi tiết của phần này, VD: "2-2-6" cho 3 ý.</summary>
    [ObservableProperty]
    private string _score = "";

    public PartEditDialogViewModel(int ordinal, string html, string score, string editorBaseHref, string baseUri, IReadOnlyList<(int Ord, double Steps)>? yesNoQuestions = null)
    {
        // A missing yes/no list becomes empty, so HasYesNoHint is false.
        _yesNo = yesNoQuestions ?? [];
        Ordinal = ordinal;
        Html = html ?? "";
        // A blank or whitespace score defaults to "1".
        Score = string.IsNullOrWhiteSpace(score) ? "1" : score;
        EditorBaseHref = editorBaseHref;
        BaseUri = baseUri;
    }

    /// <summary>
    /// YesNoHint is built from Score, so it must be re-raised on every edit.
    /// </summary>
    partial void OnScoreChanged(string value) => OnPropertyChanged(nameof(YesNoHint));

    [RelayCommand]
    private void Save() => Saved = true;
}
#endif
