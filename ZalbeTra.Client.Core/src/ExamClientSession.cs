using System.Threading;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.Core;

// Phiên thi phía client: sửa offline (LocalAnswerStore) + đồng bộ lên server theo debounce,
// và tự resync toàn bộ đáp án mỗi khi hub reconnect.
//
// Thiết kế then chốt: Begin() chỉ xoá đáp án đã lưu khi lượt thi (attempt) đổi — khởi động lại
// client trong cùng lượt thi không làm mất đáp án offline. Chống trùng thì server lo bằng client_seq.
public sealed class ExamClientSession : IDisposable
{
    private readonly HubConnectionManager _hub;
    private readonly LocalAnswerStore _store;
    private readonly Debouncer _debouncer;

    private long _candidateId;
    private long _clientSeq;
    private int _retryScheduled;     // 0/1 qua Interlocked.Exchange
    private volatile bool _resyncPending;
    private volatile bool _disposed;

    public ExamClientSession(HubConnectionManager hub, LocalAnswerStore store, TimeSpan? debounce = null)
    {
        _hub = hub;
        _store = store;
        _debouncer = new Debouncer(debounce ?? TimeSpan.FromMilliseconds(1500));
        // Gỡ subscription trong Dispose.
        _hub.Reconnected += ResyncAllAsync;
    }

    // candidateId ĐƯỢC đổi giữa lượt thi — mọi thao tác sau Begin
    // mới nói về lượt thi mới.
    public void Begin(long candidateId, int attempt = 1, long seqFloor = 0)
    {
        // This is set first, so every later call in this class acts on the new candidate.
        _candidateId = candidateId;

        // Store local có thể còn đáp án của lượt thi CŨ → attempt khác = bài mới hoàn toàn
        // → xoá TRƯỚC khi Set attempt mới.
        // Attempt cùng (client khởi động lại) → KHÔNG xoá, giữ offline save.
        if (_store.GetAttempt(candidateId) != attempt)
            _store.ClearCandidate(candidateId);

        _store.SetAttempt(candidateId, attempt);

        var all = _store.GetAll(candidateId);
        // The sequence resumes from the highest stored value, and never below seqFloor. If the
        // stored maximum is 42, the next SetAnswer uses 43, so edits made after a restart still
        // rank above answers already sent; a floor that rises with time (the app passes the
        // server's clock in ticks) ranks them above what another machine sent before a transfer.
        _clientSeq = Math.Max(seqFloor, all.Count > 0 ? all.Max(a => a.ClientSeq) : 0);
    }

    // Khôi phục đáp án local của thí sinh hiện tại — UI render ngay, không chờ server.
    public IReadOnlyDictionary<int, string> LocalAnswers() =>
        _store.GetAll(_candidateId).ToDictionary(a => a.QuestionId, a => a.AnswersText);

    // Có đáp án local cho thí sinh hiện tại không.
    public bool HasLocalAnswers() =>
        _store.GetAll(_candidateId).Count > 0;

    // Xóa hết đáp án local của thí sinh hiện tại (sau submit thành công).
    public void ClearLocal() =>
        _store.ClearCandidate(_candidateId);

    // Lưu cục bộ + đồng bộ nền (trễ 1.5s gom nhiều lần chọn). Lỗi mạng không làm mất đáp án:
    // đáp án vẫn nằm trong store ở trạng thái chưa đồng bộ, chờ retry.
    public void SetAnswer(int questionId, string? text)
    {
        // The increment happens before Upsert, so each edit gets a unique, rising seq even when
        // calls overlap.
        var seq = Interlocked.Increment(ref _clientSeq);
        _store.Upsert(_candidateId, questionId, text, seq);
        // Each call restarts the window, so rapid clicks collapse into one batch.
        _debouncer.Schedule(FlushAsync);
    }

