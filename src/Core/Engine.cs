/*
 * Turns a picture file and a Recipe into output bytes, using MagicScaler together with the app's
 * own container writers. Init configures the codec list once per process. Probe measures a file
 * without decoding it and records any problem, which Thumbnail, Before and Process then raise as a
 * PictureException. Process reads the metadata and tries to copy the original or rewrite only its
 * metadata. Otherwise it renders through Render, turns and flattens the pixels, and hands them to
 * Compress, which searches quality and, where allowed, dimensions to meet a size target. Animated
 * GIFs written as GIF take their own encode-and-shrink loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PhotoSauce.MagicScaler;
using PhotoSauce.NativeCodecs.Libjpeg;
using PhotoSauce.NativeCodecs.Libwebp;

namespace Darkroom.Core;

/// <summary>Reading pictures and turning a <see cref="Recipe"/> into <see cref="Outcome"/> bytes.</summary>
public static class Engine
{
    /// <summary>
    /// Guards _ready. Every public entry point calls Init, and the lock makes sure concurrent first
    /// calls configure the codecs only once.
    /// </summary>
    private static readonly object InitGate = new();
    private static bool _ready;

    public static void Init()
    {
        lock (InitGate)
        {
            if (_ready) return;

            CodecManager.Configure(codecs =>
            {
                // Windows' own codecs form the base list; the later steps replace and prune
                // entries in it, so the order of these steps matters.
                codecs.UseWicCodecs(WicCodecPolicy.Microsoft);

                // Libjpeg replaces the JPEG codecs; then the JPEG decoders are dropped and Windows' own one is put back, last.
                var winJpeg = codecs.OfType<IImageDecoderInfo>().FirstOrDefault(c => c.MimeTypes.Contains("image/jpeg"));
                codecs.UseLibjpeg(true);
                if (winJpeg is not null)
                {
                    foreach (var c in codecs.OfType<IImageDecoderInfo>().Where(c => c.MimeTypes.Contains("image/jpeg")).ToList())
                        codecs.Remove(c);
                    codecs.Add(winJpeg);
                }

                WebpCodec.UseLibwebp(codecs, true);

                // Drop the codecs Windows lists but cannot load.
                foreach (var dead in UnloadableWindowsCodecs())
                    foreach (var c in codecs.Where(c => c.Name.Equals(dead, StringComparison.OrdinalIgnoreCase)).ToList())
                        codecs.Remove(c);

                // The flags are read from the final list, after unloadable codecs have been
                // removed, so a broken RAW or HEIF codec does not count as support.
                var decoderInfos = codecs.OfType<IImageDecoderInfo>().ToList();
                // A decoder counts as RAW support if its name contains Raw or if it claims the
                // .cr2 extension.
                Formats.WindowsReadsRaw = decoderInfos.Any(c =>
                    c.Name.Contains("Raw", StringComparison.OrdinalIgnoreCase) ||
                    c.FileExtensions.Any(e => e.Equals(".cr2", StringComparison.OrdinalIgnoreCase)));
                Formats.WindowsReadsHeif = decoderInfos.Any(c =>
                    c.FileExtensions.Any(e => e.Equals(".heic", StringComparison.OrdinalIgnoreCase)));
            });

            // Set only after Configure returns, so if configuration throws, the next call tries
            // again.
            _ready = true;
        }
    }

    /// <summary>The names of the picture decoders Windows lists in the registry but cannot create; checked by instantiating each one.</summary>
    private static List<string> UnloadableWindowsCodecs()
    {
        var dead = new List<string>();
        // Off Windows there is no registry to check, and the codec list is left as configured.
        if (!OperatingSystem.IsWindows()) return dead;
        try
        {
            using var cats = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                "CLSID\\{7ED96837-96F0-4812-B211-F13C24117ED3}\\Instance");          // WIC bitmap decoders category
            if (cats is null) return dead;

            foreach (var key in cats.GetSubKeyNames())
            {
                using var cls = cats.OpenSubKey(key);
                // The subkey names are the decoders' CLSIDs. Entries without a friendly name, or
                // whose key is not a GUID, are skipped.
                if (cls?.GetValue("FriendlyName") is not string name || !Guid.TryParse(key, out var clsid)) continue;

                try
                {
                    var type = Type.GetTypeFromCLSID(clsid);
                    if (type is null) { dead.Add(name); continue; }
                    // Creating an instance is the test: on success it is released at once, while a
                    // null type or one of the caught exceptions marks the codec as dead.
                    Marshal.ReleaseComObject(Activator.CreateInstance(type)!);
                }
                catch (Exception e) when (e is COMException or FileNotFoundException or BadImageFormatException or
                                              UnauthorizedAccessException or InvalidCastException or TypeLoadException)
                    { dead.Add(name); }   // registered, but missing assemblies, a bitness mismatch, or not implementing IWICBitmapDecoder
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            { Log.Write("Codec check: " + e.Message); }   // registry not readable — leave the codec list exactly as it was

        if (dead.Count > 0)
            Log.Write("Windows lists these picture codecs but cannot load them, so they are not used: " + string.Join(", ", dead));
        return dead;
    }

    // --------------------------------------------------------------------------------------------

    /// <summary>Read a picture's vital statistics without decoding it.</summary>
    public static SourceInfo Probe(string path)
    {
        // Init has to run before ImageFileInfo can read anything.
        Init();

        // info is filled as far as reading gets. Each handled exit returns it, with Problem set
        // when something went wrong.
        var info = new SourceInfo { Path = path };
        try
        {
            var fi = new FileInfo(path);
            info.Bytes = fi.Length;
            info.Modified = fi.LastWriteTime;

            // An empty file stops here, with Kind left at its default.
            if (fi.Length == 0)
            {
                info.Problem = "The file is empty.";
                return info;
            }

            info.Kind = Formats.Detect(path);
            var why = Formats.WhyNotReadable(info.Kind);
            if (why is not null)
            {
                info.Problem = why;
                return info;
            }

            if (info.Kind == ImageKind.Avif)
            {
                // AVIF has no WIC codec, so its header is ours to read.
                var (width, height, alpha, frames) = Meta.HeifInfo(path);
                if (width < 1 || height < 1)
                {
                    info.Problem = "The AVIF file is damaged or of a kind Darkroom cannot read.";
                    return info;
                }

                info.Width = width;
                info.Height = height;
                info.HasAlpha = alpha;
                info.Frames = frames;
                return info;
            }

            // Reads only the container and frame headers; the pixels are decoded later, by Render.
            var mg = ImageFileInfo.Load(path);
            if (mg.Frames.Count == 0)
            {
                info.Problem = "The file holds no picture.";
                return info;
            }

            info.Frames = mg.Frames.Count;

            // A favicon / Windows icon holds the same picture at several sizes; everything else shows frame 1.
            if (info.Kind == ImageKind.Ico)
            {
                // Keeps the frame with the largest pixel area, with earlier frames winning ties:
                // entries of 16×16, 48×48 and 256×256 give frame 2. The products are taken as long
                // so that very large sizes cannot overflow.
                for (var i = 1; i < mg.Frames.Count; i++)
                    if ((long)mg.Frames[i].Width * mg.Frames[i].Height > (long)mg.Frames[info.Frame].Width * mg.Frames[info.Frame].Height)
                        info.Frame = i;
            }

            var frame = mg.Frames[info.Frame];
            info.Width = frame.Width;
            info.Height = frame.Height;
            info.HasAlpha = frame.HasAlpha;
            // Out-of-range EXIF values are clamped into 1..8, the range of defined orientations.
            info.Orientation = Math.Clamp((int)frame.ExifOrientation, 1, 8);

            // Orientations 5 to 8 include a quarter turn, so the stored size is swapped to
            // describe the picture as it is displayed. For example, a 4000 × 3000 frame with
            // orientation 6 is recorded as 3000 × 4000.
            if (info.Orientation >= 5)
                (info.Width, info.Height) = (info.Height, info.Width);

            // A zero-sized frame is still reported as holding no picture, after its measurements
            // have been stored.
            if (info.Width < 1 || info.Height < 1) info.Problem = "The file holds no picture.";
            return info;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            info.Problem = Reason(e, info.Kind);
            return info;
        }
    }

    /// <summary>Turn an exception into a sentence a person can act on.</summary>
    public static string Reason(Exception e, ImageKind kind)
    {
        // The checks run from most specific to most general. A PictureException already carries a
        // sentence, so it is passed through as it is.
        if (e is PictureException p) return p.Message;

        if (e is FileNotFoundException or DirectoryNotFoundException) return "The file is no longer there.";
        if (e is UnauthorizedAccessException) return "Windows does not allow this file to be read.";
        if (e is IOException io && ((uint)io.HResult & 0xFFFF) is 32 or 33)               // sharing violation / lock violation
            return "The file is open in another program.";
        if (e is OutOfMemoryException) return "Not enough memory for a picture this large.";

        // unchecked turns a negative HResult into its 32-bit pattern so it can be compared with
        // the hex codes.
        var code = unchecked((uint)e.HResult);
        // For a HEIC file, either code means the HEVC codec is missing. For other kinds, the Media
        // Foundation code alone is reported as a missing inner codec, while the WIC code falls
        // through to the RAW and generic checks below.
        if (code is 0x88982F50 or 0xC00D5212)   // WINCODEC_ERR_COMPONENTNOTFOUND, MF_E_TOPO_CODEC_NOT_FOUND
        {
            if (kind == ImageKind.Heic)
                return "This PC has no codec for this picture. " + Formats.HevcHelp;
            if (code == 0xC00D5212) return "This PC has no codec for what is inside this file.";
        }
        if (code == 0x88982F50 && kind == ImageKind.Raw)
            return "Windows' RAW codec does not know this camera's files. " + Formats.RawHelp;

        if (code is 0x88982F07 or 0x88982F50)
            return "Not a picture this PC can read (no codec recognises it).";

        // These codes, or an invalid-data or end-of-stream exception, are reported as damage. An
        // InvalidDataException's own message is appended when it is shorter than 120 characters,
        // ending with exactly one period.
        if (code is 0x88982F04 or 0x88982F05 or 0x88982F60 or 0x88982F61 or 0x88982F62 or 0x88982F63 ||
            e is InvalidDataException or EndOfStreamException)
            return "The file is damaged or cut short" +
                   (e is InvalidDataException && e.Message.Length < 120 ? ": " + e.Message.TrimEnd('.') + "." : ".");

        // Only the first line of the message is matched and shown, cut to 160 characters with an
        // ellipsis.
        var raw = e.Message.Split('\n')[0].Trim();
        if (raw.Contains("could not be instantiated", StringComparison.OrdinalIgnoreCase))
            return kind == ImageKind.Raw
                ? "Windows' RAW codec for this file is not installed properly. " + Formats.RawHelp
                : "The Windows codec for this file is not installed properly.";
        if (raw.Contains("decoder failed", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("corrupt", StringComparison.OrdinalIgnoreCase))
            return "The file is damaged or cut short.";

        return "Could not be read: " + (raw.Length > 160 ? raw[..160] + "…" : raw);
    }

    /// <summary>Tell the difference between a picture this program has no way of decoding and one that is damaged, by looking at the container.</summary>
    public static string? Damage(SourceInfo src)
    {
        try
        {
            // Only JPEG, PNG and GIF have a container check; other kinds return null, meaning no
            // damage was found.
            return src.Kind switch
            {
                ImageKind.Jpeg => Containers.JpegDamage(src.Path),
                ImageKind.Png  => Containers.PngDamage(src.Path),
                ImageKind.Gif  => Containers.GifDamage(src.Path),
                _ => null,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Reason(e, src.Kind); }
    }

    // --------------------------------------------------------------------------------------------

    /// <summary>A file MagicScaler can open: the source itself, or a decoded scratch copy of an AVIF that is deleted on disposal.</summary>
    private sealed class Opened(string file, bool scratch) : IDisposable
    {
        public string File => file;
        public void Dispose()
        {
            // The source file itself is never deleted, only a scratch decode. A failed delete is
            // ignored.
            if (!scratch) return;
            try { System.IO.File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// An AVIF is decoded to a scratch file first. Every other kind is read by MagicScaler straight
    /// from its own path.
    /// </summary>
    private static Opened Open(SourceInfo src, Job job) =>
        src.Kind == ImageKind.Avif
            ? new Opened(Avif.Decode(src.Path, job.Threads, job.Cancel), scratch: true)
            : new Opened(src.Path, scratch: false);

    /// <summary>Run a file and a plan through MagicScaler and read the result into memory.</summary>
    private static Raster Render(SourceInfo src, string file, Plan plan, Recipe r, bool toSrgb, Colour? matte, Job job)
    {
        // Stretch is used because the plan has already fixed both the crop and the exact output
        // size, so MagicScaler must not fit or pad again. Sharpening applies only when the crop is
        // being reduced and the job is not a fast one.
        var settings = new ProcessImageSettings
        {
            Width = plan.PipeWidth,
            Height = plan.PipeHeight,
            ResizeMode = CropScaleMode.Stretch,
            Crop = plan.SourceCrop,

            // Orientation is applied only when the recipe asks for it.
            OrientationMode = r.AutoOrient ? OrientationMode.Normalize : OrientationMode.Ignore,
            ColorProfileMode = toSrgb ? ColorProfileMode.ConvertToSrgb : ColorProfileMode.Preserve,
            HybridMode = job.Fast ? HybridScaleMode.Turbo : HybridScaleMode.FavorQuality,
            Sharpen = r.Sharpen && (plan.PipeWidth < plan.SourceCrop.Width || plan.PipeHeight < plan.SourceCrop.Height) && !job.Fast,
        };

        // The finished pass shrinks with Lanczos.
        if (!job.Fast && (plan.PipeWidth < plan.SourceCrop.Width || plan.PipeHeight < plan.SourceCrop.Height))
            settings.Interpolation = InterpolationSettings.Lanczos;

        // A matte is given only for formats without transparency, so transparent areas are filled
        // with an opaque colour; the alpha is forced to 255.
        if (matte is { } b) settings.MatteColor = Color.FromArgb(255, b.R, b.G, b.B);

        // Frame 0 is the default. A later frame, such as the largest icon picked by Probe, is
        // selected with a one-frame range.
        if (src.Frame > 0)
            settings.DecoderOptions = new TiffDecoderOptions(src.Frame..(src.Frame + 1));

        using var pipe = MagicImageProcessor.BuildPipeline(file, settings);
        // The pixels are copied out before the pipeline is disposed at the end of this method.
        return Raster.From(pipe.PixelSource, job.Check);
    }

    /// <summary>Encode MagicScaler's output to memory. The caller has fixed width / height / colour profile already.</summary>
    private static byte[] MagicEncode(Raster r, string extension, IEncoderOptions options)
    {
        // Width and height equal the raster's own, and profile, orientation, sharpening and hybrid
        // scaling are all switched off, so this pass only encodes.
        var settings = new ProcessImageSettings
        {
            Width = r.Width,
            Height = r.Height,
            ResizeMode = CropScaleMode.Stretch,
            ColorProfileMode = ColorProfileMode.Ignore,
            OrientationMode = OrientationMode.Ignore,
            Sharpen = false,
            HybridMode = HybridScaleMode.Off,
        };
        // The encoder is chosen by file extension, such as .jpg or .gif.
        settings.TrySetEncoderFormat(extension);
        settings.EncoderOptions = options;

        using var ms = new MemoryStream();
        MagicImageProcessor.ProcessImage(r, ms, settings);
        return ms.ToArray();
    }

    // --------------------------------------------------------------------------------------------

    /// <summary>A small preview, oriented and carrying the picture's own colours.</summary>
    public static Raster Thumbnail(SourceInfo src, int side, Job job)
    {
        Init();
        if (src.Problem is not null) throw new PictureException(src.Problem);

        // This recipe only sizes the plan to side pixels on the longest side; Render itself is
        // given a default recipe.
        var plan = Plan.For(src.Width, src.Height, src.Orientation,
                            new Recipe { Resize = ResizeKind.LongestSide, LongSide = side });
        // This sets Fast on the caller's own Job object, so any later work with the same Job also
        // runs in fast mode.
        job.Fast = true;
        using var file = Open(src, job);
        return Render(src, file.File, plan, new Recipe(), toSrgb: true, matte: null, job);
    }

    /// <summary>
    /// The original as the recipe frames it — cropped, turned and flipped, but neither resized nor otherwise changed — to compare
    /// against the result. Rendered at most <paramref name="maxSide"/> px long.
    /// </summary>
    public static Raster Before(SourceInfo src, Recipe r, int maxSide, Job job)
    {
        Init();
        if (src.Problem is not null) throw new PictureException(src.Problem);

        // A clone with resizing off keeps the crop, rotation and flips but the original
        // resolution.
        var none = r.Clone(); none.Resize = ResizeKind.None;
        // An exact fill would crop to the target's shape while resizing, so that shape is turned
        // into an aspect crop instead. For example, a 1200 × 800 fill becomes a 3:2 crop, matching
        // the result's framing.
        if (r.Resize == ResizeKind.Exact && r.Fit == FitKind.Fill && r.Width > 0 && r.Height > 0)
        {
            none.Crop = CropKind.Aspect;
            none.AspectW = r.Width;
            none.AspectH = r.Height;
        }
        var plan = Plan.For(src.Width, src.Height, src.Orientation, none);

        // Scaled down only, never up. A 4000 × 3000 plan with maxSide 800 gets a scale of 0.2 and
        // becomes 800 × 600, while a 600 × 400 plan stays as it is. Each side is kept at 1 or
        // more.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(plan.Width, plan.Height));
        plan.Width = Math.Max(1, (int)Math.Round(plan.Width * scale));
        plan.Height = Math.Max(1, (int)Math.Round(plan.Height * scale));
        // Render produces its pixels before Turn is applied, so for a quarter turn the pipeline's
        // width and height are the plan's, swapped.
        plan.PipeWidth = r.Rotate is 90 or 270 ? plan.Height : plan.Width;
        plan.PipeHeight = r.Rotate is 90 or 270 ? plan.Width : plan.Height;

        using var file = Open(src, job);
        // Only AutoOrient is taken from the recipe. Crop and size come from the plan, and rotation
        // and flips are applied afterwards by Turn.
        return Render(src, file.File, plan, new Recipe { AutoOrient = r.AutoOrient }, toSrgb: true, matte: null, job)
            .Turn(r.Rotate, r.FlipHorizontal, r.FlipVertical);
    }

    /// <summary>Decode picture bytes (clipboard) at full size, for editing.</summary>
    public static Raster Decode(byte[] file, Job job)
    {
        Init();
        var kind = Formats.Detect(file);

        if (kind == ImageKind.Avif)
        {
            // MagicScaler cannot decode AVIF; go through our own decoder and the file path.
            var tmp = Paths.NewTemp(".avif");
            try
            {
                File.WriteAllBytes(tmp, file);
                var src = Probe(tmp);
                if (src.Problem is not null) throw new PictureException(src.Problem);
                using var opened = Open(src, job);
                // Orientation 1 and a default recipe give a plan at full size with nothing
                // changed.
                return Render(src, opened.File, Plan.For(src.Width, src.Height, 1, new Recipe()), new Recipe(), toSrgb: true, matte: null, job);
            }
            finally { try { File.Delete(tmp); } catch (IOException) { } }
        }

        var mg = ImageFileInfo.Load(file);
        var options = new ProcessImageSettings
        {
            ColorProfileMode = ColorProfileMode.ConvertToSrgb,
            Sharpen = false,
            OrientationMode = OrientationMode.Normalize,
        };
        // For an icon, the widest frame is decoded. When the first frame is already the widest, no
        // decoder option is set.
        if (kind == ImageKind.Ico)
        {
            var best = 0;
            for (var i = 1; i < mg.Frames.Count; i++)
                if (mg.Frames[i].Width > mg.Frames[best].Width) best = i;
            if (best > 0) options.DecoderOptions = new TiffDecoderOptions(best..(best + 1));
        }

        // MagicScaler reads straight from a read-only stream over the caller's bytes, converting
        // to sRGB and applying the orientation.
        using var ms = new MemoryStream(file, writable: false);
        using var pipe = MagicImageProcessor.BuildPipeline(ms, options);
        return Raster.From(pipe.PixelSource, job.Check);
    }

    /// <summary>The smallest and largest size a file may have for the recipe's target; (0, <see cref="long.MaxValue"/>) when there is none.</summary>
    public static (long Min, long Max) TargetBytes(Recipe r)
    {
        // Without a target, or with a limit under 1 KB, the range is left open.
        if (r.Target == TargetKind.None || r.TargetKb < 1) return (0, long.MaxValue);

        var max = r.TargetKb * 1000L;                 // a limit is taken to mean kilobytes (decimal, as web sizes are)
        var min = r.Target == TargetKind.Between ? r.TargetMinKb * 1024L : 0L;
        // When the minimum, counted in 1024-byte units, comes within 256 bytes of the 1000-byte
        // maximum, the maximum switches to 1024-byte units too. For example, TargetKb 200 gives a
        // max of 200,000. TargetMinKb 195 gives a min of 199,680, which leaves max as it is.
        // TargetMinKb 196 gives 200,704, which is above 199,744, so max becomes 204,800.
        if (min > max - 256) max = r.TargetKb * 1024L;
        return (min, max);
    }

    private static bool IsSrgb(byte[]? icc)
    {
        // No embedded profile is taken to mean sRGB.
        if (icc is null) return true;

        // Profile descriptions may be ASCII or UTF-16BE text, so the first 4096 bytes are searched
        // for sRGB both ways. Masking with -2 keeps the UTF-16 byte count even.
        var latin = Encoding.Latin1.GetString(icc, 0, Math.Min(icc.Length, 4096));
        var unicode = Encoding.BigEndianUnicode.GetString(icc, 0, Math.Min(icc.Length & -2, 4096));
        return latin.Contains("sRGB", StringComparison.OrdinalIgnoreCase) || unicode.Contains("sRGB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The colour space signature of an ICC profile ("RGB ", "GRAY", "CMYK"…), or empty when the header is too short.</summary>
    private static string IccSpace(byte[] icc) =>
        icc.Length < 20 ? "" : Encoding.ASCII.GetString(icc, 16, 4);

    // --------------------------------------------------------------------------------------------

    public static Outcome Process(SourceInfo src, Recipe r, Job job)
    {
        Init();
        if (src.Problem is not null) throw new PictureException(src.Problem);

        // Same resolves through Formats.SameAs. When the result is not the source's own format,
        // the note below tells the user what was written instead.
        var format = r.Format == OutFormat.Same ? Formats.SameAs(src.Kind) : r.Format;
        if (Formats.WhyNotWritable(format) is { } cantWrite) throw new PictureException(cantWrite);

        // Notes collect plain sentences for the user as processing goes on; every return path
        // hands back this same Outcome.
        var o = new Outcome { Format = format };
        if (r.Format == OutFormat.Same && !Formats.SameFormat(src.Kind, format))
            o.Notes.Add(Formats.Name(src.Kind) + " cannot be written, so this one was saved as " + Formats.Name(format) + ".");

        // Cancellation is checked before the container scan and the metadata read.
        job.Check();
        if (Damage(src) is { } broken) throw new PictureException(broken);

        // Metadata first: it's needed for the orientation check below whatever path is taken.
        var meta = Meta.Read(src.Path, src.Kind);

        // An AVIF's EXIF orientation is reset to upright.
        if (src.Kind == ImageKind.Avif && meta.Exif is { } exif) exif.Orientation = 1;

        // toSrgb may be forced on below, while r.ConvertToSrgb keeps what the recipe asked for;
        // MetaFor uses both.
        var toSrgb = r.ConvertToSrgb;

        // When the colours are not converted, an RGB or greyscale profile is carried over as it is; any other kind (print) forces
        // a conversion to sRGB.
        var keepIcc = (byte[]?)null;
        // Profiles of 128 bytes or less are ignored, since that is only the length of an ICC
        // header.
        if (!toSrgb && meta.Icc is { Length: > 128 } iccBytes)
        {
            var space = IccSpace(iccBytes);
            if (space is "RGB " or "GRAY") keepIcc = iccBytes;
            else
            {
                toSrgb = true;                // a print (CMYK) profile can't be used to decode a screen picture
                o.Notes.Add("The original's colour profile is not an RGB one (it is for print), so the colours were converted to sRGB.");
            }
        }

        // An animated GIF written as GIF keeps all its frames by taking a separate path, which
        // bypasses both the copy shortcut and Compress.
        if (src.Animated && format == OutFormat.Gif)
            return Animated(src, r, o, job);

        // Only the first frame of an animation is used.
        if (src.Frames > 1 && src.Kind is ImageKind.Gif or ImageKind.Webp or ImageKind.Avif)
        {
            // TIFF pages get a note, but FirstFrameOnly stays false.
            o.FirstFrameOnly = true;
            o.Notes.Add("An animation: only its first frame was used.");
        }
        else if (src.Frames > 1 && src.Kind == ImageKind.Tiff)
            o.Notes.Add($"A TIFF with {src.Frames} pages: only the first was used.");

        // The plan maps the recipe onto this source: crop, pipeline size, turns and flips, and
        // whether anything changes at all.
        var plan = Plan.For(src.Width, src.Height, src.Orientation, r);
        o.Notes.AddRange(plan.Notes);

        var (minBytes, maxBytes) = TargetBytes(r);

        // ----------------------------------------------------------------------------------------
        // When the recipe changes nothing about the pixels (no resize, crop, rotation, colour change or matte),
        // the original is copied, or only its metadata rewritten, instead of compressing the picture again.
        if (Formats.SameFormat(src.Kind, format)
            && plan.Untouched
            && (!r.AutoOrient || src.Orientation == 1)
            && src.Frames == 1
            && (!r.ConvertToSrgb || IsSrgb(meta.Icc))
            && (Formats.HasTransparency(format) || !src.HasAlpha)
            && src.Bytes < int.MaxValue / 2)
        {
            // The original bytes are copied unchanged only when metadata is kept and no DPI is
            // set. Otherwise, JPEG, PNG and WebP can have just their metadata rewritten around the
            // untouched picture data, and other formats are re-encoded.
            var copyOriginal = r.Metadata == MetaKind.Keep && !r.SetDpi;
            // The shortcut is taken when the recipe asks to keep the picture data, or when a size
            // target is set and the original already lies within it.
            if ((r.KeepPictureData || (r.Target != TargetKind.None && src.Bytes <= maxBytes && src.Bytes >= minBytes))
                && (copyOriginal || format is OutFormat.Jpeg or OutFormat.Png or OutFormat.Webp))
            {
                try
                {
                    var original = File.ReadAllBytes(src.Path);
                    var bytes = copyOriginal
                        ? original
                        : format switch
                        {
                            OutFormat.Jpeg => Containers.Jpeg(original, MetaFor(src.Width, src.Height)),
                            OutFormat.Png  => Containers.Png(original, MetaFor(src.Width, src.Height), false, r.Metadata == MetaKind.Keep),
                            _              => Containers.Webp(original, MetaFor(src.Width, src.Height)),
                        };

                    // A rewritten file can still fall outside the target. In that case the
                    // shortcut is abandoned and the picture is re-encoded.
                    if (bytes.Length <= maxBytes && bytes.Length >= minBytes)
                    {
                        o.Bytes = bytes;
                        o.Width = src.Width;
                        o.Height = src.Height;
                        o.Unchanged = copyOriginal;             // not even the metadata was written again
                        o.Lossless = !copyOriginal;
                        o.Notes.Add(copyOriginal
                            ? "Nothing to change: this is a copy of the original."
                            : "Only the metadata was rewritten; the picture itself was not re-compressed.");
                        // Rewriting drops data the container keeps after the picture, whereas a
                        // plain copy would have kept it.
                        if (!copyOriginal && meta.HasExtras) o.Notes.Add("Extra data stored after the picture (such as a motion-photo clip) is not carried over.");
                        return o;
                    }
                }
                catch (InvalidDataException e)
                { Log.Write(Path.GetFileName(src.Path) + ": kept-data rewrite not possible (" + e.Message + "); re-encoding instead."); }
            }
        }
        // ----------------------------------------------------------------------------------------

        var transparent = Formats.HasTransparency(format);
        // When Colour.Parse gives null, the matte is white.
        var matteColour = Colour.Parse(r.Background) ?? new Colour(255, 255, 255);

        // The scratch AVIF, if there is one, is deleted as soon as rendering is done.
        Raster px;
        using (var file = Open(src, job))
            px = Render(src, file.File, plan, r, toSrgb, transparent ? null : matteColour, job);

        job.Check();
        // Rotation and flips from the plan are applied to the rendered pixels, after MagicScaler
        // has done any orientation.
        px = px.Turn(plan.Rotate, plan.FlipH, plan.FlipV);

        // Alpha is removed when the format cannot hold it, by painting onto the matte, or when no
        // pixel is actually transparent, by dropping the channel. An opaque PNG is therefore
        // written as RGB.
        if (px.Channels == 4 && (!transparent || !px.AnyTransparency()))
            px = !transparent ? px.Flatten(matteColour) : px.WithoutAlpha();

        // A greyscale profile does not fit a picture that is no longer greyscale.
        if (keepIcc is not null && IccSpace(keepIcc) == "GRAY" && px.Channels != 1) keepIcc = null;

        // MetaFor is passed in so that Compress can ask for metadata matching each size it tries,
        // and for padding.
        Compress(px, format, r, MetaFor, minBytes, maxBytes, job, o);
        return o;

        // keepIcc is captured as a variable, so the GRAY reset above is seen here.
        MetaOut MetaFor(int width, int height, long padTo = 0)
        {
            // DPI is the recipe's value when SetDpi is on. Otherwise, when metadata is kept, it is
            // the source's EXIF DPI, rounded, if that lies strictly between 0 and 30000; in any
            // other case there is none.
            var dpi = r.SetDpi ? r.Dpi : r.Metadata == MetaKind.Keep ? meta.Exif?.Dpi is { } d && d > 0 && d < 30000 ? (int?)Math.Round(d) : null : null;
            // The sRGB flag is true only when the recipe asked for conversion, not when a print
            // profile forced it. A DPI reaches the EXIF builder only when the recipe set it.
            var tags = ExifTags.ForOutput(meta.Exif, r.Metadata, plan.PixelsTurned, width, height,
                                          toSrgb && r.ConvertToSrgb, r.SetDpi ? dpi : null);
            return new MetaOut
            {
                Tags = tags,
                Exif = tags?.Build(8, true),
                Xmp = r.Metadata == MetaKind.Keep ? meta.Xmp : null,
                Iptc = r.Metadata == MetaKind.Keep && format == OutFormat.Jpeg ? meta.Iptc : null,
                Icc = keepIcc,
                Dpi = dpi,
                PadTo = padTo,
            };
        }
    }

    /// <summary>
    /// Lossless WebP and AVIF, and the formats without a quality setting, report 0.
    /// </summary>
    private static int QualityOf(Recipe r, OutFormat f) => f switch
    {
        OutFormat.Jpeg => r.JpegQuality,
        OutFormat.Webp => r.WebpLossless ? 0 : r.WebpQuality,
        OutFormat.Avif => r.AvifLossless ? 0 : r.AvifQuality,
        _ => 0,
    };

    private static byte[] Encode(Raster px, OutFormat format, Recipe r, int quality, int colours, MetaOut m, Job job, out int width, out int height)
    {
        job.Check();
        width = px.Width;
        height = px.Height;

        switch (format)
        {
            case OutFormat.Jpeg:
                // Quality 90 and above keeps full colour resolution (4:4:4); below that, chroma is
                // halved in both directions (4:2:0).
                var chroma444 = quality >= 90;
                var opts = new JpegOptimizedEncoderOptions(quality, chroma444 ? ChromaSubsampleMode.Subsample444 : ChromaSubsampleMode.Subsample420,
                                                           r.JpegProgressive ? JpegProgressiveMode.Full : JpegProgressiveMode.None, false);
                // JPEG has no alpha channel, so a four-channel raster loses it here;
                // Containers.Jpeg then adds the metadata.
                return Containers.Jpeg(MagicEncode(px.Channels == 4 ? px.WithoutAlpha() : px, ".jpg", opts), m);

            case OutFormat.Webp:
                // Greyscale is widened to BGR before it reaches the WebP encoder.
                return Containers.Webp(MagicEncode(px.Channels == 1 ? px.ToBgr() : px, ".webp",
                    r.WebpLossless ? new WebpLosslessEncoderOptions(6) : new WebpLossyEncoderOptions(quality)), m);

            case OutFormat.Png:
            {
                // Indexed PNG is quantized by MagicScaler to the given number of colours, then
                // wrapped by Containers.Png to add the metadata.
                if (r.Png == PngKind.Palette)
                    return Containers.Png(MagicEncode(px.Channels == 1 ? px.ToBgr() : px, ".png",
                        new PngIndexedEncoderOptions(colours, null, DitherMode.Auto, PngFilter.None, false)), m, true, false);
                // Everything else goes through our own PNG writer, which carries the metadata.
                return PngWriter.Write(px, m, PngEffort.Best);
            }

            case OutFormat.Avif:
                // The AVIF encoder takes its input as a PNG.
                var pngMeta = new MetaOut { Exif = m.Exif, Xmp = m.Xmp, Icc = m.Icc };
                // Only EXIF, XMP and the profile travel with the intermediate PNG. Padding is
                // applied to the finished AVIF, using the PadTo size, which is 0 when no padding
                // is wanted.
                var png = PngWriter.Write(px, pngMeta, PngEffort.Fast); // it's transcoded away a moment later; no need to squeeze it
                return Avif.Pad(Avif.Encode(png, quality, r.AvifLossless, job.Threads, job.Cancel), m.PadTo);

            case OutFormat.Tiff:
                var tiff = TiffWriter.Write(px, r.Tiff, m.Tags, m.Xmp, m.Icc, m.Dpi);
                // Padding a TIFF grows the array, appending zero bytes after the file's data.
                if (m.PadTo > tiff.Length) Array.Resize(ref tiff, (int)m.PadTo);
                return tiff;

            case OutFormat.Bmp:
                return BmpWriter.Write(px, m.Dpi, m.PadTo);

            case OutFormat.Gif:
                // GIF uses a palette of at most 256 colours, with MagicScaler's automatic
                // dithering.
                return MagicEncode(px.Channels == 1 ? px.ToBgr() : px, ".gif",
                    new GifEncoderOptions(256, null, DitherMode.Auto));

            case OutFormat.Ico:
                // The icon writer picks its own square side, which replaces the reported width and
                // height.
                var ico = IcoWriter.Write(px, out var side);
                height = side;
                width = side;
                return ico;

            default:
                throw new PictureException("Darkroom cannot write this format.");
        }
    }

    /// <summary>
    /// The formats whose writers or containers accept a PadTo size for filler.
    /// </summary>
    private static bool CanPad(OutFormat f) => f is OutFormat.Jpeg or OutFormat.Png or OutFormat.Webp or OutFormat.Bmp or OutFormat.Tiff;

    /// <summary>
    /// Encode at the recipe's quality, or — with a size target — search for the highest quality (and, where allowed, the largest size)
    /// that lands between the minimum and the maximum.
    /// </summary>
    private static void Compress(Raster full, OutFormat format, Recipe r, Func<int, int, long, MetaOut> metaFor,
                                 long min, long max, Job job, Outcome o)
    {
        var quality = QualityOf(r, format);
        var hasQuality = Formats.HasQuality(format, r);

        var paletteMode = format == OutFormat.Png && r.Png == PngKind.Palette;
        var colours = r.PngColours;

        var px = full;                    // the full-size picture; shrunk (progressively) if quality alone cannot reach the limit
        int w = 0, h = 0;

        // ----------------------------------------------------------------------------------------
        // No target: one encode at the nominal quality.

        if (max == long.MaxValue && min == 0)
        {
            Finish(EncodeAt(quality), quality);
            return;
        }

        // ----------------------------------------------------------------------------------------
        // Otherwise a quality and, where allowed, a size, chosen until the bytes fit the limit.

        var limit = $"{r.TargetKb:N0} KB";
        // Without shrinking, quality may fall as low as step (5 for JPEG, 1 otherwise). With
        // shrinking, it stops at floor, and after that the size is reduced instead.
        var step = format == OutFormat.Jpeg ? 5 : 1;
        var floor = format switch { OutFormat.Jpeg => 45, OutFormat.Webp => 40, _ => 30 };
        // Icons are excluded from shrinking even when the recipe allows it.
        var allowShrink = r.TargetMayShrink && format != OutFormat.Ico;
        var scale = 1.0;

        // chosen stays null until an encode fits under max, and the loop ends as soon as it is
        // set.
        byte[]? chosen = null;
        var chosenQuality = quality;

        var tries = new Dictionary<int, byte[]>();
        // Quality is monotone for the lossy formats, so the highest quality that fits is a binary search.
        byte[] At(int q) => tries.TryGetValue(q, out var b) ? b : tries[q] = EncodeAt(q);

        // The best attempt that did not fit, reported if no pass succeeds.
        var smallest = Array.Empty<byte>();
        var smallestQuality = quality;

        // Each pass encodes the current px. There are at most 40 passes, and each one shrinks the
        // picture if it is still too large.
        for (var pass = 0; pass < 40 && chosen is null; pass++)
        {
            if (hasQuality)
            {
                tries.Clear();            // earlier encodes were at another size
                if (At(quality).Length <= max) { chosen = At(quality); chosenQuality = quality; break; }
                // lo is the lowest quality this pass may use, and it is never above the recipe's
                // own.
                var lo = Math.Min(quality, allowShrink ? floor : step);
                if (At(lo).Length <= max)
                {
                    var bad = quality; var good = lo;
                    // Invariant: At(good) fits and At(bad) does not. For a JPEG at 85 with a
                    // fitting floor of 45, the midpoints are 65, then 75 or 55, and so on until
                    // the two are one apart, about six encodes. The results are cached in tries.
                    while (bad - good > 1) { var m = (good + bad) / 2; if (At(m).Length <= max) good = m; else bad = m; }
                    chosen = At(good);
                    chosenQuality = good;
                    (w, h) = (px.Width, px.Height);
                    break;
                }
                // Even the lowest quality is too large. That encode is kept as the fallback result
                // and as the measure for the next shrink.
                smallest = At(lo);
                smallestQuality = lo;
            }
            else
            {
                // Formats without a quality setting get one encode per pass at their fixed
                // settings.
                smallest = EncodeAt(0);
                if (smallest.Length <= max) { chosen = smallest; break; }

                // PNG has no quality setting; a palette can still be made smaller by using fewer colours.
                if (paletteMode)
                {
                    // Only colour counts below the recipe's own are tried, largest first: with 256
                    // colours that is 128, 64, 32 and 16; with 64, just 32 and 16.
                    foreach (var cols in new[] { 128, 64, 32, 16 }.Where(c => c < colours))
                    {
                        var b = EncodeAt(0, cols);
                        if (b.Length < smallest.Length) smallest = b;
                        if (b.Length <= max)
                        {
                            chosen = b;
                            o.Notes.Add($"Reduced to {cols} colours to stay under {limit}.");
                            break;
                        }
                    }
                    if (chosen is not null) break;
                }
            }

            // Stops when shrinking is not allowed, or when the picture is already 16 px or less on
            // its longest side.
            if (!allowShrink || Math.Max(px.Width, px.Height) <= 16) break;

            // Sizing: roughly sqrt(ratio); 4% under so the next encode lands close to but still under the limit.
            scale *= Math.Clamp(Math.Sqrt((double)max / smallest.Length) * 0.96, 0.5, 0.93);
            var nw = Math.Max(1, (int)Math.Round(full.Width * scale));
            var nh = Math.Max(1, (int)Math.Round(full.Height * scale));
            // If rounding leaves the size unchanged, one pixel is taken off each side so the loop
            // cannot repeat the same encode.
            if (nw == px.Width && nh == px.Height) { nw = Math.Max(1, nw - 1); nh = Math.Max(1, nh - 1); }
            px = full.Scale(nw, nh);

            o.Shrunk = true;
        }

        // Nothing fit. The smallest attempt is kept at the current px size, and the result is
        // marked as missing the target.
        if (chosen is null) { w = px.Width; h = px.Height; Finish(smallest, smallestQuality); o.TargetMissed = true;
            o.Notes.Add("COULD NOT get under " + limit + ": the smallest this picture can be made" +
                        (allowShrink ? "" : " without changing its dimensions") + " is " + Fmt.Kb(smallest.Length) + "."); return; }
        // For ICO, the width and height stay as the icon writer set them through the last Encode.
        if (format != OutFormat.Ico) { w = px.Width; h = px.Height; }
        Finish(chosen, chosenQuality);
        if (o.Shrunk) o.Notes.Add($"Quality alone could not reach {limit}, so the picture was made smaller: " +
                                  $"{full.Width} × {full.Height} → {px.Width} × {px.Height} px.");
        if (hasQuality && chosenQuality < quality) o.Notes.Add($"Quality lowered from {quality} to {chosenQuality} to stay under {limit}.");

        // Below the minimum: first raise the quality as far as the maximum allows, then, where the format can hold it, add filler.
        if (min > 0 && o.Bytes.Length < min)
        {
            var floorLimit = $"{r.TargetMinKb:N0} KB";
            // Raises quality while staying under max. lo always fits, and hi starts at 101, one
            // past the top. Starting from 60, with max allowing up to 82, the search lands on 82.
            if (hasQuality && chosenQuality < 100)
            {
                var lo = chosenQuality; var hi = 101;
                var loBytes = o.Bytes;
                while (hi - lo > 1)
                {
                    var mid = (lo + hi) / 2;
                    var b = EncodeAt(mid);
                    if (b.Length <= max) { lo = mid; loBytes = b; } else hi = mid;
                }
                if (lo > chosenQuality) { Finish(loBytes, lo); o.Notes.Add($"Quality raised to {lo} to reach the {floorLimit} minimum."); }
            }

            if (o.Bytes.Length < min)
            {
                // Padding re-encodes at the quality already chosen, or at the recipe's quality for
                // formats that report 0, with PadTo set to the minimum. The result is kept only if
                // it lands inside the range.
                if (r.TargetMayPad && CanPad(format))
                {
                    long under = o.Bytes.Length;
                    var padded = Encode(px, format, r, o.Quality == 0 ? quality : o.Quality, colours, metaFor(px.Width, px.Height, min), job, out w, out h);
                    if (padded.Length >= min && padded.Length <= max)
                    {
                        Finish(padded, o.Quality == 0 ? quality : o.Quality);
                        o.Padded = true;
                        o.Notes.Add($"Even at the best quality this picture is only {Fmt.Kb(under)}, so " +
                                    $"{Fmt.Kb(padded.Length - under)} of blank filler was added to reach the {floorLimit} minimum. " +
                                    "The picture itself is unaffected.");
                        return;
                    }
                }
                // Reached when padding is off, when the format cannot pad, or when the padded file
                // misses the range.
                o.TargetMissed = true;
                o.Notes.Add($"COULD NOT reach the {floorLimit} minimum: at the best quality this picture is only {Fmt.Kb(o.Bytes.Length)}.");
            }
        }

        return;

        // the EXIF/XMP describe the size actually written
        MetaOut UnpaddedMeta(int width, int height) => metaFor(width, height, 0);

        // Encodes the current px, using the recipe's colour count unless cols is given; w and h
        // receive the size the encoder reports.
        byte[] EncodeAt(int q, int cols = 0)
            => Encode(px, format, r, q, cols == 0 ? colours : cols, UnpaddedMeta(px.Width, px.Height), job, out w, out h);

        void Finish(byte[] bytes, int q)
        {
            o.Bytes = bytes;
            // Formats without a quality setting record 0.
            o.Quality = hasQuality ? q : 0;
            o.Width = w;
            o.Height = h;
        }
    }

    // --------------------------------------------------------------------------------------------

    private static Outcome Animated(SourceInfo src, Recipe r, Outcome o, Job job)
    {
        // A GIF keeps its animation through MagicScaler, but cannot be rotated through its own frames; crop / resize are fine.
        var animated = r;
        // Rotation and flips are removed on a clone, so the caller's recipe stays as it was.
        if (r.Rotate != 0 || r.FlipHorizontal || r.FlipVertical)
        {
            animated = r.Clone();
            animated.Rotate = 0;
            animated.FlipHorizontal = animated.FlipVertical = false;
            o.Notes.Add("An animated GIF can be cropped and resized but not rotated or flipped: it was left the way up it is.");
        }

        // Orientation 1 is passed, so the EXIF orientation is not applied to the animation, in
        // line with OrientationMode.Ignore below.
        var plan = Plan.For(src.Width, src.Height, 1, animated);
        o.Notes.AddRange(plan.Notes);

        var (min, max) = TargetBytes(r);
        var scale = 1.0;

        // Each pass encodes the whole animation from the source file at the plan size times scale,
        // so crop and resize happen in the same MagicScaler call.
        for (var pass = 0; pass < 30; pass++)
        {
            job.Check();
            var nw = Math.Max(1, (int)Math.Round(plan.Width * scale));
            var nh = Math.Max(1, (int)Math.Round(plan.Height * scale));

            var settings = new ProcessImageSettings
            {
                Width = nw,
                Height = nh,
                ResizeMode = CropScaleMode.Stretch,
                Crop = plan.SourceCrop,
                OrientationMode = OrientationMode.Ignore,
                ColorProfileMode = ColorProfileMode.ConvertToSrgb,
                Sharpen = false,
                EncoderOptions = new GifEncoderOptions(256, null, DitherMode.Auto),
            };
            settings.TrySetEncoderFormat(".gif");

            using var ms = new MemoryStream();
            MagicImageProcessor.ProcessImage(src.Path, ms, settings);
            o.Bytes = ms.ToArray();
            o.Width = nw;
            o.Height = nh;

            // Only the maximum is pursued in the loop. The minimum is checked after it and only
            // reported, with no quality raise or filler.
            if (o.Bytes.Length <= max) break;
            if (!r.TargetMayShrink || Math.Max(nw, nh) <= 16)
            {
                o.TargetMissed = true;
                o.Notes.Add($"COULD NOT get under {r.TargetKb:N0} KB: this animation is {Fmt.Kb(o.Bytes.Length)} at {nw} × {nh} px.");
                return o;
            }
            // The same step as in Compress: roughly the square root of the size ratio, kept
            // between a 7% cut and halving, multiplied into a scale that is relative to the plan
            // size.
            scale *= Math.Clamp(Math.Sqrt((double)max / o.Bytes.Length) * 0.96, 0.5, 0.93);
            o.Shrunk = true;
        }

        if (o.Shrunk) o.Notes.Add($"Made smaller to stay under {r.TargetKb:N0} KB: " +
                                  $"{plan.Width} × {plan.Height} → {o.Width} × {o.Height} px.");
        if (min > 0 && o.Bytes.Length < min)
        {
            o.TargetMissed = true;
            o.Notes.Add($"COULD NOT reach the {r.TargetMinKb:N0} KB minimum: this animation is only {Fmt.Kb(o.Bytes.Length)}.");
        }
        // The frame count is the source's own, from Probe.
        o.Notes.Add($"Animation kept ({src.Frames} frames).");
        return o;
    }
}
