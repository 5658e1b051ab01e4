/*
 * Reads Windows Metafile and Enhanced Metafile bytes one record at a time and replays each record
 * as calls on a GdiTarget. GdiTarget holds the drawing state, the object table and the output. A
 * shared abstract base keeps the byte buffer D and offers bounds-checked little-endian readers,
 * plus decoders for pens, brushes, LOGFONT fonts, ANSI or Symbol text, and DIB images. Each Parse
 * method sets D first and then walks the records by their size fields. It handles state records
 * directly and hands drawing records to Draw or Record. Every helper takes absolute offsets into
 * D, so D must be set before any helper runs.
 */
using System.Buffers.Binary;
using System.Text;
using SkiaSharp;

namespace ZalbeTra.Server.Core.WordImport.Wmf
{
    /// <summary>Shared reading helpers of the two record players.</summary>
    internal abstract class MetafileReader
    {
        /// <summary>
        /// Holds the whole metafile being played. Parse assigns it, so a parser instance plays one
        /// file at a time.
        /// </summary>
        protected byte[] D = Array.Empty<byte>();
        /// <summary>
        /// Registers the code-pages provider so that Encoding.GetEncoding can return the Windows
        /// ANSI code pages chosen in Ansi. Without it, .NET Core has no such pages. The static
        /// constructor runs once, before the type is first used.
        /// </summary>
        static MetafileReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        /// <summary>
        /// A read that would pass the end of D throws, so a truncated record stops the parse
        /// instead of reading past the buffer. For example, S16(9) on a 10-byte buffer throws
        /// because 9 + 2 &gt; 10.
        /// </summary>
        protected short S16(int o) => o + 2 <= D.Length ? BinaryPrimitives.ReadInt16LittleEndian(D.AsSpan(o)) : throw new EmfParseException("Bản ghi bị cắt.");
        /// <summary>
        /// Reinterprets the same 16 bits as unsigned, so a value that S16 reads as -1 comes back as
        /// 65535.
        /// </summary>
        protected ushort U16(int o) => (ushort)S16(o);
        protected int S32(int o) => o + 4 <= D.Length ? BinaryPrimitives.ReadInt32LittleEndian(D.AsSpan(o)) : throw new EmfParseException("Bản ghi bị cắt.");
        protected uint U32(int o) => (uint)S32(o);
        /// <summary>
        /// Reinterprets the raw 32 bits as an IEEE single. XFORM matrices are read this way.
        /// </summary>
        protected float F32(int o) => BitConverter.Int32BitsToSingle(S32(o));
        /// <summary>
        /// Takes the bytes in the order red, green, blue and ignores the fourth byte. A colour past
        /// the end of D gives black instead of throwing.
        /// </summary>
        protected SKColor Rgb(int o) => o + 3 <= D.Length ? new SKColor(D[o], D[o + 1], D[o + 2]) : SKColors.Black;

        /// <summary>
        /// Only the low four bits of style matter. A value of 5 marks a null pen, 1 to 4 select
        /// dash patterns, and anything else is solid. For example, style 0x0102 has low bits 2 and
        /// gets the pattern {1, 1}.
        /// </summary>
        protected static GdiTarget.GPen Pen(int style, float width, SKColor c) => new()
        {
            Color = c, Width = width, Null = (style & 0xF) == 5,
            Dash = (style & 0xF) switch { 1 => new float[] { 3, 1 }, 2 => new float[] { 1, 1 }, 3 => new float[] { 3, 1, 1, 1 }, 4 => new float[] { 3, 1, 1, 1, 1, 1 }, _ => null }
        };

        /// <summary>
        /// Style 1 gives a null brush. Every other style, including hatched ones, fills with the
        /// solid colour c.
        /// </summary>
        protected static GdiTarget.GBrush Brush(int style, SKColor c) => new() { Color = c, Null = style == 1 };

