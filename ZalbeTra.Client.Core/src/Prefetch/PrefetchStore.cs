using System.Security.Cryptography;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Client.Core.Prefetch;

/// <summary>
/// Kho đĩa prefetch: <c>enc/&lt;sha&gt;</c> = bản mã hoá (dạng <c>.part</c> khi tải dở);
/// <c>plain/&lt;sha&gt;</c> = đã giải mã và khớp SHA256.
/// </summary>
public sealed class PrefetchStore
{
    private const string PartSuffix = ".part";
    private readonly string _encDir;
    private readonly string _plainDir;

    public PrefetchStore(string root)
    {
        Root = root;
        _encDir = Path.Combine(root, "enc");
        _plainDir = Path.Combine(root, "plain");
    }

    public string Root { get; }

    public static PrefetchStore CreateDefault() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalbeTraExamClient", "prefetch"));

    /// <summary>Xóa sạch thư mục prefetch rồi tạo lại thư mục rỗng.</summary>
    public void Reset()
    {
        // Errors are ignored so that a locked or missing folder does not stop startup.
        try { if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true); } catch { }
        try { Directory.CreateDirectory(_encDir); Directory.CreateDirectory(_plainDir); } catch { }
    }

    /// <summary>
    /// File names pass through Safe, so a hash from the server cannot reach outside the enc folder.
    /// </summary>
    private string EncPath(string sha) => Path.Combine(_encDir, Safe(sha));
    private string PartPath(string sha) => EncPath(sha) + PartSuffix;

    /// <summary>Đã có bản mã hoá hoàn chỉnh (đúng kích thước dự kiến).</summary>
    public bool HasEncrypted(string sha, long expectedSize)
    {
        var f = new FileInfo(EncPath(sha));
        return f.Exists && f.Length == expectedSize;
    }

    /// <summary>Độ dài partial đã có trên đĩa (0 nếu chưa có) — dùng làm vị trí Range khi tiếp tải.</summary>
    public long PartialLength(string sha)
    {
        var f = new FileInfo(PartPath(sha));
        return f.Exists ? f.Length : 0;
    }

    /// <summary>Mở stream ghi APPEND vào đuôi partial (tạo mới nếu chưa có).</summary>
    public Stream OpenAppend(string sha)
    {
        Directory.CreateDirectory(_encDir);
        // FileShare.None prevents two writers from appending to the same partial at once.
        return new FileStream(PartPath(sha), FileMode.Append, FileAccess.Write, FileShare.None);
    }

    /// <summary>Khi partial đủ kích thước dự kiến: đổi tên thành tệp hoàn chỉnh; lệch → bỏ partial, trả false.</summary>
    public bool CompleteEncrypted(string sha, long expectedSize)
    {
        var part = PartPath(sha);
        var dst = EncPath(sha);
        try
        {
            var f = new FileInfo(part);
            // A wrong length means the partial cannot become a valid file, so it is dropped and
            // the next run starts over.
            if (!f.Exists || f.Length != expectedSize) { Discard(sha); return false; }
            // The rename happens only once the length matches, so enc/<sha> is never present
            // half-written.
            File.Move(part, dst, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Bỏ partial — lần sau tải lại từ đầu.</summary>
    public void Discard(string sha)
    {
        try { File.Delete(PartPath(sha)); } catch { }
    }

    /// <summary>Đường bản đã giải mã — null nếu chưa giải mã.</summary>
    public string? PlainPath(string sha)
    {
        var p = Path.Combine(_plainDir, Safe(sha));
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Giải mã bản trong <c>enc/</c> sang <c>plain/</c> bằng khóa cho trước; nonce suy từ sha.
    /// SHA256 của bản giải mã không khớp → xóa tệp tạm, trả false.
    /// </summary>
    public bool Decrypt(string sha, byte[] key)
    {
        var encPath = EncPath(sha);
        if (!File.Exists(encPath)) return false;
        var plainPath = Path.Combine(_plainDir, Safe(sha));
        var tmp = plainPath + ".tmp";
        try
        {
            Directory.CreateDirectory(_plainDir);
            // The nonce depends only on the hash, so the same file always decrypts the same way.
            var nonce = AssetCipherNonce(sha);   // chỉ sha — không cần file trên đĩa
            using var c = new AssetCipher(key, nonce, 0);
            using (var rd = File.OpenRead(encPath))
            using (var wr = File.Create(tmp))
            using (var h = SHA256.Create())
            {
                var buf = new byte[64 * 1024];
                int r;
                while ((r = rd.Read(buf, 0, buf.Length)) > 0)
                {
                    // The keystream advances with each call, so blocks must be processed in file
                    // order.
                    c.Transform(buf.AsSpan(0, r)); // in-place XOR — không cần buffer phụ
                    h.TransformBlock(buf, 0, r, null, 0); // SHA256 streaming
                    wr.Write(buf, 0, r);
                }
                h.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The hash is taken over the decrypted bytes, so a wrong key or damaged ciphertext
                // fails the comparison.
                var digest = Convert.ToHexString(h.Hash!).ToLowerInvariant();
                if (!string.Equals(digest, sha, StringComparison.OrdinalIgnoreCase))
                {
                    wr.Dispose(); // windows không xóa được file đang mở
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
            }
            // Results are written to a temp file and moved into place, so plain/<sha> only ever
            // holds a file that passed the hash check.
            File.Move(tmp, plainPath, overwrite: true);
            return true;
        }
        catch { try { File.Delete(tmp); } catch { } return false; }
    }

    private static byte[] AssetCipherNonce(string sha) => AssetCipher.NonceFor(sha);

    private static string Safe(string sha)
    {
        // Only 64 characters fit, the length of a SHA-256 hex string; anything longer is cut off.
        Span<char> buf = stackalloc char[64];
        int n = 0;
        foreach (var ch in sha) { if (n == buf.Length) break; if (ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F') buf[n++] = char.ToLowerInvariant(ch); }
        // An input with no hex characters maps to "invalid", so such hashes all share one file
        // name.
        return n > 0 ? new string(buf[..n]) : "invalid";
    }
}
