/*
 * Classifies picture files by extension and by their leading bytes, reports which formats this PC
 * can read and write, and maps detected source kinds to output formats. Detect(path) reads up to
 * 64 bytes and hands them to the span overload. That overload tests signatures in a fixed order
 * and uses the extension only for TIFF-magic files and unrecognised bytes. HasHevc probes Media
 * Foundation on first read and caches the answer, while WindowsReadsRaw and WindowsReadsHeif are
 * assigned from inside the assembly. Support and the WhyNot methods read these properties at call
 * time, so their answers follow whatever has been set by then.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Darkroom.Core;

/// <summary>
/// What Darkroom can read and write, and how to tell one file from another without trusting the extension.
/// </summary>
public static class Formats
{
    /// <summary>Camera-raw extensions Windows' Raw Image Extension codec handles.</summary>
    private static readonly string[] RawExtensions =
    [
        ".dng",".cr2",".cr3",".crw",".nef",".nrw",".arw",".sr2",".srf",".orf",".rw2",".raf",
        ".pef",".srw",".erf",".kdc",".mrw",".rwl",".raw",".3fr",".iiq",".mef",".mos",".x3f",
    ];

    /// <summary>
    /// Joined with RawExtensions into Known, which feeds only the dialog filter and
    /// LooksLikePicture; Detect never consults this list.
    /// </summary>
    private static readonly string[] OtherExtensions =
    [
        ".jpg",".jpeg",".jpe",".jfif",".png",".webp",".gif",".bmp",".dib",
        ".tif",".tiff",".heic",".heif",".hif",".avif",".ico",
    ];

    /// <summary>
    /// Case-insensitive, so ".JPG" and ".jpg" both match, and any extension listed twice collapses
    /// to one entry.
    /// </summary>
    private static readonly HashSet<string> Known = new(
        RawExtensions.Concat(OtherExtensions), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Open dialog and batch add use.
    /// </summary>
    public static string OpenFilter => "Pictures|" + string.Join(';', Known.Order().Select(e => '*' + e))
        + "|All files|*.*";

    /// <summary>
    /// Goes by the extension alone and never opens the file; Detect is what looks at the content.
    /// </summary>
    public static bool LooksLikePicture(string path) => Known.Contains(Path.GetExtension(path));

    /// <summary>
    /// Camera RAW by extension.
    /// </summary>
    public static bool IsRawExtension(string path) => RawExtensions.Contains(Path.GetExtension(path),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>What the source really is, going by its bytes. A .png that opens as a JPEG is a JPEG.</summary>
    public static ImageKind Detect(string path)
    {
        // 64 bytes covers every signature test below, and the ftyp brand scan is clamped to this
        // many bytes.
        Span<byte> head = stackalloc byte[64];
        int got;
        // The share flags let the header be read while another process holds the file open for
        // writing or deletion; the using closes it before detection runs.
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096))
            got = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // With throwOnEndOfStream false a short file yields fewer bytes, and only those are passed
        // on, so a file under 12 bytes comes back Unknown.
        return Detect(head[..got], path);
    }

    /// <summary>
    /// The first matching test wins; name only supplies an extension for the TIFF-magic and final
    /// fallbacks.
    /// </summary>
    public static ImageKind Detect(ReadOnlySpan<byte> b, string name = "")
    {
        // Later tests index up to byte 11 (WebP and the ftyp brand slice), so this guard keeps
        // every access in range.
        if (b.Length < 12) return ImageKind.Unknown;
        if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ImageKind.Jpeg;
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ImageKind.Png;
        if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8') return ImageKind.Gif;
        // A RIFF container counts as WebP only when its form type at offset 8 names WEBP; other
        // RIFF files fall through.
        if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return ImageKind.Webp;

        // HEIF family: an ftyp box whose brand is AVIF, or one of the HEIC brands.
        if (b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p')
        {
            // Box size is big-endian in bytes 0 to 3, clamped to what was read. Example: size 24
            // with 64 bytes read scans offsets 8, 16 and 20; a declared size of 1000 with 40 bytes
            // read stops at 40.
            int box = (int)Math.Min((uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3], (uint)b.Length);
            bool heic = false, avif = false;
            // Offset 8 is the major brand, and compatible brands follow in 4-byte steps.
            for (int p = 8; p + 4 <= box; p += 4)
            {
                if (p == 12) continue;                      // the minor version
                string br = Encoding.ASCII.GetString(b.Slice(p, 4));
                // An AVIF brand anywhere wins over HEIC brands once the loop ends.
                if (br is "avif" or "avis") { avif = true; continue; }
                if (br is "heic" or "hevc" or "heix" or "hevx" or "heim" or "hevm" or "heis" or "hevs") { heic = true; continue; }
                // Returns immediately, even if AVIF or HEIC brands were seen earlier.
                if (br is "crx ") return ImageKind.Raw;     // Canon CR3, in an MP4-style container
            }
            if (avif) return ImageKind.Avif;
            // With no HEIC brand, a major brand of mif1 or msf1 still counts as HEIC; any other
            // ftyp file is Unknown, and the extension fallback is never tried.
            if (!(heic || Encoding.ASCII.GetString(b.Slice(8, 4)) is "mif1" or "msf1")) return ImageKind.Unknown;
            return ImageKind.Heic;
        }

        // Both TIFF byte orders are accepted; since these raw files share the magic, only the
        // extension separates Raw from Tiff.
        if (b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00
            || b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)
            return IsRawExtension(name) ? ImageKind.Raw : ImageKind.Tiff;   // CR2, NEF, ARW and most raw files open with the TIFF magic

        // These signatures mean Raw whatever the extension.
        if (b[0] == 'I' && b[1] == 'I' && b[2] is (byte)'R' or (byte)'U'
            || b[..8].SequenceEqual("FUJIFILM"u8))
            return ImageKind.Raw;

        if (b[0] == 'B' && b[1] == 'M') return ImageKind.Bmp;
        // The ICO test also requires a nonzero byte at offset 4, which keeps a run of zero bytes
        // from matching.
        if (b[0] == 0 && b[1] == 0 && b[2] is 1 or 2 && b[3] == 0 && b[4] != 0 && b[5] == 0) return ImageKind.Ico;

        // Unrecognised bytes with a raw extension are still handed to the RAW codec; anything else
        // is Unknown.
        return IsRawExtension(name) ? ImageKind.Raw : ImageKind.Unknown;
    }

    /// <summary>Whether the Windows "Raw Image Extension" codec is installed.</summary>
    public static bool WindowsReadsRaw { get; internal set; }

    /// <summary>Whether Windows' own HEIF codec is installed (it does not handle AVIF).</summary>
    public static bool WindowsReadsHeif { get; internal set; }

    /// <summary>
    /// Null until HasHevc is first read; then it holds the probe's true or false.
    /// </summary>
    private static bool? _hevc;
    public static bool HasHevc => _hevc ??= ProbeHevc();

    /// <summary>
    /// Not cached, so each read checks the disk again; both the encoder and the decoder must be
    /// present.
    /// </summary>
    public static bool AvifTools => File.Exists(Path.Combine(Paths.CodecDir, "avifenc.exe"))
                                 && File.Exists(Path.Combine(Paths.CodecDir, "avifdec.exe"));

    /// <summary>
    /// Appended to the HEIC messages in Support and WhyNotReadable.
    /// </summary>
    public const string HevcHelp = "HEIC photos need the \"HEVC Video Extensions\" codec from the Microsoft Store "
        + "(some PCs come with it; Microsoft charges a small fee otherwise). Darkroom uses Windows' own codec "
        + "for HEIC and does not include one.";
    public const string RawHelp = "Camera RAW files need the free \"Raw Image Extension\" from the Microsoft Store.";

    /// <summary>
    /// Passed by ref to MFTEnumEx as the input type filter; the field order, major then subtype, is
    /// the layout the call reads.
    /// </summary>
    private struct MftType
    {
        public Guid Major;
        public Guid Sub;
    }

    /// <summary>
    /// Returns an HRESULT, zero on success; activates is a CoTaskMem array of count interface
    /// pointers that the caller must release and free.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFTEnumEx(Guid category, uint flags, ref MftType input, nint output,
                                        out nint activates, out uint count);

    /// <summary>
    /// Tries each subtype and returns true on the first that enumerates at least one decoder;
    /// returns false if none do or if mfplat cannot be loaded.
    /// </summary>
    private static bool ProbeHevc()
    {
        try
        {
            // MF_MT_MAJOR_TYPE (MFMediaType_Video), MF_MT_SUBTYPE (HEVC, then HVC1).
            Guid video = new("73646976-0000-0010-8000-00AA00389B71");
            Guid decoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");   // MFT_CATEGORY_VIDEO_DECODER
            foreach (var sub in new[] { "HEVC", "HVC1" })
            {
                // The subtype keeps the fixed tail shown and puts the four ASCII characters first;
                // reading them little-endian keeps their byte order in memory.
                MftType input = new()
                {
                    Major = video,
                    Sub = new(BitConverter.ToUInt32(Encoding.ASCII.GetBytes(sub)),  // GUIDs are little-endian
                         0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71),
                };
                // A failed query is not final; the next subtype is tried.
                if (MFTEnumEx(decoder, 0x47,    // SYNCMFT|ASYNCMFT|HARDWARE|SORTANDFILTER
                              ref input, output: 0, out var activates, out var n) != 0)
                    continue;
                // Every activation object is released and the array freed before returning,
                // including when a decoder was found, so nothing leaks.
                for (uint i = 0; i < n; i++)                // each entry holds a reference to release
                    Marshal.Release(Marshal.ReadIntPtr(activates, (int)i * IntPtr.Size));
                if (activates != 0) Marshal.FreeCoTaskMem(activates);
                if (n > 0) return true;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
            or COMException)                          // mfplat absent on a stripped-down Windows
        {
            // Logged and treated as no HEVC decoder.
            Log.Write("HEVC probe: " + e.Message);
        }
        return false;
    }

    public static List<(string Format, bool CanRead, bool CanWrite, string Detail)> Support()
    {
        // The && skips the HEVC probe when no HEIF codec is reported.
        bool avif = AvifTools, heif = WindowsReadsHeif && HasHevc;
        return
        [
            ("JPG",       true, true,  "Progressive or baseline, with a quality you choose."),
            ("PNG",       true, true,  "Lossless and optimised, or reduced to a palette."),
            ("WebP",      true, true,  "Lossy or lossless. Animated WebP: the first frame."),
            ("AVIF",      avif, avif,  avif ? "Lossy or lossless." : "The AVIF codec is missing from Darkroom's folder; install Darkroom again."),
            ("TIFF",      true, true,  "Written as 8-bit with ZIP, LZW or no compression. Multi-page TIFF: the first page."),
            ("BMP",       true, true,  "Written as 24-bit; BMP has no transparency."),
            ("GIF",       true, true,  "256 colours. Animated GIFs keep their animation when saved as GIF."),
            ("ICO",       true, true,  "Read: the largest picture inside. Written with 16, 24, 32, 48, 64, 128 and 256 px sizes."),
            ("HEIC / HEIF", heif, false, heif ? "Read through Windows' own codec. Cannot be written; \"same format\" saves a JPG."
                                              : HevcHelp + " HEIC cannot be written on any PC."),
            ("Camera RAW", WindowsReadsRaw, false, WindowsReadsRaw ? "DNG, CR2, CR3, NEF, ARW, ORF, RW2, RAF and others, as far as Windows' RAW codec knows the camera. Cannot be written."
                                    : RawHelp),
        ];
    }

    /// <summary>
    /// Any kind not listed, Unknown included, shows as "?".
    /// </summary>
    public static string Name(ImageKind k) => k switch
    {
        ImageKind.Jpeg => "JPG", ImageKind.Png => "PNG", ImageKind.Webp => "WebP", ImageKind.Gif => "GIF",
        ImageKind.Bmp => "BMP", ImageKind.Tiff => "TIFF", ImageKind.Heic => "HEIC", ImageKind.Avif => "AVIF",
        ImageKind.Ico => "ICO", ImageKind.Raw => "RAW", _ => "?",
    };

    /// <summary>
    /// Any value not listed gets the same-as-original label.
    /// </summary>
    public static string Name(OutFormat f) => f switch
    {
        OutFormat.Jpeg => "JPG", OutFormat.Png => "PNG", OutFormat.Webp => "WebP", OutFormat.Avif => "AVIF",
        OutFormat.Tiff => "TIFF", OutFormat.Bmp => "BMP", OutFormat.Gif => "GIF", OutFormat.Ico => "ICO",
        _ => "Same as the original",
    };

    public static string Extension(OutFormat f) => f switch
    {
        OutFormat.Jpeg => ".jpg", OutFormat.Png => ".png", OutFormat.Webp => ".webp", OutFormat.Avif => ".avif",
        OutFormat.Tiff => ".tif", OutFormat.Bmp => ".bmp", OutFormat.Gif => ".gif", OutFormat.Ico => ".ico", _ => "",
    };

    public static bool HasTransparency(OutFormat f) => f is OutFormat.Png or OutFormat.Webp or OutFormat.Avif
                                                    or OutFormat.Tiff or OutFormat.Gif or OutFormat.Ico;

    /// <summary>
    /// The quality setting applies to JPG always, and to WebP and AVIF only when the recipe leaves
    /// them lossy.
    /// </summary>
    public static bool HasQuality(OutFormat f, Recipe r) => f == OutFormat.Jpeg
        || (f == OutFormat.Webp && !r.WebpLossless) || (f == OutFormat.Avif && !r.AvifLossless);

    /// <summary>
    /// Every kind that cannot be written, Unknown included, falls to JPG.
    /// </summary>
    public static OutFormat SameAs(ImageKind k) => k switch
    {
        ImageKind.Png => OutFormat.Png, ImageKind.Webp => OutFormat.Webp, ImageKind.Gif => OutFormat.Gif,
        ImageKind.Bmp => OutFormat.Bmp, ImageKind.Tiff => OutFormat.Tiff, ImageKind.Avif => OutFormat.Avif,
        ImageKind.Ico => OutFormat.Ico,
        _ => OutFormat.Jpeg,            // JPG, HEIC (which cannot be written) and RAW all become JPG
    };

    /// <summary>
    /// Differs from SameAs(k) == f for HEIC and RAW: both map to JPG there, yet here they never
    /// match any output format.
    /// </summary>
    public static bool SameFormat(ImageKind k, OutFormat f) => k switch
    {
        ImageKind.Jpeg => f == OutFormat.Jpeg, ImageKind.Png => f == OutFormat.Png, ImageKind.Webp => f == OutFormat.Webp,
        ImageKind.Gif => f == OutFormat.Gif, ImageKind.Bmp => f == OutFormat.Bmp, ImageKind.Tiff => f == OutFormat.Tiff,
        ImageKind.Avif => f == OutFormat.Avif, ImageKind.Ico => f == OutFormat.Ico,
        _ => false,
    };

    /// <summary>Whether this PC can read the picture, and if not, in plain words.</summary>
    public static string? WhyNotReadable(ImageKind k) => k switch
    {
        ImageKind.Unknown => "Not a picture format Darkroom knows.",
        ImageKind.Heic when !WindowsReadsHeif => "This PC has no HEIF codec. " + HevcHelp,
        ImageKind.Heic when !HasHevc => "This PC has no HEVC codec. " + HevcHelp,
        ImageKind.Raw when !WindowsReadsRaw => "This PC has no camera RAW codec. " + RawHelp,
        ImageKind.Avif when !AvifTools => "The AVIF codec that comes with Darkroom is missing from its folder. Installing Darkroom again puts it back.",
        _ => null,
    };

    /// <summary>Whether this PC can write the format, and if not, in plain words.</summary>
    public static string? WhyNotWritable(OutFormat f) => f switch
    {
        OutFormat.Avif when !AvifTools => "The AVIF codec that comes with Darkroom is missing from its folder. Installing Darkroom again puts it back.",
        _ => null,
    };
}