        /// <summary>LOGFONT at offset o; the face name is UTF-16 (EMF) or ANSI (WMF).</summary>
        protected GdiTarget.GFont Font(int o, bool wide)
        {
            // A weight of 600 or more counts as bold, so 700 is bold and 400 is not.
            var f = new GdiTarget.GFont
            {
                Height = S32OrS16(o, wide, 0), Escapement = S32OrS16(o, wide, 2),
                Bold = S32OrS16(o, wide, 4) >= 600,
            };
            // b is the italic byte, which follows five 32-bit fields (20 bytes) in EMF or five
            // 16-bit fields (10 bytes) in WMF. The byte at b+2 is not read, and the face name
            // starts 8 bytes after b.
            int b = o + (wide ? 20 : 10);
            f.Italic = D[b] != 0; f.Underline = D[b + 1] != 0; f.Charset = D[b + 3];
            int face = b + 8;
            // The face name can be up to 32 UTF-16 characters (64 bytes) in EMF or 32 single bytes
            // in WMF. The read is clipped to the bytes left in D.
            string name = wide
                ? Encoding.Unicode.GetString(D, face, Math.Min(64, D.Length - face))
                : Encoding.Latin1.GetString(D, face, Math.Min(32, D.Length - face));
            // The name is cut at the first NUL and trimmed. An empty result leaves Face at
            // whatever GFont already holds.
            var nul = name.IndexOf('\0');
            name = (nul >= 0 ? name[..nul] : name).Trim();
            if (name.Length > 0) f.Face = name;
            return f;
        }

        // LOGFONT fields are 16-bit in WMF and 32-bit in EMF: height, width, escapement, orientation, weight.
        private float S32OrS16(int o, bool wide, int field) => wide ? S32(o + (field == 0 ? 0 : field == 2 ? 8 : 16)) : S16(o + (field == 0 ? 0 : field == 2 ? 4 : 8));

        /// <summary>Decode ANSI text in the font's charset; Symbol-font letters become their Unicode forms.</summary>
        protected static string Ansi(byte[] bytes, GdiTarget.GFont font)
        {
            // Charset 2, or a face called Symbol in any letter case, maps each byte through
            // SymbolChar instead of a code page.
            if (font.Charset == 2 || font.Face.Equals("Symbol", StringComparison.OrdinalIgnoreCase))
                return new string(bytes.Select(SymbolChar).ToArray());
            // Each listed charset picks a Windows code page. Any other charset, including 0, falls
            // back to 1252.
            int cp = font.Charset switch { 163 => 1258, 238 => 1250, 204 => 1251, 161 => 1253, 162 => 1254, 177 => 1255, 178 => 1256, 186 => 1257, 222 => 874, 128 => 932, 134 => 936, 129 => 949, 136 => 950, _ => 1252 };
            // If the code page cannot be obtained, the bytes decode as Latin1, one character per
            // byte, so the text is still produced.
            try { return Encoding.GetEncoding(cp).GetString(bytes); } catch { return Encoding.Latin1.GetString(bytes); }
        }

