namespace ZalbeTra.Client.Core;

// Điểm duy nhất giữ địa chỉ server đang kết nối cho kênh telemetry của client.
// Ticket là khoá chia sẻ riêng cho kênh này — KHÔNG phải token xác thực thi.
public static class ClientTelemetryGate
{
    static volatile string? _baseUrl;

    public static volatile string? Ticket;

    public static void SetConnected(string baseUrl) => _baseUrl = baseUrl;
    public static void SetDisconnected() => _baseUrl = null;

    /// <summary>
    /// This is null while disconnected. The trailing slash is trimmed, so a base ending in "/" does
    /// not produce "//telemetry".
    /// </summary>
    public static string? Endpoint =>
        string.IsNullOrEmpty(_baseUrl) ? null : _baseUrl.TrimEnd('/') + "/telemetry/client";
}
