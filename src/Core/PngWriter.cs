using System.IO;

namespace Darkroom.Core;

/// <summary>A PNG, written directly, its rows filtered in parallel.</summary>
/// <remarks>
/// Every row is filtered against a predecessor packed afresh from the original pixels rather than taken
/// from the previous row's work, so the rows are independent of each other and spread across the cores.
/// A GIF24 picture of at most 256 colours is written with a palette.
/// </remarks>
public static class PngWriter
{
    /// <summary>
    /// The picture with the metadata, density and padding of <paramref name="m"/>, written in by the
    /// container's own writer. Fast filters no row, for a PNG that is only passed on to another encoder.
    /// </summary>
    public static byte[] Write(Raster r, MetaOut m, PngEffort effort) =>
        Containers.Png(Write(r, null!, null, null, m.Dpi, effort == PngEffort.Fast ? 0 : -1), m, recompress: false);

    /// <summary>
    /// strategy: -1 picks a filter per row, 0 to 4 forces that filter for every row.
    /// </summary>
    public static byte[] Write(Raster r, ExifTags exif, byte[]? xmp, byte[]? icc, int? dpi, int strategy = -1)
    {
        int w = r.Width, h = r.Height, sc = r.Channels;

        // A palette of up to 256 colours for GIF24 when it fits, so the block compresses well.
        // `pal` doubles as the switch: a non-null dictionary means «write colour type 3».
        Dictionary<uint, int>? pal = null;
        var bits = 8;
        if (r.Format == PixelFormat.GIF24)
        {
            var palette = new Dictionary<uint, int>();
            var fits = true;
            for (int p = 0; p < r.Data.Length; p += sc)
            {
                // Colour key packed as A<<24 | B<<16 | G<<8 | R from the raster's byte order; grey
                // repeats its value in all three colour bytes and is opaque.
                uint k = sc == 1 ? r.Data[p] * 0x010101u | 0xff000000
                                 : r.Data[p] | (uint)r.Data[p + 1] << 8 | (uint)r.Data[p + 2] << 16 |
                                   (sc == 4 ? (uint)r.Data[p + 3] << 24 : 0xff000000u);
                if (!palette.ContainsKey(k))
                {
                    // A 257th distinct colour abandons the palette; the truecolour path is used
                    // instead.
                    if (palette.Count == 256) { fits = false; break; }
                    palette[k] = palette.Count;
                }
            }
            if (fits)
            {
                pal = palette;
                // Bit depth is the smallest that holds every index, e.g. 5 colours need 3 bits, so
                // 4 is used.
                bits = palette.Count <= 2 ? 1 : palette.Count <= 4 ? 2 : palette.Count <= 16 ? 4 : 8;
            }
        }

        int colourType = pal != null ? 3 : (sc == 1 ? 0 : sc == 4 ? 6 : 2);
        // Palette rows round up to whole bytes: 10 pixels at 4 bits take (40 + 7) / 8 = 5 bytes.
        int rowBytes = pal != null ? (w * bits + 7) / 8 : w * (colourType == 0 ? 1 : colourType == 4 ? 2 : colourType == 6 ? 4 : 3);
        // Filters step back at least one byte even when several sub-byte pixels share it.
        int bpp = Math.Max(1, pal != null ? bits / 8 : (colourType == 0 ? 1 : colourType == 4 ? 2 : colourType == 6 ? 4 : 3));

        void PackRow(byte[] row, int y)
        {
            var s = y * w * sc;
            if (pal != null)
            {
                // Sub-byte indices are OR-ed in, so the row must start zeroed.
                Array.Clear(row);
                for (int x = 0; x < w; x++, s += sc)
                {
                    uint k = sc == 1 ? r.Data[s] * 0x010101u | 0xff000000
                                     : r.Data[s] | (uint)r.Data[s + 1] << 8 | (uint)r.Data[s + 2] << 16 |
                                       (sc == 4 ? (uint)r.Data[s + 3] << 24 : 0xff000000u);
                    int pi = pal[k];
                    // Leftmost pixel sits in the high bits: at 2 bits, pixel 1 shifts by 8 - 2 - 2
                    // = 4.
                    if (bits == 8) row[x] = (byte)pi; else row[(x * bits) / 8] |= (byte)((pi << (8 - bits - x * bits % 8)));
                }
                return;
            }
            switch (colourType)
            {
                case 0:
                    if (sc == 1) r.Data.AsSpan(s, w).CopyTo(row);
                    else for (int x = 0; x < w; x++, s += sc) row[x] = r.Data[s];
                    break;
                case 4:
                    for (int x = 0; x < w; x++, s += 4) { row[x * 2] = r.Data[s]; row[x * 2 + 1] = r.Data[s + 3]; }
                    break;
                case 2:
                    if (sc == 1)
                        for (int x = 0; x < w; x++) { var v = r.Data[s + x]; row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = v; }
                    else for (int x = 0; x < w; x++, s += sc) { row[x * 3] = r.Data[s + 2]; row[x * 3 + 1] = r.Data[s + 1]; row[x * 3 + 2] = r.Data[s]; }
                    break;
                default:
                    for (int x = 0; x < w; x++, s += 4)
                    { row[x * 4] = r.Data[s + 2]; row[x * 4 + 1] = r.Data[s + 1]; row[x * 4 + 2] = r.Data[s]; row[x * 4 + 3] = r.Data[s + 3]; }
                    break;
            }
        }

        byte[] Packed(int strategy, int y0, int rows)
        {
            // Each row is its filter byte followed by rowBytes of data; long keeps the size from
            // overflowing before allocation.
            var packed = new byte[(long)rows * (rowBytes + 1)];
            Parallel.For(0, rows,
                () => (row: new byte[rowBytes], prev: new byte[rowBytes], tmp: new byte[rowBytes]),
                (y, __, bufs) =>
                {
                    var (row, prev, tmp) = bufs;
                    int yy = y0 + y;
                    int o = y * (rowBytes + 1);
                    PackRow(row, yy);
                    if (strategy == 0) { row.CopyTo(packed, o + 1); return bufs; }
                    // The row above is repacked from the source so no row waits on another; row 0
                    // filters against zeros.
                    if (yy > 0) PackRow(prev, yy - 1); else Array.Clear(prev);
                    int f = strategy;
                    if (strategy < 0)
                    {
                        // None / Sub / Up / Average / Paeth per row, whichever minimises the filtered row
                        // read as signed bytes.  The Paeth attempt stops as soon as its (only growing) sum
                        // passes that of the best so far.
                        long best = long.MaxValue;
                        for (int c = 0; c < 5; c++)
                        {
                            long score = Filter(c, row, prev, tmp, bpp, best);
                            if (score < best) { best = score; f = c; }
                        }
                    }
                    // Rerun with no early stop, since the tries left tmp holding the last filter
                    // tried, not the winner.
                    Filter(f, row, prev, tmp, bpp, long.MaxValue);
                    packed[o] = (byte)f;
                    tmp.CopyTo(packed, o + 1);
                    return bufs;
                }, _ => { });
            return packed;
        }

        // The file: signature, IHDR, the metadata, the image, IEND.
        using var ms = new MemoryStream();
        void Chunk(MemoryStream o, string type, byte[] data)
        {
            o.Write(Endian.Be(data.Length, 4));
            var td = new byte[4 + data.Length];
            for (int k = 0; k < 4; k++) td[k] = (byte)type[k];
            data.CopyTo(td, 4);
            o.Write(td);
            // The CRC covers the type and the data, but not the length.
            o.Write(Endian.Be((int)Crc32(td), 4));
        }

        static uint Crc32(byte[] data)
        {
            uint c = 0xffffffffu;
            foreach (var b in data)
            {
                c ^= b;
                // The reflected form of the standard CRC-32 polynomial, as PNG chunks require.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }

        var ihdr = new byte[13];
        Endian.Bw32(ihdr, 0, w);
        Endian.Bw32(ihdr, 4, h);
        ihdr[8] = (byte)bits; ihdr[9] = (byte)colourType;

        var meta = new List<ExifEntry>();
        if (exif != null) meta.AddRange(exif.SharedMetadata());
        // iTXt and iCCP open with their keyword, flags and method; the profile is stored compressed.
        if (xmp != null) meta.Add(ExifTags.Bytes(ExifTags.TagXmp, 1, [.. "XML:com.adobe.xmp\0\0\0\0\0"u8, .. xmp]));
        if (icc != null) meta.Add(ExifTags.Bytes(ExifTags.TagIcc, 7, [.. "ICC profile\0\0"u8, .. Adler.DeflateMax(icc)]));

        if (exif == null)
        {
            // Without EXIF, the density comes from the dpi given, else any resolution found in the
            // other metadata, else 96.
            var (dx, dy) = dpi is int d ? (d, d) : (ExifTags.ResolutionOf(ExifTags.Parse(meta), out var rx) ? (rx, rx) : (96, 96));
            var phys = new byte[9];
            // pHYs stores pixels per metre: 96 dpi gives round(96 / 0.0254) = 3780.
            Endian.Bw32(phys, 0, (int)Math.Round(dx / 0.0254));
            Endian.Bw32(phys, 4, (int)Math.Round(dy / 0.0254));
            // Unit 1 marks the values as per metre.
            phys[8] = 1;
            meta.Add(ExifTags.Bytes(9, 2, phys));
        }

        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(ms, "IHDR", ihdr);
        foreach (var m in meta) Chunk(ms, m.Tag == ExifTags.TagXmp ? "iTXt" : m.Tag == ExifTags.TagIcc ? "iCCP" : m.Tag == 9 ? "pHYs" : "eXIf", m.Data);
        // Palette pictures are never filtered, so the adaptive pass is skipped for them.
        var packedAll = pal == null ? Packed(strategy, 0, h) : [];
        if (pal != null)
        {
            // PLTE (from the palette, in index order), then tRNS when any colour is see-through.
            var plte = new byte[pal.Count * 3];
            var trns = new List<byte>();
            foreach (var (k, i) in pal)
            {
                // The key holds R in its low byte, so this reads the bytes in B, G, R order.
                plte[i * 3] = (byte)(k >> 16); plte[i * 3 + 1] = (byte)(k >> 8); plte[i * 3 + 2] = (byte)k;
                trns.Add((byte)(k >> 24));
            }
            Chunk(ms, "PLTE", plte);
            // tRNS is written only when some colour is not fully opaque.
            if (trns.Exists(a => a != 255)) Chunk(ms, "tRNS", trns.ToArray());
        }
        if (pal == null)
        {
            // The compressed stream is cut into IDATs of at most 1 GB; concatenated, they are one zlib
            // stream again.
            var z = Adler.DeflateMax(packedAll);
            // Well under a chunk length's 2^31 - 1 limit.
            const int chunkMax = 1 << 30;
            for (int o = 0; o < z.Length; o += chunkMax)
                Chunk(ms, "IDAT", z[o..Math.Min(z.Length, o + chunkMax)]);
        }
        else
        {
            Chunk(ms, "IDAT", Adler.DeflateMax(Packed(0, 0, h)));
        }
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    /// <summary>
    /// Filter one row into <paramref name="dst"/> and return the sum of its bytes' magnitudes, read as
    /// signed 8-bit values.  The Paeth filter stops once the sum exceeds <paramref name="stopAt"/> — the
    /// sum only grows, so that can't change which filter wins.
    /// </summary>
    private static long Filter(int f, byte[] cur, byte[] prev, byte[] dst, int bpp, long stopAt)
    {
        long sum = 0;
        int n = cur.Length;
        switch (f)
        {
            case 0: for (int i = 0; i < n; i++) { dst[i] = cur[i]; sum += Abs(dst[i]); } break;
            case 1: for (int i = 0; i < n; i++) { dst[i] = (byte)(cur[i] - (i < bpp ? 0 : cur[i - bpp])); sum += Abs(dst[i]); } break;
            case 2: for (int i = 0; i < n; i++) { dst[i] = (byte)(cur[i] - prev[i]); sum += Abs(dst[i]); } break;
            case 3: for (int i = 0; i < n; i++) { dst[i] = (byte)(cur[i] - ((i < bpp ? 0 : cur[i - bpp]) + prev[i]) / 2); sum += Abs(dst[i]); } break;
            default:
                for (int i = 0; i < n; i++)
                {
                    int a = i < bpp ? 0 : cur[i - bpp], b = prev[i], c = i < bpp ? 0 : prev[i - bpp];
                    int p = a + b - c;
                    int da = Math.Abs(p - a), db = Math.Abs(p - b), dc = Math.Abs(p - c);
                    dst[i] = (byte)(cur[i] - (da <= db && da <= dc ? a : db <= dc ? b : c));
                    sum += Abs(dst[i]);
                    // The sum only grows, so once it passes the best so far this filter can no
                    // longer win.
                    if (sum > stopAt) return sum;
                }
                break;
        }
        return sum;
    }

    /// <summary>The magnitude of a byte read as a signed 8-bit value.</summary>
    private static int Abs(byte b) => b < 128 ? b : 256 - b;
}
