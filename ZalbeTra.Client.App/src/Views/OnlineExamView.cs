using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using ZalbeTra.Client.App.ViewModels;
using ZalbeTra.Client.Core.Online;
using ZalbeTra.Hosting;

namespace ZalbeTra.Client.App.Views;

/// <summary>
/// The online exam page in locked browsing. The policy must be set before the web view is
/// attached, so each session gets a fresh WebHost.
/// </summary>
public sealed class OnlineExamView : UserControl
{
    private MainWindowViewModel? _vm;
    private WebHost? _web;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        Open(_vm?.OnlineSession);
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.OnlineSession)) Open(_vm?.OnlineSession);
    }

    private void Open(OnlineExamSession? session)
    {
        Content = _web = null;
        if (session is null || _vm is null) return;
        var vm = _vm;
        var web = new WebHost();
        web.UseLockedBrowsing(new LockedBrowsingOptions(
            OnlineExamProtocol.UserAgentToken,
            session.IsNavigationAllowed,
            uri => Dispatcher.UIThread.Post(() => vm.OnOnlineNavigationBlocked(uri)),
            OnlineExamProtocol.HashHeader,
            session.RequestHeaderValue,
            session.IsMediaAllowed,
            () => Dispatcher.UIThread.Post(() => vm.DegradedMode = true)));
        web.NavigationCompleted += async (_, _) =>
        {
            var href = Unquote(await web.InvokeScript("location.href"));
            var mode = Unquote(await web.InvokeScript(
                "(function(){var m=document.querySelector('meta[name=\"" + OnlineExamProtocol.LockMetaName + "\"]');return m?m.getAttribute('content')||'':'';})()"));
            var page = Uri.TryCreate(href, UriKind.Absolute, out var u) ? u : null;
            // The error page of a blocked address is no exam page; the view goes back by itself.
            if (page != null && !session.IsNavigationAllowed(page)) return;
            web.SetExamLock(OnlineExamProtocol.IsLockedPage(mode));
            vm.OnOnlinePageLoaded(page, mode);
        };
        _web = web;
        Content = web;
        web.Navigate(session.StartAddress);
    }

    /// <summary>Script results come back JSON-encoded on some platforms ("\"x\"").</summary>
    private static string Unquote(string? s)
    {
        if (string.IsNullOrEmpty(s) || s == "null") return "";
        if (s.Length >= 2 && s[0] == '"')
            try { return System.Text.Json.JsonSerializer.Deserialize<string>(s) ?? ""; } catch (System.Text.Json.JsonException) { }
        return s;
    }
}
