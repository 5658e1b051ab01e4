/*
 * Hosts a web-based part editor in a dialog: on load it builds the editor page from the view
 * model's HTML and port and navigates to it, and the page sends its HTML back as JSON messages
 * that overwrite the view model's Html. Saving first asks the page to flush, waits for that reply
 * or a timeout, then runs the save command and closes.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class PartEditDialog : Window
{
    public PartEditDialog()
    {
        InitializeComponent();
        EditorWeb.WebMessageReceived += OnEditorMessage;
    }

    private PartEditDialogViewModel? Vm => DataContext as PartEditDialogViewModel;

    /// <summary>
    /// Pending flush request, completed and cleared by the next message carrying an "html"
    /// property.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<bool>? _flushReply;

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Without a view model the editor page is never loaded.
        if (Vm == null) return;
        var html = PartEditorHost.Build(Vm.Html, Vm.Port);
        var baseUri = string.IsNullOrEmpty(Vm.BaseUri) ? null : new Uri(Vm.BaseUri);
        EditorWeb.NavigateToString(html, baseUri);
    }

    private void OnEditorMessage(object? sender, ZalbeTra.Hosting.WebHostMessageEventArgs e)
    {
        if (Vm == null || string.IsNullOrEmpty(e.Body)) return;
        var json = e.Body;
        // Posting runs the Vm and _flushReply updates on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Messages without "html" are ignored, and invalid JSON is swallowed by the catch.
                if (doc.RootElement.TryGetProperty("html", out var h))
                {
                    Vm.Html = h.GetString() ?? "";
                    var reply = _flushReply;
                    _flushReply = null;
                    reply?.TrySetResult(true);
                }
            }
            catch { }
        });
    }

    private async System.Threading.Tasks.Task FlushAsync()
    {
        // ??= reuses a pending request, so overlapping flushes share one reply.
        var reply = _flushReply ??= new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        try { EditorWeb.InvokeScript("window.__flush&&window.__flush()"); }
        catch
        {
            // A failed script call completes the request with false, so the wait below ends at
            // once.
            if (_flushReply == reply) _flushReply = null;
            reply.TrySetResult(false);
        }
        // Wait until the editor's reply arrives through OnEditorMessage and updates Vm.Html, or at
        // most 5 s when the editor never answers.
        await System.Threading.Tasks.Task.WhenAny(reply.Task, System.Threading.Tasks.Task.Delay(5000));
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        // Saving proceeds even after a timeout, using whatever Html was last received.
        await FlushAsync();
        Vm.SaveCommand.Execute(null);
        Close();
    }
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
