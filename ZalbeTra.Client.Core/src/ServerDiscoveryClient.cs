using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZalbeTra.Shared.Discovery;

namespace ZalbeTra.Client.Core;

/// <summary>
/// Tìm máy chấm trên LAN: gửi UDP qua cả broadcast trực tiếp của từng subnet lẫn 255.255.255.255,
/// thử tối đa 3 đợt, chờ phiếu danh tính; kết quả gộp theo tên máy:port.
/// </summary>
public sealed class ServerDiscoveryClient
{
    public async Task<IReadOnlyList<ServerOffer>> DiscoverAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork)
        {
            EnableBroadcast = true,
        };
        // IpTimeToLive is set through the Socket level with a bool value; the outcome depends on
        // the platform socket layer.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Port 0 binds an ephemeral port, and offers are received on this same socket as replies
        // to it.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

        var targets = BroadcastAddresses()
            .Select(a => new IPEndPoint(a, DiscoveryProtocol.Port))
            .ToList();
        var discover = DiscoveryProtocol.EncodeDiscover();

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both sending and receiving; the receive loop ends only when it
        // fires.
        timeoutCts.CancelAfter(timeout);

        var sender = Task.Run(async () =>
        {
            // There are three passes 200 ms apart, so a single lost datagram does not hide a
            // server. Sending stops early if the timeout is shorter.
            for (var pass = 0; pass < 3 && !timeoutCts.IsCancellationRequested; pass++)
            {
                foreach (var target in targets)
                {
                    try { await udp.SendAsync(discover, discover.Length, target); }
                    catch { /* một interface lỗi không huỷ cả đợt */ }
                }
                // When the timeout cancels the delay, the loop exits instead of faulting the
                // sender task.
                try { await Task.Delay(200, timeoutCts.Token); }
                catch { break; }
            }
        }, timeoutCts.Token);

        var found = new Dictionary<string, ServerOffer>(); // "tên máy:port" -> phiếu
        try
        {
            while (true)
            {
                var result = await udp.ReceiveAsync(timeoutCts.Token);
                var offer = DiscoveryProtocol.TryDecodeOffer(result.Buffer);
                if (offer is null) continue;
                // The host is taken from the packet's source address, not from the offer body, so
                // the reported host is the address actually reachable.
                var from = result.RemoteEndPoint.Address.MapToIPv4().ToString();
                var key = $"{offer.Name}:{offer.Port}";
                // For a name:port key already seen, a later packet replaces the stored entry only
                // if its source IP equals the Host field inside that offer.
                if (found.ContainsKey(key) && from != offer.Host) continue;
                found[key] = offer with { Host = from };
            }
        }
        catch (OperationCanceledException) { /* hết thời gian — xong */ }
        // The sender is awaited so that the UdpClient is not disposed while a send is still
        // pending.
        try { await sender; } catch { /* đợt gửi dọn dẹp, không quan trọng */ }
        return found.Values.ToList();
    }

    /// <summary>Biến môi trường: địa chỉ duy nhất gửi gói tìm máy chấm (vd 127.0.0.1) thay cho broadcast.</summary>
    public const string AddressEnv = "ZALBETRA_DISCOVERY_ADDRESS";

    /// <summary>Broadcast trực tiếp của từng interface IPv4 đang lên + 255.255.255.255.</summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        if (IPAddress.TryParse(Environment.GetEnvironmentVariable(AddressEnv), out var configured)) return new[] { configured };
        var list = new List<IPAddress> { IPAddress.Broadcast }; // 255.255.255.255
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null) continue;
                    var ip = unicast.Address.GetAddressBytes();
                    var mask = unicast.IPv4Mask.GetAddressBytes();
                    if (mask.All(b => b == 0)) continue; // mạng không rõ subnet
                    var broadcast = new byte[4];
                    for (var i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | ~mask[i]);
                    var address = new IPAddress(broadcast);
                    if (!list.Contains(address)) list.Add(address);
                }
            }
        }
        catch { /* không liệt kê được interface — dùng mỗi 255.255.255.255 */ }
        return list;
    }
}
