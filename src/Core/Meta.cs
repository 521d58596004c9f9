/*
 * Reads the Exif, XMP, ICC and IPTC blocks of an image into a SourceMeta by walking its container
 * structure without decoding pixels: JPEG marker segments, PNG chunks, WebP RIFF chunks or ISOBMFF
 * boxes, with TIFF and raw handed whole to ExifTags.Parse. The two Read overloads pick a walker by
 * ImageKind and catch a fixed set of exception types, so a walk that fails midway still returns
 * whatever it had already stored. The HEIF walkers share one stream with a BinaryReader and the
 * Be16, Be32 and BeN helpers, so each step sets Position before it reads. HeifInfo reuses the same
 * box walk to report size, rotation, alpha and whether the file is a sequence.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Darkroom.Core;

/// <summary>
/// Metadata carriers a save knows how to write back, read from the source file
/// without decoding the image.
///
/// The structure walkers read the metadata boxes straight from the file and
/// give up quietly on anything unexpected: a missing profile is not worth a
/// failed save.
/// </summary>
public static class Meta
{
    /// <summary>
    /// The sharing flags let the file be read while another process holds it open for writing or
    /// deleting. SourceMeta is filled field by field, so an exception partway leaves the earlier
    /// fields set.
    /// </summary>
    public static SourceMeta Read(string path, ImageKind kind)
    {
        var m = new SourceMeta();
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            switch (kind)
            {
                case ImageKind.Jpeg: Jpeg(f, m); break;
                case ImageKind.Png: Png(f, m); break;
                case ImageKind.Webp: Webp(f, m); break;
                // TIFF and DNG are TIFF-structured: Exif, XMP, ICC and IPTC
                // all lie in the file as written
                case ImageKind.Tiff:
                case ImageKind.Raw:
                    m.Exif = ExifTags.Parse(f, out m.Xmp, out m.Icc, out m.Iptc);
                    break;
                case ImageKind.Heic:
                case ImageKind.Avif: Isobmff(f, m); break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or OverflowException)
        {
            // Only the file name is logged. Exception types not listed in the filter propagate to
            // the caller.
            Log.Write($"Metadata of {Path.GetFileName(path)} could not be read: {ex.Message}");
        }
        return m;
    }

    /// <summary>
    /// Same dispatch over a read-only MemoryStream, but failures are dropped without a log line,
    /// and UnauthorizedAccessException is not in the filter because no file is opened.
    /// </summary>
    public static SourceMeta Read(byte[] file, ImageKind kind)
    {
        var m = new SourceMeta();
        try
        {
            using var f = new MemoryStream(file, writable: false);
            switch (kind)
            {
                case ImageKind.Jpeg: Jpeg(f, m); break;
                case ImageKind.Png: Png(f, m); break;
                case ImageKind.Webp: Webp(f, m); break;
                case ImageKind.Tiff:
                case ImageKind.Raw:
                    m.Exif = ExifTags.Parse(f, out m.Xmp, out m.Icc, out m.Iptc);
                    break;
                case ImageKind.Heic:
                case ImageKind.Avif: Isobmff(f, m); break;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or ArgumentException or OverflowException) { }
        return m;
    }

    // ---------------------------------------------------------------- JPEG
    private static readonly byte[] ExifSig = "Exif\0\0"u8.ToArray();
    private static readonly byte[] XmpSig = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();
    private static readonly byte[] IccSig = "ICC_PROFILE\0"u8.ToArray();
    private static readonly byte[] IptcSig = "Photoshop 3.0\0"u8.ToArray();

    /// <summary>
    /// Each segment header is FF, the marker byte and a big-endian length that counts its own two
    /// bytes. For example, FF E1 00 10 leaves 14 payload bytes.
    /// </summary>
    private static void Jpeg(Stream f, SourceMeta m)
    {
        Span<byte> h = stackalloc byte[4];
        // Input that does not start with the FF D8 start-of-image marker leaves the SourceMeta
        // empty.
        if (f.ReadAtLeast(h[..2], 2, throwOnEndOfStream: false) < 2 || h[0] != 0xFF || h[1] != 0xD8) return;
        // ICC arrives as numbered pieces — gather them
        var chunks = new SortedDictionary<int, byte[]>();
        while (f.ReadAtLeast(h, 4, throwOnEndOfStream: false) == 4)
        {
            // A byte other than FF where a marker should begin ends the walk and keeps what was
            // gathered.
            if (h[0] != 0xFF) break;
            int marker = h[1];
            int len = ((h[2] << 8) | h[3]) - 2;
            // Metadata segments come before start-of-scan (DA), and entropy-coded data follows it,
            // so the walk stops there or at end-of-image (D9). A declared length below 2 gives a
            // negative len and also stops it.
            if (marker is 0xD9 or 0xDA || len < 0) break;
            // APP1 carries Exif or XMP, APP2 ICC pieces and APP13 IPTC, and every other marker is
            // skipped by seeking past its payload. The ICC signature is 12 bytes, so payload[12]
            // is the piece's sequence number and the data starts at 14. A repeated sequence number
            // overwrites the earlier piece. IPTC keeps the whole payload, signature included.
            if (marker is 0xE1 or 0xE2 or 0xED)
            {
                // On a truncated segment ReadExactly throws EndOfStreamException, an IOException,
                // which Read catches.
                var payload = new byte[len];
                f.ReadExactly(payload);
                // The first Exif and the first XMP segment win, and later ones are ignored. The
                // skipped bytes are the Exif signature.
                if (marker == 0xE1 && Starts(payload, ExifSig) && m.Exif == null)
                    m.Exif = ExifTags.Parse(payload.AsSpan(ExifSig.Length).ToArray());
                else if (marker == 0xE1 && Starts(payload, XmpSig) && m.Xmp == null)
                    m.Xmp = payload.AsSpan(XmpSig.Length).ToArray();
                else if (marker == 0xE2 && Starts(payload, IccSig) && payload.Length > 14)
                    chunks[payload[12]] = payload.AsSpan(14).ToArray();
                else if (marker == 0xED && Starts(payload, IptcSig) && m.Iptc == null)
                    m.Iptc = payload;
                // APP2 that is not a profile (MPF, for one)
                else if (marker == 0xE2)
                    m.HasExtras = true;
            }
            else f.Seek(len, SeekOrigin.Current);
        }
        // the profile is the chunks joined in sequence order
        if (chunks.Count > 0)
            m.Icc = chunks.Values.SelectMany(x => x).ToArray();
    }

    /// <summary>
    /// A payload shorter than the signature never matches.
    /// </summary>
    private static bool Starts(byte[] p, byte[] sig) => p.Length >= sig.Length && p.AsSpan(0, sig.Length).SequenceEqual(sig);

    // ----------------------------------------------------------------- PNG
    private static void Png(Stream f, SourceMeta m)
    {
        // The walk starts after the 8-byte PNG signature. Each chunk is a big-endian length, a
        // four-letter type, the data and a 4-byte CRC, which is why skipped chunks move by plen +
        // 4.
        f.Seek(8, SeekOrigin.Begin);
        Span<byte> h = stackalloc byte[8]; // length + type
        while (f.ReadAtLeast(h, 8, throwOnEndOfStream: false) == 8)
        {
            uint plen = BinaryPrimitives.ReadUInt32BigEndian(h);
            string type = Encoding.ASCII.GetString(h[4..]);
            // A length above int.MaxValue could not be cast for the buffer below, so the walk ends
            // there.
            if (type == "IEND" || plen > int.MaxValue) break;
            // A metadata chunk of 32 MiB or more is not read and falls through to the skip branch.
            if ((type == "eXIf" || type == "iCCP" || type == "iTXt") && plen < 32 * 1024 * 1024)
            {
                var data = new byte[(int)plen];
                f.ReadExactly(data);
                f.Seek(4, SeekOrigin.Current); // CRC
                if (type == "eXIf") m.Exif ??= ExifTags.Parse(data);
                else if (type == "iCCP")
                {
                    // iCCP holds the profile name, a NUL, one compression-method byte and then the
                    // zlib stream. With a name of "ICC" the NUL sits at 3 and the compressed data
                    // starts at 5.
                    int nul = Array.IndexOf(data, (byte)0);
                    if (nul >= 0 && nul + 2 < data.Length) m.Icc ??= Inflate(data.AsSpan(nul + 2));
                }
                else if (data.Length >= 20 && Starts(data, "XML:com.adobe.xmp\0"u8.ToArray()))
                {
                    // The keyword and its NUL take 18 bytes. Byte 18 is the compression flag and
                    // byte 19 the method; a chunk too short to hold them is no packet.
                    int i = 18;
                    // Adding 2 steps over the flag and the method byte, leaving i at 20.
                    bool packed = data[i] != 0; i += 2;
                    // The language tag and the translated keyword are each NUL-terminated, so each
                    // IndexOf lands just past one of them.
                    i = Array.IndexOf(data, (byte)0, i) + 1;                 // language
                    if (i > 0) i = Array.IndexOf(data, (byte)0, i) + 1;      // translated keyword
                    // A missing terminator makes IndexOf return -1, which turns i into 0 and keeps
                    // it there, so this rejects a malformed chunk.
                    if (i > 0 && i <= data.Length)
                        m.Xmp ??= packed ? Inflate(data.AsSpan(i)) : data.AsSpan(i).ToArray();
                }
            }
            else f.Seek(plen + 4, SeekOrigin.Current);
        }
    }

    /// <summary>
    /// Decompresses in 80 KiB reads and throws InvalidDataException as soon as the output would
    /// pass 32 MiB. Read catches that, so a small chunk that expands hugely ends the walk instead
    /// of filling memory.
    /// </summary>
    public static byte[] Inflate(ReadOnlySpan<byte> zlib)
    {
        using var src = new MemoryStream(zlib.ToArray());
        using var z = new ZLibStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = z.Read(buf, 0, buf.Length)) > 0)
        {
            if (dst.Length + n > 32 * 1024 * 1024)
                throw new InvalidDataException("Inflated data is larger than a metadata block may be.");
            dst.Write(buf, 0, n);
        }
        return dst.ToArray();
    }

    // ---------------------------------------------------------------- WebP
    private static void Webp(Stream f, SourceMeta m)
    {
        // Skips the 12-byte RIFF header. Each chunk is a fourcc and a little-endian length, with
        // the data padded to an even size.
        f.Seek(12, SeekOrigin.Begin);
        Span<byte> h = stackalloc byte[8];
        while (f.ReadAtLeast(h, 8, throwOnEndOfStream: false) == 8)
        {
            string fcc = Encoding.ASCII.GetString(h[..4]);
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
            // The next chunk start is computed before any read, with the pad byte included: a
            // 5-byte chunk advances 8 + 6 bytes from its header.
            long next = f.Position + len + (len & 1);
            if ((fcc == "EXIF" || fcc == "ICCP" || fcc == "XMP ") && len < 32 * 1024 * 1024)
            {
                var data = new byte[(int)len];
                f.ReadExactly(data);
                if (fcc == "EXIF") m.Exif ??= ExifTags.Parse(data);
                else if (fcc == "ICCP") m.Icc ??= data;
                else m.Xmp ??= data;
            }
            // A chunk that claims to run past the end of the stream ends the walk.
            if (next > f.Length) break;
            f.Position = next;
        }
    }

    // --------------------------------------------------------------- HEIF
    private readonly record struct Box(string Type, long Start, long End);

    /// <summary>
    /// Lazy iterator over the boxes in [from, to) that yields each box's type, the offset just
    /// after its header, and its end. It sets Position at every step, so callers that read
    /// elsewhere between yields do not lose its place. For example, a header 00 00 00 18 "ftyp" at
    /// 0 gives Box(ftyp, 8, 24).
    /// </summary>
    private static IEnumerable<Box> Boxes(Stream f, long from, long to)
    {
        var h = new byte[16];
        long at = from;
        while (at + 8 <= to)
        {
            f.Position = at;
            f.ReadExactly(h, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(h);
            string type = Encoding.Latin1.GetString(h, 4, 4);
            long contentStart = at + 8;
            // Size 1 means a 64-bit size follows the type, which moves the content start 8 bytes
            // further. Size 0 means the box runs to the end of the range.
            if (size == 1) { f.ReadExactly(h, 8, 8); size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8)); contentStart += 8; }
            else if (size == 0) size = to - at;
            // A size smaller than a header, or one that overruns the range, ends the iteration.
            if (size < 8 || at + size > to) yield break;
            yield return new Box(type, contentStart, at + size);
            at += size;
        }
    }

    private static void Isobmff(Stream f, SourceMeta m)
    {
        // Box is a struct, so FirstOrDefault returns one with a null Type when nothing matches,
        // and that is what the null checks test.
        var meta = Boxes(f, 0, f.Length).FirstOrDefault(b => b.Type == "meta");
        if (meta.Type == null) return;
        // meta is a full box, so its children start after 4 bytes of version and flags.
        long start = meta.Start + 4; // version + flags
        var children = Boxes(f, start, meta.End).ToList();
        var br = new BinaryReader(f);

        // Exif: the item the file itself names
        uint exifId = 0, mimeId = 0;
        var iinf = children.FirstOrDefault(b => b.Type == "iinf");
        if (iinf.Type != null)
        {
            f.Position = iinf.Start;
            int iv = br.ReadByte(); f.Seek(3, SeekOrigin.Current);
            // iinf version 0 has a 16-bit entry count and later versions a 32-bit one, so the
            // entries start 6 or 8 bytes in.
            long p = iinf.Start + (iv == 0 ? 6 : 8);
            foreach (var infe in Boxes(f, p, iinf.End).Where(b => b.Type == "infe"))
            {
                f.Position = infe.Start;
                int v = br.ReadByte(); f.Seek(3, SeekOrigin.Current);
                // infe versions 0 and 1 have no item type and are skipped. Version 2 has a 16-bit
                // item id and later versions a 32-bit one, followed by a 2-byte protection index
                // and the four-letter type.
                if (v < 2) continue;
                uint id = v == 2 ? Be16(br) : Be32(br);
                f.Seek(2, SeekOrigin.Current);
                string kind = Encoding.Latin1.GetString(br.ReadBytes(4));
                // An id of 0 stands for not found, so the first Exif item wins.
                if (kind == "Exif" && exifId == 0) exifId = id;
                // XMP items are declared "mime" with an application/rdf+xml type
                else if (kind == "mime" && mimeId == 0)
                {
                    // Reads up to 200 bytes after the type, where the item name and content type
                    // follow, and searches them for the RDF content type.
                    var content = br.ReadBytes((int)Math.Min(200, infe.End - f.Position));
                    if (Encoding.Latin1.GetString(content).Contains("application/rdf+xml")) mimeId = id;
                }
            }
        }

        // one walk of the item locations yields both carriers' byte ranges
        if (exifId != 0 || mimeId != 0)
        {
            var iloc = children.FirstOrDefault(b => b.Type == "iloc");
            if (iloc.Type != null)
            {
                long idat = children.FirstOrDefault(b => b.Type == "idat").Start;
                f.Position = iloc.Start;
                // Version and flags come first. Then four nibbles give the widths of offset,
                // length, base offset and (in versions 1 and 2 only) index. For example, 0x44 0x40
                // means 4-byte offsets, lengths and base offset, with no index.
                int v = br.ReadByte(); f.Seek(3, SeekOrigin.Current);
                byte b4 = br.ReadByte(), b5 = br.ReadByte();
                int offSize = b4 >> 4, lenSize = b4 & 0xF, baseSize = b5 >> 4;
                int idxSize = v is 1 or 2 ? b5 & 0xF : 0;
                uint n = v < 2 ? Be16(br) : Be32(br);
                for (uint i = 0; i < n && f.Position < iloc.End; i++)
                {
                    uint id = v < 2 ? Be16(br) : Be32(br);
                    // Versions 1 and 2 keep the construction method in the low 4 bits of a 16-bit
                    // field. Method 0 means file offsets.
                    int construction = v is 1 or 2 ? Be16(br) & 0xF : 0;
                    f.Seek(2, SeekOrigin.Current); // data reference index
                    long baseOffset = (long)BeN(br, baseSize);
                    int extents = Be16(br);
                    var spans = new List<(long at, long len)>();
                    // Every extent is read, even for unwanted items, because that is what moves
                    // the reader to the next item entry.
                    for (int e = 0; e < extents; e++)
                    {
                        if (idxSize > 0) BeN(br, idxSize);
                        long off = (long)BeN(br, offSize);
                        long len = (long)BeN(br, lenSize);
                        // construction 1 counts offsets from the start of idat
                        spans.Add((baseOffset + off + (construction == 1 ? idat : 0), len));
                    }
                    // && binds tighter than ||, so this skips any item that is neither target, and
                    // any target built by method 2 or higher.
                    if (id != exifId && id != mimeId || construction > 1) continue;
                    long total = spans.Sum(x => x.len);
                    if (total <= 0 || total > 32 * 1024 * 1024) continue;
                    // Position inside iloc is saved because collecting the extents moves the
                    // stream elsewhere.
                    long at = f.Position;
                    using var buf = new MemoryStream();
                    foreach (var (off, len) in spans)
                    {
                        // An extent outside the file discards everything gathered for this item,
                        // so the item is not stored.
                        if (off < 0 || off + len > f.Length) { buf.SetLength(0); break; }
                        f.Position = off;
                        buf.Write(br.ReadBytes((int)len));
                    }
                    f.Position = at;
                    var data = buf.ToArray();
                    // The first 4 bytes give the distance to the TIFF header, counted from just
                    // after them. An offset of 6 skips 10 bytes.
                    if (id == exifId && data.Length > 8)
                    {
                        // HEIF Exif items open with the offset to the TIFF header
                        long skip = 4 + BinaryPrimitives.ReadUInt32BigEndian(data);
                        if (skip < data.Length)
                            m.Exif = ExifTags.Parse(data.AsSpan((int)skip).ToArray());
                    }
                    else if (id == mimeId && data.Length > 0) m.Xmp = data;
                }
            }
        }

        // the ICC carried in a colr box
        var iprp = children.FirstOrDefault(b => b.Type == "iprp");
        // Takes the first colr property of type prof or rICC. Other colour types carry no embedded
        // profile and are passed over.
        if (iprp.Type != null)
        {
            var ipco = Boxes(f, iprp.Start, iprp.End).FirstOrDefault(b => b.Type == "ipco");
            if (ipco.Type != null)
            foreach (var colr in Boxes(f, ipco.Start, ipco.End).Where(b => b.Type == "colr"))
            {
                f.Position = colr.Start;
                string kind = Encoding.Latin1.GetString(br.ReadBytes(4));
                long length = colr.End - f.Position;
                if ((kind == "prof" || kind == "rICC") && length > 0 && length < 32 * 1024 * 1024)
                {
                    m.Icc = br.ReadBytes((int)length);
                    break;
                }
            }
        }
    }

    /// <summary>Dimensions, orientation and whether any image item carries an
    /// alpha channel — enough to understand a HEIF/AVIF without opening it.</summary>
    public static (int Width, int Height, bool Alpha, int Frames) HeifInfo(string path)
    {
        // Any missing meta, iprp or ipco box, or a listed exception, returns default: zero size,
        // no alpha and 0 frames.
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            var top = Boxes(f, 0, f.Length).ToList();
            var meta = top.FirstOrDefault(b => b.Type == "meta");
            if (meta.Type == null) return default;
            var children = Boxes(f, meta.Start + 4, meta.End).ToList();
            var br = new BinaryReader(f);
            uint primary = 0;
            var pitm = children.FirstOrDefault(b => b.Type == "pitm");
            if (pitm.Type != null)
            {
                // pitm version 0 has a 16-bit item id and later versions a 32-bit one. With no
                // pitm, primary stays 0 and associations for every item are accepted.
                f.Position = pitm.Start;
                int v = br.ReadByte(); f.Seek(3, SeekOrigin.Current);
                primary = v == 0 ? Be16(br) : Be32(br);
            }

            var iprp = children.FirstOrDefault(b => b.Type == "iprp");
            if (iprp.Type == null) return default;
            var props = Boxes(f, iprp.Start, iprp.End).ToList();
            var ipco = props.FirstOrDefault(b => b.Type == "ipco");
            if (ipco.Type == null) return default;
            var properties = Boxes(f, ipco.Start, ipco.End).ToList();
            bool alpha = false;
            foreach (var aux in properties.Where(b => b.Type == "auxC"))
            {
                // auxC is a full box, so its aux-type URN starts 4 bytes in. Any such property
                // whose URN contains "alpha" sets the flag, whatever item it belongs to.
                f.Position = aux.Start + 4;
                string urn = Encoding.Latin1.GetString(br.ReadBytes((int)Math.Min(80, aux.End - f.Position)));
                if (urn.Contains("alpha")) alpha = true;
            }

            // properties the primary item did not attach should not set dimensions
            // or orientation — associations are indices into ipco, 1-based
            var assoc = new List<int>();
            foreach (var ipma in props.Where(b => b.Type == "ipma"))
            {
                f.Position = ipma.Start;
                // Of the 3 flag bytes only the last is kept. Bit 1 selects 15-bit property indices
                // over 7-bit ones, with the top "essential" bit masked off. Version 0 uses 16-bit
                // item ids.
                int v = br.ReadByte(); f.Seek(2, SeekOrigin.Current);
                int flags = br.ReadByte();
                uint count = Be32(br);
                for (uint i = 0; i < count && f.Position < ipma.End; i++)
                {
                    uint id = v < 1 ? Be16(br) : Be32(br);
                    int n = br.ReadByte();
                    for (int k = 0; k < n; k++)
                    {
                        int idx = (flags & 1) != 0 ? Be16(br) & 0x7FFF : br.ReadByte() & 0x7F;
                        if (id == primary || primary == 0) assoc.Add(idx);
                    }
                }
            }

            int w = 0, hh = 0; bool quarterTurn = false;
            // With no associations collected, every property is visited in order. Index 0 means no
            // property and is dropped by the range check.
            foreach (int ix in assoc.Count > 0 ? assoc : Enumerable.Range(1, properties.Count))
            {
                if (ix < 1 || ix > properties.Count) continue;
                var p = properties[ix - 1];
                f.Position = p.Start;
                // ispe holds version and flags, then 32-bit width and height, and the first one
                // wins. irot's low bit marks a quarter or three-quarter turn. XOR makes two such
                // turns cancel, and one swaps width and height.
                if (p.Type == "ispe" && w == 0) { f.Seek(4, SeekOrigin.Current); w = (int)Be32(br); hh = (int)Be32(br); }
                else if (p.Type == "irot") quarterTurn ^= (br.ReadByte() & 1) == 1;
            }
            // a top-level moov box marks an image sequence
            bool sequence = top.Any(b => b.Type == "moov");
            // Frames is 2 for a sequence and 1 otherwise, so it flags more than one frame rather
            // than counting them.
            return quarterTurn ? (hh, w, alpha, sequence ? 2 : 1) : (w, hh, alpha, sequence ? 2 : 1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            return default;
        }
    }

    /// <summary>
    /// ReadBytes returns fewer bytes at end of stream, and the big-endian read then throws an
    /// ArgumentOutOfRangeException, an ArgumentException, which both Read and HeifInfo catch.
    /// </summary>
    private static ushort Be16(BinaryReader r) => BinaryPrimitives.ReadUInt16BigEndian(r.ReadBytes(2));
    private static uint Be32(BinaryReader r) => BinaryPrimitives.ReadUInt32BigEndian(r.ReadBytes(4));
    /// <summary>
    /// Reads n bytes most significant first: 01 02 03 gives 0x010203. When n is 0 it reads nothing
    /// and returns 0, which is how fields given a width of 0 in iloc are treated.
    /// </summary>
    private static ulong BeN(BinaryReader r, int n)
    {
        ulong v = 0;
        for (int i = 0; i < n; i++) v = (v << 8) | r.ReadByte();
        return v;
    }
}
