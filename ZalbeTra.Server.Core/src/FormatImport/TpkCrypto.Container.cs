/*
 * Reads and writes password-protected .tpk packages built around a zip file. DecryptToZip looks at
 * the first eight bytes and picks one of three paths: a plain zip is copied as is, the chunked
 * AES-GCM format goes to DecryptGcm, and anything else goes to the older AES-CBC reader. Every
 * path writes a new, randomly named zip in workDir and returns its path. EncryptZip and DecryptGcm
 * share one layout: a 49-byte header followed by each chunk's ciphertext and then its 16-byte tag.
 * Both derive a 32-byte key with PBKDF2-SHA256 over 200,000 iterations from the header salt, and
 * both zero that key in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace ZalbeTra.Server.Core.FormatImport;

public static class TpkCrypto
{
    private const ulong Magic = 18158797384510146255UL; // dấu nhận định dạng GCM streaming
    private const int GcmSaltLen = 16;
    private const int GcmNonceLen = 12;
    private const int GcmTagLen = 16;
    /// <summary>
    /// Header layout by offset: 0–7 magic, 8 format byte, 9–24 salt, 25–36 base nonce, 37–40 chunk
    /// size, 41–48 plain zip length. All integers are big-endian.
    /// </summary>
    private const int GcmHeaderLen = 8 + 1 + GcmSaltLen + GcmNonceLen + 4 + 8; // 49

    public static string DecryptToZip(string tpkPath, string password, string workDir)
    {
        Directory.CreateDirectory(workDir);
        string outZip = Path.Combine(workDir, "tpk_" + Guid.NewGuid().ToString("N") + ".zip");
        // Eight bytes are enough to tell the formats apart, so a file shorter than that throws
        // before any output file is created.
        byte[] head = new byte[8];
        using (FileStream fs = File.OpenRead(tpkPath))
            if (fs.Read(head, 0, 8) < 8) throw new InvalidDataException("Tệp .tpk quá ngắn hoặc hỏng.");

        // An unencrypted zip starts with the bytes "PK", so it is copied to outZip unchanged and
        // the password is not used.
        if (head[0] == 0x50 && head[1] == 0x4B)            // "PK" → ZIP chưa mã hóa
        {
            File.Copy(tpkPath, outZip, true);
            return outZip;
        }

        // Any first eight bytes other than "PK…" or the magic are taken as the older CBC layout,
        // which begins directly with its IV. A mismatch there only shows up during decryption.
        ulong head64 = BinaryPrimitives.ReadUInt64BigEndian(head);
        if (head64 == Magic)                                // định dạng GCM streaming mới
        {
            if (string.IsNullOrEmpty(password)) throw new InvalidDataException("Gói .tpk có mật khẩu (định dạng SmTesting) — hãy nhập mật khẩu.");
            DecryptGcm(tpkPath, outZip, password);
        }
        else                                                // định dạng CBC cũ (template test_toan.tpk)
        {
            if (string.IsNullOrEmpty(password)) throw new InvalidDataException("Gói .tpk có mật khẩu — hãy nhập mật khẩu.");
            DecryptCbc(tpkPath, outZip, password);
        }
        return outZip;
    }

    /// <summary>Mã hóa zip → .tpk bằng GCM streaming (xuất .tpk có mật khẩu).</summary>
    public static void EncryptZip(string zipPath, string outFile, string password, int chunkSize = 1024 * 1024)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Thiếu mật khẩu.", nameof(password));
        using FileStream plain = File.OpenRead(zipPath);
        long zipLen = plain.Length;
        // The salt and base nonce are fresh for each call, so two exports with the same password
        // get different keys and nonces.
        byte[] salt = RandomNumberGenerator.GetBytes(GcmSaltLen);
        byte[] nonce = RandomNumberGenerator.GetBytes(GcmNonceLen);

        // AAD = header (49 byte) — toàn vẹn kênh: không thể sửa magic/salt/nonce/size/chunk.
        byte[] header = new byte[GcmHeaderLen];
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(0, 8), Magic);
        // Byte 8 is not compared when reading. It is part of the AAD, though, so any change to it
        // makes every chunk fail authentication.
        header[8] = 0x01;
        salt.CopyTo(header.AsSpan(9, GcmSaltLen));
        nonce.CopyTo(header.AsSpan(9 + GcmSaltLen, GcmNonceLen));
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(9 + GcmSaltLen + GcmNonceLen, 4), chunkSize);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(9 + GcmSaltLen + GcmNonceLen + 4, 8), zipLen);

        using var kdf = new Rfc2898DeriveBytes(password, salt, 200_000, HashAlgorithmName.SHA256);
        byte[] key = kdf.GetBytes(32);
        try
        {
            using FileStream outFs = File.Create(outFile);
            outFs.Write(header, 0, GcmHeaderLen);
            using var aes = Net6Compat.CreateAesGcm(key, GcmTagLen);
            // AAD per-chunk = header_gcm_canonical(49) ∥ chunkIdx_plain(8 BE)
            byte[] fullAad = new byte[GcmHeaderLen + 8];
            // Each chunk authenticates the whole header plus its own index, so reordering chunks
            // or editing any header field causes a tag mismatch.
            Buffer.BlockCopy(header, 0, fullAad, 0, GcmHeaderLen);

            byte[] inBuf = new byte[chunkSize];
            byte[] outBuf = new byte[chunkSize];
            byte[] tag = new byte[GcmTagLen];
            long remaining = zipLen;
            ulong idx = 0;
            while (remaining > 0)
            {
                // With chunkSize 1 MiB, a 2.5 MiB zip gives chunks of 1,048,576, 1,048,576 and
                // 524,288 bytes, so the output is 49 + 2,621,440 + 3×16 bytes. An empty zip
                // produces only the header.
                int len = (int)Math.Min(chunkSize, remaining);
                ReadExactly(plain, inBuf, 0, len);
                Span<byte> curNonce = stackalloc byte[GcmNonceLen];
                nonce.AsSpan().CopyTo(curNonce);
                // The per-chunk nonce keeps the first four bytes of the random nonce and replaces
                // the last eight with the big-endian chunk index, so no two chunks of one file
                // share a nonce.
                BinaryPrimitives.WriteUInt64BigEndian(curNonce.Slice(4, 8), idx);
                BinaryPrimitives.WriteUInt64BigEndian(fullAad.AsSpan(GcmHeaderLen, 8), idx);
                aes.Encrypt(curNonce, inBuf.AsSpan(0, len), outBuf.AsSpan(0, len), tag, fullAad);
                outFs.Write(outBuf, 0, len);
                // The tag follows its chunk directly, which is the order DecryptGcm reads them
                // back in.
                outFs.Write(tag, 0, GcmTagLen);
                remaining -= len;
                idx++;
            }
        }
        finally
        {
            // Clearing the key in finally wipes it even when reading, writing or encryption
            // throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Đọc đủ n byte từ stream (throw nếu kết thúc sớm).</summary>
    private static void ReadExactly(Stream s, byte[] buf, int off, int len)
    {
        int n = 0;
        // Stream.Read may return fewer bytes than asked, so this loops until len bytes are in buf.
        // A zero return before then means the file ended early.
        while (n < len)
        {
            int r = s.Read(buf, off + n, len - n);
            if (r <= 0) throw new EndOfStreamException("Tệp .tpk kết thúc bất ngờ.");
            n += r;
        }
    }

    /// <summary>Giải mã định dạng GCM streaming — không nạp toàn bộ vào RAM.</summary>
    private static void DecryptGcm(string inFile, string outFile, string password)
    {
        using FileStream fs = File.OpenRead(inFile);
        byte[] header = new byte[GcmHeaderLen];
        ReadExactly(fs, header, 0, GcmHeaderLen);
        // This stream reads the header again from the start, so the magic is re-checked here.
        if (BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(0, 8)) != Magic) throw new InvalidDataException("Header GCM không khớp.");
        byte[] salt = header.AsSpan(9, GcmSaltLen).ToArray();
        byte[] nonce = header.AsSpan(9 + GcmSaltLen, GcmNonceLen).ToArray();
        int chunkSize = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(9 + GcmSaltLen + GcmNonceLen, 4));
        long zipLen = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(9 + GcmSaltLen + GcmNonceLen + 4, 8));
        // The chunk size comes from the file and sizes the two chunk buffers, so it must lie
        // between 1 byte and 8 MiB. A negative length is rejected the same way.
        if (chunkSize <= 0 || chunkSize > 8 * 1024 * 1024) throw new InvalidDataException("Chunk size không hợp lệ.");
        if (zipLen < 0) throw new InvalidDataException("Độ dài file không hợp lệ.");

        using var kdf = new Rfc2898DeriveBytes(password, salt, 200_000, HashAlgorithmName.SHA256);
        byte[] key = kdf.GetBytes(32);
        try
        {
            using FileStream outFs = File.Create(outFile);
            using var aes = Net6Compat.CreateAesGcm(key, GcmTagLen);
            byte[] encBuf = new byte[chunkSize];
            byte[] plBuf = new byte[chunkSize];
            byte[] tag = new byte[GcmTagLen];
            // Full canonical AAD per-chunk = header_gcm_canonical(49) ∥ chunkIdx_plain(8 BE)
            byte[] fullAad = new byte[GcmHeaderLen + 8];
            Buffer.BlockCopy(header, 0, fullAad, 0, GcmHeaderLen);
            long remaining = zipLen;
            ulong idx = 0;
            while (remaining > 0)
            {
                // Chunk boundaries are recomputed from the header's chunk size and length exactly
                // as EncryptZip produced them, so only the last chunk can be short.
                int len = (int)Math.Min(chunkSize, remaining);
                ReadExactly(fs, encBuf, 0, len);
                ReadExactly(fs, tag, 0, GcmTagLen);
                Span<byte> curNonce = stackalloc byte[GcmNonceLen];
                nonce.AsSpan().CopyTo(curNonce);
                BinaryPrimitives.WriteUInt64BigEndian(curNonce.Slice(4, 8), idx);
                BinaryPrimitives.WriteUInt64BigEndian(fullAad.AsSpan(GcmHeaderLen, 8), idx);
                // A tag mismatch cannot tell a wrong password from damaged data, so both become
                // the same InvalidDataException. A chunk's plaintext is written only after its tag
                // verifies.
                try { aes.Decrypt(curNonce, encBuf.AsSpan(0, len), tag, plBuf.AsSpan(0, len), fullAad); }
                catch (AuthenticationTagMismatchException) { throw new InvalidDataException("Sai mật khẩu hoặc tệp .tpk hỏng."); }
                outFs.Write(plBuf, 0, len);
                remaining -= len;
                idx++;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Giải mã định dạng CBC cũ (template test_toan.tpk, không PBKDF2-SHA256 increment).</summary>
    private static void DecryptCbc(string inFile, string outFile, string password)
    {
        using FileStream fs = File.OpenRead(inFile);
        // The old layout has no header: a 16-byte IV, then a 16-byte salt, then AES-256-CBC
        // ciphertext running to the end of the file.
        byte[] iv = new byte[16];
        ReadExactly(fs, iv, 0, 16);
        byte[] salt = new byte[16];
        ReadExactly(fs, salt, 0, 16);
        // This key comes from PasswordDeriveBytes with SHA256 and 1000 iterations, not from the
        // PBKDF2 setup of the GCM format, so keys from the two formats do not match for the same
        // password.
        using var kdf = new PasswordDeriveBytes(password, salt, "SHA256", 1000);
        byte[] key = kdf.GetBytes(32);
        try
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = key;
            aes.IV = iv;
            aes.Padding = PaddingMode.PKCS7;
            using (var crypto = new CryptoStream(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
            using (var br = new BinaryReader(crypto))
            {
                // The decrypted data begins with the zip length and then the magic, both read
                // little-endian by BinaryReader. The magic comparison is the password check for
                // this format.
                long origSize = br.ReadInt64();
                if (br.ReadUInt64() != Magic) throw new InvalidDataException("Sai mật khẩu hoặc tệp .tpk hỏng.");
                // 1L << 34 caps the declared size at 16 GiB.
                if (origSize < 0 || origSize > (1L << 34)) throw new InvalidDataException("Kích thước gói không hợp lệ.");
                using FileStream outFs = File.Create(outFile);
                byte[] buf = new byte[128 * 1024];
                long left = origSize;
                while (left > 0)
                {
                    int want = (int)Math.Min(buf.Length, left);
                    // CryptoStream can return fewer bytes than requested, so the loop counts the
                    // bytes actually read until origSize bytes are written. An early end throws.
                    int r = crypto.Read(buf, 0, want);
                    if (r <= 0) throw new InvalidDataException("Tệp .tpk kết thúc bất ngờ (sai mật khẩu?).");
                    outFs.Write(buf, 0, r);
                    left -= r;
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
