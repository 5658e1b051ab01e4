using System.IO;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Exam;
using System.Threading;

namespace ZalbeTra.Client.Core;

// Quản lý kết nối SignalR client tới server ZalbeTra.
//
// Thiết kế: tự reconnect vô hạn (kết nối bền vững tại phòng thi),
// phát Status để UI hiển thị, và chuyển tiếp MỌI RECEIVER (ForceCollect, TimeAdjusted,
// Suspended, SessionTakenOver, ServerLog...) thành event cho UI.
public sealed class HubConnectionManager : IAsyncDisposable
{
    /// <summary>
    /// This stays null until a StartAsync succeeds. Every public call checks it together with State
    /// before using it.
    /// </summary>
    private HubConnection? _connection;

    // Client gửi kèm ClientId trên các lệnh vào phiên thi — server so để chống
    // mạo danh. Lấy một lần khi khởi tạo (ClientIdentity.Get: HKLM, fallback GUID file).
    public string ClientId { get; set; } = ClientIdentity.Get();

    // Giới hạn thời gian chờ phản hồi command. Tất cả RPC method (SubmitAnswer, JoinExam,
    // SubmitExam, SyncTime...) đều qua CallAsync với timeout 15s để tránh
    // ứng dụng treo vô thời hạn khi server đóng băng giữa chừng.
    public TimeSpan InvokeTimeout { get; set; } = TimeSpan.FromSeconds(15);

    // Trạng thái kết nối: UI đăng ký để hiển thị (log panel/menu).
    public event Action<string>? Status;

    // Sau mỗi lần reconnect: client thi subscribe event này để gửi lại toàn bộ đáp án.
    public event Func<Task>? Reconnected;

    // ─── Payload receivers ───

    // Giờ thi vừa đổi trên server (admin gia hạn / áp ca) → UI cập nhật đồng hồ đếm ngược ngay,
    // không phải đợi đến lần kéo nội dung kế.
    public event Action<ZalbeTra.Shared.Time.SubjectTimeInfo>? TimeAdjusted;
    public event Action<string>? ForceCollect;          // Server yêu cầu thu bài ngay
    public event Action<string>? SessionTakenOver;       // SBD bị client khác chiếm — phải dừng thi
    public event Action<string>? Message;                // Thông báo hệ thống (phòng/server)
    public event Action<string>? Suspended;              // Kỳ thi bị tạm hoãn
    public event Action<int, string>? SubjectStateChanged; // Trạng thái môn đổi
    public event Action<string>? ExitApproved;           // Yêu cầu rời phòng được duyệt
    public event Action<ZalbeTra.Shared.Exam.QuestionDto>? QuestionUpdated; // Câu hỏi vừa được cập nhật
    public event Action<int>? MySubjectsChanged;         // Lịch cá nhân đổi giữa ca
    // Bộ tài nguyên môn thi đổi: sid môn + manifest version — client prefetch ngay.
    public event Action<int, string>? AssetManifestChanged;

    /// <summary>
    /// This is false while reconnecting. Server calls then return null or do nothing instead of
    /// throwing.
    /// </summary>
    public bool IsConnected => _connection is { State: HubConnectionState.Connected };

    // Kết nối tới hub của server — tự reconnect vô hạn; sau mỗi lần reconnect gọi các
    // handler Reconnected để đồng bộ lại đáp án.
    public async Task ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        // Only the old HubConnection and its handlers are dropped. Events on this class keep their
        // subscribers when the IP is entered again.
        await DisposeConnectionAsync();           // Đảm bảo không rò rỉ kết nối cũ khi nhập lại IP

        var url = NetworkDefaults.HubUrl(host, port);
        var conn = new HubConnectionBuilder()
            .WithUrl(url)
            .WithAutomaticReconnect(new InfiniteRetryPolicy()) // Thi dài 150'/ca dài ngày
            .Build();

        // SignalR raises these callbacks off the UI thread, so Status subscribers must marshal to
        // the UI themselves.
        conn.Reconnecting += _ =>
        {
            Status?.Invoke("Mất kết nối — đang thử kết nối lại…");
            return Task.CompletedTask;
        };
        // Each handler is invoked separately so every returned Task is awaited. Invoking the
        // multicast delegate directly would only await the last one. Handlers run in subscription
        // order, and a throw skips the ones after it.
        conn.Reconnected += async connectionId =>
        {
            Status?.Invoke("Đã kết nối lại.");
            // Báo lại máy+IP (LAN/VPN có thể đổi IP giữa ca) — fire-forget.
            _ = ReportMachineAsync(conn);

            // Gọi lần lượt các handler Reconnected (client thi gửi lại đáp án).
            if (Reconnected != null)
                foreach (var h in Reconnected.GetInvocationList() ?? Array.Empty<Delegate>())
                    await ((Func<Task>)h)();
        };
        conn.Closed += _ =>
        {
            Status?.Invoke("Kết nối đã đóng.");
            return Task.CompletedTask;
        };

