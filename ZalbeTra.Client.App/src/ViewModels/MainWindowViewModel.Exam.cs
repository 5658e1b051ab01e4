/*
 * Runs an open exam paper inside the main window view model. A hub join result becomes a paper,
 * and BeginExam builds the question view models, restores answers and splits them into pages.
 * Answers then reach the local session through OnAnswerChanged or OnPageMessage. ExamTick
 * refreshes the save status and clock and submits at the deadline, while SubmitNowAsync flushes
 * and resyncs before submitting. The _submitted flag stops saving after a submit or offline
 * export, and LeaveExamState drops the old handlers, guards and practical sync before a new paper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Client.Core;
using ZalbeTra.Client.Core.Lockdown;
using ZalbeTra.Paper;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Offline;
using ZalbeTra.Shared.Time;

namespace ZalbeTra.Client.App.ViewModels;

/// <summary>The exam: join, paper view models, pages, clock, submit, result, leave, transfer and lock.</summary>
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Null while no paper is open; most handlers below return early on null.
    /// </summary>
    private ExamPaperDto? _paper;
    private int _subjectId;
    /// <summary>
    /// _submitting stops overlapping submits when a forced collect, a deadline tick and the confirm
    /// button all arrive together.
    /// </summary>
    private bool _submitted, _submitting;
    private LockdownMonitor? _monitor;
    private PracticalFolderSync? _practical;
    /// <summary>
    /// UTC time at which ExamTick next starts a practical-folder sync.
    /// </summary>
    private DateTime _practicalNext;
    /// <summary>
    /// Each page holds top-level question view models, never nested leaves; PageIndex selects one.
    /// </summary>
    private List<IReadOnlyList<QuestionViewModel>> _pages = new();

    /// <summary>The top-level question view models of the open paper, numbered by leaf count.</summary>
    public ObservableCollection<QuestionViewModel> Questions { get; } = new();
    /// <summary>Part header HTML keyed by the first question id of each part.</summary>
    public IReadOnlyDictionary<int, string> PartHeaders { get; private set; } = new Dictionary<int, string>();
    /// <summary>
    /// Yields an empty page when PageIndex is past the end, as after LeaveExamState empties _pages
    /// without resetting PageIndex.
    /// </summary>
    public IReadOnlyList<QuestionViewModel> CurrentPage => PageIndex < _pages.Count ? _pages[PageIndex] : Array.Empty<QuestionViewModel>();

    /// <summary>The page must be drawn again (new page, font size, contrast, a question changed).</summary>
    public event Action? PageChanged;
    /// <summary>The shown page should scroll to this question id.</summary>
    public event Action<int>? ScrollToQuestionRequested;

    [ObservableProperty] private string _examTitle = "";
    [ObservableProperty] private string _timeLeftText = "";
    [ObservableProperty] private string _offlineModeText = "";
    [ObservableProperty] private double _questionFontSize = 17;
    [ObservableProperty] private bool _isHighContrast;
    [ObservableProperty] private bool _isKiosk;
    [ObservableProperty] private int _pageIndex;
    [ObservableProperty] private string _pageText = "";
    [ObservableProperty] private bool _hasPages;

    partial void OnQuestionFontSizeChanged(double value) => PageChanged?.Invoke();
    partial void OnIsHighContrastChanged(bool value) => PageChanged?.Invoke();

    /// <summary>
    /// Steps by 2 and clamps to 12..32; from the default 17, three presses down give 15, 13, then
    /// 12.
    /// </summary>
    [RelayCommand] private void FontDown() => QuestionFontSize = Math.Max(12, QuestionFontSize - 2);
    [RelayCommand] private void FontUp() => QuestionFontSize = Math.Min(32, QuestionFontSize + 2);
    [RelayCommand] private void HighContrast() => IsHighContrast = !IsHighContrast;

    [RelayCommand] private void NextPage() => ShowPage(PageIndex + 1);
    [RelayCommand] private void PrevPage() => ShowPage(PageIndex - 1);

    /// <summary>
    /// Out-of-range indexes are ignored, so Next on the last page does nothing. The old page's
    /// questions lose IsCurrent before the index moves, so only the shown page is marked current.
    /// CurrentPage is computed, so its change is raised by hand.
    /// </summary>
    private void ShowPage(int index)
    {
        if (index < 0 || index >= _pages.Count) return;
        foreach (var q in CurrentPage) q.IsCurrent = false;
        PageIndex = index;
        foreach (var q in CurrentPage) q.IsCurrent = true;
        // One-based for display: index 0 of 3 pages shows 1/3.
        PageText = $"Trang {index + 1}/{_pages.Count}";
        HasPages = _pages.Count > 1;
        OnPropertyChanged(nameof(CurrentPage));
        PageChanged?.Invoke();
    }

    [RelayCommand]
    private void GoToQuestion(QuestionViewModel? q)
    {
        if (q is null) return;
        // Matches by reference against top-level view models, so a nested leaf finds no page and
        // is only scrolled to.
        var page = _pages.FindIndex(p => p.Contains(q));
        if (page >= 0 && page != PageIndex) ShowPage(page);
        ScrollToQuestionRequested?.Invoke(q.Id);
    }

    // ─── Join ───

    private async Task JoinSubjectAsync(int sid, string title)
    {
        // Errors go to the subject list and, when the waiting view is showing, to its message too.
        void Fail(string m) { SubjectsMessage = m; if (IsWaitingView) WaitingMessage = m; }
        JoinExamResult? r;
        try { r = await _hub.JoinSubjectAsync(sid, Machine); }
        catch (Exception ex) { Fail(ex.Message); return; }
        // A null result is read as a lost connection.
        if (r is null) { Fail("Mất kết nối tới máy chủ."); return; }
        if (!r.Ok || r.Paper is null)
        {
            if (r.Message == JoinSignals.SwitchPending)
            {
                // Keeps the subject so PollTransferAsync and CancelTransferView act on it while
                // the transfer overlay is open.
                _subjectId = sid;
                IsTransferOpen = true;
            }
            else if (r.Message == JoinSignals.SwitchDenied)
                Fail("Bài thi đang mở ở máy khác và giám thị chưa cho chuyển sang máy này.");
            else Fail(r.Message);
            return;
        }
        BeginExam(sid, r.Paper);
    }

    /// <summary>
    /// Begin the local session, build the view models, restore the answers (server's, then the
    /// newer local ones), and only then listen for changes so a rejoin resends nothing.
    /// </summary>
    private void BeginExam(int sid, ExamPaperDto paper)
    {
        // Detaches the previous paper's handlers and stops its guards and sync before any state is
        // replaced.
        LeaveExamState();
        _paper = paper;
        _subjectId = sid;
        _submitted = false;
        _session.Begin(paper.CandidateId, paper.Attempt, ServerNow.Ticks);
        ExamTitle = paper.SubjectTitle;
        // Numbers advance by leaf count: a paragraph numbered 1 with three children makes the next
        // question 4.
        var number = 1;
        foreach (var dto in paper.Questions)
        {
            var vm = QuestionViewModel.Create(number, dto);
            number += vm.LeafCount;
            Questions.Add(vm);
        }
        // Server answers first, then local ones overwrite by id; server q5="A" and local q5="B"
        // restores "B". ToDictionary throws on a duplicate question id.
        var answers = paper.SavedAnswers.ToDictionary(a => a.QuestionId, a => a.AnswersText);
        foreach (var kv in _session.LocalAnswers()) answers[kv.Key] = kv.Value;
        foreach (var leaf in Leaves())
            if (answers.TryGetValue(leaf.Id, out var text) && text != null) leaf.Restore(text);
        foreach (var vm in Questions) vm.AnswerChanged += OnAnswerChanged;
        _prefetch.UseKeys(paper);
        _ = _prefetch.BeginAsync(_hub, new[] { sid });
        BuildPages(paper);
        StartExamGuards(paper);
        StartPractical(paper);
        // Set after StartExamGuards, because that calls StopExamGuards, which clears IsKiosk.
        IsKiosk = paper.KioskMode;
        ShowScreen(Screen.Exam);
        ShowPage(0);
        // Fills the clock and save status at once instead of waiting for the next tick.
        ExamTick();
    }

    private void OnAnswerChanged(int id, string text)
    {
        // Set on every emitted change so OnPageMessage can tell whether Restore raised one.
        _emitted = true;
        if (!_submitted) _session.SetAnswer(id, text);
    }

    private bool _emitted;

    private IEnumerable<QuestionViewModel> Leaves() => Questions.SelectMany(Flatten);

    /// <summary>
    /// Paragraphs expand recursively into their children; any other question is its own leaf.
    /// </summary>
    private static IEnumerable<QuestionViewModel> Flatten(QuestionViewModel q)
        => q is ParagraphQuestionViewModel p ? p.Children.SelectMany(Flatten) : new[] { q };

    private void BuildPages(ExamPaperDto paper)
    {
        var all = Questions.ToList();
        var parts = paper.Display?.Parts ?? Array.Empty<ExamPartDto>();
        var headers = new Dictionary<int, string>();
        // A header is keyed by the first question, in paper order, that belongs to the part. It
        // carries the bold part name only when there is more than one part, followed by the part's
        // HTML. A part with no matching question gets no header.
        foreach (var part in parts)
        {
            var first = all.FirstOrDefault(q => part.QuestionIds.Contains(q.Id));
            if (first is null) continue;
            var head = parts.Count > 1 ? "<b>" + WebUtility.HtmlEncode(part.Name) + "</b>" : "";
            if (!string.IsNullOrWhiteSpace(part.Html)) head += part.Html;
            if (head.Length > 0) headers[first.Id] = head;
        }
        PartHeaders = headers;
        _pages = new List<IReadOnlyList<QuestionViewModel>>();
        // By question gives one page per top-level question. By part gives one page per non-empty
        // part plus a last page of questions in no part: parts {1,2} and {3} over questions 1–4
        // give [1,2], [3], [4]. Anything else gives one page.
        switch (paper.Display?.Mode)
        {
            case ExamDisplayMode.ByQuestion or ExamDisplayMode.ByQuestionTimed:
                _pages.AddRange(all.Select(q => new[] { q }));
                break;
            case ExamDisplayMode.ByPart or ExamDisplayMode.ByPartTimed when parts.Count > 0:
                foreach (var part in parts)
                {
                    var page = all.Where(q => part.QuestionIds.Contains(q.Id)).ToList();
                    if (page.Count > 0) _pages.Add(page);
                }
                var rest = all.Where(q => !_pages.Any(p => p.Contains(q))).ToList();
                if (rest.Count > 0) _pages.Add(rest);
                break;
            default:
                _pages.Add(all);
                break;
        }
        // A paper with no questions still gets one empty page, so ShowPage(0) succeeds.
        if (_pages.Count == 0) _pages.Add(all);
    }

    /// <summary>An answer or flag from the page's invokeCSharpAction: {q,v}, {q,f}, {q,openFolder}, {q,rec}.</summary>
    public void OnPageMessage(string body)
    {
        // Nothing from the page changes answers once the paper is gone or submitted.
        if (_paper is null || _submitted) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("q", out var qEl) || !qEl.TryGetInt32(out var id)) return;
            // Looks for a leaf first, then a top-level question such as a paragraph being flagged.
            var leaf = Leaves().FirstOrDefault(x => x.Id == id) ?? Questions.FirstOrDefault(x => x.Id == id);
            if (leaf is null) return;
            if (root.TryGetProperty("v", out var v))
            {
                // Strings are kept as is; arrays, objects and numbers are saved as their raw JSON
                // text.
                var text = v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
                _emitted = false;
                leaf.Restore(text);
                // A value the view model already held emits nothing; save it anyway.
                if (!_emitted) _session.SetAnswer(id, text);
            }
            else if (root.TryGetProperty("f", out var f))
                leaf.IsFlagged = f.ValueKind == System.Text.Json.JsonValueKind.True;
            else if (root.TryGetProperty("openFolder", out _) && _practical?.FolderOf(id) is { } dir)
                OpenFolder(dir);
            else if (root.TryGetProperty("openFolder", out _) || root.TryGetProperty("rec", out _))
                HubStatus = "Máy này chưa hỗ trợ thao tác này (nộp tệp / ghi âm).";
        }
        catch (System.Text.Json.JsonException) { }
    }

    private void OnTimeAdjusted(SubjectTimeInfo t)
    {
        // Replaces only the time info on the paper; the tick then recomputes the deadline
        // immediately.
        if (_paper != null) _paper = _paper with { Time = t };
        ExamTick();
    }

    private void OnForceCollect(string reason)
    {
        if (_paper is null || _submitted) return;
        HubStatus = string.IsNullOrWhiteSpace(reason) ? "Giám thị thu bài." : reason;
        // Fire and forget; the _submitting guard stops a clash with a deadline submit.
        _ = SubmitNowAsync();
    }

    private void OnQuestionUpdated(QuestionDto dto)
    {
        // Only top-level questions are replaced; an id found only inside a paragraph is ignored.
        var index = Questions.ToList().FindIndex(q => q.Id == dto.Id);
        if (index < 0) return;
        var old = Questions[index];
        old.AnswerChanged -= OnAnswerChanged;
        // The new view model keeps the old number and restores local answers only, not the
        // server's saved ones.
        var vm = QuestionViewModel.Create(old.Number, dto);
        var local = _session.LocalAnswers();
        foreach (var leaf in Flatten(vm))
            if (local.TryGetValue(leaf.Id, out var text) && text != null) leaf.Restore(text);
        vm.AnswerChanged += OnAnswerChanged;
        Questions[index] = vm;
        for (var i = 0; i < _pages.Count; i++)
            if (_pages[i].Contains(old)) _pages[i] = _pages[i].Select(q => q == old ? vm : q).ToList();
        if (CurrentPage.Contains(vm)) PageChanged?.Invoke();
    }

    private void ExamTick()
    {
        if (_paper is null) return;
        var pending = _session.PendingCount;
        // An unsent count takes priority; otherwise the text depends on the connection. It keeps
        // updating after a submit.
        OfflineModeText = pending > 0 ? $"Còn {pending} đáp án chưa gửi" : IsConnected ? "Đã lưu" : "Đang lưu trên máy";
        if (_submitted) return;
        if (_practical != null && DateTime.UtcNow >= _practicalNext)
        {
            _practicalNext = DateTime.UtcNow.AddSeconds(_practical.AutosaveSec);
            _ = SyncPracticalAsync();
        }
        if (SubjectClock.DeadlineUtc(_paper.Time, _paper.CandidateStartUtc) is not { } deadline)
        {
            TimeLeftText = "";
            return;
        }
        // Deadline 10:00:00 with server time 10:00:01 leaves -1 s, which triggers a submit if
        // connected and no confirm overlay is open.
        var left = deadline - ServerNow;
        TimeLeftText = Clock(left);
        if (left <= TimeSpan.Zero && IsConnected && !IsConfirmOpen) _ = SubmitNowAsync();
    }

    // ─── Practical (file-submission) questions ───

    /// <summary>A folder per file question under the client's data folder, templates fetched once, then the first sync.</summary>
    private void StartPractical(ExamPaperDto paper)
    {
        // Nothing to do without a practical section or a server address.
        if (paper.Practical is null || _baseUrl is null) return;
        var sync = _practical = new PracticalFolderSync(_baseUrl, paper.Practical, PracticalFolderSync.DefaultRoot(paper.CandidateId),
            m => Post(() => HubStatus = m));
        _practicalNext = DateTime.UtcNow.AddSeconds(sync.AutosaveSec);
        // Folder preparation runs off the UI thread. The first sync is then marshalled back so it
        // touches view models there, and it runs even if preparation failed.
        _ = Task.Run(async () =>
        {
            try { await sync.PrepareAsync(); } catch (Exception ex) { Post(() => HubStatus = "Không tạo được thư mục làm bài: " + ex.Message); }
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(SyncPracticalAsync);
        });
    }

    /// <summary>Send new or changed files; each file question's answer becomes {"count":n}.</summary>
    private async Task SyncPracticalAsync()
    {
        // The captured instance is compared after each await to spot a paper that was left or
        // replaced meanwhile.
        if (_practical is not { } sync) return;
        IReadOnlyDictionary<int, int> counts;
        try { counts = await sync.SyncAsync(); }
        catch (Exception ex)
        {
            if (_practical == sync) HubStatus = "Đồng bộ bài thực hành lỗi: " + ex.Message;
            return;
        }
        // Results are dropped if the paper changed or was submitted during the sync.
        if (_practical != sync || _submitted) return;
        var local = _session.LocalAnswers();
        foreach (var (id, n) in counts)
        {
            var text = $"{{\"count\":{n}}}";
            if (Leaves().FirstOrDefault(x => x.Id == id) is not FileSubmissionQuestionViewModel fs) continue;
            // Nothing here yet and nothing said before (a new machine): keep what the server holds.
            if (local.TryGetValue(id, out var old) ? old == text : n == 0) continue;
            // With no local entry, 2 files saves {"count":2} while 0 files is skipped; a local
            // {"count":2} with 2 files is also skipped.
            fs.Restore(text);
            _session.SetAnswer(id, text);
        }
    }

    private void OpenFolder(string dir)
    {
        try
        {
            // The folder is created first so opening a missing one still works.
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception ex) { HubStatus = $"Không mở được thư mục làm bài ({dir}): {ex.Message}"; }
    }

    // ─── Lockdown (kiosk subjects) ───

    private void StartExamGuards(ExamPaperDto paper)
    {
        // Stops any previous monitor so only one runs.
        StopExamGuards();
        var checks = paper.LockdownChecks;
        if (!paper.KioskMode || checks == LockdownChecks.None) return;
        // The local config can skip the virtual-machine check even when the paper asks for it.
        var skipVm = LockdownConfig.Load().SkipVmCheck;
        var guard = new BannedAppGuard(BannedApps.All);
        // Each disabled check gets a probe that always passes: one display, no remote session, no
        // VM name, an empty scan. A non-empty block message opens the lock overlay on the UI
        // thread.
        _monitor = new LockdownMonitor(
            new LockdownProbes(
                checks.HasFlag(LockdownChecks.MultiMonitor) ? MachineChecks.CountDisplays : () => 1,
                checks.HasFlag(LockdownChecks.RemoteDesktop) ? MachineChecks.IsRemoteSession : () => false,
                checks.HasFlag(LockdownChecks.VirtualMachine) && !skipVm ? MachineChecks.VirtualMachineName : () => null,
                checks.HasFlag(LockdownChecks.BannedApps) ? guard.Scan : () => BannedAppScan.Empty),
            block => Post(() => { SingleLockMessage = block; IsSingleLockOpen = block.Length > 0; }),
            closed => LockdownLog.Write(paper.SubjectTitle, "Đã đóng: " + string.Join(", ", closed)));
        _monitor.Start();
    }

    private void StopExamGuards()
    {
        // Also clears the kiosk and lock-overlay flags, which is why BeginExam sets IsKiosk
        // afterwards.
        _monitor?.Dispose();
        _monitor = null;
        IsSingleLockOpen = false;
        IsKiosk = false;
    }

    /// <summary>Drop the open paper (another subject, logout, a new server).</summary>
    private void LeaveExamState()
    {
        StopExamGuards();
        _practical?.Dispose();
        _practical = null;
        // Handlers are detached before Clear so dropped view models never save into the session.
        // _submitted is reset by BeginExam, not here.
        foreach (var q in Questions) q.AnswerChanged -= OnAnswerChanged;
        Questions.Clear();
        _pages = new();
        _paper = null;
        IsConfirmOpen = IsLeaveOpen = IsTransferOpen = false;
        MainIsLocked = false;
    }

    // ─── Submit (confirm overlay) ───

    [ObservableProperty] private bool _isConfirmOpen;
    [ObservableProperty] private string _confirmMessage = "";
    [ObservableProperty] private IReadOnlyList<QuestionViewModel> _checkIssues = Array.Empty<QuestionViewModel>();
    [ObservableProperty] private bool _hasCheckIssues;

    [RelayCommand]
    private void Submit()
    {
        var leaves = Leaves().ToList();
        // Counts leaves: 7 answered out of 10 leaves shows 7/10. CheckIssues lists top-level
        // questions, so a paragraph counts as one issue.
        ConfirmMessage = $"Đã làm {leaves.Count(q => q.IsAnswered)}/{leaves.Count} câu. Nộp bài xong sẽ không sửa được nữa.";
        CheckIssues = Questions.Where(q => !q.IsAnswered).ToList();
        HasCheckIssues = CheckIssues.Count > 0;
        IsConfirmOpen = true;
    }

    [RelayCommand] private void CancelConfirm() => IsConfirmOpen = false;

    [RelayCommand]
    private void GoToIssue(QuestionViewModel? q)
    {
        // Closes the overlay first so the question can be seen.
        IsConfirmOpen = false;
        GoToQuestion(q);
    }

    [RelayCommand] private Task ConfirmSubmit() => SubmitNowAsync();

    /// <summary>Flush the saved answers, submit, lock the paper and show the result.</summary>
    private async Task SubmitNowAsync()
    {
        if (_paper is null || _submitted || _submitting) return;
        _submitting = true;
        try
        {
            // Practical counts go into the session first, then the flush, then a full resync if
            // anything is still unsent.
            await SyncPracticalAsync();
            await _session.FlushAsync();
            if (_session.HasUnsentAnswers) await _session.ResyncAllAsync();
            // Unsent answers block the submit only while connected; offline, the submit goes ahead
            // and a null reply opens the offline leave form.
            if (_session.HasUnsentAnswers && _hub.IsConnected)
            {
                ConfirmMessage = $"Còn {_session.PendingCount} đáp án chưa gửi được lên máy chủ. Chờ giây lát rồi nộp lại.";
                IsConfirmOpen = true;
                return;
            }
            var r = await _hub.SubmitExamAsync();
            if (r is null)
            {
                IsConfirmOpen = false;
                // Opening the offline form lets the candidate export the answers with the
                // proctor's PIN.
                OpenLeave(connected: false);
                LeaveError = "Mất kết nối tới máy chủ — chưa nộp được bài.";
                return;
            }
            if (!r.Ok)
            {
                ConfirmMessage = "Máy chủ chưa nhận bài nộp. Thử lại sau giây lát.";
                IsConfirmOpen = true;
                return;
            }
            _submitted = true;
            // Local answers are cleared only after the server accepts the submit.
            _session.ClearLocal();
            foreach (var q in Questions) q.IsLocked = true;
            StopExamGuards();
            IsConfirmOpen = false;
            await ShowResultAsync(_subjectId);
        }
        catch (Exception ex)
        {
            ConfirmMessage = "Nộp bài lỗi: " + ex.Message;
            IsConfirmOpen = true;
        }
        finally { _submitting = false; }
    }

    // ─── Transfer to this machine ───

    [ObservableProperty] private bool _isTransferOpen;
    private bool _transferPolling;

    /// <summary>Approval only frees the old machine; nothing is pushed here, so ask again.</summary>
    private async Task PollTransferAsync()
    {
        // Stops overlapping polls.
        if (_transferPolling) return;
        _transferPolling = true;
        try
        {
            var r = await _hub.JoinSubjectAsync(_subjectId, Machine);
            // Ignored if the overlay was closed meanwhile or the hub gave no answer.
            if (!IsTransferOpen || r is null) return;
            if (r is { Ok: true, Paper: { } paper }) { IsTransferOpen = false; BeginExam(_subjectId, paper); }
            else if (r.Message != JoinSignals.SwitchPending)
            {
                IsTransferOpen = false;
                SubjectsMessage = r.Message == JoinSignals.SwitchDenied ? "Giám thị đã từ chối chuyển bài thi sang máy này." : r.Message;
            }
        }
        catch (Exception) { }
        finally { _transferPolling = false; }
    }

    [RelayCommand]
    private async Task CancelTransferView()
    {
        IsTransferOpen = false;
        // Errors from the hub are ignored so the list is shown anyway.
        try { await _hub.CancelSwitchAsync(_subjectId); } catch (Exception) { }
        ShowScreen(Screen.SubjectList);
        await RefreshSubjectsAsync();
    }

    // ─── Update prompt (no updater in this build: never opens) ───

    [ObservableProperty] private bool _isUpdateOpen;
    [ObservableProperty] private string _updateVersion = "";
    [RelayCommand] private void DeferUpdate() => IsUpdateOpen = false;
    /// <summary>
    /// Like DeferUpdate, it only closes the prompt.
    /// </summary>
    [RelayCommand] private void ApplyUpdate() => IsUpdateOpen = false;

    // ─── Lock screen (lockdown monitor) ───

    [ObservableProperty] private bool _isSingleLockOpen;
    [ObservableProperty] private string _singleLockMessage = "";

    // ─── Leave to change machine ───

    [ObservableProperty] private bool _isLeaveOpen;
    [ObservableProperty] private bool _isLeavePending;
    [ObservableProperty] private bool _isLeaveOffline;
    [ObservableProperty] private string _leaveCode = "";
    [ObservableProperty] private string? _leaveError;

    [RelayCommand]
    private async Task LeaveTransfer()
    {
        // When connected, the leave is requested from the server; otherwise only the offline PIN
        // form opens.
        var connected = _hub.IsConnected;
        OpenLeave(connected);
        if (!connected) return;
        try { await _hub.RequestExitAsync(); }
        catch (Exception ex) { LeaveError = ex.Message; }
    }

    private void OpenLeave(bool connected)
    {
        LeaveCode = "";
        LeaveError = null;
        // Pending and offline are mutually exclusive.
        IsLeavePending = connected;
        IsLeaveOffline = !connected;
        IsLeaveOpen = true;
    }

    [RelayCommand]
    private async Task CloseLeave()
    {
        // Read before clearing, so the server's exit request is cancelled only if one was pending.
        var pending = IsLeavePending;
        IsLeaveOpen = IsLeavePending = IsLeaveOffline = false;
        if (pending)
            try { await _hub.CancelExitAsync(); } catch (Exception) { }
    }

    /// <summary>Offline leave: the proctor's PIN, then the answers sealed into a .stsub file with the paper's key.</summary>
    [RelayCommand]
    private void LeaveSubmit()
    {
        if (_paper is null) return;
        // An empty PIN rejects every code; the entry is trimmed and compared exactly.
        if (string.IsNullOrEmpty(_paper.ReleasePin) || LeaveCode.Trim() != _paper.ReleasePin)
        {
            LeaveError = "Mã giám thị không đúng.";
            return;
        }
        // A key that is not valid base64 throws below and is reported as a write failure.
        if (string.IsNullOrEmpty(_paper.ExportKey))
        {
            LeaveError = "Bài thi này không nộp được khi mất kết nối.";
            return;
        }
        try
        {
            var manifest = new OfflineManifest(OfflineSubmissionCodec.CurrentVersion, _paper.CandidateId, _subjectId, _paper.Attempt);
            // Client sequence numbers are kept with each answer.
            var answers = _session.Snapshot().Select(a => new OfflineAnswer(a.QuestionId, a.Answer, a.ClientSeq)).ToList();
            var bytes = OfflineSubmissionCodec.Pack(manifest, new OfflinePayload(answers), Convert.FromBase64String(_paper.ExportKey));
            // Falls back to the local app data folder when there is no desktop folder. Candidate
            // 12 on subject 3 writes bai-thi-12-3 plus the codec's extension.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTraExam");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"bai-thi-{_paper.CandidateId}-{_subjectId}{OfflineSubmissionCodec.FileExtension}");
            File.WriteAllBytes(path, bytes);
            // Blocks further saving, but unlike an online submit it keeps the local session.
            _submitted = true;
            foreach (var q in Questions) q.IsLocked = true;
            IsLeaveOpen = false;
            LockMachine($"Đã lưu bài làm ({answers.Count} câu) vào tệp {path}. Báo giám thị để nộp tệp này.");
        }
        catch (Exception ex) { LeaveError = "Không ghi được tệp bài làm: " + ex.Message; }
    }

    /// <summary>The machine is done with this exam (taken over, leave approved, suspended): no submit.</summary>
    private void LockMachine(string message)
    {
        StopExamGuards();
        IsConfirmOpen = IsLeaveOpen = IsTransferOpen = false;
        ResultText = message;
        // Locks the main view and hides both result buttons, so there is no way back or out from
        // here.
        MainIsLocked = true;
        ShowResultExit = ShowResultBack = false;
        ShowScreen(Screen.Result);
    }

    private void OnSuspended(string message)
    {
        // With an open, unsubmitted paper the machine is locked; otherwise only the status shows
        // the message.
        if (_paper != null && !_submitted) LockMachine(message);
        else HubStatus = message;
    }
}
