using Avalonia.Threading;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Printing;

namespace ZalbeTra.Server.App.Printing;

/// <summary>
/// Printer chain: finalized sheet → batcher → silent print → mark → disk log.
/// Sheets still pending from an earlier run are offered to the operator at startup.
///
/// - one job prints at a time; a batch is printed in groups per subject;
/// - the disk log is flushed on a timer and on close (DrainAsync / Detach);
/// - failed batches retry with backoff; printer problems (no printer, licence) keep retrying,
///   other errors stop after a few attempts and surface via LastError.
/// </summary>
public sealed class AnswerSheetAutoPrinter
{
    /// <summary>Grace for in-flight prints at shutdown.</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(20);

    // Larger compiled HTML is split into halves.
    private const int MaxHtmlChars = 700_000;
    private const int MaxErrorRetries = 3;

    private readonly ExamServer _server;
    private readonly AutoPrintLog _log;
    private readonly PrintBatcher _batcher;
    private readonly DispatcherTimer _timer;
    private readonly List<PrintJob> _jobs = new();
    private PrintJob? _running;
    private volatile bool _closing;   // stop adopting new batches while window closes
    private bool _stopPrinting;

    public int PrintedCount { get; private set; }
    /// <summary>
    /// Counts sheets still in the batcher, in queued jobs and in the running job. Jobs that have
    /// given up are still counted here.
    /// </summary>
    public int WaitingCount => _batcher.Count + _jobs.Sum(j => j.Ids.Count) + (_running?.Ids.Count ?? 0);
    /// <summary>Number of sheets whose print attempt(s) failed and are waiting for a retry.</summary>
    public int FailedCount => _jobs.Where(j => j.Attempts > 0).Sum(j => j.Ids.Count);
    public string? LastError { get; private set; }
    /// <summary>Sheets pending from the previous session — shown so the operator can print or discard.</summary>
    public IReadOnlyList<long> PreviousPending { get; private set; }

    public event Action? StatusChanged;

    /// <summary>
    /// Subscribes to CandidateFinalized and settings changes and starts the 500 ms pump, so Detach
    /// must run to unhook them. Sheets left pending from the previous run are only offered in
    /// PreviousPending and are not queued by themselves.
    /// </summary>
    public AnswerSheetAutoPrinter(ExamServer server)
    {
        _server = server;
        _log = new AutoPrintLog(server.ExamDirectory);
        PreviousPending = _log.PendingIds();
        var s = AutoPrintSettings.Current;
        _batcher = new PrintBatcher(
            quiet: TimeSpan.FromSeconds(s.QuietSeconds),
            maxWait: TimeSpan.FromSeconds(s.MaxWaitSeconds),
            maxBatch: s.MaxBatch);

        _server.State.CandidateFinalized += OnFinalized;
        AutoPrintSettings.Changed += OnSettingsChanged;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Pump();
        _timer.Start();
    }

    public void RetryNow()
    {
        // Clears every backoff, including the MaxValue park of jobs that gave up, so those retry
        // as well.
        foreach (var j in _jobs) j.NotBeforeUtc = DateTime.MinValue;
        Pump();
    }

    /// <summary>Print the previous session's pending sheets now (they are normal jobs afterwards).</summary>
    public void PrintPreviousPending()
    {
        // Chunks by the current MaxBatch so a long leftover list doesn't become one huge job.
        foreach (var chunk in PreviousPending.Chunk(AutoPrintSettings.Current.MaxBatch))
            Enqueue(chunk);
        PreviousPending = Array.Empty<long>();
    }

    public void DismissPreviousPending()
    {
        // Only drops ids not marked again in this session, so a candidate finalized again since
        // startup stays pending.
        _log.ForgetFromPreviousSession(PreviousPending);
        _log.SaveIfDirty();
        PreviousPending = Array.Empty<long>();
    }

    private void OnFinalized(long candidateId)
    {
        // The server decides whether this candidate's sheet is printed automatically.
        if (!_server.ShouldAutoPrint(candidateId, AutoPrintSettings.Current.Enabled)) return;
        // Marked pending before the closing check so a sheet finalized during shutdown is still
        // found at the next start.
        _log.MarkPending(candidateId);
        if (_closing) return;            // window is closing: leave it pending for next start
        _batcher.Add(candidateId, DateTime.UtcNow);
        // Posted to the UI thread, since the event can be raised off the dispatcher while status
        // listeners touch the UI.
        Dispatcher.UIThread.Post(RaiseStatus);
    }

    private void OnSettingsChanged()
    {
        var s = AutoPrintSettings.Current;
        _batcher.Configure(TimeSpan.FromSeconds(s.QuietSeconds), TimeSpan.FromSeconds(s.MaxWaitSeconds), s.MaxBatch);
        if (!s.Enabled)
            // Turning off moves the sheets still waiting in the batcher into print jobs.
            Enqueue(_batcher.TakeAll());
        else
            foreach (var j in _jobs) j.NotBeforeUtc = DateTime.MinValue;   // retry waiting jobs now
        RaiseStatus();
    }

