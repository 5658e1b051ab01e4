using System.Net.Http;
using System.Net.Sockets;

namespace ZalbeTra.Client.Core;

/// <summary>Chuẩn hoá/kiểm tra "IP:port" máy chấm nhập tay.</summary>
public static class ServerAddress
{
    /// <summary>
    /// Chuẩn "host" (tên miền/IP) hoặc "host:port" (port mặc định 5000), chấp nhận nguyên một URL
    /// (http:/https://, path).
    /// </summary>
    public static bool TryParse(string? input, out string host, out int port)
    {
        host = "";
        port = NetworkDefaults.Port;
        var s = new string((input ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        foreach (var scheme in new[] { "http://", "https://" })
            if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) s = s[scheme.Length..];
        var slash = s.IndexOf('/');
        if (slash >= 0) s = s[..slash]; // bỏ "/path"
        // LastIndexOf means a bare IPv6 address is cut at its last colon, so such input is read as
        // host plus port.
        var colon = s.LastIndexOf(':');
        if (colon >= 0)
        {
            // The out port is overwritten even on failure, so callers must read it only when the
            // result is true.
            if (!int.TryParse(s[(colon + 1)..], out port) || port is < 1 or > 65535) return false;
            s = s[..colon];
        }
        if (s.Length == 0 || Uri.CheckHostName(s) == UriHostNameType.Unknown) return false;
        host = s;
        return true;
    }

    /// <summary>
    /// This is the inverse of TryParse: the default port 5000 is omitted, so Format then TryParse
    /// round-trips.
    /// </summary>
    public static string Format(string host, int port) => port == NetworkDefaults.Port ? host : $"{host}:{port}";

    /// <summary>Phân loại nguyên nhân thất bại của một cú ping để báo người dùng đúng chỗ.</summary>
    public static ConnectFailure Classify(Exception ex)
    {
        // The whole inner-exception chain is walked, so a timeout wrapped inside an
        // HttpRequestException is still reported as NoResponse.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            switch (e)
            {
                case OperationCanceledException or TimeoutException:
                    return ConnectFailure.NoResponse;
                case SocketException se:
                    return se.SocketErrorCode switch
                    {
                        SocketError.ConnectionRefused => ConnectFailure.Refused,
                        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => ConnectFailure.HostNotFound,
                        SocketError.NetworkDown or SocketError.NetworkUnreachable or
                          SocketError.TimedOut or SocketError.HostDown or SocketError.HostUnreachable => ConnectFailure.NoResponse,
                        _ => ConnectFailure.Other,
                    };
                // This matches only when a status code is present, i.e. an HTTP reply arrived;
                // transport-level HttpRequestExceptions fall through to their inner exception.
                case HttpRequestException { StatusCode: { } }: // có phản hồi HTTP nhưng không phải máy chấm
                    return ConnectFailure.NotExamServer;
            }
        }
        return ConnectFailure.Other;
    }
}
