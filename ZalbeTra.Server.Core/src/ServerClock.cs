namespace ZalbeTra.Server.Core;

/// <summary>Nguồn giờ UTC của máy chủ (hub nhận qua DI).</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>Một kết nối SignalR đang mở (đã Ping).</summary>
public sealed record ConnectedClient(string ConnectionId, string Name, DateTime ConnectedUtc);
