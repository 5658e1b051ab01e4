using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Trạng thái thuần trong bộ nhớ của server. Mọi cấu trúc thread-safe.
/// </summary>
public sealed class ServerState
{
    private readonly ConcurrentDictionary<string, ConnectedClient> _clients = new();

    // candidateId → (questionId → đáp án + seq). ConcurrentDictionary lồng nhau — không lock, không khóa thô.
    private readonly ConcurrentDictionary<long, ConcurrentDictionary<int, AnswerEntry>> _answers = new();
    /// <summary>
    /// Changed only through Interlocked; it counts question cells across all candidates.
    /// </summary>
    private int _answerKeyCount;                                  // tổng số khóa (chặn RAM phình)
    /// <summary>
    /// Increments on every UpsertAnswer call, applied or not.
    /// </summary>
    private long _serverSeq;                                       // duy nhất toàn cục, dùng cho CRDT
    private const int MaxMachines = 2000;

    /// <summary>connectionId → candidateId của phiên đã bind.</summary>
    private readonly ConcurrentDictionary<string, long> _sessions = new();

    /// <summary>candidateId → connectionId đang là phiên active.</summary>
    private readonly ConcurrentDictionary<long, string> _activeByCandidate = new();

    /// <summary>connectionId → studentId sau khi xác thực.</summary>
    private readonly ConcurrentDictionary<string, int> _authByConn = new();

    /// <summary>Thí sinh đã được bắt đầu nạp đáp án từ DB chưa.</summary>
    private readonly ConcurrentDictionary<long, byte> _hydrated = new();

    /// <summary>candidateId → định danh máy đang chiếm phiên active.</summary>
    private readonly ConcurrentDictionary<long, ActiveIdentity> _identity = new();

    private readonly ConcurrentDictionary<string, (long CandidateId, int SubjectId)> _uploadTokens = new();
    private readonly ConcurrentDictionary<long, string> _uploadTokenByCandidate = new();
    private readonly ConcurrentDictionary<string, int> _prefetchTokens = new();
    private readonly ConcurrentDictionary<int, string> _prefetchTokenByStudent = new();
    private readonly ConcurrentDictionary<long, int> _prefetchPercent = new();

