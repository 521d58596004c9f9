using System.IO;

namespace Darkroom.Core;

/// <summary>
/// A TIFF, written directly: strips of the picture (uncompressed, or Deflate, or LZW — the compressed ones
/// given a horizontal-differencing pass first), the metadata as IFD entries.  A transparent picture keeps
/// its alpha as an extra sample.
/// </summary>
public static class TiffWriter
{
    public static byte[] Write(Raster r, TiffKind kind, ExifTags exif, byte[]? xmp, byte[]? icc, int? dpi)
    {
        // The alpha sample is kept only when some pixel is actually see-through; an opaque
        // four-channel picture becomes plain RGB.
        bool alpha = r.Channels == 4 && r.AnyTransparency();
        bool grey = r.Channels == 1;
        int spp = grey ? 1 : alpha ? 4 : 3;
        int w = r.Width, h = r.Height, row = w * spp, sc = r.Channels;
        // A strip's pixels are independent of every other's — the differencing passes a row's left
        // neighbour only — so the packing, differencing and compressing of the strips runs on all the
        // cores.
        int rowsPerStrip = Math.Clamp(256 * 1024 / row, 1, h);
        // Strips of about 256 KB of row data, never fewer than one row; e.g. a 3000-pixel RGB row
        // of 9000 bytes gives 29 rows.
        int strips = (h + rowsPerStrip - 1) / rowsPerStrip;
        var packed = new byte[strips][];
        var src = r.Data;
        Parallel.For(0, strips, s =>
        {
            // rows is the strip's row count; only the last strip may be shorter.
            int y0 = s * rowsPerStrip, rows = Math.Min(rowsPerStrip, h - y0);
            var buf = new byte[rows * row];
            for (int y = 0; y < rows; y++)
            {
                int pix = (y0 + y) * w * sc, o = y * row;
                if (grey) src.AsSpan(pix, w).CopyTo(buf.AsSpan(o));
                else
                    for (int i = 0; i < w; i++, pix += sc)
                    {
                        // Raster bytes are in B, G, R order; TIFF wants R, G, B.
                        buf[o] = src[pix + 2]; buf[o + 1] = src[pix + 1]; buf[o + 2] = src[pix];
                        if (spp == 4) buf[o + 3] = src[pix + 3];
                        o += spp;
                    }
                // Differences right to left, in place, so each byte's left neighbour in the row is still
                // the original when it's taken (byte-wrapping, so a difference is at worst a whole byte).
                // With nothing to difference, the packing loop above is already the whole job.
                if (kind != TiffKind.None)
                    for (int i = (y + 1) * row - 1; i >= y * row + spp; i--) buf[i] -= buf[i - spp];
            }
            packed[s] = kind switch
            {
                TiffKind.Deflate => Deflate(buf),
                TiffKind.Lzw => Lzw(buf),
                _ => buf,
            };
        });

        using var ms = new MemoryStream();
        using var wr = new BinaryWriter(ms);
        // Little-endian header; the IFD offset after it stays zero until the IFD's place is known.
        wr.Write((byte)'I'); wr.Write((byte)'I'); wr.Write((ushort)42); wr.Write(0u);

        var stripOff = new uint[strips];
        var stripLen = new uint[strips];
        for (int s = 0; s < strips; s++)
        {
            // Keeps every offset within a uint with room left for the IFD.
            if (ms.Length + packed[s].Length > 0xfbffffffL) throw new InvalidDataException(
                "The picture is too large for a TIFF file (4 GB at most).");
            stripOff[s] = (uint)ms.Position; stripLen[s] = (uint)packed[s].Length;
            wr.Write(packed[s]);
            // Each strip starts on an even offset, as TIFF offsets require.
            if ((ms.Position & 1) == 1) wr.Write((byte)0);
        }

        // The IFD — the structure entries build themselves, the metadata joins them.
        var ifd = new ExifTags();
        if (exif != null)
        {
            ifd.Ifd0.AddRange(exif.Ifd0);
            ifd.Exif.AddRange(exif.Exif);
            ifd.Gps.AddRange(exif.Gps);
            ifd.Interop.AddRange(exif.Interop);
        }
        var structure = new List<ExifEntry>
        {
            ExifTags.Long(256, (uint)w), ExifTags.Long(257, (uint)h),
            ExifTags.Shorts(258, Enumerable.Repeat((ushort)8, spp).ToArray()),
            ExifTags.Short(259, (ushort)(kind switch { TiffKind.Deflate => 8, TiffKind.Lzw => 5, _ => 1 })),
            ExifTags.Short(262, (ushort)(grey ? 1 : 2)),
            ExifTags.Longs(273, stripOff), ExifTags.Short(277, (ushort)spp),
            ExifTags.Long(278, (uint)rowsPerStrip), ExifTags.Longs(279, stripLen),
            ExifTags.Short(284, 1),
        };
        // Predictor 2 marks the horizontal differencing that compression applies.
        if (kind != TiffKind.None) structure.Add(ExifTags.Short(317, 2));
        // ExtraSamples 2: unassociated alpha.
        if (alpha) structure.Add(ExifTags.Short(338, 2));
        if (xmp != null && xmp.Length > 0) structure.Add(ExifTags.Bytes(ExifTags.TagXmp, 1, xmp));
        if (icc != null && icc.Length > 0) structure.Add(ExifTags.Bytes(ExifTags.TagIcc, 7, icc));
        // Tags this writer sets replace any copied from the source metadata.
        ifd.Ifd0.RemoveAll(e => structure.Any(s => s.Tag == e.Tag));
        ifd.Ifd0.AddRange(structure);

        if (dpi is int d) ifd.SetDpi(d);
        else if (ifd.Dpi == 0) ifd.SetDpi(96);
        if (ifd.Ifd0.All(e => e.Tag != ExifTags.TagOrientation)) ifd.Orientation = 1;  // a declared orientation
        long ifdPos = ms.Position;
        wr.Write(ifd.Build((uint)ifdPos, false));
        wr.Flush();
        var a = ms.ToArray();
        // Patches the first IFD offset into the header.
        BitConverter.GetBytes((uint)ifdPos).CopyTo(a, 4);
        return a;
    }

