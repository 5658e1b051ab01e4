/*
 * Builds and parses the discovery exchange. A probe is just the UTF-8 discover magic, and an offer
 * is the offer magic, a newline, then a ServerOffer as JSON. IsDiscover only checks the prefix, so
 * bytes after the magic are accepted. TryDecodeOffer returns null rather than throwing on a bad
 * prefix, separator, body or JSON. An offer without ExamOpen decodes as open, since that parameter
 * defaults to true.
 */
using System;
using System.Text.Json;

namespace ZalbeTra.Shared.Discovery;

/// <summary>
/// ServerOffer bổ sung ExamOpen. Client cũ đọc JSON vẫn OK (bỏ qua trường mới).
/// </summary>
public sealed record ServerOffer(
    string Name,
    string Host,
    int Port,
    string ExamName,
    string Version,
    bool ExamOpen = true);

public static class DiscoveryProtocol
{
    public const int Port = 45454;
    public const string Version = "1";
    public const string DiscoverMagic = "ZALBETRA_DISCOVER_V1";
    public const string OfferMagic = "ZALBETRA_OFFER_V1";

    public static byte[] EncodeDiscover() => System.Text.Encoding.UTF8.GetBytes(DiscoverMagic);

    public static bool IsDiscover(ReadOnlySpan<byte> data)
    {
        var text = System.Text.Encoding.UTF8.GetString(data);
        return text.StartsWith(DiscoverMagic, StringComparison.Ordinal);
    }

    public static byte[] EncodeOffer(ServerOffer offer)
    {
        var json = JsonSerializer.Serialize(offer);
        return System.Text.Encoding.UTF8.GetBytes(OfferMagic + "\n" + json);
    }

    public static ServerOffer? TryDecodeOffer(byte[] data)
    {
        var text = System.Text.Encoding.UTF8.GetString(data);
        if (!text.StartsWith(OfferMagic, StringComparison.Ordinal)) return null;
        var nl = text.IndexOf('\n');
        // Example: a payload that ends right after the newline has nl + 1 equal to Length, so it
        // is rejected before JSON parsing.
        if (nl < 0 || nl + 1 >= text.Length) return null;
        try { return JsonSerializer.Deserialize<ServerOffer>(text[(nl + 1)..]); }
        catch (JsonException) { return null; }
    }
}
