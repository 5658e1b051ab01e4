/*
 * Base class for pages that refresh themselves. StartTimer runs Refresh once straight away and
 * then on each tick of a UI-thread timer; Dispose stops the timer.
 */
using Avalonia.Threading;
using System;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang chủ đề — tự cập nhật định kỳ.</summary>
public abstract class SectionViewModel : ViewModelBase, IDisposable
{
    private DispatcherTimer? _timer;

    protected AppState State { get; }

    protected SectionViewModel(AppState state) => State = state;

    protected abstract void Refresh();

    protected void StartTimer(int intervalMs)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(intervalMs) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // The first Refresh runs immediately so the page is not empty for one full interval.
        Refresh();
    }

    public virtual void Dispose()
    {
        _timer?.Stop();
        _timer = null;
    }
}
