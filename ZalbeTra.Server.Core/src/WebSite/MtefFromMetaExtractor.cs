/*
 * Searches a metafile or other byte blob for an embedded MTEF equation record and returns it as a
 * new byte array. WMF input is walked record by record and EMF input is walked through its EMR_SMC
 * (type 70) comment records. Payloads from either are first handed to
 * TryExtractFromAppsMfccPayload when they begin with AppsMFCC, and otherwise scanned by
 * TryFindMtefByHeuristic. If neither metafile walk succeeds, the heuristic scans the whole blob.
 * Every candidate must pass TryTake: version byte 5 followed at offset 5 by "DSMT" and a NUL
 * within the next 64 bytes.
 */
using System;
using System.Buffers.Binary;

namespace WebSite
{
    internal static partial class MtefFromMetaExtractor
    {
        // Cặp ASCII thường thấy trong payload:
        private static readonly byte[] APPsMFCC = System.Text.Encoding.ASCII.GetBytes("AppsMFCC"); // trong WMF/EMF
        private static readonly byte[] MTEF_ASCII = System.Text.Encoding.ASCII.GetBytes("MTEF");
        private static readonly byte[] DSMT_ASCII = System.Text.Encoding.ASCII.GetBytes("DSMT");
        private static readonly byte[] WINALL_ASCII = System.Text.Encoding.ASCII.GetBytes("WinAllBasic");

        /// <summary>
        /// The order matters: the structured WMF and EMF walks run before the whole-blob scan,
        /// which could otherwise pick up a match in unrelated bytes.
        /// </summary>
        public static bool TryExtractMtef(ReadOnlySpan<byte> blob, out byte[] mtef)
        {
            mtef = null;
            if (blob.Length < 8) return false;

            // 1) WMF streaming
            if (LooksLikeWmf(blob) && TryFromWmf(blob, out mtef)) return true;

            // 2) EMF (ENHMETAHEADER + EMR_SMC(70))
            if (LooksLikeEmf(blob) && TryFromEmf(blob, out mtef)) return true;

            // 3) Fallback heuristic quét “DSMT” / “WinAllBasic”
            if (TryFindMtefByHeuristic(blob, out mtef)) return true;

            return false;
        }

        // ---------------- WMF path ----------------
        private static bool TryFromWmf(ReadOnlySpan<byte> wmf, out byte[] mtef)
        {
            mtef = null;
            int pos = 0, len = wmf.Length;

            // Bỏ qua Placeable WMF header nếu có
            if (len >= 22 && ReadU32(wmf, 0) == 0x9AC6CDD7)
                pos += 22;

            // After any 22-byte placeable header, at least the 18-byte standard header must be
            // present.
            if (pos + 18 > len) return false;

            ushort headerSize = ReadU16(wmf, pos + 2);
            // The header size is given in 16-bit words, so the usual value of 9 skips 18 bytes.
            pos += headerSize * 2;
            if (pos > len) return false;

            while (pos + 6 <= len)
            {
                // Record sizes are in 16-bit words and include the 6-byte size and function
                // fields, so anything below 3 ends the walk.
                uint rdSize = ReadU32(wmf, pos);
                if (rdSize < 3) break;

                // A size of 20 gives a 40-byte record. Sizes that overflow int throw
                // OverflowException, which leaves TryExtractMtef as an exception.
                int recLen = checked((int)rdSize * 2);
                if (pos + recLen > len) break;

                ushort func = ReadU16(wmf, pos + 4);
                // Only records with function high byte 0x06 that are long enough to hold the
                // escape ID and byte count are examined.
                if ((func >> 8) == 0x06 && recLen >= 10)
                {
                    ushort escID = ReadU16(wmf, pos + 6);
                    ushort cb = ReadU16(wmf, pos + 8);
                    int dataStart = pos + 10;
                    // An escape whose byte count runs past the data is skipped, but the walk still
                    // moves on to the next record.
                    if (dataStart + cb <= len)
                    {
                        var cand = wmf.Slice(dataStart, cb);
                        if (cand.StartsWith(APPsMFCC))
                        {
                            if (TryExtractFromAppsMfccPayload(cand, out mtef)) return true;
                        }
                        if (TryFindMtefByHeuristic(cand, out mtef)) return true;
                    }
                }
                pos += recLen;
            }
            return false;
        }

        // ---------------- EMF path ----------------
        private static bool TryFromEmf(ReadOnlySpan<byte> emf, out byte[] mtef)
        {
            mtef = null;
            int pos = 0, len = emf.Length;

            while (pos + 8 <= len)
            {
                uint type = ReadU32(emf, pos);
                uint size = ReadU32(emf, pos + 4);
                // Each record's size includes its 8-byte type-and-size header. A size that is too
                // small or runs past the end stops the walk, and the long cast keeps that check
                // from overflowing.
                if (size < 8 || pos + (long)size > len) break;

                // EMR_SMC = 70
                if (type == 70)
                {
                    var rec = emf.Slice(pos + 8, (int)size - 8);
                    if (rec.Length >= 4)
                    {
                        uint cb = ReadU32(rec, 0);
                        var cand = rec;
                        // If the leading count fits, only the counted bytes are used: a size of
                        // 112 with a count of 100 gives a 100-byte candidate. Otherwise the whole
                        // payload, including the count, is scanned.
                        if (cb > 0 && 4 + cb <= rec.Length) cand = rec.Slice(4, (int)cb);

                        if (cand.StartsWith(APPsMFCC))
                        {
                            if (TryExtractFromAppsMfccPayload(cand, out mtef)) return true;
                        }
                        if (TryFindMtefByHeuristic(cand, out mtef)) return true;
                    }
                }
                pos += (int)size;
            }
            return false;
        }

