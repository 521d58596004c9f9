using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Darkroom.Core;

/// <summary>
/// How a file holds together, the checks it keeps about itself, and what it still
/// holds inside once its own header is rebuilt.
/// </summary>
public static class Containers
{
    /// <summary>
    /// A JPEG rebuilt with its header segments replaced: the JFIF or Adobe segment
    /// kept, the given metadata written in, the picture data copied through and
    /// the file padded to the size asked for.
    /// </summary>
    public static byte[] Jpeg(byte[] jpeg, MetaOut m)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidDataException("Not a JPEG file.");

        using var header = new MemoryStream(jpeg.Length + (int)Math.Min(m.Bytes, 64 << 20) + 1024);
        header.Write([0xFF, 0xD8]);
        int b = 2;
        byte[] jfif = null, adobe = null;
        int end = -1;
        while (b + 4 <= jpeg.Length) {
            if (jpeg[b] != 0xFF)
                throw new InvalidDataException("The JPEG header is damaged.");

            int marker = jpeg[b + 1];
            // Runs of 0xFF before a marker are padding; stepping one byte at a time reaches the
            // real marker code.
            if (marker == 0xFF) { // Fill byte before a marker.
                b++;
                continue;
            }

            int length = jpeg[b + 2] << 8 | jpeg[b + 3];
            if (marker == 0xE0 && length >= 16 && jpeg.AsSpan(b + 4, 5).SequenceEqual("JFIF\0"u8))
                jfif = jpeg.AsSpan(b, length + 2).ToArray();
            else if (marker == 0xEE && length >= 12 && jpeg.AsSpan(b + 4, 5).SequenceEqual("Adobe"u8))
                adobe = jpeg.AsSpan(b, length + 2).ToArray();
            // The first segment that is neither an application segment nor a
            // comment starts what is copied through unchanged.
            else if (marker is not (>= 0xE0 and <= 0xEF or 0xFE)) {
                end = b;
                break;
            }
            b += length + 2;
            // A segment length counts its own two bytes, so anything under 2 cannot be followed.
            if (length < 2) throw new InvalidDataException("The JPEG header is damaged.");
        }

        if (end < 0)
            throw new InvalidDataException("The JPEG has no picture data.");

        // A default JFIF APP0, version 1.1, units 1 (dots per inch), 96 by 96, no thumbnail. Bytes
        // 11 to 17 are the units, the two big-endian densities and the thumbnail width and height.
        jfif ??= [0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 1, 0, 96, 0, 96, 0, 0]; // The JFIF header may not exist and is not mandatory

        // With an Adobe segment present, no JFIF segment is written and the density is not set.
        if (adobe == null) {
            // The density, in dots per inch.
            if (m.Dpi is int d) {
                jfif[11] = 1;
                jfif[12] = (byte)(d >> 8);
                jfif[13] = (byte)d;
                jfif[14] = (byte)(d >> 8);
                jfif[15] = (byte)d;
            }
            if (jfif.Length > 18) // The thumbnail is dropped.
            {
                jfif = jfif[..18];
                // The length field is set back to 16 to match the 18 bytes kept, and the thumbnail
                // size is set to zero.
                jfif[2] = 0; jfif[3] = 16;
                jfif[16] = 0; jfif[17] = 0;
            }

            header.Write(jfif);
        }

        var exif = m.Exif;
        if (exif is { Length: > 0 }) {
            // The 6-byte "Exif\0\0" signature and the 2-byte length field must fit in the 16-bit
            // segment length.
            if (exif.Length + 8 > 0xFFFF)
                throw new InvalidDataException("The EXIF block is too large for a JPEG.");
            Segment(header, 0xE1, ExifSig, exif);
        }

        var xmp = m.Xmp;
        // An XMP packet too large for one segment is left out rather than failing the rebuild.
        if (xmp is { Length: > 0 } && xmp.Length + XmpSig.Length + 2 <= 0xFFFF)
            Segment(header, 0xE1, XmpSig, xmp);