    /// <summary>Operator gives up on sheets stuck as print failures (paper/spooler problems):
    /// drop those jobs AND their pending marks, so nothing keeps retrying forever. The discard
    /// is persisted immediately. Returns the number of discarded sheets.</summary>
    public int DiscardFailed()
    {
        // Snapshot with ToList, because the loop removes items from _jobs.
        var failed = _jobs.Where(j => j.Attempts > 0).ToList();
        foreach (var j in failed)
        {
            _jobs.Remove(j);
            _log.Forget(j.Ids);
        }
        LastError = null;
        _log.SaveIfDirty();   // discard is an operator intent, not just a heartbeat: persist now
        RaiseStatus();
        var count = failed.Sum(j => j.Ids.Count);
        if (count > 0) _server.State.Log($"Tự in phiếu trả lời: giáo viên bỏ {count} phiếu in lỗi.");
        return count;
    }

    private void Pump()
    {
        // After DrainAsync starts, the pump adopts nothing, so only DrainCoreAsync starts jobs and
        // two RunAsync calls never overlap.
        if (_closing) return;   // window is shutting down: stop adopting (DrainAsync owns the rest)
        _log.SaveIfDirty();   // periodic flush of the pending log
        Enqueue(_batcher.TakeDue(DateTime.UtcNow));
        if (_running == null)
        {
            // Jobs run in insertion order among those whose backoff has passed. A job parked at
            // MaxValue never qualifies until a retry resets it.
            var job = _jobs.FirstOrDefault(j => j.NotBeforeUtc <= DateTime.UtcNow);
            // Fire-and-forget: RunAsync sets _running at once on the dispatcher, so the next tick
            // sees it and starts nothing.
            if (job != null) _ = RunAsync(job);
        }
    }

    private void Enqueue(IReadOnlyList<long> candidateIds)
    {
        if (candidateIds.Count == 0) return;
        _jobs.Add(new PrintJob(candidateIds.ToList()));
        RaiseStatus();
    }

    private async Task RunAsync(PrintJob job)
    {
        // The job leaves _jobs while it runs; failed groups come back as new jobs through Retry,
        // never as this object.
        _jobs.Remove(job);
        _running = job;
        RaiseStatus();
        try
        {
            await PrintJobAsync(job);
        }
        catch (Exception ex)
        {
            Program.LogCrash("auto-print", ex);
            // An exception outside the group loop retries the whole job, even groups that already
            // printed. Those ids are no longer pending and get filtered out on the next run.
            Retry(job.Ids, job.Attempts, ex.Message, printerProblem: false);
        }
        finally
        {
            _running = null;
            _log.SaveIfDirty();
            RaiseStatus();
        }
    }

    private async Task PrintJobAsync(PrintJob job)
    {
        var settings = AutoPrintSettings.Current;
        var printer = settings.PrinterName;
        if (printer == null)
        {
            Retry(job.Ids, job.Attempts, "Chưa chọn máy in (Cấu hình → In phiếu trả lời tự động).", printerProblem: true);
            return;
        }
        if (!LicenseGate.CanExportReport)
        {
            Retry(job.Ids, job.Attempts, "Gói bản quyền hiện tại không cho in báo cáo.", printerProblem: true);
            return;
        }

        // Heavy part off the dispatcher: building the sheet models and the HTML.
        var ids = job.Ids.Where(_log.IsPending).ToList();
        if (ids.Count == 0) return;
        // BuildGroups runs on the thread pool and only reads the server and report store. _log
        // calls stay on the dispatcher after the await.
        var (groups, skipped) = await Task.Run(() => BuildGroups(ids));
        if (_stopPrinting) return;   // shutdown has stopped further printing
        // unreadable sheets must not sit pending forever
        _log.Forget(skipped);
        foreach (var group in groups)
        {
            if (_stopPrinting) return;   // shutdown may begin between subject groups
            try
            {
                var r = await SilentPrinter.PrintHtmlAsync(group.Html, printer, group.Landscape);
                if (r.Ok)
                {
                    _log.MarkPrinted(group.Ids);   // in-memory; flushed by the pump — no per-sheet file I/O
                    PrintedCount += group.Ids.Count;
                    LastError = null;
                    _server.State.Log($"Tự in phiếu trả lời: {group.Ids.Count} phiếu môn '{group.Subject}' → {printer}.");
                }
                else
                {
                    // Only the failed group is retried; groups that printed stay marked printed.
                    // Every group keeps the job's attempt count, so each one backs off on its own.
                    Retry(group.Ids, job.Attempts, r.Message, printerProblem: r.Outcome == PrintOutcome.PrinterUnavailable);
                }
            }
            catch (Exception ex)
            {
                Program.LogCrash("auto-print", ex);
                Retry(group.Ids, job.Attempts, ex.Message, printerProblem: false);
            }
        }
    }

