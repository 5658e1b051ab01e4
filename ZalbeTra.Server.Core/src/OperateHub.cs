using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Operate;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Kênh điều hành: admin trung tâm giám sát cả ca thi.
///
/// Hub riêng, KHÔNG gộp vào /hub/exam — danh tính và chính sách khác hẳn máy thi.
///
/// Danh tính gắn theo connection id chứ không gửi lại mỗi lời gọi, và mọi hành động
/// phải truy ra được NGƯỜI LÀM.
/// </summary>
public sealed class OperateHub(ExamServer server) : Hub
{
    public const string Path = "/hub/operate";

    /// <summary>Tên phương thức client nhận khi phiên bị đăng xuất.</summary>
    public const string SignedOutMethod = "SignedOut";

    /// <summary>
    /// One shared result, returned by every action call made without a sign-in.
    /// </summary>
    private static readonly OperateResult NotSignedIn = new(false, "Phiên điều hành đã hết. Hãy đăng nhập lại.");

    /// <summary>
    /// Looked up on every call from the connection id. Null means this connection has not signed in
    /// or has signed out.
    /// </summary>
    private OperatorIdentity? Me => server.OperatorOf(Context.ConnectionId);

    /// <summary>Đăng nhập phiên điều hành, gắn danh tính vào connection này.</summary>
    public Task<OperateSignInResult> SignIn(string code, string name)
    {
        // The remote address can be null when no HTTP context is available. It is passed through
        // as is.
        var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString();
        return Task.FromResult(server.OperateSignIn(Context.ConnectionId, ip, code, name));
    }

    /// <summary>Thoát phiên điều hành của connection này.</summary>
    public Task SignOut()
    {
        server.OperateSignOut(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<OperateSubjectDto>?> GetSubjects()
    {
        var me = Me;
        // Read calls return null when not signed in, rather than an error result.
        return Task.FromResult(me is null ? null : server.OperateSubjects(me));
    }

    public Task<OperateSubjectState?> GetSubject(int subjectId)
    {
        var me = Me;
        return Task.FromResult(me is null ? null : server.OperateSubject(me, subjectId));
    }

    public Task<OperateReportResult> GetReport(string kind, int subjectId, IReadOnlyList<long> ids)
    {
        var me = Me;
        // Reports answer with a failed result carrying the sign-in message and an empty third
        // value.
        return Task.FromResult(me is null
            ? new OperateReportResult(false, NotSignedIn.Message, "")
            : server.OperateReport(me, kind, subjectId, ids));
    }

    public Task<OperateResult> StartSubject(int subjectId)
    {
        var me = Me;
        return Task.FromResult(me is null ? NotSignedIn : server.OperateStartSubject(me, subjectId));
    }

    /// <summary>
    /// Dừng môn thi — chạy bất đồng bộ, trả kết quả khi xong.
    /// </summary>
    public Task<OperateResult> StopSubject(int subjectId) =>
        Me is { } me ? server.OperateStopSubjectAsync(me, subjectId) : Task.FromResult(NotSignedIn);

    /// <summary>
    /// Each action passes the caller's identity so the server can record who performed it.
    /// </summary>
    public Task<OperateResult> AddTime(IReadOnlyList<long> ids, int minutes) =>
        Me is { } me ? server.OperateAddTimeAsync(me, ids, minutes) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> Message(IReadOnlyList<long> ids, string text) =>
        Me is { } me ? server.OperateMessageAsync(me, ids, text) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> ForceCollect(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateForceCollectAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> AllowReLogin(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateAllowReLoginAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> Penalty(IReadOnlyList<long> ids, int percent) =>
        Me is { } me ? server.OperatePenaltyAsync(me, ids, percent) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> StopNoPenalty(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateStopNoPenaltyAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> Suspend(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateSuspendAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> ApproveExit(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateApproveExitAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> ApproveSwitch(IReadOnlyList<long> ids) =>
        Me is { } me ? server.OperateApproveSwitchAsync(me, ids) : Task.FromResult(NotSignedIn);

    public Task<OperateResult> RejectSwitch(long id) =>
        Me is { } me ? server.OperateRejectSwitchAsync(me, id) : Task.FromResult(NotSignedIn);

    public override Task OnDisconnectedAsync(System.Exception? exception)
    {
        // Dropping the identity on disconnect means any new connection must sign in again.
        server.OperateSignOut(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