    /// <summary>Định danh máy đang chiếm phiên active của một thí sinh.</summary>
    public readonly record struct ActiveIdentity(string ClientId, string MachineName)
    {
        /// <summary>Cùng máy: cùng mã client khi cả hai bên có, không thì cùng tên máy.</summary>
        public bool IsSameMachine(string clientId, string machineName) =>
            !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(clientId)
                ? string.Equals(ClientId, clientId, StringComparison.Ordinal)
                : string.Equals(MachineName, machineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Một ô đáp án kèm seq phía client.</summary>
    public readonly record struct AnswerEntry(string AnswersText, long ClientSeq);

    private ConcurrentDictionary<int, AnswerEntry> AnswersOf(long candidateId)
        => _answers.GetOrAdd(candidateId, _ => new ConcurrentDictionary<int, AnswerEntry>());

    public bool AllowMobile { get; set; }

    /// <summary>Chế độ kiểm thử tải.</summary>
    public bool InsecureTestMode { get; set; }

    /// <summary>Gắn kết nối với học sinh sau khi xác thực.</summary>
    public void BindAuth(string connectionId, int studentId) => _authByConn[connectionId] = studentId;

    /// <summary>Kết nối này đã xác thực chưa, và là của học sinh nào.</summary>
    public bool TryGetAuthStudent(string connectionId, out int studentId) => _authByConn.TryGetValue(connectionId, out studentId);

    public void UnbindAuth(string connectionId) => _authByConn.TryRemove(connectionId, out _);

    /// <summary>Số ô đáp án trong RAM. <c>Volatile.Read</c> — giá trị xấp xỉ là chấp nhận được.</summary>
    public int AnswerCount => Volatile.Read(ref _answerKeyCount);

    /// <summary>Thí sinh ĐÃ có đáp án trong RAM chưa.</summary>
    public bool HasAnswers(long candidateId) => _answers.TryGetValue(candidateId, out var m) && !m.IsEmpty;

    /// <summary>
    /// True only for the first caller per candidate, so loading answers from the database starts
    /// once.
    /// </summary>
    public bool TryBeginHydration(long candidateId) => _hydrated.TryAdd(candidateId, 0);

    public bool TryGetActiveIdentity(long candidateId, out ActiveIdentity identity)
        => _identity.TryGetValue(candidateId, out identity);

    /// <summary>
    /// Bind kết nối hiện tại làm phiên active của thí sinh. Nếu trước đó đã có một kết nối khác thì
    /// trả về <c>previousConnectionId</c> để caller đóng cưỡng chế, tránh hai thiết bị cùng thi 1 thí sinh.
    /// </summary>
    public string? BindSession(string connectionId, long candidateId, string clientId = "", string machineName = "")
    {
        _sessions[connectionId] = candidateId;
        string? previous = null;
        // The update callback may run more than once under contention, so previous is just
        // overwritten with the last observed old value. A reconnect on the same connectionId
        // returns null, so the caller never closes its own connection.
        _activeByCandidate.AddOrUpdate(candidateId, connectionId, (_, old) =>
        {
            if (old != connectionId)
            {
                previous = old;
            }
            return connectionId;
        });
        _identity[candidateId] = new ActiveIdentity(clientId, machineName);
        return previous;
    }

    /// <summary>Gỡ phiên khi client ngắt kết nối — chỉ giải binding nếu connection này đang là active của thí sinh.</summary>
    public void UnbindSession(string connectionId)
    {
        if (_sessions.TryRemove(connectionId, out var candidateId))
        {
            // Removes the active binding only if it still points at this connection. A newer
            // session for the same candidate from another machine survives this disconnect.
            if (_activeByCandidate.TryRemove(new KeyValuePair<long, string>(candidateId, connectionId)))
            {
                _identity.TryRemove(candidateId, out _);
            }
        }
    }

    /// <summary>Thí sinh không còn kết nối → bỏ ràng buộc máy: lần vào sau ở máy nào cũng không cần duyệt đổi máy.</summary>
    public void ReleaseMachineIfOffline(long candidateId)
    {
        if (!IsOnline(candidateId)) _identity.TryRemove(candidateId, out _);
    }

    /// <summary>Quên ràng buộc máy và yêu cầu đổi máy của các thí sinh (vd. khi xóa môn).</summary>
    public void ForgetMachines(IEnumerable<long> candidateIds)
    {
        foreach (var id in candidateIds)
        {
            _identity.TryRemove(id, out _);
            _switchRequests.TryRemove(id, out _);
        }
    }

    public bool TryGetSessionCandidate(string connectionId, out long candidateId)
        => _sessions.TryGetValue(connectionId, out candidateId);

    /// <summary>Gỡ khóa đăng nhập của thí sinh.
    /// Trả về connectionId đã bị gỡ (nếu có) để caller đóng cưỡng chế.</summary>
    public string? ForceUnbindActive(long candidateId)
    {
        // The active binding decides everything here. If no active binding exists, the identity
        // and session maps are left as they are and null is returned.
        if (!_activeByCandidate.TryRemove(candidateId, out var conn)) return null;
        _identity.TryRemove(candidateId, out _);
        _sessions.TryRemove(conn, out _);
        return conn;
    }

    public bool IsActiveSession(string connectionId, long candidateId)
        => _activeByCandidate.TryGetValue(candidateId, out var conn) && conn == connectionId;

    /// <summary>Mã tải lên cố định của thí sinh trong một buổi kiểm tra.</summary>
    public string BindUploadToken(long candidateId, int subjectId)
    {
        // Reuses the candidate's token only while the forward map still resolves it. Otherwise a
        // fresh token is minted and both maps are overwritten.
        if (_uploadTokenByCandidate.TryGetValue(candidateId, out var existing)
            && _uploadTokens.ContainsKey(existing))
        {
            return existing;
        }
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes give a 43-character URL-safe Base64 string: '+' becomes '-', '/' becomes
        // '_', and the '=' padding is dropped.
        var token = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _uploadTokens[token] = (candidateId, subjectId);
        _uploadTokenByCandidate[candidateId] = token;
        return token;
    }

    public bool TryResolveUploadToken(string token, out long candidateId, out int subjectId)
    {
        candidateId = 0;
        subjectId = 0;
        if (string.IsNullOrEmpty(token) || !_uploadTokens.TryGetValue(token, out var data))
        {
            return false;
        }
        candidateId = data.CandidateId;
        subjectId = data.SubjectId;
        return true;
    }

    public void RevokeUploadToken(long candidateId)
    {
        // The reverse map is removed first. The token then stops resolving, and the next
        // BindUploadToken mints a new one.
        if (_uploadTokenByCandidate.TryRemove(candidateId, out var token))
        {
            _uploadTokens.TryRemove(token, out _);
        }
    }

    /// <summary>Mã tải trước bài cố định của một học sinh.</summary>
    public string BindPrefetchToken(int studentId)
    {
        // Same reuse rule as upload tokens, keyed by studentId instead of candidateId.
        if (_prefetchTokenByStudent.TryGetValue(studentId, out var existing)
            && _prefetchTokens.ContainsKey(existing))
        {
            return existing;
        }
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        var token = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _prefetchTokens[token] = studentId;
        _prefetchTokenByStudent[studentId] = token;
        return token;
    }

    public bool TryResolvePrefetchToken(string token, out int studentId)
    {
        studentId = 0;
        return !string.IsNullOrEmpty(token) && _prefetchTokens.TryGetValue(token, out studentId);
    }

    /// <summary>Tiến độ tải trước bài của thí sinh (0–100).</summary>
    public void SetPrefetchPercent(long candidateId, int percent)
        => _prefetchPercent[candidateId] = Math.Clamp(percent, 0, 100);

    /// <summary>Số máy tải xong gói bài (100%) trong số <paramref name="candidateIds"/>.</summary>
    public int CountPrefetchReady(IEnumerable<long> candidateIds)
        => candidateIds.Count(id => _prefetchPercent.TryGetValue(id, out var p) && p >= 100);

    public void ResetPrefetchPercent(IEnumerable<long> candidateIds)
    {
        foreach (var id in candidateIds) _prefetchPercent.TryRemove(id, out _);
    }

    /// <summary>Thí sinh có đang có phiên active trên bất kỳ máy nào không.</summary>
    public bool IsOnline(long candidateId) => _activeByCandidate.ContainsKey(candidateId);

    /// <summary>Lệnh dồn khi thí sinh đã thu hồi/ngoại tuyến. Push trực tiếp là tối ưu, không là nguồn sự thật.</summary>
    private readonly ConcurrentDictionary<long, List<PendingCommand>> _pending = new();

    /// <summary>Thu hồi dồn: candidateId cần rời phiên ngay khi quay lại.</summary>
    private readonly ConcurrentDictionary<long, byte> _exitRequests = new();

    /// <summary>Đổi máy dồn: candidateId cần bind phiên mới khi quay lại.</summary>
    private readonly ConcurrentDictionary<long, SwitchReq> _switchRequests = new();

    /// <summary>Đổi máy bị từ chối: clientId máy đích cần được báo khi quay lại.</summary>
    private readonly ConcurrentDictionary<long, string> _switchDenied = new();

    /// <summary>Số attempt hiện tại của thí sinh — mặc định 1, tăng mỗi lần thu hồi giữa chừng.</summary>
    private readonly ConcurrentDictionary<long, int> _attempt = new();

    public readonly record struct SwitchReq(string ToClientId, string ToMachine, string FromMachine);
    public readonly record struct PendingCommand(string Method, string Payload);

    /// <summary>Đưa vào hàng đợi: thiết bị offline sẽ nhận khi kết nối lại.</summary>
    public void EnqueueCommand(long candidateId, string method, string payload)
        => _pending.AddOrUpdate(candidateId,
            _ => new List<PendingCommand> { new(method, payload) },
            (_, list) => { lock (list) { list.Add(new PendingCommand(method, payload)); } return list; });

    /// <summary>Lấy và xóa hàng đợi của 1 thiết bị.</summary>
    public IReadOnlyList<PendingCommand> TakePending(long candidateId)
        => _pending.TryRemove(candidateId, out var list) ? list : Array.Empty<PendingCommand>();

    public void AddExitRequest(long candidateId) => _exitRequests[candidateId] = 0;
    public void RemoveExitRequest(long candidateId) => _exitRequests.TryRemove(candidateId, out _);
    public bool HasExitRequest(long candidateId) => _exitRequests.ContainsKey(candidateId);
    public IReadOnlyCollection<long> ExitRequestIds => _exitRequests.Keys.ToArray();

    public void AddOrUpdateSwitchRequest(long candidateId, string toClientId, string toMachine, string fromMachine)
        => _switchRequests[candidateId] = new SwitchReq(toClientId, toMachine, fromMachine);

    public void RemoveSwitchRequest(long candidateId) => _switchRequests.TryRemove(candidateId, out _);
    public bool TryGetSwitchRequest(long candidateId, out SwitchReq req) => _switchRequests.TryGetValue(candidateId, out req);
    public IReadOnlyCollection<long> SwitchRequestIds => _switchRequests.Keys.ToArray();

    /// <summary>
    /// Recording a denial also cancels any pending switch request for that candidate.
    /// </summary>
    public void MarkSwitchDenied(long candidateId, string toClientId) { _switchRequests.TryRemove(candidateId, out _); _switchDenied[candidateId] = toClientId; }
    /// <summary>
    /// The denial is consumed only when the reconnecting clientId matches the stored target. The
    /// KeyValuePair removal avoids deleting a denial that was replaced in between.
    /// </summary>
    public bool TakeSwitchDenied(long candidateId, string clientId)
        => _switchDenied.TryGetValue(candidateId, out var cid) && cid == clientId && _switchDenied.TryRemove(new KeyValuePair<long, string>(candidateId, cid));

    /// <summary>Tập thí sinh đang có phiên bind.</summary>
    public HashSet<long> GetOnlineCandidates() => _sessions.Values.ToHashSet();

    /// <summary>Số câu đã trả lời — đếm theo số ô đáp án có giá trị. Dùng cho bảng theo dõi.</summary>
    public int AnsweredCount(long candidateId)
    {
        if (!_answers.TryGetValue(candidateId, out var map)) return 0;
        int n = 0;
        // Cells whose text is null or empty are not counted as answered.
        foreach (var p in map) if (!string.IsNullOrEmpty(p.Value.AnswersText)) n++;
        return n;
    }

    /// <summary>Đáp án hiện tại của thí sinh (questionId → answersText).
    /// Copy ra snapshot riêng để caller đa luồng không chạm tới ConcurrentDictionary.</summary>
    public IReadOnlyDictionary<int, string> GetAnswers(long candidateId)
    {
        var result = new Dictionary<int, string>();
        if (_answers.TryGetValue(candidateId, out var map))
        {
            foreach (var p in map) result[p.Key] = p.Value.AnswersText;
        }
        return result;
    }

    /// <summary>
    /// Áp đáp án CRDT theo ClientSeq. Trả về (serverSeq mới, có apply hay không).
    /// Seq lớn hơn thì ghi; seq bằng nhau thì ghi khi giá trị khác.
    /// </summary>
    public (long ServerSeq, bool Applied) UpsertAnswer(long candidateId, int questionId, string answersText, long clientSeq)
    {
        // Merge loop: a write lands only if its clientSeq is higher, or if the seq is equal and
        // the text differs. A failed TryAdd or TryUpdate means another thread changed the cell
        // first, so the loop re-reads it and decides again instead of overwriting.
        var map = AnswersOf(candidateId);
        while (true)
        {
            if (map.TryGetValue(questionId, out var existing))
            {
                bool newer = clientSeq > existing.ClientSeq
                             || (clientSeq == existing.ClientSeq && existing.AnswersText != answersText);
                // A rejected write still draws a fresh server seq, so every call returns a
                // distinct, increasing ServerSeq whether or not it applied.
                if (!newer) return (Interlocked.Increment(ref _serverSeq), false);
                // TryUpdate compares against the exact entry read above. If a concurrent writer
                // replaced it, this returns false and the merge reruns against the new value.
                if (!map.TryUpdate(questionId, new AnswerEntry(answersText, clientSeq), existing)) continue;
            }
            else
            {
                if (!map.TryAdd(questionId, new AnswerEntry(answersText, clientSeq))) continue;
                // Counted only when a new question key is added. Replacing an existing key keeps
                // the total unchanged, so AnswerCount tracks the number of cells, not the number
                // of writes.
                Interlocked.Increment(ref _answerKeyCount);
            }
            return (Interlocked.Increment(ref _serverSeq), true);
        }
    }

    /// <summary>Nạp lại đáp án khi khởi động lại server — ghi đè giá trị đang có.</summary>
    public void RestoreAnswer(long candidateId, int questionId, string answersText, long clientSeq)
    {
        var map = AnswersOf(candidateId);
        // TryAdd first so the key counter rises only for new cells. On restore an existing cell is
        // overwritten regardless of its seq, unlike UpsertAnswer.
        if (map.TryAdd(questionId, new AnswerEntry(answersText, clientSeq)))
            Interlocked.Increment(ref _answerKeyCount);
        else
            map[questionId] = new AnswerEntry(answersText, clientSeq);
    }

    public int CurrentAttempt(long candidateId)
        => _attempt.TryGetValue(candidateId, out var a) ? a : 1;

    /// <summary>Tăng attempt — gọi khi thu hồi giữa chừng. Trả về attempt MỚI.</summary>
    public int BumpAttempt(long candidateId)
        => _attempt.AddOrUpdate(candidateId, 2, (_, v) => v + 1);

    /// <summary>Khôi phục attempt sau restart, tránh rớt về attempt 1.</summary>
    public void SeedAttempt(long candidateId, int attempt) => _attempt[candidateId] = attempt;

    /// <summary>Khóa chốt bài — đảm bảo finalize CHỈ chạy đúng một lần dù có nhiều đường
    /// kích hoạt đồng thời.</summary>
    private readonly object _finalizeGate = new();
    public object FinalizeGate => _finalizeGate;

    /// <summary>Chạy một khối chốt bài dưới khóa <see cref="FinalizeGate"/>. <paramref name="current"/>
    /// phải trả về record MỚI NHẤT (đọc TRONG khóa). <paramref name="apply"/> nhận chính record đó.
    /// Trả về <c>true</c> nếu vừa chốt xong, <c>false</c> nếu bỏ qua (không có record / đã "Finished" / "Suspension").</summary>
    public bool TryFinalize(Func<CandidateRecord> current, Action<CandidateRecord> apply)
    {
        // A single gate for all candidates. current() is read inside the lock, so two concurrent
        // triggers cannot both see a non-final status and both call apply.
        lock (_finalizeGate)
        {
            var r = current();
            // A null record, or a status of "Finished" or "Suspension", means there is nothing to
            // finalize, and apply is never called.
            if (r is null || r.Status is "Finished" or "Suspension") return false;
            apply(r);
            return true;
        }
    }

    /// <summary>Bắn ra SAU khi thu hồi/chốt bài xong — giao diện lắng nghe để làm mới ngay.</summary>
    public event Action<long>? CandidateFinalized;

    public void NotifyFinalized(long candidateId)
    {
        var h = CandidateFinalized;
        if (h is null) return;
        // Each subscriber runs in its own try block, so one failing handler is logged and the rest
        // still receive the notification.
        foreach (Action<long> sub in h.GetInvocationList().Cast<Action<long>>())
        {
            try { sub(candidateId); }
            catch (Exception ex) { Log($"Lỗi xử lý sau khi chốt bài (thí sinh {candidateId}): {ex.Message}"); }
        }
    }

    /// <summary>Xóa RAM đáp án của một thí sinh. Trả về số ô đã xóa.</summary>
    public int ClearAnswersFor(long candidateId)
    {
        if (!_answers.TryRemove(candidateId, out var map)) return 0;
        int n = map.Count;
        // Subtracts the cell count at the moment of removal. A concurrent UpsertAnswer into the
        // removed map is not counted back out.
        Interlocked.Add(ref _answerKeyCount, -n);
        return n;
    }

    /// <summary>Bắn ra khi danh sách máy client thay đổi — giao diện lắng nghe.</summary>
    public event Action? ClientsChanged;

    /// <summary>Bắn ra mỗi dòng nhật ký (tự thêm dấu giờ) — giao diện lắng nghe.</summary>
    public event Action<string>? Logged;

    /// <summary>Máy sinh viên theo tên — kể cả máy đã ngắt kết nối (hiện "Offline").</summary>
    private readonly ConcurrentDictionary<string, MachineEntry> _machines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty ConnectionId marks the machine as offline. The entry is kept, so the machine stays
    /// listed after it disconnects.
    /// </summary>
    public sealed record MachineEntry(
        ZalbeTra.Shared.MachineReportDto Report, string ConnectionId, DateTime SeenUtc)
    {
        public bool Online => ConnectionId.Length > 0;
    }

    public IReadOnlyCollection<MachineEntry> Machines => _machines.Values.ToArray();

    /// <summary>Gắn 1 kết nối với tên máy đã trình báo.</summary>
    public void SetMachineReport(string connectionId, MachineReportDto report)
    {
        var name = Bounded(report.MachineName, 64).Trim();
        // Names are trimmed after being cut to 64 characters. Empty names are ignored. Once the
        // MaxMachines limit of 2000 is reached, only names already present can be updated.
        if (name.Length == 0 || (_machines.Count >= MaxMachines && !_machines.ContainsKey(name))) return;
        // Every reported field is bounded before it is stored. Disk and memory values are floored
        // at 0, and at most 12 app names of 32 characters each are kept.
        var safe = new MachineReportDto(
            name,
            Bounded(report.Os, 120),
            Bounded(report.AppVersion, 32),
            Math.Max(0d, report.FreeDiskGb),
            Math.Max(0d, report.MemoryGb),
            (report.Apps ?? Array.Empty<string>()).Take(12).Select(a => Bounded(a, 32)).ToArray());
        _machines[name] = new MachineEntry(safe, connectionId, DateTime.UtcNow);
    }

    /// <summary>Cắt chuỗi về tối đa <paramref name="max"/> ký tự; null thành chuỗi rỗng.</summary>
    internal static string Bounded(string? s, int max) => s is null || s.Length <= max ? s ?? "" : s[..max];

    /// <summary>Kết nối rớt → các máy gắn với nó chuyển sang trạng thái offline (vẫn hiện).</summary>
    public void MarkMachineOffline(string connectionId)
    {
        foreach (var kv in _machines)
        {
            // Replaces each matching entry with a copy whose ConnectionId is cleared. A concurrent
            // SetMachineReport for the same name may be overwritten by that copy.
            if (kv.Value.ConnectionId == connectionId)
                _machines[kv.Key] = kv.Value with { ConnectionId = "" };
        }
    }

    public IReadOnlyCollection<ConnectedClient> Clients => _clients.Values.ToArray();
    public int ClientCount => _clients.Count;

    public void AddOrUpdate(ConnectedClient client)
    {
        _clients[client.ConnectionId] = client;
        ClientsChanged?.Invoke();
    }

    public void Remove(string connectionId)
    {
        if (_clients.TryRemove(connectionId, out var client))
        {
            // Only the first eight characters of the connection id are logged. Shorter ids are
            // logged whole.
            Log($"Client ngắt kết nối: {client.Name} ({connectionId[..Math.Min(8, connectionId.Length)]})");
            ClientsChanged?.Invoke();
        }
    }

    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        Logged?.Invoke(line);
    }
}