        // Payload receivers.
        conn.On<string>("ServerLog", msg => Status?.Invoke("[server] " + msg));
        // Receiver names and argument types must match what the server sends. If a name differs,
        // no handler runs for that message.
        conn.On<ZalbeTra.Shared.Time.SubjectTimeInfo>("TimeAdjusted", t => TimeAdjusted?.Invoke(t));
        conn.On<string>("ForceCollect", r => ForceCollect?.Invoke(r));
        conn.On<string>("SessionTakenOver", m => SessionTakenOver?.Invoke(m));
        conn.On<string>("Message", m => Message?.Invoke(m));
        conn.On<string>("Suspended", m => Suspended?.Invoke(m));
        conn.On<int, string>("SubjectStateChanged", (sid, st) => SubjectStateChanged?.Invoke(sid, st));
        conn.On<string>("ExitApproved", m => ExitApproved?.Invoke(m));
        conn.On<QuestionDto>("QuestionUpdated", dto => QuestionUpdated?.Invoke(dto));
        conn.On<int>("MySubjectsChanged", sid => MySubjectsChanged?.Invoke(sid));
        conn.On<int, string>("AssetManifestChanged", (sid, ver) => AssetManifestChanged?.Invoke(sid, ver));

        Status?.Invoke($"Đang kết nối tới {url}…");
        try
        {
            // On failure the new connection is disposed and the error is rethrown. The old
            // connection is already gone, so _connection stays null and IsConnected is false.
            await conn.StartAsync(ct);
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
        _connection = conn; // Chỉ nhận kết nối khi StartAsync thành công
        Status?.Invoke("Đã kết nối tới server.");

        // Báo máy+IP ngay khi kết nối lần đầu — lỗi thì vẫn dùng kết nối này.
        _ = ReportMachineAsync(conn);
    }

    /// <summary>
    /// Only the listed exception types are swallowed, so a failed report does not end the
    /// connection.
    /// </summary>
    private static async Task ReportMachineAsync(HubConnection conn)
    {
        try
        {
            await conn.InvokeCoreAsync(
                "ReportMachine",
                new object?[] { MachineProbe.Collect() });
        }
        catch (Exception ex) when (ex is HubException
                                   or InvalidOperationException
                                   or OperationCanceledException
                                   or IOException) { }
    }

    // Mọi lệnh gọi tới server đều giới hạn timeout InvokeTimeout.
    private async Task<T> CallAsync<T>(string method, CancellationToken ct, params object?[] args)
    {
        // The call ends at whichever comes first, the caller's token or InvokeTimeout. Either way
        // the caller sees OperationCanceledException. Callers must check _connection for null
        // before calling.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(InvokeTimeout);
        return await _connection!.InvokeCoreAsync<T>(method, args, cts.Token);
    }