        var icc = m.Icc;
        if (icc is { Length: > 0 }) {
            // 0x10 bytes are held back for the 2-byte length, the 12-byte signature and the 2
            // sequence bytes, so each segment's length field is at most 65535. For example, a
            // 100000-byte profile takes 2 segments.
            int maximum = 0xFFFF - 0x10;
            int total = (icc.Length + maximum - 1) / maximum;
            // Sequence number and count are single bytes, so a profile needing more than 255
            // segments is left out.
            if (total <= 0xFF) {
                for (int i = 0; i < total; i++)
                    Segment(header, 0xE2, [.. IccSig, (byte)(i + 1), (byte)total], icc.AsSpan(i * maximum, Math.Min(maximum, icc.Length - i * maximum)));
            }
        }

        var iptc = m.Iptc;
        // IPTC goes in with no signature of its own, so the payload alone must leave room for the
        // 2-byte length.
        if (iptc is { Length: > 0 and <= 0xFFFF - 2 })
            Segment(header, 0xED, [], iptc);

        if (adobe != null)
            header.Write(adobe);

        // Only the bytes up to the end-of-image marker are copied, so anything stored after it is
        // dropped.
        int scanEnd = JpegEnd(jpeg, end), rest = scanEnd - end;
        long grown = header.Length + rest;
        long grow = m.PadTo - grown;
        while (grow > 0) {
            // Comment segments fill the file up to the size asked for.
            int n = Math.Max((int)Math.Min(grow, 65536 + 1) - 4, 0);
            Segment(header, 0xFE, [], new byte[n]);
            grow -= n + 4;
        }
        header.Write(jpeg, end, rest);
        return header.ToArray();
    }

    static void Segment(Stream o, byte marker, ReadOnlySpan<byte> sig, ReadOnlySpan<byte> payload)
    {
        // One marker, length, and whatever the application defines to put there.
        int length = sig.Length + payload.Length + 2;
        o.Write([0xFF, marker, (byte)(length >> 8), (byte)length]);
        o.Write(sig);
        o.Write(payload);
    }

    static readonly byte[] ExifSig = "Exif\0\0"u8.ToArray();
    static readonly byte[] XmpSig = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();
    static readonly byte[] IccSig = "ICC_PROFILE\0"u8.ToArray();
    static readonly byte[] PngSig = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    static int JpegEnd(byte[] j, int at)
    {
        while (at + 4 <= j.Length) {
            if (j[at] != 0xFF)
                return j.Length;
            int m = j[at + 1];
            if (m == 0xFF) {
                at++;
                continue;
            }
            if (m == 0xD9)
                return at + 2;
            int length = j[at + 2] << 8 | j[at + 3];
            at += length + 2;
            if (m != 0xDA) // sos, then entropy-coded data to find the end of
                continue;
            // Inside scan data, FF 00 is a stuffed byte and FF D0 to FF D7 are restart markers.
            // Neither ends the scan, and any other marker is handed back to the outer loop.
            while (at + 1 < j.Length) {
                if (j[at] != 0xFF) {
                    at++;
                    continue;
                }
                int n = j[at + 1];
                if (n == 0 || (n >= 0xD0 && n <= 0xD7)) { at += 2; continue; }
                if (n == 0xFF) { at++; continue; }
                break; // A marker in the data stream.
            }
        }
        return j.Length;
    }

    public static string JpegDamage(string path)
    {
        // Other processes may keep writing or deleting the file while it is read.
        using var full = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 << 10, FileOptions.SequentialScan);
        // One spare byte past what is read. The step-back at the foot of the loop may need to grow
        // the buffer by one.
        byte[] buffer = new byte[(64 << 10) + 1];
        int have = 0, at = 0;

        bool More() { have = full.Read(buffer, 0, buffer.Length - 1); at = 0; return have > 0; }

        int Next() => at < have || More() ? buffer[at++] : -1;

        if (Next() != 0xFF || Next() != 0xD8)
            return "The file is damaged: it does not start the way a JPG does.";

        bool data = false;

        while (true) {
            int b = Next();

            if (b < 0)
                return "The file is cut short: the end of the picture is missing.";

            if (b != 0xFF)
                return data ? "The file is cut short: the end of the picture is missing."
                    : "The file is damaged: its structure cannot be followed.";

            int n;
            do { n = Next(); } while (n == 0xFF); // Fill bytes before the marker.

            if (n < 0)
                return "The file is cut short: the end of the picture is missing.";

            if (n == 0xD9) // The end of the picture.
                return data ? null : "The file is damaged: it holds no picture data.";

            // Restart markers and TEM stand alone, with no length field.
            if (n is >= 0xD0 and <= 0xD7 or 0x01) // Bare markers, with no length behind them.
                continue;

            int l0 = Next(), l1 = Next();

            if (l1 < 0)
                return "The file is cut short: the end of the picture is missing.";

            // The stored length includes its own two bytes; what is left is the payload to skip.
            long length = (l0 << 8 | l1) - 2;

            if (length < 0)
                return "The file is damaged: its structure cannot be followed.";

            while (length > 0) {
                if (at >= have && !More())
                    return "The file is cut short: the end of the picture is missing.";

                int take = (int)Math.Min(length, have - at);
                at += take;
                length -= take;
            }

            if (n != 0xDA)
                continue;

            data = true;

            // Entropy-coded data runs on until a marker that is neither a stuffed
            // zero nor a restart marker.
            int c;
            while (true) {
                if (at >= have && !More())
                    return "The file is cut short: the end of the picture is missing.";

                // A fast search for the next 0xFF; everything before it is plain scan data.
                int r = Array.IndexOf(buffer, (byte)0xFF, at, have - at);

                if (r < 0) {
                    at = have;
                    continue;
                }

                at = r + 1; // The byte after FF.
                c = Next();

                if (c < 0)
                    return "The file is cut short: the end of the picture is missing.";

                if (c == 0 || (c >= 0xD0 && c <= 0xD7))
                    continue;

                // The 0xFF just read may start the real marker, so it is examined again as the
                // first byte of a pair.
                if (c == 0xFF) { // A fill byte: step back onto it.
                    at--;
                    continue;
                }

                break; // A marker of its own.
            }

            if (c == 0xD9) // EOI at once.
                return null;

            // Step back so the marker is read again by the outer loop.
            if (at >= 2)
                at -= 2;
            else {
                // Here the marker's FF was the last byte of the previous read, so it is no longer
                // in the buffer. The rest is shifted right to make room to put FF and the marker
                // byte back in front. With at at most 1, this grows the data by at most one byte,
                // which the spare byte holds.
                Array.Copy(buffer, at, buffer, 2, have - at);
                buffer[0] = 0xFF;
                buffer[1] = (byte)c;
                have = have - at + 2;
                at = 0;
            }
        }
    }

    /// <summary>
    /// The dimensions in a JPEG's first SOF and whether it is progressive, or
    /// zeros where there is none: the reading that does not decode a thing.
    /// </summary>
    public static (int Width, int Height, bool Progressive) JpegInfo(byte[] j)
    {
        int at = 2;
        while (at + 9 <= j.Length && j[at] == 0xFF) {
            int m = j[at + 1];
            if (m == 0xFF) {
                at++;
                continue;
            }
            // The SOF markers, leaving out C4 (DHT), C8 (reserved) and CC (DAC), which share the
            // range.
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) {
                // SOF payload: precision at +4, then height at +5 and width at +7, both
                // big-endian.
                int width = j[at + 7] << 8 | j[at + 8];
                int height = j[at + 5] << 8 | j[at + 6];
                bool progressive = m is 0xC2 or 0xC6 or 0xCA or 0xCE;
                return (width, height, progressive);
            } else if (m is 0xD9 or 0xDA)
                break;
            at += (j[at + 2] << 8 | j[at + 3]) + 2;
        }
        return (0, 0, false);
    }

    public static void PngChunk(Stream o, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, head[4..]);
        o.Write(head);
        o.Write(data);
        // The CRC covers the chunk type and data, not the length.
        uint crc = Crc32.Update(Crc32.Update(0xFFFFFFFFU, head[4..]), data) ^ 0xFFFFFFFFU;
        BinaryPrimitives.WriteUInt32BigEndian(head, crc);
        o.Write(head[..4]);
    }

    /// <summary>
    /// The metadata chunks written after IHDR: iCCP, pHYs, eXIf and the XMP
    /// packet, each only where there is something to write.
    /// </summary>
    public static void PngMeta(Stream o, MetaOut m)
    {
        if (m.Icc is { Length: > 0 } icc) {
            using MemoryStream body = new();
            // The keyword "ICC profile", its null terminator, then compression method 0.
            body.Write("ICC profile\0\0"u8); // A profile name and the compression method, the only one, inside.
            using (ZLibStream z = new(body, CompressionLevel.SmallestSize, leaveOpen: true))
                z.Write(icc);
            PngChunk(o, "iCCP", body.ToArray());
        }

        if (m.Dpi is int d) {
            Span<byte> ph = stackalloc byte[9];
            // Pixels per metre. For example, 300 dpi gives 11811.
            uint ppm = (uint)Math.Round(d / 0.0254);
            BinaryPrimitives.WriteUInt32BigEndian(ph, ppm);
            BinaryPrimitives.WriteUInt32BigEndian(ph[4..], ppm);
            // Unit 1 means the densities are per metre.
            ph[8] = 1;
            PngChunk(o, "pHYs", ph);
        }

        if (m.Exif is { Length: > 0 } e) PngChunk(o, "eXIf", e);

        // The XMP packet as an uncompressed iTXt chunk.
        if (m.Xmp is { Length: > 0 } x) {
            // Keyword, null, compression flag 0, method 0, then an empty language tag and an empty
            // translated keyword, each null-terminated.
            PngChunk(o, "iTXt", [.. "XML:com.adobe.xmp\0\0\0\0\0"u8, .. x]);
        }
    }

    /// <summary>
    /// A PNG rebuilt chunk by chunk with the given metadata written in, the image
    /// data optionally recompressed and the file padded to the size asked for.
    /// </summary>
    public static byte[] Png(byte[] png, MetaOut m, bool recompress, bool keepText = false)
    {
        if (png.Length < 16 || !png.AsSpan(0, 8).SequenceEqual(PngSig))
            throw new InvalidDataException("Not a PNG file.");

        using var o = new MemoryStream(png.Length + (int)Math.Min(m.Bytes, 64 << 20) + 256);
        using MemoryStream idat = new();
        bool wroteData = false;
        void Flush()
        {
            // The gathered IDAT data goes out once, at the first call that has any.
            if (wroteData || idat.Length == 0) return;
            wroteData = true;
            byte[] data = idat.ToArray();
            if (recompress) {
                byte[] raw = Meta.Inflate(data);
                using MemoryStream z = new();
                using (ZLibStream c = new(z, CompressionLevel.SmallestSize, leaveOpen: true))
                    c.Write(raw);
                // The recompressed data is used only when it is smaller than the original.
                if (z.Length < data.Length)
                    data = z.ToArray();
            }
            // Split into chunks of at most 16 MiB. The p == 0 test still writes one IDAT when the
            // data is empty.
            for (int p = 0; p < data.Length || p == 0; p += 16 << 20)
                PngChunk(o, "IDAT", data.AsSpan(p, Math.Min(16 << 20, data.Length - p)));
        }

        o.Write(PngSig);
        int b = 8;
        while (b + 12 <= png.Length) {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(b));
            string type = Encoding.ASCII.GetString(png, b + 4, 4);
            // A stored length at or above 2^31 turns negative as an int and is treated like a
            // chunk running past the end.
            if (length < 0 || (long)b + 12 + length > png.Length)
                throw new InvalidDataException("The PNG file is cut short.");
            ReadOnlySpan<byte> data = png.AsSpan(b + 8, length);
            b += length + 12;
            // Chunk types not listed here are dropped from the rebuilt file.
            switch (type) {
                case "IHDR":
                    PngChunk(o, type, data);
                    PngMeta(o, m);
                    break;
                case "IDAT":
                    idat.Write(data);
                    break;
                case "IEND":
                    Flush();
                    // The 12 bytes held back are for the IEND chunk still to come.
                    long grow = m.PadTo - (o.Length + 12);
                    while (grow > 0) {
                        // Each pad chunk costs 12 bytes beyond its payload: length, type and CRC.
                        int n = (int)Math.Max(0, Math.Min(grow, 1 << 20) - 12);
                        PngChunk(o, "paDd", new byte[n]);
                        grow -= n + 12;
                    }
                    PngChunk(o, "IEND", ReadOnlySpan<byte>.Empty);
                    return o.ToArray();
                // A density of the file's own is kept only where none is given.
                case "pHYs":
                    if (m.Dpi == null)
                        PngChunk(o, type, data);
                    break;
                // The colour chunks are kept only where no profile is given.
                case "cHRM" or "sRGB" or "gAMA":
                    if (m.Icc == null)
                        PngChunk(o, type, data);
                    break;
                case "tRNS" or "PLTE" or "sBIT" or "bKGD" or "acTL" or "fcTL" or "fdAT":
                    if (type is "fdAT" or "fcTL" && idat.Length > 0)
                        Flush(); // The default image goes out before the first frame.
                    PngChunk(o, type, data);
                    break;
                // Text chunks are copied on request, bar the file's own XMP packet.
                case "tEXt" or "zTXt" or "iTXt" or "tIME":
                    if (keepText && !(type == "iTXt" && data.StartsWith("XML:com.adobe.xmp"u8)))
                        PngChunk(o, type, data);
                    break;
            }
        }
        throw new InvalidDataException("The PNG file has no end marker.");
    }

    /// <summary>
    /// A PNG's chunks, their stored checksums, and the end marker, checked
    /// without decoding anything.
    /// </summary>
    public static string PngDamage(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 << 10);
        byte[] buffer = new byte[8];
        if (file.ReadAtLeast(buffer, 8, false) < 8 || !buffer.AsSpan().SequenceEqual(PngSig))
            return "The file is damaged: it does not start the way a PNG does.";

        byte[] chunk = new byte[64 << 10];

        bool done = false, data = false;

        while (file.ReadAtLeast(buffer, 8, false) == 8) {
            long length = BinaryPrimitives.ReadUInt32BigEndian(buffer);
            string type = Encoding.ASCII.GetString(buffer, 4, 4);

            // The 4-byte CRC after the data must also fit in what is left of the file.
            if (length > file.Length - file.Position - 4)
                return "The file is cut short: part of the picture is missing.";

            uint check = Crc32.Update(0xFFFFFFFFU, buffer.AsSpan(4, 4));

            for (long left = length; left > 0;) {
                int take = file.Read(chunk, 0, (int)Math.Min(left, chunk.Length));
                if (take <= 0)
                    return "The file is cut short: part of the picture is missing.";
                check = Crc32.Update(check, chunk.AsSpan(0, take));
                left -= take;
            }

            if (file.ReadAtLeast(buffer.AsSpan(0, 4), 4, false) < 4)
                return "The file is cut short: part of the picture is missing.";

            // Only critical chunks are held to their checksum.
            if (type.Length == 4 && char.IsAsciiLetterUpper(type[0])
                && (check ^ uint.MaxValue) != BinaryPrimitives.ReadUInt32BigEndian(buffer))
                return "The file is damaged: part of its picture data fails the file's own checksum.";

            if (type == "IDAT")
                data = true;
            if (type == "IEND") {
                done = true;
                break;
            }
        }

        if (!data)
            return "The file is damaged: it holds no picture data.";

        return done ? null : "The file is cut short: its end is missing.";
    }

    /// <summary>
    /// Walks a GIF's blocks from the screen descriptor down to the trailer,
    /// skipping every data sub-block by its length.
    /// </summary>
    public static string? GifDamage(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var buffer = new BufferedStream(file, 64 << 10);

        // Data sub-blocks run until one says it is empty; a length past the end
        // of the file means the file is cut short.
        bool SkipBlocks()
        {
            while (true) {
                int n = buffer.ReadByte();
                if (n < 0) return false;
                if (n == 0) return true;
                // Seeking past the end would not fail, so a sub-block longer than what remains is
                // caught here.
                if (buffer.Position + n > buffer.Length) return false;
                buffer.Seek(n, SeekOrigin.Current);
            }
        }

        byte[] descriptor = new byte[13];
        if (buffer.ReadAtLeast(descriptor, 13, false) < 13)
            return "The file is cut short: part of the picture is missing.";
        // A global colour table follows; its size is 3 × 2^(k+1) bytes for the low three bits k.
        // For example, k = 7 gives 768 bytes.
        if ((descriptor[10] & 0x80) != 0)
            buffer.Seek(3L << ((descriptor[10] & 7) + 1), SeekOrigin.Current);

        bool picture = false;
        while (true) {
            int block = buffer.ReadByte();
            if (block < 0)
                break;
            if (block == 0x3B)
                return picture ? null : "The file is damaged: it holds no picture.";
            if (block == 0x2C) {
                byte[] frame = new byte[9];
                if (buffer.ReadAtLeast(frame, 9, false) < 9)
                    return "The file is cut short: part of the picture is missing.";
                if ((frame[8] & 0x80) != 0)
                    buffer.Seek(3L << ((frame[8] & 7) + 1), SeekOrigin.Current);
                // The LZW minimum code size byte comes before the image data sub-blocks.
                if (buffer.ReadByte() < 0 || !SkipBlocks())
                    return "The file is cut short: part of the picture is missing.";
                picture = true;
            } else if (block == 0x21) {
                // The extension label byte comes before its sub-blocks.
                if (buffer.ReadByte() < 0 || !SkipBlocks())
                    return "The file is cut short: part of the picture is missing.";
            } else return "The file is damaged: its structure cannot be followed.";
        }
        return "The file is cut short: part of the picture is missing.";
    }

    /// <summary>
    /// The width, height, bit depth and colour type a PNG's IHDR states: zeros
    /// where the file is too short to have one.
    /// </summary>
    public static (int W, int H, int Depth, int Type) PngInfo(byte[] png) => png.Length < 26 ? (0, 0, 0, 0) :
        ((int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)),
         (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)), png[24], png[25]);

    /// <summary>
    /// A WebP file rebuilt from its own image and animation chunks, with the
    /// given ICC profile, EXIF and XMP written in, a VP8X header computed for
    /// what the picture now has, and the file padded to the size asked for.
    /// </summary>
    public static byte[] Webp(byte[] webp, MetaOut m)
    {
        if (webp.Length < 20 || !webp.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !webp.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            throw new InvalidDataException("Not a WebP file.");

        var chunks = new List<(string Id, byte[] Data)>();
        int W = 0, H = 0;
        bool alpha = false, animation = false;
        int at = 12;
        while (at + 8 <= webp.Length) {
            string id = Encoding.ASCII.GetString(webp, at, 4);
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(webp.AsSpan(at + 4));
            if (length < 0 || (long)at + 8 + length > webp.Length)
                break;
            ReadOnlySpan<byte> data = webp.AsSpan(at + 8, length);
            // RIFF chunks are padded to an even length, and the pad byte is not counted in the
            // size field.
            at += 8 + length + (length & 1);
            switch (id) {
                case "VP8X":
                    alpha |= (data[0] & 0x10) != 0;
                    animation |= (data[0] & 0x02) != 0;
                    // VP8X stores width and height minus one in 24 bits, little-endian.
                    W = 1 + (data[4] | data[5] << 8 | data[6] << 16);
                    H = 1 + (data[7] | data[8] << 8 | data[9] << 16);
                    break;
                case "VP8 ":
                    // A size from VP8X, read earlier, is not overwritten by the frame's own.
                    if (W == 0 && length >= 10) {
                        // The key-frame dimensions follow the 3-byte frame tag and the 3-byte
                        // start code. Only the low 14 bits hold the size; the top two bits are
                        // scaling.
                        W = (data[6] | data[7] << 8) & 0x3FFF;
                        H = (data[8] | data[9] << 8) & 0x3FFF;
                    }
                    chunks.Add((id, data.ToArray()));
                    break;
                case "VP8L":
                    if (length >= 5) {
                        // After the one signature byte there are two 14-bit sizes minus one, then
                        // the alpha hint at bit 28.
                        uint wh = BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);
                        if (W == 0) {
                            W = (int)(wh & 0x3FFF) + 1;
                            H = (int)(wh >> 14 & 0x3FFF) + 1;
                        }
                        alpha |= (wh >> 28 & 1) != 0;
                    }
                    chunks.Add((id, data.ToArray()));
                    break;
                case "ALPH":
                    alpha = true;
                    chunks.Add((id, data.ToArray()));
                    break;
                case "ANIM" or "ANMF":
                    animation = true;
                    chunks.Add((id, data.ToArray()));
                    break;
            }
        }

        // The ALPH, VP8, VP8L, ANIM and ANMF chunks are the ones carried over. Everything else,
        // VP8X included, is rebuilt.
        if (chunks.Count == 0 || W == 0)
            throw new InvalidDataException("The WebP file has no picture data.");

        byte[]? exif = m.Exif, profile = m.Icc;

        // A file with metadata, alpha, animation or padding gets a VP8X header. Otherwise the
        // simple form with just the image chunk is written.
        bool extended = profile is { Length: > 0 } || exif is { Length: > 0 } || m.Xmp is { Length: > 0 }
            || alpha || animation || m.PadTo > 0;

        using var o = new MemoryStream(webp.Length + (int)Math.Min(m.Bytes, 64 << 20) + 64);
        // The RIFF size is a placeholder until the final length is known.
        o.Write("RIFF\0\0\0\0WEBP"u8);

        void Chunk(string type, ReadOnlySpan<byte> data)
        {
            Span<byte> head = stackalloc byte[8];
            // Sub-chunk size in RIFF is NOT big-endian like PNG.
            Encoding.ASCII.GetBytes(type, head);
            BinaryPrimitives.WriteUInt32LittleEndian(head[4..], (uint)data.Length);
            o.Write(head);
            o.Write(data);
            if ((data.Length & 1) == 1)
                o.WriteByte(0);
        }

        if (extended) {
            Span<byte> v = stackalloc byte[10];
            // VP8X flags: 0x20 ICC, 0x10 alpha, 0x08 EXIF, 0x04 XMP, 0x02 animation.
            v[0] = (byte)((profile is { Length: > 0 } ? 0x20 : 0)
                | (alpha ? 0x10 : 0)
                | (exif is { Length: > 0 } ? 0x08 : 0)
                | (animation ? 0x02 : 0)
                | (m.Xmp is { Length: > 0 } ? 0x04 : 0));
            int cw = W - 1, ch = H - 1;
            v[4] = (byte)cw; v[5] = (byte)(cw >> 8); v[6] = (byte)(cw >> 16);
            v[7] = (byte)ch; v[8] = (byte)(ch >> 8); v[9] = (byte)(ch >> 16);
            Chunk("VP8X", v);
            // ICCP must come directly after VP8X, ahead of the image data.
            if (profile is { Length: > 0 } icc)
                Chunk("ICCP", icc);
        }

        foreach (var (id, data) in chunks)
            Chunk(id, data);
        if (exif is { Length: > 0 } e)
            Chunk("EXIF", e);

        if (m.Xmp is { Length: > 0 } xmp)
            Chunk("XMP ", xmp);

        long grow = m.PadTo - o.Length;
        while (grow > 0) {
            int n = (int)Math.Max(0, Math.Min(grow, 1 << 20) - 8);
            // An even payload means no pad byte, so each PADD chunk adds exactly n + 8 bytes.
            n += n & 1;
            Chunk("PADD", new byte[n]);
            grow -= n + 8;
        }

        byte[] answer = o.ToArray();
        // The RIFF size counts everything after the "RIFF" tag and the size field itself, hence
        // minus 8.
        BinaryPrimitives.WriteUInt32LittleEndian(answer.AsSpan(4), (uint)(answer.Length - 8));
        return answer;
    }

    /// <summary>
    /// The width and height a WebP's first frame states, VP8X's first when the
    /// file has one: zeros where the file has no image data at all.
    /// </summary>
    public static (int Width, int Height) WebpInfo(byte[] webp)
    {
        int at = 12;
        while (at + 8 <= webp.Length) {
            string id = Encoding.ASCII.GetString(webp, at, 4);
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(webp.AsSpan(at + 4));
            if (length < 0 || (long)at + 8 + length > webp.Length)
                break;
            ReadOnlySpan<byte> data = webp.AsSpan(at + 8, length);
            if (id == "VP8X")
                return (1 + (data[4] | data[5] << 8 | data[6] << 16), 1 + (data[7] | data[8] << 8 | data[9] << 16));
            if (id == "VP8 " && length >= 10)
                return ((data[6] | data[7] << 8) & 0x3FFF, (data[8] | data[9] << 8) & 0x3FFF);
            if (id == "VP8L" && length >= 5) {
                uint wh = BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);
                return ((int)(wh & 0x3FFF) + 1, (int)(wh >> 14 & 0x3FFF) + 1);
            }
            at += 8 + length + (length & 1);
        }
        return (0, 0);
    }
}
