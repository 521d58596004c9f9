// A stand-in for PhotoSauce MagicScaler's pipeline and MagicImageProcessor, doing their work through Magick.NET:
// decode, orient, crop, resize, convert to sRGB, flatten, then hand out rows of pixels or encode them.
using System.Drawing;
using ImageMagick;
using PhotoSauce.NativeCodecs.Libjpeg;
using PhotoSauce.NativeCodecs.Libwebp;

namespace PhotoSauce.MagicScaler;

public interface IPixelSource
{
    Guid Format { get; }
    int Width { get; }
    int Height { get; }
    void CopyPixels(Rectangle area, int stride, Span<byte> buffer);
}

public static class PixelFormats
{
    public static readonly Guid Grey8bpp = new("e4a1d7d6-4b37-4a6e-9bde-7d4c4b5f0b01");
    public static readonly Guid Bgr24bpp = new("e4a1d7d6-4b37-4a6e-9bde-7d4c4b5f0b02");
    public static readonly Guid Bgra32bpp = new("e4a1d7d6-4b37-4a6e-9bde-7d4c4b5f0b03");
}

/// <summary>A processed picture, held until disposed.</summary>
public sealed class ProcessingPipeline : IDisposable
{
    internal ProcessingPipeline(IMagickImage<byte> image)
    {
        Image = image;
        PixelSource = new MagickPixelSource(image);
    }

    internal IMagickImage<byte> Image { get; }
    public IPixelSource PixelSource { get; }
    public void Dispose() => Image.Dispose();
}

/// <summary>The rows of a finished picture: grey ones as one channel, the rest as blue, green, red and, with transparency, alpha.</summary>
internal sealed class MagickPixelSource(IMagickImage<byte> image) : IPixelSource
{
    private readonly string _map = image.HasAlpha ? "BGRA" : image.ColorSpace is ColorSpace.Gray or ColorSpace.LinearGray ? "I" : "BGR";

    public Guid Format => _map.Length switch { 1 => PixelFormats.Grey8bpp, 3 => PixelFormats.Bgr24bpp, _ => PixelFormats.Bgra32bpp };
    public int Width => (int)image.Width;
    public int Height => (int)image.Height;

    public void CopyPixels(Rectangle area, int stride, Span<byte> buffer)
    {
        using var pixels = image.GetPixelsUnsafe();
        var bytes = pixels.ToByteArray(area.X, area.Y, (uint)area.Width, (uint)area.Height, _map)!;
        var row = area.Width * _map.Length;
        for (var y = 0; y < area.Height; y++)
            bytes.AsSpan(y * row, row).CopyTo(buffer.Slice(y * stride, row));
    }
}

public static class MagicImageProcessor
{
    public static ProcessingPipeline BuildPipeline(string path, ProcessImageSettings settings) =>
        Build(MagickFiles.Read(path, settings.DecoderOptions), settings);

    public static ProcessingPipeline BuildPipeline(Stream stream, ProcessImageSettings settings) =>
        Build(MagickFiles.Read(stream, settings.DecoderOptions), settings);

    public static ProcessingPipeline BuildPipeline(IPixelSource source, ProcessImageSettings settings) =>
        Build(FromPixels(source), settings);

    /// <summary>A GIF going to GIF keeps every frame, each one processed alike; anything else is the one frame decoded.</summary>
    public static void ProcessImage(string path, Stream output, ProcessImageSettings settings)
    {
        var format = settings.EncoderFormat ?? throw new InvalidOperationException("No encoder format was set.");
        var head = MagickFiles.Head(path);
        if (format != MagickFormat.Gif || head is not [(byte)'G', (byte)'I', (byte)'F', ..])
        {
            using var pipe = BuildPipeline(path, settings);
            Encode(pipe.Image, output, settings);
            return;
        }

        using var frames = MagickFiles.Guard(() => new MagickImageCollection(path, MagickFiles.Settings(head, null)));
        MagickFiles.Guard(() =>
        {
            // Each frame is made whole first, since a GIF frame may hold only what changed since the one before.
            frames.Coalesce();
            foreach (var frame in frames)
            {
                Apply(frame, settings);
                Prepare(frame, settings);
            }
            frames.Write(output, MagickFormat.Gif);
        });
    }

    public static void ProcessImage(IPixelSource source, Stream output, ProcessImageSettings settings)
    {
        using var pipe = BuildPipeline(source, settings);
        Encode(pipe.Image, output, settings);
    }

