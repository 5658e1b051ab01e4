/*
 * Keeps an exam-server dashboard in step with the shared AppState. A timer started in the
 * constructor calls Refresh every 1.5 seconds. Refresh pulls a subjects overview, derives the
 * counters and checklist texts, and reconciles the subject row collection. Each computed property
 * is re-announced from the generated change hooks of the fields it reads. Choosing a LAN address
 * rewrites the state's IP and hub address, and when mobile access is on, the QR code is redrawn
 * for the new address.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Tổng quan 3 lớp: địa chỉ truy cập, QR đăng nhập nhanh mobile, kiểm tra điều kiện thi + danh sách môn.</summary>
public sealed partial class OverviewViewModel : SectionViewModel
{
    private readonly Action<int> _openSubject;

    [ObservableProperty] private string _hubAddress = "";
    [ObservableProperty] private int _onlineCount;
    [ObservableProperty] private int _totalCandidates;
    [ObservableProperty] private int _testingCount;
    [ObservableProperty] private int _finishedCount;
    [ObservableProperty] private int _notStartedCount;
    [ObservableProperty] private int _disconCount;
    [ObservableProperty] private string _checkTest = "";
    [ObservableProperty] private string _checkRoom = "";
    [ObservableProperty] private int _subjectsDone;
    [ObservableProperty] private int _subjectsTotal;
    [ObservableProperty] private bool _allowMobile;
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private IpOption? _selectedIpCandidate;

    public bool HasDiscon => DisconCount > 0;
    /// <summary>
    /// A zero or negative total gives 0 instead of dividing by zero; for example, 3 finished of 12
    /// gives 0.25.
    /// </summary>
    public double SubmitProgress => TotalCandidates <= 0 ? 0 : (double)FinishedCount / TotalCandidates;
    public string SubmitText => $"Đã nộp {FinishedCount}/{TotalCandidates} bài";
    public double SubjectsProgress => SubjectsTotal <= 0 ? 0 : (double)SubjectsDone / SubjectsTotal;
    public string SubjectsProgressText => $"{SubjectsDone}/{SubjectsTotal} môn đã hoàn thành";
    public bool HasNoSubjects => SubjectsTotal == 0;
    public bool HasMultipleIps => IpCandidates.Count > 1;

    public ObservableCollection<SubjectRowViewModel> Subjects { get; } = new();
    public ObservableCollection<IpOption> IpCandidates { get; } = new();

    public OverviewViewModel(AppState state, Action<int> openSubject) : base(state)
    {
        _openSubject = openSubject;
        foreach (var c in LanAddress.GetCandidates())
            IpCandidates.Add(new IpOption(c.Ip, c.Label));
        // Sets the backing field directly so OnSelectedIpCandidateChanged does not run during
        // construction; falls back to the first candidate, or null when there are none.
        _selectedIpCandidate = IpCandidates.FirstOrDefault(c => c.Ip == state.LanIp)
                               ?? IpCandidates.FirstOrDefault();
        HubAddress = state.HubAddress;
        // Sets the field directly so OnAllowMobileChanged does not send back to the server the
        // value just read from it.
        _allowMobile = state.Server.AllowMobile;
        // Must follow the HubAddress assignment, because GenerateQr encodes HubAddress.
        if (_allowMobile) GenerateQr();
        StartTimer(1500);
    }

    /// <summary>Dựng cửa sổ kiểm tra điều kiện dùng state hiện tại (đã sync theo cadence 1.5s).</summary>
    public MachineCheckDialogViewModel BuildMachineCheck() => new MachineCheckDialogViewModel(State);

    [RelayCommand]
    private void OpenSubject(SubjectRowViewModel? row)
    {
        if (row is not null) _openSubject(row.Id);
    }

    protected override void Refresh()
    {
        var ov = State.SubjectsOverview();
        OnlineCount = ov.OnlineCount;
        TotalCandidates = ov.TotalCandidates;

        TestingCount = ov.Subjects.Sum(s => s.Testing);
        FinishedCount = ov.Subjects.Sum(s => s.Finished);
        NotStartedCount = ov.Subjects.Sum(s => s.NotStarted);
        DisconCount = ov.DisconnectedCount;

        // A subject counts as done when it is either Finished or Stopped.
        var finished = ov.Subjects.Count(s =>
            s.Status == "Finished" || s.Status == "Stopped");
        SubjectsTotal = ov.Subjects.Count;
        SubjectsDone = finished;

        var noTest = ov.Subjects.Count(s => !s.HasTest);
        CheckTest = noTest == 0
            ? $"Đã có đề cho {ov.Subjects.Count}/{ov.Subjects.Count} môn"
            : $"{noTest} môn CHƯA có đề";

        var stillNotAssigned = ov.NoRoomCount;
        CheckRoom = stillNotAssigned == 0
            ? $"{ov.TotalCandidates} thí sinh đã gán phòng"
            : $"{stillNotAssigned} thí sinh CHƯA gán phòng";

        Reconcile.Subjects(Subjects, ov.Subjects);
    }

    /// <summary>
    /// The toolkit only notifies the field's own property, so these hooks re-raise the computed
    /// properties that read it.
    /// </summary>
    partial void OnTotalCandidatesChanged(int value) { OnPropertyChanged(nameof(SubmitProgress)); OnPropertyChanged(nameof(SubmitText)); }
    partial void OnFinishedCountChanged(int value) { OnPropertyChanged(nameof(SubmitProgress)); OnPropertyChanged(nameof(SubmitText)); }
    partial void OnDisconCountChanged(int value) => OnPropertyChanged(nameof(HasDiscon));
    partial void OnSubjectsDoneChanged(int value) { OnPropertyChanged(nameof(SubjectsProgress)); OnPropertyChanged(nameof(SubjectsProgressText)); }
    partial void OnSubjectsTotalChanged(int value) { OnPropertyChanged(nameof(SubjectsProgress)); OnPropertyChanged(nameof(SubjectsProgressText)); OnPropertyChanged(nameof(HasNoSubjects)); }
    partial void OnAllowMobileChanged(bool value)
    {
        // Sends the toggle to the server, then shows or clears the QR image to match.
        State.Server.SetAllowMobileAsync(value);
        if (value) GenerateQr();
        else QrImage = null;
    }

    partial void OnSelectedIpCandidateChanged(IpOption? value)
    {
        // A null selection is ignored and keeps the previous LanIp.
        if (value is null) return;
        State.LanIp = value.Ip;
        // Re-reads HubAddress from the state after LanIp changes, so the QR code encodes the newly
        // chosen address.
        HubAddress = State.HubAddress;
        if (AllowMobile) GenerateQr();
    }

    [RelayCommand]
    private void StartSubject(SubjectRowViewModel? row)
    {
        if (row is null) return;
        State.Server.StartSubject(row.Id);
        // Refreshes immediately rather than waiting up to 1.5 seconds for the next timer tick.
        Refresh();
    }

    [RelayCommand]
    private async Task AddSubject()
    {
        var id = await State.AddSubjectWithDefaultsAsync("Môn mới");
        Refresh();
        // An id of zero or below gets no navigation.
        if (id > 0) _openSubject(id);
    }

    private void GenerateQr()
    {
        try
        {
            var url = HubAddress;
            using var gen = new QRCodeGenerator();
            // Uses error-correction level M, and each module is drawn as 8 pixels in the PNG.
            using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            QrImage = new Bitmap(new MemoryStream(png));
        }
        catch
        {
            QrImage = null;
        }
    }
}
