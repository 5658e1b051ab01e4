using System.IO;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Khớp chữ ký trên .NET 10 — hạ target thấp hơn sẽ gãy các API này.
/// </summary>
internal static class Net6Compat
{
    /// <summary>Kết quả rỗng — không ghi gì ra phản hồi.</summary>
    public static IResult EmptyResult => Results.Empty;

    /// <summary>Băm luồng vào thẳng — .NET 10 luôn có HashData(Stream).</summary>
    public static byte[] Sha256(Stream stream) => SHA256.HashData(stream);

    /// <summary>
    /// Khớp chữ ký trên .NET 10 — hạ
    /// target thấp hơn thì gãy tại đây.
    /// </summary>
    public static AesGcm CreateAesGcm(byte[] key, int tagSize) => new AesGcm(key, tagSize);

}
