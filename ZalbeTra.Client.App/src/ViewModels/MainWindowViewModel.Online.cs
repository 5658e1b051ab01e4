using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Client.Core.Online;

namespace ZalbeTra.Client.App.ViewModels;

/// <summary>The online-status line of the online exam's footer (bound as Status.StatusMessage).</summary>
public sealed partial class OnlineStatus : ObservableObject
{
    [ObservableProperty] private string _statusMessage = "";
}

/// <summary>Online exam: entry by code or link, the locked page, and leaving with the exit code.</summary>
public sealed partial class MainWindowViewModel
{
    [ObservableProperty] private string _onlineEntry = "";
    [ObservableProperty] private bool _isOpeningOnline;
    [ObservableProperty] private string? _onlineError;
    [ObservableProperty] private bool _degradedMode;
    [ObservableProperty] private string? _lastSaved;
    [ObservableProperty] private bool _isExitOpen;
    [ObservableProperty] private string _exitCode = "";
    [ObservableProperty] private string? _exitError;
    /// <summary>The open online exam; OnlineExamView builds a fresh locked page for each one.</summary>
    [ObservableProperty] private OnlineExamSession? _onlineSession;

    public OnlineStatus Status { get; } = new();

    private bool _onlinePageLocked;
    private Screen _beforeOnline = Screen.None;

    [RelayCommand]
    private Task OpenOnline()
    {
        if (OnlineExamProtocol.TryParseDeepLink(OnlineEntry, out var link) && link != null) return OpenOnlineAsync(link);
        if (OnlineExamProtocol.TryParseEntry(OnlineEntry, OnlineExamProtocol.DefaultSite, out var address) && address != null) return OpenOnlineAsync(address);
        OnlineError = "Mã hoặc địa chỉ kỳ thi không hợp lệ.";
        return Task.CompletedTask;
    }

    /// <summary>A zalbetra-exam: link from the command line or from a later start of the app; ignored while the online page is locked.</summary>
    public void OpenLink(string link)
    {
        if (_onlinePageLocked || !OnlineExamProtocol.TryParseDeepLink(link, out var address) || address is null) return;
        IsConnectOpen = true;
        ShowOnlineEntry = true;
        OnlineEntry = address.ToString();
        if (!IsOnlineExamView) _ = OpenOnlineAsync(address);
    }

    private async Task OpenOnlineAsync(Uri address)
    {
        if (IsOpeningOnline) return;
        IsOpeningOnline = true;
        OnlineError = null;
        try
        {
            var session = await OnlineExamSession.OpenAsync(address);
            _beforeOnline = IsLoginView ? Screen.Login : IsSubjectListView ? Screen.SubjectList : Screen.None;
            _onlinePageLocked = false;
            DegradedMode = false;
            LastSaved = null;
            Status.StatusMessage = "Đang mở " + session.SiteHost + "…";
            OnlineSession = session;
            IsConnectOpen = false;
            ShowScreen(Screen.OnlineExam);
        }
        catch (OnlineExamOpenException ex) { OnlineError = ex.Message; }
        finally { IsOpeningOnline = false; }
    }

    /// <summary>From the view after each page load: the page's lock meta decides kiosk and exit code.</summary>
    public void OnOnlinePageLoaded(Uri? page, string lockMode)
    {
        _onlinePageLocked = OnlineExamProtocol.IsLockedPage(lockMode);
        IsKiosk = _onlinePageLocked;
        Status.StatusMessage = _onlinePageLocked ? "Đang làm bài — máy đã khoá" : page?.Host ?? "";
    }

    /// <summary>A navigation outside the exam's hosts was refused.</summary>
    public void OnOnlineNavigationBlocked(Uri target) => LastSaved = $"Đã chặn trang ngoài bài thi: {target.Host}";

    [RelayCommand]
    private void Exit()
    {
        if (!IsOnlineExamView) return;
        if (_onlinePageLocked)
        {
            ExitCode = "";
            ExitError = null;
            IsExitOpen = true;
        }
        else CloseOnline();
    }

    [RelayCommand] private void ExitCancel() => IsExitOpen = false;

    [RelayCommand]
    private void ExitConfirm()
    {
        var verifier = OnlineSession?.Manifest.ExitCodeVerifier ?? "";
        if (!OnlineExamProtocol.VerifyExitCode(ExitCode, verifier))
        {
            ExitError = "Mã thoát không đúng.";
            return;
        }
        IsExitOpen = false;
        CloseOnline();
    }

    private void CloseOnline()
    {
        OnlineSession = null;
        _onlinePageLocked = false;
        IsKiosk = false;
        DegradedMode = false;
        LastSaved = null;
        if (IsConnected && _beforeOnline != Screen.None) ShowScreen(_beforeOnline);
        else { ShowScreen(IsConnected ? Screen.Login : Screen.None); OpenConnectDialog(); }
    }
}
