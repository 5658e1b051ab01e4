/*
 * Holds the client's connection, login, subject list and waiting-room state, and routes hub events
 * onto the UI thread. Start loads a remembered server or scans the LAN. ConnectToAsync opens the
 * hub and prefetch against one server and resets to the login screen. Lookup and Login
 * authenticate in two steps, and OpenSubject sends the candidate to a result, the waiting room or
 * the exam. A one-second DispatcherTimer drives countdowns and five-second polls, and the stored
 * code and password let RejoinAfterReconnectAsync log in again after the hub reconnects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Client.Core;
using ZalbeTra.Client.Core.Prefetch;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.App.ViewModels;

/// <summary>
/// The client's one view model: it owns the client core (hub, answer session, clock, discovery,
/// prefetch) and drives every screen and overlay of the main window. Core events arrive off the
/// UI thread and are posted to it.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly HubConnectionManager _hub = new();
    private readonly ExamClientSession _session;
    private readonly TimeSyncClient _time;
    private readonly ServerDiscoveryClient _discovery = new();
    private readonly PrefetchCoordinator _prefetch = new(PrefetchStore.CreateDefault());
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancelled in Dispose. That ends the discovery loop and its delay, and is passed to a pending
    /// hub connect.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Set only after a successful connect. Null means no server has been reached yet, which keeps
    /// the hub-lost banner off and stops CloseConnectDialog from closing the overlay.
    /// </summary>
    private string? _baseUrl;
    /// <summary>
    /// Kept after a successful Login so RejoinAfterReconnectAsync can log in again. Cleared on
    /// logout and on a server change.
    /// </summary>
    private string? _authCode, _authPassword;
    private int _tickCount;

    private static string Machine => Environment.MachineName;

    public MainWindowViewModel()
    {
        _session = new ExamClientSession(_hub, new LocalAnswerStore());
        _time = new TimeSyncClient(_hub);
        _hub.Status += s => Post(() => OnHubStatus(s));
        // InvokeAsync runs the async rejoin on the UI thread, where it reads the login and exam
        // fields.
        _hub.Reconnected += () => Dispatcher.UIThread.InvokeAsync(RejoinAfterReconnectAsync);
        _hub.TimeAdjusted += t => Post(() => OnTimeAdjusted(t));
        _hub.ForceCollect += r => Post(() => OnForceCollect(r));
        _hub.SessionTakenOver += m => Post(() => LockMachine(m));
        _hub.Message += m => Post(() => HubStatus = "📢 " + m);
        _hub.Suspended += m => Post(() => OnSuspended(m));
        _hub.SubjectStateChanged += (sid, st) => Post(() => OnSubjectStateChanged(sid, st));
        _hub.ExitApproved += m => Post(() => { IsLeaveOpen = false; LockMachine(m); });
        _hub.QuestionUpdated += q => Post(() => OnQuestionUpdated(q));
        _hub.MySubjectsChanged += sid => Post(() => _ = RefreshSubjectsAsync());
        // Manifest changes go straight to the prefetch coordinator, with no hop to the UI thread.
        _hub.AssetManifestChanged += (sid, ver) => _prefetch.OnManifestChanged(sid, ver);
        _tick.Tick += (_, _) => OnTick();
    }

    private static void Post(Action a) => Dispatcher.UIThread.Post(a);

    // ─── Window / header ───

    [ObservableProperty] private string _title = "ZalbeTra Exam";
    [ObservableProperty] private bool _isHubOk;
    [ObservableProperty] private bool _isHubConnecting;
    [ObservableProperty] private bool _isHubLost;
    [ObservableProperty] private string _hubStatus = "Chưa kết nối";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string? _currentUser;
    [ObservableProperty] private string? _webBaseUrl;

    // The six screens: exactly one is true at a time (ShowScreen).
    [ObservableProperty] private bool _isLoginView;
    [ObservableProperty] private bool _isSubjectListView;
    [ObservableProperty] private bool _isWaitingView;
    [ObservableProperty] private bool _isExamView;
    [ObservableProperty] private bool _isResultView;
    [ObservableProperty] private bool _isOnlineExamView;

    private enum Screen { None, Login, SubjectList, Waiting, Exam, Result, OnlineExam }

    private void ShowScreen(Screen s)
    {
        IsLoginView = s == Screen.Login;
        IsSubjectListView = s == Screen.SubjectList;
        IsWaitingView = s == Screen.Waiting;
        IsExamView = s == Screen.Exam;
        IsResultView = s == Screen.Result;
        IsOnlineExamView = s == Screen.OnlineExam;
    }

    /// <summary>Called once the window is up: connect to the remembered server, else show the server picker.</summary>
    public void Start()
    {
        _tick.Start();
        var remembered = ConnectionStore.Load();
        RememberConnection = remembered != null;
        // The picker opens even when a server is remembered, so it is on screen during the
        // automatic connect and stays open if that connect fails.
        OpenConnectDialog();
        if (remembered != null)
        {
            WaitingText = $"Đang tự kết nối tới máy chủ đã ghi nhớ: {remembered.Name} ({ServerAddress.Format(remembered.Host, remembered.Port)})…";
            ManualAddress = ServerAddress.Format(remembered.Host, remembered.Port);
            _ = ConnectToAsync(remembered.Host, remembered.Port, remembered.Name);
        }
    }

    private void OnHubStatus(string s)
    {
        // Status lines that start with "[server]" are dropped and change neither the header text
        // nor the connection state.
        if (s.StartsWith("[server]", StringComparison.Ordinal)) return;
        HubStatus = s;
        SetHubState(_hub.IsConnected);
    }

    private void SetHubState(bool connected)
    {
        IsConnected = connected;
        IsHubOk = connected;
        // During ConnectToAsync, IsConnecting is true, so a disconnected hub shows as connecting.
        // After a failed first attempt _baseUrl is still null, so the header shows neither
        // connecting nor lost.
        IsHubConnecting = !connected && IsConnecting;
        IsHubLost = !connected && !IsConnecting && _baseUrl != null;
        // Telemetry is pointed at a server only once a base URL exists. On a first connect, the
        // call from ConnectToAsync's finally block therefore changes nothing here, and the later
        // SetHubState(true) does the work.
        if (connected && _baseUrl != null) ClientTelemetryGate.SetConnected(_baseUrl);
        else if (!connected) ClientTelemetryGate.SetDisconnected();
    }

    // ─── Connect overlay (ConnectView) ───

    [ObservableProperty] private bool _isConnectOpen;
    [ObservableProperty] private bool _showOnlineEntry;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isSearchingFirstTime;
    [ObservableProperty] private bool _noServerFound;
    [ObservableProperty] private bool _showManualEntry;
    [ObservableProperty] private string _manualAddress = "";
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private bool _rememberConnection;
    [ObservableProperty] private string? _connectingText;
    [ObservableProperty] private string? _waitingText;
    [ObservableProperty] private string? _connectError;

    public ObservableCollection<ServerItemViewModel> DiscoveredServers { get; } = new();

    private bool _scanLoop;

    private void OpenConnectDialog()
    {
        IsConnectOpen = true;
        // _scanLoop keeps a single scan loop running. Reopening the picker while a loop runs only
        // shows the overlay.
        if (_scanLoop) return;
        _scanLoop = true;
        _ = ScanLoopAsync();
    }

    /// <summary>Keeps asking the LAN for servers while the picker is open.</summary>
    private async Task ScanLoopAsync()
    {
        var first = true;
        // The first-search indicator shows only when the list is empty, and it is cleared after
        // the first round whatever that round found.
        IsSearchingFirstTime = DiscoveredServers.Count == 0;
        try
        {
            // The loop stops at its next check once the overlay closes. On Dispose the cancelled
            // delay throws OperationCanceledException, which is caught below.
            while (IsConnectOpen && !_life.IsCancellationRequested)
            {
                IsScanning = true;
                IReadOnlyList<ZalbeTra.Shared.Discovery.ServerOffer> offers;
                try { offers = await _discovery.DiscoverAsync(TimeSpan.FromSeconds(2), _life.Token); }
                catch (Exception) { offers = Array.Empty<ZalbeTra.Shared.Discovery.ServerOffer>(); }
                IsScanning = false;
                foreach (var o in offers)
                {
                    // Servers are matched on name, or on host when the name is blank, together
                    // with port. A match only has its exam name and open flag updated. Entries are
                    // never removed here, so a server that stops answering stays listed.
                    var item = DiscoveredServers.FirstOrDefault(s => s.Name == (string.IsNullOrWhiteSpace(o.Name) ? o.Host : o.Name) && s.Port == o.Port);
                    if (item is null) DiscoveredServers.Add(new ServerItemViewModel(o.Name, o.Host, o.Port, o.ExamName ?? "", o.ExamOpen));
                    else { item.ExamName = o.ExamName ?? ""; item.ExamOpen = o.ExamOpen; }
                }
                if (first) { first = false; IsSearchingFirstTime = false; }
                NoServerFound = DiscoveredServers.Count == 0;
                await Task.Delay(3000, _life.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally { IsScanning = false; IsSearchingFirstTime = false; _scanLoop = false; }
    }

    [RelayCommand] private void ChooseRoomEntry() => ShowOnlineEntry = false;
    [RelayCommand] private void ChooseOnlineEntry() => ShowOnlineEntry = true;
    [RelayCommand] private void ToggleManualEntry() => ShowManualEntry = !ShowManualEntry;

    /// <summary>Once a server was reached the overlay closes, connected or not: the exam behind it goes on offline.</summary>
    [RelayCommand]
    private void CloseConnectDialog()
    {
        if (_baseUrl != null) IsConnectOpen = false;
    }

    [RelayCommand]
    private void ChangeServer() => OpenConnectDialog();

    [RelayCommand]
    private void SelectServer(ServerItemViewModel? item)
    {
        // Only the passed item ends up selected; null clears every selection.
        foreach (var s in DiscoveredServers) s.IsSelected = s == item;
    }

    [RelayCommand]
    private Task ConnectSelected(ServerItemViewModel? item)
        => item is null ? Task.CompletedTask : ConnectToAsync(item.Host, item.Port, item.Name);

    [RelayCommand]
    private Task ConnectManual()
    {
        if (!ServerAddress.TryParse(ManualAddress, out var host, out var port))
        {
            ConnectError = "Địa chỉ không hợp lệ. Nhập IP hoặc tên máy, có thể kèm cổng (ví dụ 192.168.1.10:5000).";
            return Task.CompletedTask;
        }
        // A manually typed host also serves as the display name, which is used for the remembered
        // entry and the title.
        return ConnectToAsync(host, port, host);
    }

    /// <summary>Hub, prefetch proxy, clock and telemetry for one server; then the login screen.</summary>
    private async Task ConnectToAsync(string host, int port, string name)
    {
        // A second connect while one is running is ignored, so the automatic connect and a user's
        // click cannot overlap.
        if (IsConnecting) return;
        var address = ServerAddress.Format(host, port);
        IsConnecting = true;
        ConnectError = null;
        ConnectingText = $"Đang kết nối tới {address}…";
        // IsConnecting is already true here, so this shows the connecting state in the header.
        SetHubState(false);
        try
        {
            await _hub.ConnectAsync(host, port, _life.Token);
        }
        catch (Exception ex)
        {
            // ServerAddress.Classify sorts the exception into one of FailureText's cases; any
            // other kind shows the exception's message.
            ConnectError = FailureText(ServerAddress.Classify(ex), address, host, ex);
            HubStatus = "Chưa kết nối";
            return;
        }
        finally
        {
            // These lines run on success and on failure, including the early return from the
            // catch, so the overlay does not stay in its connecting state.
            IsConnecting = false;
            ConnectingText = null;
            WaitingText = null;
            SetHubState(_hub.IsConnected);
        }
        // Reached only on success. The base URL feeds prefetch, telemetry and the web views, and
        // marks that a server has been reached.
        _baseUrl = $"http://{host}:{port}/";
        _prefetch.Start(_baseUrl);
        WebBaseUrl = _prefetch.WebBaseUrl;
        SetHubState(true);
        // Clock sync is not awaited. Until it completes, ServerNow uses the local clock.
        _ = _time.SyncAsync();
        // The remember box decides at each successful connect whether this server is saved for the
        // next start or forgotten.
        if (RememberConnection) ConnectionStore.Save(new RememberedServer(host, port, name));
        else ConnectionStore.Clear();
        Title = $"ZalbeTra Exam — {name}";
        IsConnectOpen = false;
        // A new server means a new login: nothing of the old one carries over.
        LeaveExamState();
        _authCode = _authPassword = null;
        CurrentUser = null;
        ResetLogin();
        ShowScreen(Screen.Login);
    }

    /// <summary>
    /// Maps a classified failure to the text shown under the connect form. Unknown kinds include
    /// the exception's message.
    /// </summary>
    private static string FailureText(ConnectFailure f, string address, string host, Exception ex) => f switch
    {
        ConnectFailure.NoResponse => $"Không có phản hồi từ {address}. Kiểm tra địa chỉ, mạng và tường lửa của máy chủ.",
        ConnectFailure.Refused => $"Máy {address} từ chối kết nối — phần mềm máy chủ chưa chạy hoặc sai cổng.",
        ConnectFailure.HostNotFound => $"Không tìm thấy máy chủ \"{host}\".",
        ConnectFailure.NotExamServer => $"{address} không phải máy chủ ZalbeTra (cổng đang bị chương trình khác dùng).",
        _ => $"Không kết nối được {address}: {ex.Message}",
    };

    // ─── Login (LoginView) ───

    [ObservableProperty] private string _loginCode = "";
    [ObservableProperty] private string _loginPassword = "";
    [ObservableProperty] private string? _lookedUpName;
    [ObservableProperty] private bool _isCodeChecked;
    [ObservableProperty] private string? _loginError;
    [ObservableProperty] private bool _isLoggingIn;

    private void ResetLogin()
    {
        LoginPassword = "";
        LookedUpName = null;
        IsCodeChecked = false;
        LoginError = null;
    }

    /// <summary>Step 1: look the student code up.</summary>
    [RelayCommand]
    private async Task Lookup()
    {
        // A blank code does nothing, and IsLoggingIn keeps lookup and login from overlapping.
        if (IsLoggingIn || string.IsNullOrWhiteSpace(LoginCode)) return;
        IsLoggingIn = true;
        LoginError = null;
        try
        {
            var r = await _hub.LookupStudentAsync(LoginCode.Trim());
            // A null reply is read as having no hub connection.
            if (r is null) LoginError = "Chưa kết nối máy chủ.";
            else if (!r.Ok) LoginError = r.Message;
            else
            {
                // Falls back to the code when the server sends no full name.
                LookedUpName = r.FullName ?? r.Code;
                IsCodeChecked = true;
            }
        }
        catch (Exception ex) { LoginError = ex.Message; }
        finally { IsLoggingIn = false; }
    }

    /// <summary>Step 2: confirm with the password, then the subject list.</summary>
    [RelayCommand]
    private async Task Login()
    {
        if (IsLoggingIn) return;
        IsLoggingIn = true;
        LoginError = null;
        try
        {
            var code = LoginCode.Trim();
            var r = await _hub.LoginAsync(code, LoginPassword, Machine);
            if (r is null) { LoginError = "Chưa kết nối máy chủ."; return; }
            if (!r.Ok) { LoginError = r.Message; return; }
            // Code and password are stored only after the server accepts them, so the automatic
            // re-login always reuses credentials that worked.
            _authCode = code;
            _authPassword = LoginPassword;
            CurrentUser = r.Student?.FullName ?? code;
            // The list loads before the screen switches. Prefetch below takes its subject ids from
            // this list, so it covers the subjects listed at this moment.
            await RefreshSubjectsAsync();
            ShowScreen(Screen.SubjectList);
            // Media of every subject downloads in the background from now on.
            _ = _prefetch.BeginAsync(_hub, Subjects.Select(x => x.SubjectId).ToList());
        }
        catch (Exception ex) { LoginError = ex.Message; }
        finally { IsLoggingIn = false; }
    }

    [RelayCommand]
    private void BackToCode() => ResetLogin();

    /// <summary>Back to the login screen. The hub keeps no logout; a new login replaces the old one.</summary>
    [RelayCommand]
    private void Logout()
    {
        LeaveExamState();
        _authCode = _authPassword = null;
        CurrentUser = null;
        // Unlike ResetLogin, logging out also clears the code. The subject list is emptied so the
        // next user does not see it.
        LoginCode = "";
        ResetLogin();
        Subjects.Clear();
        ShowScreen(Screen.Login);
    }

    // ─── Subject list (SubjectListView) ───

    public ObservableCollection<SubjectListItemDto> Subjects { get; } = new();
    [ObservableProperty] private string? _subjectsMessage;

    [RelayCommand]
    private Task Refresh() => RefreshSubjectsAsync();

    private async Task RefreshSubjectsAsync()
    {
        // Without a stored login there is nothing to ask for, so hub events that arrive before
        // login do nothing here.
        if (_authCode is null) return;
        try
        {
            var r = await _hub.GetMySubjectsAsync();
            // On a null reply, a refusal or an exception, the previous list is kept and only the
            // message changes.
            if (r is null) { SubjectsMessage = "Mất kết nối — danh sách sẽ cập nhật khi kết nối lại."; return; }
            if (!r.Ok) { SubjectsMessage = r.Message; return; }
            Subjects.Clear();
            foreach (var s in r.Subjects) Subjects.Add(s);
            SubjectsMessage = Subjects.Count == 0 ? "Bạn chưa có môn thi nào trong ca này." : null;
        }
        catch (Exception ex) { SubjectsMessage = ex.Message; }
    }

    /// <summary>Open a subject: join it when it is open, otherwise wait for it in the waiting room.</summary>
    [RelayCommand]
    private async Task OpenSubject(SubjectListItemDto? item)
    {
        if (item is null) return;
        // A finished subject opens its result instead of being joined or waited for.
        if (item.CandidateStatus == "Finished")
        {
            await ShowResultAsync(item.SubjectId);
            return;
        }
        if (!item.Openable)
        {
            EnterWaiting(item);
            return;
        }
        await JoinSubjectAsync(item.SubjectId, item.Title);
    }

    [RelayCommand]
    private Task ViewResult(SubjectListItemDto? item)
        => item is null ? Task.CompletedTask : ShowResultAsync(item.SubjectId);

    private void OnSubjectStateChanged(int sid, string state)
    {
        // Only the list and result screens show subject status, so only they reload. The waiting
        // room joins its own subject directly once it turns Testing or Ready.
        if (IsSubjectListView || IsResultView) _ = RefreshSubjectsAsync();
        if (IsWaitingView && sid == _waitSubjectId && state is "Testing" or "Ready")
            _ = JoinSubjectAsync(sid, WaitingTitle);
    }

    // ─── Waiting room (WaitingView) ───

    [ObservableProperty] private string _waitingTitle = "";
    [ObservableProperty] private string _countdownText = "";
    [ObservableProperty] private string? _waitingMessage;
    private int _waitSubjectId;
    /// <summary>
    /// Scheduled start taken from the subject list. Null shows the waiting-for-proctor text instead
    /// of a countdown.
    /// </summary>
    private DateTime? _waitStartUtc;

    private void EnterWaiting(SubjectListItemDto item)
    {
        _waitSubjectId = item.SubjectId;
        _waitStartUtc = item.ScheduledStartUtc;
        WaitingTitle = item.Title;
        WaitingMessage = null;
        UpdateCountdown();
        ShowScreen(Screen.Waiting);
    }

    [RelayCommand]
    private void CancelWait()
    {
        _waitSubjectId = 0;
        ShowScreen(Screen.SubjectList);
        _ = RefreshSubjectsAsync();
    }

    /// <summary>
    /// Uses server time from the sync client once synced, otherwise local UTC. Until the sync
    /// completes, the countdown can be off by the difference between the two clocks.
    /// </summary>
    private DateTime ServerNow => _time.IsSynced ? _time.EstimateServerUtcNow() : DateTime.UtcNow;

    private void UpdateCountdown()
    {
        // With a start of 10:30:00 and a server time of 10:05:30, this shows 24:30 left. Once the
        // start has passed, or when there is no start time, the text changes to waiting for the
        // proctor.
        if (_waitStartUtc is { } start && start > ServerNow)
            CountdownText = "Còn " + Clock(start - ServerNow) + " tới giờ thi";
        else
            CountdownText = "Chờ giám thị mở môn thi…";
    }

    private static string Clock(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // A span of 1 h 5 min 3 s gives "1:05:03", 4 min 7 s gives "04:07", and a negative span
        // shows as "00:00".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>The one-second beat: waiting countdown, exam clock, result auto-logout.</summary>
    private void OnTick()
    {
        _tickCount++;
        if (IsWaitingView)
        {
            UpdateCountdown();
            // The server pushes SubjectStateChanged to joined candidates only; poll while waiting.
            if (_tickCount % 5 == 0) _ = PollWaitingAsync();
        }
        if (IsExamView) ExamTick();
        if (IsResultView) ResultTick();
        // On every fifth tick, about every five seconds, an open transfer dialog is polled.
        if (IsTransferOpen && _tickCount % 5 == 0) _ = PollTransferAsync();
    }

    private async Task PollWaitingAsync()
    {
        await RefreshSubjectsAsync();
        var item = Subjects.FirstOrDefault(s => s.SubjectId == _waitSubjectId);
        // The screen is checked again after the await, since the candidate may have left the
        // waiting room in the meantime.
        if (IsWaitingView && item is { Openable: true })
            await JoinSubjectAsync(item.SubjectId, item.Title);
    }

    /// <summary>
    /// The server keys login and exam session to the connection: after an automatic reconnect
    /// log in again, rebind the open exam, then send what was saved meanwhile.
    /// </summary>
    private async Task RejoinAfterReconnectAsync()
    {
        try
        {
            if (_authCode is null) return;
            // A missing password is sent as empty, and a failed login ends the rejoin.
            var login = await _hub.LoginAsync(_authCode, _authPassword ?? "", Machine);
            if (login is not { Ok: true }) return;
            // Only an exam that is open and not yet submitted is rebound; in any other case the
            // subject list reloads.
            if (_paper != null && IsExamView && !_submitted)
            {
                var r = await _hub.JoinSubjectAsync(_subjectId, Machine, isRebind: true);
                // A SwitchDenied refusal of the rebind locks this machine and skips the flush.
                if (r is { Ok: false } && r.Message == ZalbeTra.Shared.JoinSignals.SwitchDenied)
                {
                    LockMachine("Bài thi này đang mở ở máy khác. Máy này đã bị khoá.");
                    return;
                }
                // Answers saved locally in the meantime are flushed after the rebind call, so they
                // go to the rebound session.
                await _session.FlushAsync();
            }
            else await RefreshSubjectsAsync();
        }
        catch (Exception) { /* the next reconnect tries again */ }
    }

    public void Dispose()
    {
        // Cancelling first stops the scan loop and any pending connect. Then the timer, guards,
        // session, prefetch and hub are released, and the hub is disposed without awaiting.
        _life.Cancel();
        _tick.Stop();
        StopExamGuards();
        _session.Dispose();
        _prefetch.Dispose();
        _ = _hub.DisposeAsync();
    }
}
