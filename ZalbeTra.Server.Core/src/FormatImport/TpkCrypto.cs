/*
 * Turns a .tpk package into a plain ZIP under workDir and writes the chunked AES-GCM container.
 * DecryptToZip reads the first 8 bytes to choose a path: a ZIP signature is copied, the magic
 * selects chunked GCM, and anything else is treated as the legacy CBC stream. Each decrypt path
 * opens the file again on its own. Both formats derive their key from the password and a stored
 * salt, and zero it afterwards. EncryptZip and DecryptGcm must agree on the header layout, key
 * derivation, nonce layout and additional data.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>
/// TPK container encryption. Accepts a plain ZIP, the legacy AES-256/CBC/PKCS7 container and the
/// AES-GCM chunk container, and decrypts to a temp ZIP file. Also writes the AES-GCM chunk container format.
/// </summary>
public static class TpkCrypto
{
    /// <summary>
    /// The value opens a GCM header and is also expected right after the length inside decrypted
    /// CBC plaintext, where a mismatch means a wrong password or a damaged file.
    /// </summary>
    private const ulong Magic = 18158797384510146255UL;

    private const int GcmSaltLen = 16;
    private const int GcmNonceLen = 12;
    private const int GcmTagLen = 16;
    /// <summary>
    /// Layout: magic at 0, version byte at 8, salt at 9, nonce prefix at 25, chunk size at 37,
    /// plaintext length at 41, all integers big-endian.
    /// </summary>
    private const int GcmHeaderLen = 8 + 1 + 16 + 12 + 4 + 8; // 49 bytes

    /// <summary>
    /// Decrypts (or copies) the input .tpk file to an inner ZIP file in the working directory.
    /// Returns the path to the decrypted ZIP file.
    /// </summary>
    public static string DecryptToZip(string tpkPath, string password, string workDir)
    {
        Directory.CreateDirectory(workDir);
        // The random name keeps parallel imports in the same workDir apart, and nothing here
        // deletes the file afterwards.
        string innerZipPath = Path.Combine(workDir, "tpk_" + Guid.NewGuid().ToString("N") + ".zip");

        byte[] first = new byte[8];
        using (var fileStream = File.OpenRead(tpkPath))
        {
            if (fileStream.Read(first, 0, 8) < 8)
                throw new InvalidDataException("Tệp .tpk quá ngắn hoặc hỏng.");
        }

        // 1. Plain ZIP file (starts with "PK" 0x50 0x4B)
        if (first[0] == 0x50 && first[1] == 0x4B)
        {
            File.Copy(tpkPath, innerZipPath, true);
            return innerZipPath;
        }

        // No other check comes before the CBC path, so a damaged or unknown file fails inside
        // DecryptCbc.
        ulong val = BinaryPrimitives.ReadUInt64BigEndian(first);
        if (val == Magic)
        {
            // 2. New AES-GCM Chunk Container Format
            if (string.IsNullOrEmpty(password))
                throw new InvalidDataException("Gói .tpk có mật khẩu (định dạng SmTesting) — hãy nhập mật khẩu.");
            DecryptGcm(tpkPath, innerZipPath, password);
            return innerZipPath;
        }
        else
        {
            // 3. Legacy AES-CBC Container Format
            if (string.IsNullOrEmpty(password))
                throw new InvalidDataException("Gói .tpk có mật khẩu — hãy nhập mật khẩu.");
            DecryptCbc(tpkPath, innerZipPath, password);
            return innerZipPath;
        }
    }

    /// <summary>Encrypts plain input ZIP to the customized .tpk format using AES-256-GCM.</summary>
    public static void EncryptZip(string zipPath, string outFile, string password, int chunkSize = 1048576)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Thiếu mật khẩu.", nameof(password));

        using var inputStream = File.OpenRead(zipPath);
        long totalLen = inputStream.Length;

        byte[] salt = RandomNumberGenerator.GetBytes(GcmSaltLen);
        // Only the first 4 bytes of this prefix reach a nonce, because the chunk counter
        // overwrites bytes 4 to 11.
        byte[] prefix = RandomNumberGenerator.GetBytes(GcmNonceLen);

        var header = new byte[GcmHeaderLen];
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(0, 8), Magic);
        header[8] = 0x01;
        salt.CopyTo(header.AsSpan(9, 16));
        prefix.CopyTo(header.AsSpan(25, 12));
        // DecryptGcm rejects chunk sizes that are zero or below, or above 8_388_608, so chunkSize
        // must stay in that range for the output to be read back.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(37, 4), chunkSize);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(41, 8), totalLen);

        // Fresh random salt means each file gets its own key, even under the same password; the
        // iterations and hash must match DecryptGcm.
        using var deriveBytes = new Rfc2898DeriveBytes(password, salt, 200_000, HashAlgorithmName.SHA256);
        byte[] key = deriveBytes.GetBytes(32);

        try
        {
            using var outputStream = File.Create(outFile);
            outputStream.Write(header, 0, GcmHeaderLen);

            using var aesGcm = Net6Compat.CreateAesGcm(key, GcmTagLen);
            var chunkBuffer = new byte[chunkSize];
            var chunkCipher = new byte[chunkSize];
            var tag = new byte[GcmTagLen];
            // The additional data is the whole header plus an 8-byte counter, so changing any
            // header field or moving a chunk fails its tag check.
            var aad = new byte[GcmHeaderLen + 8];
            Buffer.BlockCopy(header, 0, aad, 0, GcmHeaderLen);

            long remaining = totalLen;
            ulong counter = 0;

            // Example: 2.5 MiB of input with 1 MiB chunks gives chunks of 1048576, 1048576 and
            // 524288 bytes, and a file of 49 + 2621440 + 3×16 bytes. Empty input writes only the
            // header.
            while (remaining > 0)
            {
                int n = (int)Math.Min(chunkSize, remaining);
                ReadExactly(inputStream, chunkBuffer, 0, n);

                Span<byte> nonce = stackalloc byte[12];
                prefix.AsSpan().CopyTo(nonce);
                // The nonce is 4 prefix bytes followed by the big-endian counter, so it is unique
                // per chunk within one file.
                BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), counter);

                BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(GcmHeaderLen, 8), counter);
                aesGcm.Encrypt(nonce, chunkBuffer.AsSpan(0, n), chunkCipher.AsSpan(0, n), tag, aad);

                outputStream.Write(chunkCipher, 0, n);
                // Each chunk is written as ciphertext of the same length followed by its 16-byte
                // tag, with no trailer after the last one.
                outputStream.Write(tag, 0, GcmTagLen);

                remaining -= n;
                counter++;
            }
        }
        finally
        {
            // The derived key is cleared even when reading or writing throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static void DecryptGcm(string inFile, string outFile, string password)
    {
        using var enc = File.OpenRead(inFile);
        var hdr = new byte[GcmHeaderLen];
        ReadExactly(enc, hdr, 0, GcmHeaderLen);

        ulong m = BinaryPrimitives.ReadUInt64BigEndian(hdr.AsSpan(0, 8));
        if (m != Magic) throw new InvalidDataException("Header GCM không khớp.");

        byte[] salt = hdr.AsSpan(9, 16).ToArray();
        byte[] prefix = hdr.AsSpan(25, 12).ToArray();
        int chunkSize = BinaryPrimitives.ReadInt32BigEndian(hdr.AsSpan(37, 4));
        long total = BinaryPrimitives.ReadInt64BigEndian(hdr.AsSpan(41, 8));

        // Checked before the buffers are allocated, so a forged header cannot ask for a huge
        // allocation.
        if (chunkSize <= 0 || chunkSize > 8_388_608) throw new InvalidDataException("Chunk size không hợp lệ.");
        if (total < 0) throw new InvalidDataException("Độ dài file không hợp lệ.");

        using var deriveBytes = new Rfc2898DeriveBytes(password, salt, 200_000, HashAlgorithmName.SHA256);
        byte[] key = deriveBytes.GetBytes(32);

        try
        {
            using var outputStream = File.Create(outFile);
            using var aesGcm = Net6Compat.CreateAesGcm(key, GcmTagLen);
            
            var cipherBuf = new byte[chunkSize];
            var plainBuf = new byte[chunkSize];
            var tag = new byte[GcmTagLen];
            var aad = new byte[GcmHeaderLen + 8];
            Buffer.BlockCopy(hdr, 0, aad, 0, GcmHeaderLen);

            long remaining = total;
            ulong counter = 0;

            while (remaining > 0)
            {
                int n = (int)Math.Min(chunkSize, remaining);
                ReadExactly(enc, cipherBuf, 0, n);
                // The reads follow EncryptZip's layout: n ciphertext bytes, then the tag, where n
                // is a full chunk except for the last.
                ReadExactly(enc, tag, 0, GcmTagLen);

                Span<byte> nonce = stackalloc byte[12];
                prefix.AsSpan().CopyTo(nonce);
                BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), counter);

                BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(GcmHeaderLen, 8), counter);

                // A wrong password, an edited header or a reordered chunk makes the tag check
                // throw before that chunk's plaintext is written.
                aesGcm.Decrypt(nonce, cipherBuf.AsSpan(0, n), tag, plainBuf.AsSpan(0, n), aad);

                outputStream.Write(plainBuf, 0, n);
                // The loop runs on the stored length, so the last chunk may be short and any bytes
                // after it are never read.
                remaining -= n;
                counter++;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static void DecryptCbc(string inFile, string outFile, string password)
    {
        using var file = File.OpenRead(inFile);
        byte[] iv = new byte[16];
        // The legacy layout is a 16-byte IV, then a 16-byte salt, then ciphertext up to the end of
        // the file.
        ReadExactly(file, iv, 0, 16);
        byte[] salt = new byte[16];
        ReadExactly(file, salt, 0, 16);

        // Key derivation and its settings have to match the tool that wrote the legacy files, or
        // the decrypted magic will not match.
        using var keyDerivation = new PasswordDeriveBytes(password, salt, "SHA256", 1000);
        byte[] keyBytes = keyDerivation.GetBytes(32);

        try
        {
            using var aesAlg = Aes.Create();
            aesAlg.KeySize = 256;
            aesAlg.Key = keyBytes;
            aesAlg.IV = iv;
            aesAlg.Padding = PaddingMode.PKCS7;

            using var cs = new CryptoStream(file, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);
            using var br = new BinaryReader(cs);
            
            // BinaryReader reads little-endian, unlike the big-endian GCM header; length comes
            // first, then the magic.
            long unpaddedLen = br.ReadInt64();
            ulong rmagic = br.ReadUInt64();
            if (rmagic != Magic) throw new InvalidDataException("Sai mật khẩu hoặc tệp .tpk hỏng.");

            // The length is limited to 16 GiB and must not be negative before the copy loop trusts
            // it.
            if (unpaddedLen < 0 || unpaddedLen > 17_179_869_184L)
                throw new InvalidDataException("Kích thước gói không hợp lệ.");

            using var outputStream = File.Create(outFile);
            byte[] copyBuf = new byte[131072];
            long remaining = unpaddedLen;

            while (remaining > 0)
            {
                int want = (int)Math.Min(copyBuf.Length, remaining);
                // CryptoStream can return fewer bytes than requested, so the loop keeps reading
                // until the stated length is reached; a return of 0 first means the data ended
                // early.
                int n = cs.Read(copyBuf, 0, want);
                if (n <= 0) throw new InvalidDataException("Tệp .tpk kết thúc bất ngờ (sai mật khẩu?).");
                outputStream.Write(copyBuf, 0, n);
                remaining -= n;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    /// <summary>
    /// Stream.Read can return less than asked, so it repeats until len bytes arrive, and throws if
    /// the stream ends early.
    /// </summary>
    private static void ReadExactly(Stream s, byte[] buf, int off, int len)
    {
        int total = 0;
        while (total < len)
        {
            int n = s.Read(buf, off + total, len - total);
            if (n <= 0) throw new EndOfStreamException("Tệp .tpk kết thúc bất ngờ.");
            total += n;
        }
    }
}
