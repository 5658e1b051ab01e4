using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalbeTra.Server.App;

/// <summary>Các địa chỉ IPv4 của máy trên mạng LAN (card đang bật, bỏ loopback).</summary>
internal static class LanAddress
{
    public sealed record Candidate(string Ip, string Label);

    public static IReadOnlyList<Candidate> GetCandidates()
    {
        var list = new List<Candidate>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address))
                        list.Add(new Candidate(a.Address.ToString(), $"{a.Address} ({nic.Name})"));
            }
        }
        catch { }
        return list;
    }

    /// <summary>Địa chỉ đầu tiên; không có card mạng nào thì 127.0.0.1.</summary>
    public static string GetLocalIPv4() => GetCandidates().FirstOrDefault()?.Ip ?? "127.0.0.1";
}