        /// <summary>
        /// Both strings hold 26 characters and are indexed by letter position. Byte 0x42 gives
        /// SymUpper[1], and byte 0x62 gives SymLower[1].
        /// </summary>
        private const string SymUpper = "ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ";
        private const string SymLower = "αβχδεφγηιϕκλμνοπθρστυϖωξψζ";
        /// <summary>
        /// Covers the non-letter bytes that have a replacement. Any byte not found here and outside
        /// the letter ranges keeps its own code point.
        /// </summary>
        private static readonly Dictionary<byte, char> SymOther = new()
        {
            [0x22] = '∀', [0x24] = '∃', [0x27] = '∋', [0x2A] = '∗', [0x2D] = '−', [0x40] = '≅', [0x5C] = '∴', [0x5E] = '⊥',
            [0xA2] = '′', [0xA3] = '≤', [0xA5] = '∞', [0xA7] = '♣', [0xAB] = '↔', [0xAC] = '←', [0xAD] = '↑', [0xAE] = '→',
            [0xAF] = '↓', [0xB0] = '°', [0xB1] = '±', [0xB2] = '″', [0xB3] = '≥', [0xB4] = '×', [0xB5] = '∝', [0xB6] = '∂',
            [0xB7] = '•', [0xB8] = '÷', [0xB9] = '≠', [0xBA] = '≡', [0xBB] = '≈', [0xBC] = '…', [0xC4] = '⊗', [0xC5] = '⊕',
            [0xC6] = '∅', [0xC7] = '∩', [0xC8] = '∪', [0xC9] = '⊃', [0xCA] = '⊇', [0xCB] = '⊄', [0xCC] = '⊂', [0xCD] = '⊆',
            [0xCE] = '∈', [0xCF] = '∉', [0xD0] = '∠', [0xD1] = '∇', [0xD5] = '∏', [0xD6] = '√', [0xD7] = '⋅', [0xD8] = '¬',
            [0xD9] = '∧', [0xDA] = '∨', [0xDB] = '⇔', [0xDC] = '⇐', [0xDD] = '⇑', [0xDE] = '⇒', [0xDF] = '⇓', [0xE1] = '〈',
            [0xE5] = '∑', [0xE6] = '(', [0xE7] = '|', [0xE8] = '(', [0xE9] = '[', [0xEA] = '|', [0xEB] = '[', [0xEC] = '{',
            [0xED] = '{', [0xEE] = '{', [0xEF] = '|', [0xF1] = '〉', [0xF2] = '∫', [0xF6] = ')', [0xF7] = '|', [0xF8] = ')',
            [0xF9] = ']', [0xFA] = '|', [0xFB] = ']', [0xFC] = '}', [0xFD] = '}', [0xFE] = '}',
        };
        /// <summary>
        /// Letter ranges are checked first, then the table, and anything else passes through
        /// unchanged. For example, 0x31 stays '1'.
        /// </summary>
        private static char SymbolChar(byte b) =>
            b is >= 0x41 and <= 0x5A ? SymUpper[b - 0x41] : b is >= 0x61 and <= 0x7A ? SymLower[b - 0x61]
            : SymOther.TryGetValue(b, out var c) ? c : (char)b;