    /// <summary>
    /// The batch prints in per-subject groups (subjects in culture order, sheets by Sbd), each
    /// with its own subject title; a group whose HTML is too large is split further.
    /// </summary>
    private (List<PrintGroup> Groups, List<long> Skipped) BuildGroups(IReadOnlyList<long> ids)
    {
        var sheets = new List<AnswerSheetDto>();
        var skipped = new List<long>();
        foreach (var id in ids)
        {
            var sheet = _server.AnswerSheet(id);
            // Only finished candidates print; any other one is skipped and forgotten.
            if (sheet?.Status == "Finished") sheets.Add(sheet);
            else skipped.Add(id);
        }

        var definition = ReportStore.LoadDefinition("answer-sheet") ?? AnswerSheetReport.DefaultDefinition();
        var org = ReportStore.LoadOrg();
        var landscape = definition.PageSize == "A4-landscape";
        var groups = new List<PrintGroup>();
        foreach (var subjectSheets in sheets
                     .GroupBy(s => s.SubjectTitle)
                     .OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            AddGroups(groups, subjectSheets.Key,
                subjectSheets.OrderBy(s => s.Sbd, StringComparer.Ordinal).ToList(),
                definition, org, landscape);
        }
        return (groups, skipped);
    }

    private static void AddGroups(List<PrintGroup> groups, string subject, List<AnswerSheetDto> sheets,
        ReportDefinition definition, OrgConfig org, bool landscape)
    {
        var data = new AnswerSheetData();
        data.Vars["MON"] = subject;
        data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy");
        data.Candidates.AddRange(sheets);
        var html = AnswerSheetReport.Compile(definition, data, org);
        // Halving repeats until the HTML fits or a single sheet remains. A single oversized sheet
        // is still printed as one group.
        if (sheets.Count > 1 && html.Length > MaxHtmlChars)   // too large: split the subject
        {
            // For example, 7 sheets split into 3 and 4, and each half is compiled again.
            var half = sheets.Count / 2;
            AddGroups(groups, subject, sheets.GetRange(0, half), definition, org, landscape);
            AddGroups(groups, subject, sheets.GetRange(half, sheets.Count - half), definition, org, landscape);
            return;
        }
        groups.Add(new PrintGroup(subject, sheets.Select(s => s.Id).ToList(), html, landscape));
    }

    private void Retry(List<long> ids, int previousAttempts, string error, bool printerProblem)
    {
        var job = new PrintJob(ids) { Attempts = previousAttempts + 1 };
        // With MaxErrorRetries 3, other errors give up on the third failed attempt.
        var giveUp = !printerProblem && job.Attempts >= MaxErrorRetries;   // printer problems: keep trying indefinitely
        // The backoff is 10 s per attempt, capped at 60 s: 10, 20, 30, ... 60. Giving up parks the
        // job at MaxValue until RetryNow or a settings change.
        job.NotBeforeUtc = giveUp ? DateTime.MaxValue : DateTime.UtcNow + TimeSpan.FromSeconds(Math.Min(60, 10 * job.Attempts));
        _jobs.Add(job);
        var shown = giveUp ? error + " Đã dừng tự thử lại — bấm ô Tự in để thử lại." : error;
        // only log when the message changes — otherwise a stuck printer floods the log on every retry
        if (LastError != shown) _server.State.Log($"Tự in phiếu trả lời lỗi ({ids.Count} phiếu): {shown}");
        LastError = shown;
    }

    private void RaiseStatus() => StatusChanged?.Invoke();

    /// <summary>Window-close / app-exit path: stop adopting, move the batcher's sheets into jobs and
    /// wait for the running print and the queue (best-effort up to DrainTimeout). Unprinted sheets
    /// stay in the pending log for the next session.</summary>
    public async Task DrainAsync()
    {
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        AutoPrintSettings.Changed -= OnSettingsChanged;
        Enqueue(_batcher.TakeAll());
        // WhenAny bounds the wait. If the timeout wins, DrainCoreAsync keeps running, and
        // _stopPrinting makes it and any running PrintJobAsync stop at the next group boundary.
        await Task.WhenAny(DrainCoreAsync(), Task.Delay(DrainTimeout));
        _stopPrinting = true;
        _log.SaveIfDirty();
    }

    private async Task DrainCoreAsync()
    {
        while (_running != null) await Task.Delay(100);
        foreach (var job in _jobs.ToList())
        {
            if (_stopPrinting) return;
            // Runs sequentially. A job added by Retry during the drain is not in the snapshot, so
            // it stays pending for the next session.
            if (_jobs.Contains(job)) await RunAsync(job);
        }
    }

    public void Detach()
    {
        // Unlike DrainAsync, this also unhooks CandidateFinalized and does not wait for an
        // in-flight print.
        _closing = true;
        _stopPrinting = true;
        _timer.Stop();
        _server.State.CandidateFinalized -= OnFinalized;
        AutoPrintSettings.Changed -= OnSettingsChanged;
        _log.SaveIfDirty();
    }

    private sealed class PrintJob
    {
        public PrintJob(List<long> ids) => Ids = ids;
        public List<long> Ids { get; }
        public int Attempts { get; init; }
        public DateTime NotBeforeUtc { get; set; }
    }

    private sealed record PrintGroup(string Subject, List<long> Ids, string Html, bool Landscape);
}