    private async Task CallAsync(string method, CancellationToken ct, params object?[] args)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(InvokeTimeout);
        await _connection!.InvokeCoreAsync(method, args, cts.Token);
    }

    // ─── Methods gọi lên server ───

    // Ping echo: client → server → echo. Dùng để kiểm tra hub hoạt động.
    public async Task<PingResult?> PingAsync(string clientName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            Status?.Invoke("Chưa kết nối — không thể Ping.");
            return null;
        }
        var result = await CallAsync<PingResult>(
            "Ping",
            ct,
            clientName);
        // ServerUtcTicks is read as UTC ticks and shown in local time.
        var serverTime = new DateTime(result.ServerUtcTicks, DateTimeKind.Utc).ToLocalTime();
        Status?.Invoke($"Server trả: \"{result.Reply}\" (giờ server: {serverTime:HH:mm:ss})");
        return result;
    }

    // Lưu 1 đáp án.
    public async Task<AnswerAck?> SubmitAnswerAsync(AnswerDto dto, CancellationToken ct = default)
    {
        // Null means the call was never sent; it is not a server reply.
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<AnswerAck>(
            "SubmitAnswer",
            ct,
            dto);
    }

    // Vào phiên thi theo SBD, gửi kèm tên máy và ClientId.
    public async Task<JoinExamResult?> JoinExamAsync(string sbd, string? machineName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<JoinExamResult>(
            "JoinExam",
            ct,
            sbd, machineName, ClientId);
    }

    // ─── LOGIN: thí sinh tự đăng nhập ───

    // Bước 1 — tra cứu thí sinh theo mã (form login).
    public async Task<StudentLookupResult?> LookupStudentAsync(string code, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<StudentLookupResult>(
            "LookupStudent",
            ct,
            code);
    }

    // Bước 2 — xác nhận bằng mật khẩu.
    public async Task<LoginResult?> LoginAsync(string code, string password, string? machineName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<LoginResult>(
            "Login",
            ct,
            code, password, machineName);
    }

    // ─── PREFETCH ───

    // Lấy ticket tải trước từ server.
    public async Task<string?> GetPrefetchTicketAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<string>(
            "GetPrefetchTicket",
            ct);
    }

    // Báo tiến độ tải trước (phần trăm) của một môn — lỗi bị nuốt, không chặn luồng thi.
    public async Task ReportPrefetchAsync(int subjectId, int percent, CancellationToken ct = default)
    {
        // Every error is swallowed here, including a timeout, so a failed report never interrupts
        // the exam.
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        try
        {
            await CallAsync("ReportPrefetch", ct, subjectId, percent);
        }
        catch { }
    }

    // ─── CHUYỂN MÔN ───

    // Danh sách môn của thí sinh trong ca hiện tại — hiển thị tab chuyển môn.
    public async Task<MySubjectsResult?> GetMySubjectsAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<MySubjectsResult>(
            "GetMySubjects",
            ct);
    }

    // Vào / chuyển sang môn khác, gửi kèm tên máy, ClientId và cờ rebind.
    public async Task<JoinExamResult?> JoinSubjectAsync(int subjectId, string? machineName, bool isRebind = false, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<JoinExamResult>(
            "JoinSubject",
            ct,
            subjectId, machineName, ClientId, isRebind);
    }

    // Hủy chuyển môn.
    public async Task CancelSwitchAsync(int subjectId, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        // Errors are not caught, so a timeout or hub error reaches the caller.
        await CallAsync("CancelSwitch", ct, subjectId);
    }

    // Chi tiết điểm+đáp án (ResultDetailResult) của môn này.
    public async Task<ResultDetailResult?> GetMyResultAsync(int subjectId, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<ResultDetailResult>(
            "GetMyResult",
            ct,
            subjectId);
    }

    // Gửi batch đáp án. Client gom lần chọn do debounce 1.5s → ít gọi hub hơn.
    //
    // Result: BatchAck. Rejected = lỗi cấp batch mà vẫn
    // Accepted=true — phía client PHẢI check Rejected.
    public async Task<BatchAck?> SubmitAnswerBatchAsync(IReadOnlyList<AnswerDto> answers, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        // ExamClientSession treats a null result as "not sent" and leaves the answers unsynced.
        return await CallAsync<BatchAck>(
            "SubmitAnswerBatch",
            ct,
            answers);
    }

    // Nộp bài. Result: SubmitExamResult — callers phải check kết quả.
    public async Task<SubmitExamResult?> SubmitExamAsync(CancellationToken ct = default)
    {
        // Null means the exam was not submitted because the hub was not connected.
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<SubmitExamResult>(
            "SubmitExam",
            ct);
    }

    // ─── Xin rời phòng ───

    // Xin phép rời phòng trước khi hết giờ thi; kết quả duyệt về qua event ExitApproved.
    public async Task RequestExitAsync(CancellationToken ct = default)
    {
        // This returns silently when disconnected, so the caller cannot tell the request was never
        // sent.
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;
        await CallAsync("RequestExit", ct);
    }

    // Hủy xin rời trước khi được duyệt (đổi ý).
    public async Task CancelExitAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return;
        await CallAsync("CancelExit", ct);
    }

    // Đồng bộ giờ: gửi ticks UTC của client lúc gửi, server trả về kết quả để tính độ lệch.
    public async Task<TimeSyncResult?> SyncTimeAsync(long clientSendTicks, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<TimeSyncResult>(
            "SyncTime",
            ct,
            clientSendTicks);
    }

    private async Task DisposeConnectionAsync()
    {
        if (_connection is not null)
        {
            // Once disposed, this connection raises no more events and makes no further reconnect
            // attempts.
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    public async ValueTask DisposeAsync() => await DisposeConnectionAsync();
}
