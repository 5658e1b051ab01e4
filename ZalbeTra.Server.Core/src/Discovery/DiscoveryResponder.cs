using System.Net;
using System.Net.Sockets;
using ZalbeTra.Shared.Discovery;

namespace ZalbeTra.Server.Core.Discovery;

/// <summary>
/// Máy chủ lắng nghe UDP broadcast trên cổng 45454 và trả lời thông báo khám phá bằng
/// <see cref="ServerOffer"/> (định danh + địa chỉ API). Máy trạm dùng đó để kết nối mà không
/// phải gõ IP. Payload được mã hoá/giải mã bằng <see cref="DiscoveryProtocol"/>.
/// </summary>
public sealed class DiscoveryResponder : IAsyncDisposable
{
    private readonly Func<ServerOffer> _offerFactory;
    private readonly Action<string>? _log;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public DiscoveryResponder(Func<ServerOffer> offerFactory, Action<string>? log = null)
    {
        _offerFactory = offerFactory;
        _log = log;
    }

    /// <summary>Bắt đầu lắng nghe trên nền; không chờ (start-and-forget).</summary>
    public void Start()
    {
        _udp = new UdpClient(AddressFamily.InterNetwork);
        // Bật SO_REUSEADDR (trả lời chung cổng).
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Binds to every IPv4 interface on fixed port 45454, so workstations must broadcast to
        // that port; a second process can share it only because ReuseAddress is set before Bind.
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 45454));
        _udp.EnableBroadcast = true;

        _cts = new CancellationTokenSource();
        // The listen task is not awaited, so Start returns at once and any failure after this
        // point surfaces only through the catch blocks in ListenAsync.
        _ = ListenAsync(_cts.Token);
        _log?.Invoke($"UDP discovery đang lắng nghe cổng {45454}.");
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        var udp = _udp!;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await udp.ReceiveAsync(ct);
                // Datagrams that are not a discover message are dropped without a reply, so stray
                // broadcasts on the port cost one check each.
                if (!DiscoveryProtocol.IsDiscover(result.Buffer)) continue;

                // The factory runs per request, so each reply carries the offer as it stands at
                // that moment.
                byte[] response = DiscoveryProtocol.EncodeOffer(_offerFactory());
                await udp.SendAsync(response, response.Length, result.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* lỗi mạng tạm thời — tiếp tục lắng nghe */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel comes before disposing the socket so the pending receive ends with a cancellation
        // rather than using a disposed client.
        try { _cts?.Cancel(); } catch { }
        _udp?.Dispose();
        _cts?.Dispose();
        await Task.CompletedTask;
    }
}
