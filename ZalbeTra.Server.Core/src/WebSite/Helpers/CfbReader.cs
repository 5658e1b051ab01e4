/*
 * Parses a Compound File Binary (OLE structured storage) image that is held entirely in memory,
 * and pulls out stream contents plus the Ole10Native and CompObj payloads. All parsing happens in
 * the constructor, in a fixed order: check the header, collect the FAT sector list from the header
 * and the DIFAT chain, build the FAT, read the directory chain, load the mini-FAT, parse the
 * 128-byte directory entries, and then give every entry reachable from the root a slash-separated
 * FullPath. After that the reader is only queried. Each query re-reads stream bytes from the
 * buffer through ReadStreamContent. ParseOle10Native and ParseCompObj are static, so they also
 * accept bytes obtained elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

#nullable enable

namespace WebSite.Helpers
{
    /// <summary>
    /// An instance keeps the caller's array and does not copy it. Sector lookups, FAT chains and
    /// directory entries are all fixed once the constructor returns, so a failed parse surfaces
    /// only as an exception from the constructor.
    /// </summary>
    public sealed class CfbReader
    {
        // Ole10Native names are ANSI (code page 1252), not the UTF-8 that Encoding.Default is on .NET.
        private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

        // ---------------------------
        // Constants
        // ---------------------------
        private const uint FREESECT = 0xFFFFFFFF;
        /// <summary>
        /// These markers sit above every usable sector ID. ReadSector refuses to read any of them.
        /// </summary>
        private const uint ENDOFCHAIN = 0xFFFFFFFE;
        private const uint FATSECT = 0xFFFFFFFD;
        private const uint DIFSECT = 0xFFFFFFFC;

        /// <summary>
        /// Every sector read copies bytes out of this array, and sector N starts at
        /// (N+1)*_sectorSize.
        /// </summary>
        private readonly byte[] _buf;
        /// <summary>
        /// The size is 1 shifted by the header's sector shift: a shift of 9 gives 512-byte sectors
        /// and a shift of 12 gives 4096.
        /// </summary>
        private readonly int _sectorSize;
        private readonly int _miniSectorSize;
        /// <summary>
        /// Streams whose Size is below this value are read through the mini-FAT. All other streams
        /// use the regular FAT.
        /// </summary>
        private readonly uint _minStreamCutoff;

        /// <summary>
        /// This is the directory chain concatenated as whole sectors, so it can end with unused
        /// entry slots.
        /// </summary>
        private readonly byte[] _dirStream;
        private readonly uint _firstDirSector;
        private readonly uint _firstMiniFatSector;
        private readonly uint _miniFatSectorCount;
        private readonly uint _firstDifSector;
        private readonly uint _difSectorCount;
        private readonly uint _fatSectorCount;
        private readonly uint _firstFatSector;

        /// <summary>
        /// The order matters: FAT entry k comes from sector _fatSectors[k / (_sectorSize/4)].
        /// </summary>
        private readonly List<uint> _fatSectors = new();
        private readonly List<uint> _difSectors = new();
        private readonly List<uint> _miniFatSectors = new();

        /// <summary>
        /// Each FAT sector adds _sectorSize/4 entries, which is 128 for 512-byte sectors. Index i
        /// is the sector that follows sector i.
        /// </summary>
        private readonly List<uint> _fat = new();      // FAT chain table (sector -> next sector / marker)
        private readonly List<uint> _miniFat = new();  // Mini FAT chain table (mini-sector -> next mini-sector / marker)

        /// <summary>
        /// The index in this list equals the entry's SID, which the sibling and child links in
        /// BuildFullPaths rely on.
        /// </summary>
        private readonly List<CfbDirEntry> _dirEntries = new();
        /// <summary>
        /// This stays null until the directory is parsed. Any mini-stream read needs it, so none
        /// can happen earlier in the constructor.
        /// </summary>
        private CfbDirEntry? _root;

        /// <summary>
        /// The steps depend on each other in order: BuildFat needs _fatSectors, every chain read
        /// needs _fat, and mini-stream reads need _root.
        /// </summary>
        public CfbReader(byte[] oleObjectBin)
        {
            _buf = oleObjectBin ?? throw new ArgumentNullException(nameof(oleObjectBin));
            // The header fields end at byte 512: the last of the 109 DIFAT slots starts at 0x4C +
            // 4*108 = 0x1FC and ends at 0x200. Shorter buffers would read past the end.
            if (_buf.Length < 512) throw new InvalidDataException("Buffer quá nhỏ: không phải CFB/OLE.");

            // Check signature
            var sig = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            // The first eight bytes must match the signature exactly, or the constructor throws.
            for (int i = 0; i < sig.Length; i++)
                if (_buf[i] != sig[i]) throw new InvalidDataException("Không phải CFB (signature mismatch).");

            // Parse header
            // Offset 0x1E: Sector shift (power-of-2, e.g., 9 for 512-byte)
            var sectorShift = ReadUInt16(0x1E);
            // Offset 0x20: Mini sector shift (power-of-2, e.g., 6 for 64-byte)
            var miniShift = ReadUInt16(0x20);

            // The header gives sizes as powers of two, for example a mini shift of 6 gives 64-byte
            // mini sectors.
            _sectorSize = 1 << sectorShift;
            _miniSectorSize = 1 << miniShift;

            // Minimum standard stream size (bytes); streams smaller than this live in mini-FAT.
            _minStreamCutoff = ReadUInt32(0x38); // typically 0x00001000

            _fatSectorCount = ReadUInt32(0x2C); // number of FAT sectors
            _firstDirSector = ReadUInt32(0x30); // first directory sector ID
            _firstMiniFatSector = ReadUInt32(0x3C); // first mini-FAT sector ID
            _miniFatSectorCount = ReadUInt32(0x40); // mini-FAT sector count
            _firstDifSector = ReadUInt32(0x44); // first DIFAT sector ID
            _difSectorCount = ReadUInt32(0x48); // DIFAT sector count

            // DIFAT in header has 109 FAT sector IDs
            for (int i = 0; i < 109; i++)
            {
                // The slots are read in order from 0x4C. Free slots are skipped, so the list holds
                // only the FAT sector IDs that are in use.
                uint secId = ReadUInt32(0x4C + 4 * i);
                if (secId != FREESECT) _fatSectors.Add(secId);
            }

            // Follow DIFAT chain if needed
            if (_difSectorCount > 0)
            {
                // The walk stops after _difSectorCount sectors or at ENDOFCHAIN, whichever comes
                // first. A sector ID seen twice means a loop, and the constructor throws.
                uint nextDif = _firstDifSector;
                var seenDif = new HashSet<uint>();
                for (uint iDif = 0; iDif < _difSectorCount && nextDif != ENDOFCHAIN; iDif++)
                {
                    if (!seenDif.Add(nextDif))
                        throw new InvalidDataException("Chuỗi DIFAT bị lặp.");
                    var difBlock = ReadSector(nextDif); // DIFAT is encoded as UInt32[] with last 4 bytes next pointer
                    // For 512-byte sectors, each DIFAT sector holds 127 FAT sector IDs, because
                    // 128 slots minus one next pointer leaves 127.
                    int entries = (_sectorSize / 4) - 1; // last is next pointer
                    for (int j = 0; j < entries; j++)
                    {
                        uint fatId = BitConverter.ToUInt32(difBlock, 4 * j);
                        if (fatId != FREESECT) _fatSectors.Add(fatId);
                    }
                    // The last four bytes of the DIFAT sector name the next DIFAT sector.
                    nextDif = BitConverter.ToUInt32(difBlock, _sectorSize - 4);
                }
            }

            // Build FAT
            BuildFat();

            // Read directory chain
            _dirStream = ReadChainToBuffer(_firstDirSector, useMiniStream: false);

            // Read mini-FAT chain
            if (_miniFatSectorCount > 0 && _firstMiniFatSector != FREESECT)
            {
                // The mini-FAT is itself stored as a regular FAT chain. It is read as raw sectors,
                // so trailing entries may be free markers.
                var miniFatData = ReadChainToBuffer(_firstMiniFatSector, useMiniStream: false);
                // Every four bytes become one entry, so a single 512-byte sector gives 128
                // mini-FAT entries.
                for (int i = 0; i < miniFatData.Length / 4; i++)
                    _miniFat.Add(BitConverter.ToUInt32(miniFatData, 4 * i));
            }

            // Parse directory entries (each 128 bytes)
            int entryCount = _dirStream.Length / 128;
            // A 512-byte directory sector holds 4 entries. Any bytes left after the last whole
            // 128-byte entry are ignored.
            for (int i = 0; i < entryCount; i++)
            {
                // The SID passed in is simply the entry's position in the directory stream.
                var ent = ParseDirEntry(_dirStream, i * 128, i);
                _dirEntries.Add(ent);
            }

            if (_dirEntries.Count == 0) throw new InvalidDataException("Thiếu Directory entries.");
            // Entry 0 is taken as the root without checking its Type. Its StartSector and Size
            // then describe the mini-stream container.
            _root = _dirEntries[0]; // SID 0 is Root Storage (type=5)
            // This runs last because it needs both _root and the full _dirEntries list.
            BuildFullPaths();
        }

        // ---------------------------
        // Public model
        // ---------------------------
        public IReadOnlyList<EntryInfo> Entries
        {
            // Each access builds a new list and reads every stream again. Entries that are not
            // streams get Content null, and an empty CLSID is reported as null.
            get
            {
                var list = new List<EntryInfo>(_dirEntries.Count);
                foreach (var e in _dirEntries)
                {
                    byte[]? content = null;
                    if (e.Type == CfbDirEntryType.Stream)
                        content = ReadStreamContent(e);

                    list.Add(new EntryInfo
                    {
                        FullPath = e.FullPath,
                        Name = e.Name,
                        Content = content,
                        Clsid = (e.Clsid == Guid.Empty) ? null : e.Clsid,
                        Created = e.CreateTime,   // MSI sẽ tính ISO
                        Modified = e.ModifyTime,
                        Type = e.Type,
                        Size = (long)e.Size
                    });
                }
                return list;
            }
        }

        /// <summary>Trả về entry stream theo đường dẫn đầy đủ. Trả null nếu không thấy hoặc không phải stream.</summary>
        public byte[]? GetStream(string fullPath)
        {
            // The first entry whose path matches, ignoring case, wins. Paths start with the root's
            // own name and "/", and entries that cannot be reached from the root have an empty
            // FullPath, so they never match a non-empty path.
            var e = _dirEntries.FirstOrDefault(x => x.FullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
            if (e is null || e.Type != CfbDirEntryType.Stream) return null;
            return ReadStreamContent(e);
        }

        /// <summary>Trả về một danh sách các stream chứa dữ liệu có thể là Ole-embedded.</summary>
        public IEnumerable<EntryInfo> GetEmbeddedOleStreams()
        {
            // This is a lazy iterator: stream bytes are read only as each match is enumerated.
            // Later matches can therefore still throw after earlier ones have been returned.
            foreach (var e in _dirEntries)
            {
                // A stream is selected if its path contains "/Ole", if it ends with
                // "/Ole10Native", or if its name starts with character U+0001.
                if (e.Type != CfbDirEntryType.Stream) continue;
                if (e.FullPath.Contains("/Ole", StringComparison.OrdinalIgnoreCase)
                    || e.FullPath.EndsWith("/Ole10Native", StringComparison.OrdinalIgnoreCase)
                    || e.Name.StartsWith("\u0001", StringComparison.Ordinal))
                {
                    yield return new EntryInfo
                    {
                        FullPath = e.FullPath,
                        Name = e.Name,
                        Content = ReadStreamContent(e),
                        Clsid = (e.Clsid == Guid.Empty) ? null : e.Clsid,
                        Created = e.CreateTime,
                        Modified = e.ModifyTime,
                        Type = e.Type,
                        Size = (long)e.Size
                    };
                }
            }
        }

        // ---------------------------
        // Ole10Native parser
        // Format (classic): 
        // [DWORD total][byte OLEVersion][byte typeFormatFlags][byte unknown1][byte unknown2]
        // then zero-terminated ANSI strings: filename, original path, temp path
        // then DWORD length, then raw bytes.
        // ---------------------------
        public static Ole10NativeData? ParseOle10Native(byte[] buf)
        {
            // Any read past the end, or a negative length, throws inside the try block. The catch
            // turns every such failure into null.
            try
            {
                using var ms = new MemoryStream(buf, writable: false);
                using var br = new BinaryReader(ms, Ansi); // thường là ANSI/CP1252; có thể đổi sang UTF8 nếu cần
                // The leading length field is skipped without being checked against the buffer
                // size.
                _ = br.ReadInt32(); // bỏ qua [total]

                // Offset hợp lệ của v2 luôn ≥ 4
                // -> chỉ “phát hiện” unknown2 nếu nó nằm trong vùng 0x00–0x04
                var startPos = ms.Position;

                // The byte at offset 4 is peeked and the position restored, so the check itself
                // consumes nothing.
                byte peek = br.ReadByte(); // đọc thử 1 byte để xem có phải unknown2 không
                ms.Position = startPos;    // reset lại vị trí

                // Heuristic: OLEVersion chỉ có thể là 1 hoặc 2
                // unknown2 nếu có, thường là 0x00 hoặc 0x02
                if (peek == 0x02 || peek == 0x00)
                {
                    // Đây là OLE1 → bỏ qua 4 byte unknown
                    br.ReadBytes(4);
                }

                // This reads bytes up to a NUL and decodes them with code page 1252. A missing NUL
                // ends in EndOfStreamException, and the method then returns null.
                string ReadZ()
                {
                    var bytes = new List<byte>(128);
                    byte b;
                    while ((b = br.ReadByte()) != 0)
                        bytes.Add(b);
                    return Ansi.GetString(bytes.ToArray());
                }

                var FileName = ReadZ();
                var OriginalPath = ReadZ();
                var TempPath = ReadZ();

                // BinaryReader.ReadBytes returns fewer bytes when the buffer is short, so Data can
                // be shorter than dataLen without causing a failure.
                var dataLen = br.ReadInt32();
                var data = br.ReadBytes(dataLen);

                return new Ole10NativeData
                {
                    FileName = FileName,
                    OriginalPath = OriginalPath,
                    TempPath = TempPath,
                    Data = data
                };
            }
            catch { return null; }
        }
        // --- CompObj stream: ProgID detection ---
        // CompObj layouts vary across versions. Common simple layout:
        // [DWORD version][DWORD flags][string ansiUserType][string ansiClipboardFormat]...[string unicode...]
        public static CompObjInfo? ParseCompObj(byte[] buf)
        {
            try
            {
                // The first 28 bytes are skipped as a fixed-size prefix, and buffers shorter than
                // that yield null.
                using var ms = new MemoryStream(buf, writable: false);
                using var br = new BinaryReader(ms, Ansi);
                if (ms.Length < 28) return null;
                ms.Position = 28;
                // Unlike ReadZ, this stops at a NUL or at the end of the buffer, so a string with
                // no terminator returns whatever is left. Past the end it returns an empty string.
                string AnsiUserType()
                {
                    var bytes = new List<byte>(64);
                    while (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        var b = br.ReadByte();
                        if (b == 0) break;
                        bytes.Add(b);
                    }
                    return Ansi.GetString(bytes.ToArray());
                }
                var userType = AnsiUserType();
                var clipFormat = AnsiUserType(); // read next c-string (actually same loop)
                var progIdAnsi = AnsiUserType(); // third c-string in many files
                return new CompObjInfo
                {
                    AnsiUserType = userType,
                    AnsiClipboardFormat = clipFormat
                };
            }
            catch { return null; }
        }
        // ---------------------------
        // Internals: FAT/Mini-FAT/Directory
        // ---------------------------
        private void BuildFat()
        {
            // Read each FAT sector and append to _fat
            foreach (var fatSec in _fatSectors)
            {
                // Sectors are appended in _fatSectors order, which makes the FAT index equal the
                // sector ID across all FAT sectors.
                var fatData = ReadSector(fatSec);
                for (int i = 0; i < _sectorSize / 4; i++)
                    _fat.Add(BitConverter.ToUInt32(fatData, 4 * i));
            }
        }

        /// <summary>
        /// The result is always a new array of exactly _sectorSize bytes. Marker IDs and sectors
        /// that would run past the buffer throw InvalidDataException.
        /// </summary>
        private byte[] ReadSector(uint sectorId)
        {
            // Sector IDs are 0-based; data begins at offset (sectorId+1)*sectorSize
            if (sectorId == FREESECT || sectorId == ENDOFCHAIN || sectorId == FATSECT || sectorId == DIFSECT)
                throw new InvalidDataException($"Yêu cầu đọc sector đặc biệt: {sectorId:X8}");

            // The header takes one sector-sized slot before sector 0, so sector 3 of a 512-byte
            // file starts at 4 * 512 = 2048.
            long off = (long)(sectorId + 1) * _sectorSize;
            if (off < 0 || off + _sectorSize > _buf.Length)
                throw new InvalidDataException("Sector vượt phạm vi buffer.");

            var res = new byte[_sectorSize];
            Buffer.BlockCopy(_buf, (int)off, res, 0, _sectorSize);
            return res;
        }

        /// <summary>
        /// The result is always whole sectors or mini sectors. ReadStreamContent trims it to the
        /// entry's Size.
        /// </summary>
        private byte[] ReadChainToBuffer(uint firstSector, bool useMiniStream)
        {
            if (firstSector == FREESECT || firstSector == ENDOFCHAIN || firstSector == FREESECT)
                return Array.Empty<byte>();

            var chunks = new List<byte[]>();

            if (!useMiniStream)
            {
                // Standard FAT chain
                uint cur = firstSector;
                // A free marker inside a chain exceeds the FAT length, so the bounds check below
                // throws for it.
                while (cur != ENDOFCHAIN)
                {
                    if (cur >= (uint)_fat.Count)
                        throw new InvalidDataException("Sector ngoài bảng FAT.");
                    // A valid chain cannot visit more sectors than the FAT has entries, so
                    // reaching that count means the chain loops.
                    if (chunks.Count >= _fat.Count)
                        throw new InvalidDataException("Chuỗi FAT bị lặp.");
                    var data = ReadSector(cur);
                    chunks.Add(data);
                    cur = _fat[(int)cur];
                }
                return Concat(chunks);
            }
            else
            {
                // Mini-stream FAT chain (actually a stream inside the Root Entry storage)
                if (_root == null) throw new InvalidOperationException("Root chưa sẵn sàng.");

                // Mini-stream container is the root's stream (use standard FAT)
                byte[] rootStream = ReadChainToBuffer(_root.StartSector, false);

                // The whole mini-stream container is read from the root's regular FAT chain again
                // on every mini-stream read.
                int miniSize = _miniSectorSize;

                uint cur = firstSector;
                while (cur != ENDOFCHAIN)
                {
                    if (cur >= (uint)_miniFat.Count)
                        throw new InvalidDataException("Mini sector ngoài bảng mini-FAT.");
                    if (chunks.Count >= _miniFat.Count)
                        throw new InvalidDataException("Chuỗi mini-FAT bị lặp.");
                    // Mini sector offsets count from the start of the root's stream, not the file,
                    // so mini sector 5 of size 64 starts at byte 320.
                    long off = (long)cur * miniSize;
                    if (off < 0 || off + miniSize > rootStream.Length)
                        throw new InvalidDataException("Mini sector vượt phạm vi.");

                    var part = new byte[miniSize];
                    Buffer.BlockCopy(rootStream, (int)off, part, 0, miniSize);
                    chunks.Add(part);

                    cur = _miniFat[(int)cur];
                }
                return Concat(chunks);
            }
        }

        /// <summary>
        /// The result length is the sum of all part lengths, so an empty list gives an empty array.
        /// </summary>
        private static byte[] Concat(List<byte[]> parts)
        {
            var buf = new byte[parts.Sum(a => a.Length)];
            int o = 0;
            foreach (var p in parts)
            {
                Buffer.BlockCopy(p, 0, buf, o, p.Length);
                o += p.Length;
            }
            return buf;
        }

        private CfbDirEntry ParseDirEntry(byte[] dir, int off, int sid)
        {
            // Directory Entry Layout (128 bytes)
            var de = new CfbDirEntry();

            // The name length field at 0x40 counts bytes including the terminating NUL. Halving it
            // gives UTF-16 units, for example 22 bytes gives 11 units.
            int nameCharCountUnits = BitConverter.ToUInt16(dir, off + 0x40) / 2; // byte-count includes NUL
            if (nameCharCountUnits > 0)
            {
                // The byte count is capped at the 64-byte name field, then trailing NULs are
                // trimmed. A zero length leaves Name as an empty string.
                int nameBytes = Math.Min(64, nameCharCountUnits * 2);
                var nameUtf16 = Encoding.Unicode.GetString(dir, off + 0x00, nameBytes);
                de.Name = nameUtf16.TrimEnd('\0');
            }
            // The type byte is cast directly, so values outside the enum are kept as their raw
            // numbers.
            de.Type = (CfbDirEntryType)dir[off + 0x42];
            de.Color = dir[off + 0x43];
            de.LeftSiblingSid = BitConverter.ToInt32(dir, off + 0x44);
            de.RightSiblingSid = BitConverter.ToInt32(dir, off + 0x48);
            de.ChildSid = BitConverter.ToInt32(dir, off + 0x4C);

            // CLSID (16 bytes), stored mixed-endian → use System.Guid
            var clsidBytes = new byte[16];
            Buffer.BlockCopy(dir, off + 0x50, clsidBytes, 0, 16);
            // The Guid byte-array constructor reads the first three fields little-endian, which
            // matches how the CLSID is stored.
            de.Clsid = new Guid(clsidBytes);

            de.StateBits = BitConverter.ToUInt32(dir, off + 0x60);

            // 0x64: CreationTime (FILETIME UTC), 0x6C: ModificationTime (FILETIME UTC)
            long ftCreate = BitConverter.ToInt64(dir, off + 0x64);
            long ftMod = BitConverter.ToInt64(dir, off + 0x6C);
            // Nếu bằng 0 thì trả null
            de.CreateTime = FileTimeToDateTimeNullable(ftCreate);
            de.ModifyTime = FileTimeToDateTimeNullable(ftMod);

            // StartSector points into the FAT or the mini-FAT depending on Size, and
            // ReadStreamContent makes that choice.
            de.StartSector = BitConverter.ToUInt32(dir, off + 0x74);
            de.Size = BitConverter.ToUInt64(dir, off + 0x78);
            de.Sid = sid;

            return de;
        }
        /// <summary>
        /// Zero or negative values mean no time was recorded. Values beyond DateTime's range are
        /// caught and also give null.
        /// </summary>
        private static DateTime? FileTimeToDateTimeNullable(long fileTime)
        {
            if (fileTime <= 0) return null;
            try { return DateTime.FromFileTimeUtc(fileTime); } catch { return null; }
        }

        /// <summary>
        /// All paths are reset first, so entries that cannot be reached from the root keep an empty
        /// FullPath. This matters to GetStream and Entries.
        /// </summary>
        private void BuildFullPaths()
        {
            foreach (var d in _dirEntries)
                d.FullPath = "";
            // Gán path cho root, duyệt từ con
            _root!.FullPath = _root.Name + "/";

            // Duyệt bằng ngăn xếp; mỗi entry chỉ được thăm một lần
            var visited = new HashSet<int> { _root.Sid };
            var pending = new Stack<(int Sid, CfbDirEntry Parent)>();
            // A stored 0xFFFFFFFF link reads as -1 through ToInt32, which means "no entry" here.
            if (_root.ChildSid != -1) pending.Push((_root.ChildSid, _root));
            while (pending.Count > 0)
            {
                var (sid, parent) = pending.Pop();
                // SIDs that are out of range are skipped. The visited set lets each entry be
                // placed once, so a looping tree cannot recurse forever.
                if (sid < 0 || sid >= _dirEntries.Count || !visited.Add(sid)) continue;
                var e = _dirEntries[sid];
                // Ghi path
                e.FullPath = parent.FullPath + e.Name +
                    ((e.Type == CfbDirEntryType.Storage || e.Type == CfbDirEntryType.Root) ? "/" : "");
                // Anh em trái/phải cùng cha, con nhận entry này làm cha
                if (e.RightSiblingSid != -1) pending.Push((e.RightSiblingSid, parent));
                // Siblings inherit the same parent, while the child takes this entry as its
                // parent. A stream inside a storage therefore gets the storage's path plus its own
                // name.
                if (e.ChildSid != -1) pending.Push((e.ChildSid, e));
                if (e.LeftSiblingSid != -1) pending.Push((e.LeftSiblingSid, parent));
            }
        }

        /// <summary>
        /// If Size is 100 with the default cutoff of 4096, the stream is read from mini sectors.
        /// Two 64-byte mini sectors give 128 bytes, which are trimmed to 100.
        /// </summary>
        private byte[]? ReadStreamContent(CfbDirEntry e)
        {
            if (e.Type != CfbDirEntryType.Stream) return null;
            if (e.Size == 0) return Array.Empty<byte>();

            // If size < cutoff → mini-stream (use mini-FAT and mini-sector size)
            byte[] data = e.Size < _minStreamCutoff
                ? ReadChainToBuffer(e.StartSector, useMiniStream: true)
                : ReadChainToBuffer(e.StartSector, useMiniStream: false);

            // Trim to exact size from directory entry
            if ((ulong)data.LongLength > e.Size)
            {
                // The trimmed length is cast to int, so only a Size that fits in an int is
                // expected here.
                var trimmed = new byte[(int)e.Size];
                Buffer.BlockCopy(data, 0, trimmed, 0, (int)e.Size);
                return trimmed;
            }
            // If the chain is shorter than Size, the shorter buffer is returned as it is.
            return data;
        }

        // ---------------------------
        // Utilities
        // ---------------------------
        private ushort ReadUInt16(int off) => BitConverter.ToUInt16(_buf, off);
        private uint ReadUInt32(int off) => BitConverter.ToUInt32(_buf, off);

        // --- Convenience: auto-extract Ole10Native / probe CompObj ---
        public Ole10NativeData? TryExtractOle10Native()
        {
            // The first stream named Ole10Native in SID order is used, ignoring case, wherever it
            // sits in the tree.
            var native = _dirEntries.FirstOrDefault(d =>
                d.Type == CfbDirEntryType.Stream &&
                d.Name.Equals("Ole10Native", StringComparison.OrdinalIgnoreCase));
            if (native == null) return null;
            var bytes = ReadStreamContent(native);
            if (bytes == null) return null;
            return ParseOle10Native(bytes);
        }

        public CompObjInfo? TryReadCompObj()
        {
            // The name must match exactly under ordinal comparison, including the leading U+0001
            // character.
            var comp = _dirEntries.FirstOrDefault(d =>
                d.Type == CfbDirEntryType.Stream &&
                d.Name.Equals("\u0001CompObj", StringComparison.Ordinal));
            if (comp == null) return null;
            var bytes = ReadStreamContent(comp);
            if (bytes == null) return null;
            return ParseCompObj(bytes);
        }

        // ---------------------------
        // Types
        // ---------------------------
        private class CfbDirEntry
        {
            public string Name = "";
            public CfbDirEntryType Type;
            public int Color;
            /// <summary>
            /// Sibling and child links are SIDs into _dirEntries, and -1 means there is none.
            /// </summary>
            public int LeftSiblingSid;
            public int RightSiblingSid;
            public int ChildSid;
            public Guid Clsid;
            public uint StateBits;
            public DateTime? CreateTime;
            public DateTime? ModifyTime;
            public uint StartSector;
            public ulong Size;
            /// <summary>
            /// Sid equals this entry's index in _dirEntries.
            /// </summary>
            public int Sid;
            public string FullPath = "";
        }

        /// <summary>
        /// ParseOle10Native fills this: three decoded strings and the embedded bytes.
        /// </summary>
        public sealed class Ole10NativeData
        {
            public string FileName { get; set; } = "";
            public string OriginalPath { get; set; } = "";
            public string TempPath { get; set; } = "";
            public byte[] Data { get; set; } = Array.Empty<byte>();
        }

        public sealed class CompObjInfo
        {
            public string AnsiUserType { get; set; } = "";
            public string AnsiClipboardFormat { get; set; } = "";
        }

        /// <summary>
        /// The values mirror the directory type byte. Other bytes are kept unchanged as unnamed
        /// enum values.
        /// </summary>
        public enum CfbDirEntryType : byte
        {
            Unknown = 0,
            Storage = 1,
            Stream = 2,
            Root = 5
        }

        /// <summary>
        /// Thông tin entry cho mục đích Viết lại MSI OLE
        /// </summary>
        public struct EntryInfo
        {
            public string FullPath;
            public string Name;
            /// <summary>
            /// This is null for storages and the root, and holds the trimmed bytes for streams.
            /// </summary>
            public byte[]? Content;
            public Guid? Clsid;
            public DateTime? Created, Modified;
            public CfbDirEntryType Type;
            /// <summary> kích cỡ dữ liệu luồng </summary>
            public long Size;
        }
    }
}