    /// <summary>A strip's own Deflate stream: zlib header, raw deflate, Adler-32 of the strip.</summary>
    private static byte[] Deflate(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(raw);
        return ms.ToArray();
    }

    /// <summary>
    /// LZW as TIFF wants it: 9..12-bit codes, the dictionary cleared (code 256) when full, MSB-first
    /// packing — the caller does the differencing first.  A hash table for the dictionary, rather than the
    /// textbook per-code children lists.
    /// </summary>
    public static byte[] Lzw(byte[] raw)
    {
        var o = new MemoryStream(raw.Length / 2 + 16);
        ulong acc = 0; int accBits = 0, bits = 9;
        void Put(int code)
        {
            acc = acc << bits | (uint)code; accBits += bits;
            while (accBits >= 8) { o.WriteByte((byte)(acc >> (accBits - 8))); accBits -= 8; }
        }
        const int ClearCode = 256, EoiCode = 257;
        // limit is the largest code that fits in the present width.
        int next = EoiCode + 1, limit = (1 << bits) - 1;
        var dict = new Dictionary<int, int>(8192);
        Put(ClearCode);
        int cur = -1;
        foreach (var b in raw)
        {
            // The first byte only starts a string.
            if (cur < 0) { cur = b; continue; }
            int key = cur << 8 | b;
            // Keys are prefix code and next byte; codes reach at most 4093, so cur << 8 | b fits
            // an int.
            if (dict.TryGetValue(key, out int code)) { cur = code; continue; }
            Put(cur); cur = b;
            dict[key] = next++;
            // The codes widen as soon as the next code to be assigned no longer fits — a decoder's
            // dictionary runs one step behind the encoder's, so it widens at the same code.  The
            // dictionary is cleared before it runs out of 12-bit codes.
            if (next == 4094) { dict.Clear(); next = EoiCode + 1; Put(ClearCode); bits = 9; limit = (1 << bits) - 1; }
            else if (next > limit) limit = (1 << ++bits) - 1;
        }
        // The last code counts toward the width too, so a decoder reading it changes width at the
        // same point.
        if (cur >= 0) { Put(cur); next++; if (next == 4094) { Put(ClearCode); bits = 9; } else if (next > limit) bits++; }
        Put(EoiCode);
        // Remaining bits are padded with zeros on the right to end on a byte.
        if (accBits > 0) o.WriteByte((byte)(acc << (8 - accBits)));
        return o.ToArray();
    }
}