    private static ProcessingPipeline Build(IMagickImage<byte> image, ProcessImageSettings settings)
    {
        try
        {
            MagickFiles.Guard(() => Apply(image, settings));
            return new ProcessingPipeline(image);
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    private static MagickImage FromPixels(IPixelSource source)
    {
        var map = source.Format == PixelFormats.Grey8bpp ? "I"
            : source.Format == PixelFormats.Bgr24bpp ? "BGR"
            : source.Format == PixelFormats.Bgra32bpp ? "BGRA"
            : throw new NotSupportedException("The pixel source is in a layout this pipeline does not take.");
        var stride = source.Width * map.Length;
        var data = new byte[(long)stride * source.Height];
        source.CopyPixels(new Rectangle(0, 0, source.Width, source.Height), stride, data);
        return new MagickImage(data, new PixelReadSettings((uint)source.Width, (uint)source.Height, StorageType.Char, map));
    }

    /// <summary>The steps, in this order: orient, crop (in the oriented pixels), resize, sharpen, colours, matte.</summary>
    private static void Apply(IMagickImage<byte> image, ProcessImageSettings s)
    {
        if (s.OrientationMode == OrientationMode.Normalize) image.AutoOrient();

        if (!s.Crop.IsEmpty)
        {
            image.Crop(new MagickGeometry(s.Crop.X, s.Crop.Y, (uint)s.Crop.Width, (uint)s.Crop.Height));
            image.ResetPage();
        }

        var width = s.Width > 0 ? (uint)s.Width : image.Width;
        var height = s.Height > 0 ? (uint)s.Height : image.Height;
        if (width != image.Width || height != image.Height)
        {
            if (s.Interpolation is { } interpolation) image.FilterType = interpolation.Filter;
            // Turbo trades quality for speed, for which a plain bilinear filter does.
            else if (s.HybridMode == HybridScaleMode.Turbo) image.FilterType = FilterType.Triangle;
            image.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
            image.ResetPage();
        }
        // A light unsharp mask gives back the crispness a shrink takes away.
        if (s.Sharpen) image.UnsharpMask(0, 0.6, 0.8, 0.02);

        if (s.ColorProfileMode == ColorProfileMode.ConvertToSrgb)
        {
            // A print picture without a profile of its own is taken to be in the common US web press one.
            if (image.ColorSpace == ColorSpace.CMYK) image.TransformColorSpace(ColorProfiles.USWebCoatedSWOP, ColorProfiles.SRGB);
            else if (image.GetColorProfile() is { ColorSpace: not ColorSpace.Gray }) image.TransformColorSpace(ColorProfiles.SRGB);
        }
        // The rows leave as grey or RGB, whatever the picture was stored in.
        if (image.ColorSpace is not (ColorSpace.sRGB or ColorSpace.RGB or ColorSpace.Gray or ColorSpace.LinearGray))
            image.ColorSpace = ColorSpace.sRGB;

        if (!s.MatteColor.IsEmpty && image.HasAlpha)
        {
            image.BackgroundColor = new MagickColor(s.MatteColor.R, s.MatteColor.G, s.MatteColor.B);
            image.Alpha(AlphaAction.Remove);
        }
    }

    private static void Encode(IMagickImage<byte> image, Stream output, ProcessImageSettings settings)
    {
        var format = settings.EncoderFormat ?? throw new InvalidOperationException("No encoder format was set.");
        MagickFiles.Guard(() =>
        {
            Prepare(image, settings);
            image.Write(output, format);
        });
    }

    /// <summary>Sets the encoder's options on a picture about to be written.</summary>
    private static void Prepare(IMagickImage<byte> image, ProcessImageSettings s)
    {
        // The metadata of the file written is the caller's to add.
        image.Strip();
        switch (s.EncoderOptions)
        {
            case JpegOptimizedEncoderOptions jpeg:
                image.Quality = (uint)Math.Clamp(jpeg.Quality, 1, 100);
                image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor",
                                         jpeg.Subsample == ChromaSubsampleMode.Subsample444 ? "4:4:4" : "4:2:0");
                image.Settings.Interlace = jpeg.Progressive == JpegProgressiveMode.Full ? Interlace.Jpeg : Interlace.NoInterlace;
                break;
            case WebpLossyEncoderOptions webp:
                image.Quality = (uint)Math.Clamp(webp.Quality, 1, 100);
                image.Settings.SetDefine(MagickFormat.WebP, "lossless", "false");
                break;
            case WebpLosslessEncoderOptions webp:
                image.Settings.SetDefine(MagickFormat.WebP, "lossless", "true");
                image.Settings.SetDefine(MagickFormat.WebP, "method", Math.Clamp(webp.Level, 0, 6).ToString());
                break;
            case PngIndexedEncoderOptions png:
                Quantize(image, png.MaxPaletteSize);
                image.Settings.Interlace = png.Interlace ? Interlace.Png : Interlace.NoInterlace;
                break;
            case GifEncoderOptions gif:
                Quantize(image, gif.MaxPaletteSize);
                break;
        }
    }

    /// <summary>Down to a palette of at most so many colours, dithered; the PNG and GIF writers then store it as a palette.</summary>
    private static void Quantize(IMagickImage<byte> image, int colours) =>
        image.Quantize(new QuantizeSettings { Colors = (uint)Math.Clamp(colours, 2, 256), DitherMethod = DitherMethod.FloydSteinberg });
}
