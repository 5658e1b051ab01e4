using System.Security.Cryptography;
using System.Text;

namespace ZalbeTra.Shared.Prefetch;

/// <summary>The media files of one subject; Version changes whenever a file does.</summary>
public sealed record SubjectAssetManifest(int SubjectId, string Version, IReadOnlyList<AssetEntry> Files, long TotalBytes);

/// <summary>Sha256 is the lowercase hex hash of the plain file.</summary>
public sealed record AssetEntry(string Name, long Size, string Sha256, AssetTier Tier);

/// <summary>
/// AES-256-CTR keystream that can start at any byte offset, so a resumed range download is
/// encrypted exactly as the same bytes of a whole download. Transform XORs in place; encrypting and
/// decrypting are the same operation.
/// </summary>
public sealed class AssetCipher : IDisposable
{
    private readonly Aes _aes;
    private readonly byte[] _nonce;
    private readonly byte[] _counter = new byte[16];
    private readonly byte[] _stream = new byte[16];
    private long _block;
    private int _used;

    public AssetCipher(byte[] key32, byte[] nonce, long offset)
    {
        _aes = Aes.Create();
        _aes.Key = key32;
        _nonce = nonce;
        _block = offset / 16;
        _used = (int)(offset % 16);
        if (_used > 0) NextBlock();
    }

    /// <summary>The 8-byte nonce of a file: the start of SHA-256 over its hash text.</summary>
    public static byte[] NonceFor(string sha) => SHA256.HashData(Encoding.UTF8.GetBytes(sha.ToLowerInvariant()))[..8];

    public void Transform(Span<byte> data)
    {
        for (var i = 0; i < data.Length; i++)
        {
            if (_used == 0) NextBlock();
            data[i] ^= _stream[_used];
            _used = (_used + 1) % 16;
            if (_used == 0) _block++;
        }
    }

    private void NextBlock()
    {
        _nonce.AsSpan(0, 8).CopyTo(_counter);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(_counter.AsSpan(8), _block);
        _aes.EncryptEcb(_counter, _stream, PaddingMode.None);
    }

    public void Dispose() => _aes.Dispose();
}