    public async Task FlushAsync()
    {
        // While a full resync is owed, a partial flush is replaced by a resend of everything.
        if (_resyncPending)
        {
            await ResyncAllAsync();
            return;
        }

        var pending = _store.GetUnsynced(_candidateId);
        if (pending.Count == 0) return;

        var answers = pending.Select(p => new AnswerDto(_candidateId, p.QuestionId, p.AnswersText, p.ClientSeq)).ToList();
        var ack = await _hub.SubmitAnswerBatchAsync(answers);
        // Null means the hub is not connected. The answers stay unsynced for the next flush or
        // reconnect.
        if (ack is null) return;

        // The server throttled this batch, so nothing is marked and the batch is retried later.
        if (ack.RetryAfterMs > 0)
        {
            ScheduleRetry(ack.RetryAfterMs);
            return;
        }

        // Rejected = lỗi cấp batch mà vẫn Accepted=true: KHÔNG mark synced.
        if (IsRejected(ack)) return;

        // Mark đúng seq đã gửi — không đụng đáp án vừa chọn trong lúc bay.
        foreach (var p in pending) _store.MarkSynced(_candidateId, p.QuestionId, p.ClientSeq);
    }

    // Gửi lại TOÀN BỘ đáp án local — server idempotent nhờ client_seq.
    public async Task ResyncAllAsync()
    {
        try
        {
            var all = _store.GetAll(_candidateId);
            if (all.Count == 0) return;

            var answers = all.Select(p => new AnswerDto(_candidateId, p.QuestionId, p.AnswersText, p.ClientSeq)).ToList();
            var ack = await _hub.SubmitAnswerBatchAsync(answers);
            if (ack is null) return; // hub chưa sẵn sàng — lần reconnect kế mới thử lại.

            if (ack.RetryAfterMs > 0)
            {
                // The flag is set before scheduling, so the retry picks resync over flush.
                _resyncPending = true;
                ScheduleRetry(ack.RetryAfterMs);
                return;
            }

            // Không còn retry kế hoạch nào.
            _resyncPending = false;

            if (IsRejected(ack))
            {
                // "no-session": phiên chưa thiết lập lại sau reconnect — dữ liệu chưa được nhận,
                // giữ _resyncPending để thử lại. Các reject khác: retry vô ích.
                _resyncPending = ack.Rejected == "no-session";
                return;
            }

            // This marks by the seq that was sent. An answer changed during the call carries a
            // newer seq and stays unsynced.
            foreach (var p in all) _store.MarkSynced(_candidateId, p.QuestionId, p.ClientSeq);
        }
        catch
        {
            // Giữ nguyên cờ: lần reconnect sau thử lại.
        }
    }

    // Rejected = item bị từ chối ở cấp batch: vẫn Accepted=true nên phải check ở mọi callsite.
    // Lý do từ chối gần nhất được giữ trong LastRejected.
    public string? LastRejected { get; private set; }
    private bool IsRejected(BatchAck ack)
    {
        LastRejected = ack.Rejected;
        return ack.Rejected != null;
    }

    // UI hiển thị badge "còn N đáp án chưa gửi".
    public int PendingCount => _store.GetUnsynced(_candidateId).Count;

    // Có đáp án local chưa đồng bộ (pending flush hoặc resync đang chờ chạy) — dùng cho cổng nộp bài
    // và cảnh báo thoát/đóng.
    public bool HasUnsentAnswers => _resyncPending || PendingCount > 0;

    // Đáp án local từng câu (câu, đáp án, seq).
    public IReadOnlyList<(int QuestionId, string? Answer, long ClientSeq)> Snapshot() =>
        _store.GetAll(_candidateId)
            .Select(a => (a.QuestionId, a.AnswersText, a.ClientSeq))
            .ToList();

    // Hẹn 1 retry độc lập sau RetryAfterMs (cộng jitter 0–100% chống thundering-herd).
    // No-op nếu đã có retry đang chờ.
    private void ScheduleRetry(int retryAfterMs)
    {
        // Only one retry waits at a time. Throttle replies that arrive meanwhile are dropped,
        // because the pending retry covers them.
        if (Interlocked.Exchange(ref _retryScheduled, 1) == 1) return;

        // For example, RetryAfterMs 2000 gives a wait between 2000 and 4000 ms.
        var delay = retryAfterMs + Random.Shared.Next(0, retryAfterMs + 1);
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);
            // The flag is cleared before the call, so a throttled reply to this attempt can
            // schedule the next one.
            Interlocked.Exchange(ref _retryScheduled, 0);  // round state
            if (_disposed) return;

            try
            {
                if (_resyncPending) await ResyncAllAsync();  // resync ưu tiên
                else await FlushAsync();
            }
            catch { }
        });
    }

    public void Dispose()
    {
        // This is set first, so a retry timer already running exits instead of sending.
        _disposed = true;
        _hub.Reconnected -= ResyncAllAsync;
        _debouncer.Dispose();
    }
}