        // ---------------- Core extractors ----------------
        private static bool TryTake(ReadOnlySpan<byte> candidate, out byte[] mtef)
        {
            mtef = null;
            if (candidate.Length < 12)
                return false;

            // MTEF.Version phải là 5
            if (candidate[0] != 5)
                return false;

            // Bytes 1 to 4 are not checked, so for input 05 ?? ?? ?? ?? 'D' 'S' 'M' 'T' the
            // product text starts at offset 5.
            var afterVersion = candidate.Slice(5);

            // Chuỗi phải bắt đầu bằng "DSMT4" hoặc "DSMT5..."
            // (Khớp dữ liệu thực tế bạn thấy: "DSMT4WinAllBasicCode")
            if (!afterVersion.StartsWith(DSMT_ASCII))
                return false;

            // Kiểm tra có NUL trong đoạn nhận diện productKey (ràng buộc mềm)
            if (afterVersion.Slice(0, Math.Min(afterVersion.Length, 64))
                            .IndexOf((byte)0) < 0)
                return false;

            // The copy runs to the end of the span, so any trailing bytes from the enclosing
            // record or blob are included.
            mtef = candidate.ToArray();
            return true;
        }
        private static bool TryFindMtefByHeuristic(ReadOnlySpan<byte> data, out byte[] mtef)
        {
            mtef = null;

            // 1) Nếu thấy "MTEF" rõ ràng, lấy từ đó
            int posMtef = IndexOf(data, MTEF_ASCII);
            // Version byte 5 must come directly after the "MTEF" literal, because the candidate
            // starts right after it.
            if (posMtef >= 0 && TryTake(data.Slice(posMtef + MTEF_ASCII.Length), out mtef))
                return true;

            // 2) Nếu thấy "DSMT", lấy 5 *bytes trước* thời điểm "D" (MTEF header),
            //    khớp dữ liệu bạn có: 0x05 và bản thân "DSMT..." nằm ngay sau đó.
            int posDsmt = IndexOf(data, DSMT_ASCII);
            // Only the first "DSMT" is tried here. If it is at index 12, the candidate starts at 7
            // and byte 7 must be 5.
            if (posDsmt >= 5 && TryTake(data.Slice(posDsmt - 5), out mtef))
                return true;

            // 3) Nếu thấy "WinAllBasic..." thì tìm "DSMT" gần nhất trước đó
            int posWinAll = IndexOf(data, WINALL_ASCII);
            if (posWinAll > 0)
            {
                // This finds the "DSMT" closest before "WinAllBasic", which can succeed when the
                // first "DSMT" in the data failed TryTake.
                int lastDsmt = LastIndexOf(data.Slice(0, posWinAll), DSMT_ASCII);
                if (lastDsmt >= 5 && TryTake(data.Slice(lastDsmt - 5), out mtef))
                    return true;
            }

            return false;
        }
        // ----------------------------
        // Helpers
        // ----------------------------

        private static bool LooksLikeEmf(ReadOnlySpan<byte> b)
        {
            return b.Length >= 44
                && ReadU32(b, 0) == 1          // EMR_HEADER
                && ReadU32(b, 40) == 0x464D4520; // " EMF"
        }

        private static bool LooksLikeWmf(ReadOnlySpan<byte> b)
        {
            if (b.Length >= 4 && ReadU32(b, 0) == 0x9AC6CDD7) return true; // placeable
            if (b.Length >= 18)
            {
                var type = ReadU16(b, 0);
                var hdrSz = ReadU16(b, 2);
                var ver = ReadU16(b, 4);
                // Type 1 or 2, a 9-word header and version 0x0300 or 0x0100 are all required
                // together for a non-placeable WMF.
                return (type == 1 || type == 2) && hdrSz == 9 && (ver == 0x0300 || ver == 0x0100);
            }
            return false;
        }

        private static ushort ReadU16(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(o, 2));
        private static uint ReadU32(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(o, 4));

        private static int IndexOf(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> needle)
        {
            // A naive forward scan. An empty needle matches at 0, and a needle longer than the
            // input gives -1.
            if (needle.Length == 0) return 0;
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                if (hay[i] != needle[0]) continue;
                int j = 1;
                for (; j < needle.Length; j++)
                    if (hay[i + j] != needle[j]) break;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        private static int LastIndexOf(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> needle)
        {
            // The scan runs backward from the last position where the needle fits. An empty needle
            // returns the input length.
            if (needle.Length == 0) return hay.Length;
            for (int i = hay.Length - needle.Length; i >= 0; i--)
            {
                int j = 0;
                for (; j < needle.Length; j++)
                    if (hay[i + j] != needle[j]) break;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