        /// <summary>A DIB (BITMAPINFO + bits) as a bitmap, by prefixing a BMP file header.</summary>
        protected SKBitmap? Dib(int info, int infoLen, int bits, int bitsLen)
        {
            // Returns null when either part is empty or runs past D, so callers skip the image
            // instead of failing.
            if (infoLen <= 0 || bitsLen <= 0 || info + infoLen > D.Length || bits + bitsLen > D.Length) return null;
            // Builds a 14-byte BMP file header in front of the data: 'BM', the total size at
            // offset 2, and the pixel offset at 10. With infoLen 1064 the pixels start at 1078.
            var bmp = new byte[14 + infoLen + bitsLen];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + infoLen);
            // The header and the bits are copied back to back because a record may store them
            // apart. SKBitmap.Decode returns null on data Skia cannot read.
            Buffer.BlockCopy(D, info, bmp, 14, infoLen);
            Buffer.BlockCopy(D, bits, bmp, 14 + infoLen, bitsLen);
            return SKBitmap.Decode(bmp);
        }
    }

    /// <summary>Plays a Windows Metafile (optionally with the placeable header) into a <see cref="GdiTarget"/>.</summary>
    internal sealed class WmfParser : MetafileReader
    {
        public void Parse(byte[] wmf, GdiTarget g)
        {
            // D must be set before any reader below is called.
            D = wmf;
            int pos = 0;
            var frame = new SKRect(0, 0, 0, 0);
            float ppu = 1;
            // The placeable header is 22 bytes long. Its bounds sit at offsets 6 to 12 and its
            // units per inch at 14. The ppu value 96/inch converts units to 96-DPI pixels, so 1440
            // units per inch gives about 0.0667. A value of 0 keeps ppu at 1.
            if (wmf.Length >= 22 && U32(0) == 0x9AC6CDD7)
            {
                frame = new SKRect(S16(6), S16(8), S16(10), S16(12)).Standardized;
                int inch = U16(14);
                ppu = inch > 0 ? 96f / inch : 1;
                pos = 22;
            }
            // An 18-byte standard header must follow. Its size in 16-bit words, read at pos+2, is
            // skipped, so 9 words moves pos on by 18 bytes.
            if (pos + 18 > wmf.Length) throw new EmfParseException("WMF quá ngắn.");
            int headerWords = U16(pos + 2);
            pos += headerWords * 2;
            // Begin runs at most once, on the first drawing record. Earlier window records can
            // therefore still supply the frame. If the frame is still empty by then, BeginWmf is
            // not called.
            bool begun = false;
            void Begin()
            {
                if (begun) return;
                begun = true;
                if (frame.Width > 0 && frame.Height > 0)
                {
                    // Keep the picture at a sensible pixel size.
                    var side = Math.Max(frame.Width, frame.Height) * ppu;
                    // Scales ppu so the longest side lands between 64 and 2000 pixels. A side of
                    // 20000 at ppu 1 becomes ppu 0.1, and a side of 32 doubles ppu.
                    if (side < 64) ppu *= 64 / side; else if (side > 2000) ppu *= 2000 / side;
                    g.BeginWmf(frame, ppu);
                }
            }
            // Without a placeable header the window (set by the first records) gives the frame.
            float wox = 0, woy = 0, wex = 0, wey = 0;
            // Each record has a size in 16-bit words (4 bytes), then a 2-byte function, with
            // parameters from pos+6. The size is doubled as a long so it cannot overflow.
            while (pos + 6 <= wmf.Length)
            {
                long size = U32(pos) * 2L;
                int func = U16(pos + 4);
                // Function 0 ends playback. A size under 6 bytes cannot hold the record header,
                // and a zero size would never move pos forward.
                if (func == 0 || size < 6) break;
                if (pos + size > wmf.Length) throw new EmfParseException("Bản ghi WMF vượt quá tệp.");
                int p = pos + 6;
                // Single-point parameters come in reverse order, so S16(p+2) is x and S16(p) is y.
                switch (func)
                {
                    case 0x0103: g.SetMapMode(S16(p)); break;
                    case 0x020B: wox = S16(p + 2); woy = S16(p); g.SetWindowOrg(wox, woy); break;
                    case 0x020C:
                        wex = S16(p + 2); wey = S16(p); g.SetWindowExt(wex, wey);
                        // Without a frame, the first nonzero extent sets it from the current
                        // origin and the absolute extent. Origin (0,0) with extent (2000,-1000)
                        // gives 0,0,2000,1000. Later extents leave it unchanged because its width
                        // is then above zero.
                        if (frame.Width <= 0 && wex != 0 && wey != 0) frame = new SKRect(wox, woy, wox + Math.Abs(wex), woy + Math.Abs(wey));
                        break;
                    case 0x020D: g.SetViewportOrg(S16(p + 2), S16(p)); break;
                    case 0x020E: g.SetViewportExt(S16(p + 2), S16(p)); break;
                    case 0x0201: g.SetBkColor(Rgb(p)); break;
                    case 0x0102: g.SetBkMode(S16(p)); break;
                    case 0x0209: g.SetTextColor(Rgb(p)); break;
                    case 0x012E: g.TextAlign = U16(p); break;
                    case 0x0106: g.SetPolyFill(S16(p)); break;
                    case 0x001E: g.SaveDC(); break;
                    case 0x0127: g.RestoreDC(S16(p)); break;
                    // Reads style, then width at p+2. The value at p+4 is skipped and the colour
                    // is read from p+6.
                    case 0x02FA: g.AddObject(Pen(U16(p), S16(p + 2), Rgb(p + 6))); break;
                    case 0x02FC: g.AddObject(Brush(U16(p), Rgb(p + 2))); break;
                    case 0x02FB: g.AddObject(Font(p, false)); break;
                    // These records still call AddObject, with null, so they take an object slot
                    // just as the decoded objects do.
                    case 0x00F7: case 0x0142: case 0x01F9: case 0x06FF: g.AddObject(null); break;
                    case 0x012D: g.SelectObject(U16(p)); break;
                    case 0x01F0: g.DeleteObject(U16(p)); break;
                    default:
                        // Any function not handled above is treated as drawing. Begin runs first
                        // so the frame is fixed before anything is drawn.
                        Begin();
                        Draw(g, func, p, (int)size - 6);
                        break;
                }
                pos += (int)size;
            }
        }

        /// <summary>
        /// Points in arrays are stored x first, unlike the single-point records.
        /// </summary>
        private SKPoint Pt(int o) => new(S16(o), S16(o + 2));
        /// <summary>
        /// Reorders the four values into SKRect's left, top, right, bottom. Stored values 100, 200,
        /// 10, 20 give SKRect(20, 10, 200, 100).
        /// </summary>
        private SKRect Box(int o) => new(S16(o + 6), S16(o + 4), S16(o + 2), S16(o)); // bottom, right, top, left

        private void Draw(GdiTarget g, int func, int p, int len)
        {
            switch (func)
            {
                case 0x0214: g.MoveTo(S16(p + 2), S16(p)); break;
                case 0x0213: g.LineTo(S16(p + 2), S16(p)); break;
                case 0x0325: case 0x0324:
                {
                    // A count comes first, then n points of 4 bytes each. Poly gets true only for
                    // 0x0324.
                    int n = S16(p);
                    var pts = Enumerable.Range(0, n).Select(i => Pt(p + 2 + i * 4)).ToList();
                    g.Poly(pts, func == 0x0324);
                    break;
                }
                case 0x0538:
                {
                    // The polygon count comes first, then one count per polygon, then all points
                    // packed together. With polys 2 and counts 3 and 4, the points start at p+6,
                    // and the second polygon starts at p+18.
                    int polys = U16(p), q = p + 2 + polys * 2;
                    var list = new List<IReadOnlyList<SKPoint>>();
                    for (int i = 0; i < polys; i++)
                    {
                        int n = U16(p + 2 + i * 2);
                        list.Add(Enumerable.Range(0, n).Select(k => Pt(q + k * 4)).ToList());
                        q += n * 4;
                    }
                    g.PolyPoly(list, true);
                    break;
                }
                case 0x041B: g.Rect(Box(p)); break;
                // The two values before the box are passed with p+2 first and p as the second
                // value.
                case 0x061C: g.Rect(Box(p + 4), S16(p + 2), S16(p)); break;
                case 0x0418: g.Ellipse(Box(p)); break;
                case 0x0817: case 0x081A: case 0x0830:
                    // The box follows four coordinates: a start point from p+6 and p+4, and an end
                    // point from p+2 and p, each as x, y. The kind is 0 for 0x0817, 1 for 0x0830
                    // and 2 for 0x081A.
                    g.Arc(Box(p + 8), new SKPoint(S16(p + 6), S16(p + 4)), new SKPoint(S16(p + 2), S16(p)),
                        func == 0x0817 ? 0 : func == 0x0830 ? 1 : 2);
                    break;
                case 0x0521:
                {
                    // The string is padded to an even length, so n = 5 gives sl = 6. The y and x
                    // values follow the padding.
                    int n = S16(p), sl = (n + 1) & ~1;
                    var s = Ansi(D.AsSpan(p + 2, n).ToArray(), g.Font);
                    g.Text(s, S16(p + 2 + sl + 2), S16(p + 2 + sl));
                    break;
                }
                case 0x0A32:
                {
                    // When either bit of 0x6 is set in opts, 8 bytes are skipped before the
                    // string.
                    float y = S16(p), x = S16(p + 2);
                    int n = S16(p + 4), opts = U16(p + 6), q = p + 8;
                    if ((opts & 0x6) != 0) q += 8;
                    // The string read is clipped to D. q then moves past the padded string.
                    var s = Ansi(D.AsSpan(q, Math.Min(n, D.Length - q)).ToArray(), g.Font);
                    q += (n + 1) & ~1;
                    // Widths are read only if all n 16-bit values fit inside the record. Otherwise
                    // dx is null.
                    float[]? dx = q + n * 2 <= p + len ? Enumerable.Range(0, n).Select(i => (float)S16(q + i * 2)).ToArray() : null;
                    g.Text(s, x, y, dx);
                    break;
                }
                case 0x0F43: // STRETCHDIB: rop(4) usage(2) srcH srcW srcY srcX destH destW destY destX, DIB
                {
                    // The DIB follows 22 bytes of fixed parameters. The destination is x at p+20,
                    // y at p+18, width at p+16 and height at p+14.
                    int dib = p + 22;
                    var bmp = DibAt(dib, p + len);
                    // The parser owns each decoded bitmap and disposes of it right after Image
                    // returns.
                    if (bmp != null) { g.Image(bmp, SKRect.Create(S16(p + 20), S16(p + 18), S16(p + 16), S16(p + 14))); bmp.Dispose(); }
                    break;
                }
                case 0x0B41: // DIBSTRETCHBLT: rop(4) srcH srcW srcY srcX destH destW destY destX, DIB
                {
                    int dib = p + 20;
                    // A record with nothing after its fixed fields carries no DIB and is skipped.
                    if (dib >= p + len) break;
                    var bmp = DibAt(dib, p + len);
                    if (bmp != null) { g.Image(bmp, SKRect.Create(S16(p + 18), S16(p + 16), S16(p + 14), S16(p + 12))); bmp.Dispose(); }
                    break;
                }
                case 0x0940: // DIBBITBLT: rop(4) srcY srcX height width destY destX, DIB
                {
                    int dib = p + 16;
                    if (dib >= p + len) break;
                    var bmp = DibAt(dib, p + len);
                    if (bmp != null) { g.Image(bmp, SKRect.Create(S16(p + 14), S16(p + 12), S16(p + 10), S16(p + 8))); bmp.Dispose(); }
                    break;
                }
            }
        }

        /// <summary>
        /// Needs a full 40-byte info header within the record. The palette has clr entries, or
        /// 2^bits when clr is 0 and bits is 8 or fewer. Three 12-byte masks are added when
        /// compression is 3 and the header is 40 bytes. At 8 bits with clr 0, the info size is 40 +
        /// 1024 = 1064 and the bits run to the end of the record.
        /// </summary>
        private SKBitmap? DibAt(int dib, int end)
        {
            if (dib + 40 > end) return null;
            int hdr = S32(dib), bits = S16(dib + 14), clr = S32(dib + 32), comp = S32(dib + 16);
            int colors = clr > 0 ? clr : bits <= 8 ? 1 << bits : 0;
            int info = hdr + colors * 4 + (comp == 3 && hdr == 40 ? 12 : 0);
            return Dib(dib, info, dib + info, end - dib - info);
        }
    }

    /// <summary>Plays an Enhanced Metafile into a <see cref="GdiTarget"/>. EMF+ comments are skipped (the EMF
    /// records that follow them carry the same drawing).</summary>
    internal sealed class EmfParser : MetafileReader
    {
        public void Parse(byte[] emf, GdiTarget g)
        {
            D = emf;
            // The file must be at least 88 bytes, start with record type 1 and carry the expected
            // signature value at offset 40.
            if (emf.Length < 88 || U32(0) != 1 || U32(40) != 0x464D4520) throw new EmfParseException("Không phải EMF.");
            g.EmfHeader(new SKRect(S32(8), S32(12), S32(16), S32(20)));
            // Starts at 0, so the header also passes through Record, where no case matches its
            // type.
            int pos = 0;
            while (pos + 8 <= emf.Length)
            {
                int type = S32(pos);
                long size = U32(pos + 4);
                // Size is in bytes and covers the 8-byte record header. Type 14 stops playback.
                if (size < 8 || pos + size > emf.Length) throw new EmfParseException("Bản ghi EMF hỏng.");
                if (type == 14) break;
                Record(g, type, pos + 8, (int)size - 8);
                pos += (int)size;
            }
        }

        private SKPoint P32(int o) => new(S32(o), S32(o + 4));
        private SKPoint P16(int o) => new(S16(o), S16(o + 2));
        private SKRect Box(int o) => new(S32(o), S32(o + 4), S32(o + 8), S32(o + 12));
        /// <summary>
        /// 16-bit points take 4 bytes each and 32-bit points take 8.
        /// </summary>
        private List<SKPoint> Points(int o, int n, bool small) => Enumerable.Range(0, n).Select(i => small ? P16(o + i * 4) : P32(o + i * 8)).ToList();

        private void Record(GdiTarget g, int t, int p, int len)
        {
            switch (t)
            {
                case 2: case 3: case 4: case 5: case 6:
                case 85: case 86: case 87: case 88: case 89:
                {
                    // Points start at p+20, after 16 bytes of bounds and the count at p+16. Types
                    // 2 and 5 become Bezier calls; 3, 4 and 6 become Poly calls with flags k==3
                    // and k==6.
                    bool small = t >= 85;
                    int k = small ? t - 83 : t;   // 85→2 … 89→6
                    var pts = Points(p + 20, S32(p + 16), small);
                    if (k == 2) g.Bezier(pts, false);
                    else if (k == 5) g.Bezier(pts, true);
                    else g.Poly(pts, k == 3, k == 6);
                    break;
                }
                case 7: case 8: case 90: case 91:
                {
                    bool small = t >= 90;
                    // The per-polygon counts start at p+24, and the points follow them. With polys
                    // 2, q starts at p+32.
                    int polys = S32(p + 16), q = p + 24 + polys * 4;
                    var list = new List<IReadOnlyList<SKPoint>>();
                    for (int i = 0; i < polys; i++)
                    {
                        int n = S32(p + 24 + i * 4);
                        list.Add(Points(q, n, small));
                        q += n * (small ? 4 : 8);
                    }
                    // Closed only for types 8 and 91.
                    g.PolyPoly(list, t is 8 or 91);
                    break;
                }
                case 9: g.SetWindowExt(S32(p), S32(p + 4)); break;
                case 10: g.SetWindowOrg(S32(p), S32(p + 4)); break;
                case 11: g.SetViewportExt(S32(p), S32(p + 4)); break;
                case 12: g.SetViewportOrg(S32(p), S32(p + 4)); break;
                case 17: g.SetMapMode(S32(p)); break;
                case 18: g.SetBkMode(S32(p)); break;
                case 19: g.SetPolyFill(S32(p)); break;
                case 22: g.TextAlign = U32(p); break;
                case 24: g.SetTextColor(Rgb(p)); break;
                case 25: g.SetBkColor(Rgb(p)); break;
                case 27: g.MoveTo(S32(p), S32(p + 4)); break;
                case 33: g.SaveDC(); break;
                case 34: g.RestoreDC(S32(p)); break;
                case 35: g.SetWorld(Xform(p)); break;
                case 36: g.ModifyWorld(Xform(p), S32(p + 24)); break;
                case 37:
                {
                    uint h = U32(p);
                    // When the high bit is set, the low 31 bits give a stock index, so 0x80000004
                    // selects stock 4.
                    if ((h & 0x80000000) != 0) g.SelectStock((int)(h & 0x7FFFFFFF)); else g.SelectObject((int)h);
                    break;
                }
                // Reads the handle at p, style at p+4, width at p+8 and colour at p+16. Type 95
                // reads style, width and colour from p+20, p+24 and p+32.
                case 38: g.SetObject(S32(p), Pen(S32(p + 4), S32(p + 8), Rgb(p + 16))); break;
                case 95: g.SetObject(S32(p), Pen(S32(p + 20), S32(p + 24), Rgb(p + 32))); break;
                case 39: g.SetObject(S32(p), Brush(S32(p + 4), Rgb(p + 8))); break;
                // These brushes are stored as plain gray, whatever the record contains.
                case 93: case 94: g.SetObject(S32(p), new GdiTarget.GBrush { Color = SKColors.Gray }); break;
                case 82: g.SetObject(S32(p), Font(p + 4, true)); break;
                case 40: g.DeleteObject(S32(p)); break;
                case 42: g.Ellipse(Box(p)); break;
                case 43: g.Rect(Box(p)); break;
                case 44: g.Rect(Box(p), S32(p + 16), S32(p + 20)); break;
                case 45: case 46: case 47: case 55:
                    // Type 46 gives kind 1 and type 47 gives kind 2. Types 45 and 55 give kind 0.
                    g.Arc(Box(p), P32(p + 16), P32(p + 24), t == 46 ? 1 : t == 47 ? 2 : 0);
                    break;
                case 54: g.LineTo(S32(p), S32(p + 4)); break;
                case 59: g.BeginPath(); break;
                case 60: g.EndPath(); break;
                case 61: g.CloseFigure(); break;
                case 62: g.FinishPath(true, false); break;
                case 63: g.FinishPath(true, true); break;
                case 64: g.FinishPath(false, true); break;
                case 83: case 84:
                {
                    // bounds(16) graphicsMode(4) exScale(4) eyScale(4) then EMRTEXT: ref(8) chars(4) offString(4) options(4) rect(16) offDx(4)
                    int et = p + 28;
                    // The string and dx offsets count from the record start, which lies 8 bytes
                    // before p. Type 84 uses 2 bytes per character and type 83 uses 1 byte.
                    float x = S32(et), y = S32(et + 4);
                    int n = S32(et + 8), off = S32(et + 12), offDx = S32(et + 36);
                    int rec = p - 8;
                    if (n <= 0 || rec + off < 0 || rec + off + n * (t == 84 ? 2 : 1) > D.Length) break;
                    var s = t == 84 ? Encoding.Unicode.GetString(D, rec + off, n * 2) : Ansi(D.AsSpan(rec + off, n).ToArray(), g.Font);
                    // Each width takes 4 bytes. dx is null when there is no dx offset or the
                    // widths would pass the end of D.
                    float[]? dx = offDx > 0 && rec + offDx + n * 4 <= D.Length ? Enumerable.Range(0, n).Select(i => (float)S32(rec + offDx + i * 4)).ToArray() : null;
                    g.Text(s, x, y, dx);
                    break;
                }
                case 81: // STRETCHDIBITS
                {
                    int rec = p - 8;
                    // The destination x and y are at p+16 and p+20, and its width and height at
                    // p+64 and p+68. The info and bits offsets, at p+40 and p+48, count from the
                    // record start.
                    var dest = SKRect.Create(S32(p + 16), S32(p + 20), S32(p + 64), S32(p + 68));
                    var bmp = Dib(rec + S32(p + 40), S32(p + 44), rec + S32(p + 48), S32(p + 52));
                    if (bmp != null) { g.Image(bmp, dest); bmp.Dispose(); }
                    break;
                }
            }
        }

        /// <summary>
        /// The six floats fill an affine SKMatrix. The second float becomes SkewY and the third
        /// becomes SkewX. Persp2 is set to 1 so the matrix stays affine.
        /// </summary>
        private SKMatrix Xform(int o) => new()
        {
            ScaleX = F32(o), SkewY = F32(o + 4), SkewX = F32(o + 8), ScaleY = F32(o + 12),
            TransX = F32(o + 16), TransY = F32(o + 20), Persp2 = 1
        };
    }
}
