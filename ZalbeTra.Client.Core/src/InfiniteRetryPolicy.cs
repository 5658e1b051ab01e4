using Microsoft.AspNetCore.SignalR.Client;

namespace ZalbeTra.Client.Core;

// Reconnect vô hạn: 0 → 2 → 5 → 10 s, sau đó cứ 10 s thử lại; không bao giờ trả null (bỏ cuộc).
public sealed class InfiniteRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] Steps = { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) };

    public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
        Steps[Math.Min(retryContext.PreviousRetryCount, Steps.Length - 1)];
}
