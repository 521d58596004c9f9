// SKELETON ONLY (to be replaced by the implementing helper): the shapes of the members Darkroom calls.
using System.Drawing;

namespace PhotoSauce.MagicScaler
{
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

    public interface IImageCodecInfo
    {
        string Name { get; }
        IEnumerable<string> MimeTypes { get; }
        IEnumerable<string> FileExtensions { get; }
    }

    public interface IImageDecoderInfo : IImageCodecInfo;

    public sealed class CodecCollection : List<IImageCodecInfo>;

    public static class CodecManager
    {
        public static void Configure(Action<CodecCollection> configure) => throw new NotImplementedException();
    }

    public enum WicCodecPolicy { Microsoft }

    public static class WindowsCodecExtensions
    {
        public static void UseWicCodecs(this CodecCollection codecs, WicCodecPolicy policy) => throw new NotImplementedException();
    }

    public enum Orientation { Normal = 1 }

    public sealed class ImageFileInfo
    {
        public sealed class FrameInfo
        {
            public int Width { get; init; }
            public int Height { get; init; }
            public bool HasAlpha { get; init; }
            public Orientation ExifOrientation { get; init; }
        }

        public IReadOnlyList<FrameInfo> Frames { get; init; } = [];

        public static ImageFileInfo Load(string path) => throw new NotImplementedException();
        public static ImageFileInfo Load(ReadOnlySpan<byte> file) => throw new NotImplementedException();
    }

    public enum CropScaleMode { Stretch }
    public enum OrientationMode { Normalize, Ignore }
    public enum ColorProfileMode { ConvertToSrgb, Preserve, Ignore }
    public enum HybridScaleMode { FavorQuality, Turbo, Off }
    public enum DitherMode { Auto }
    public enum PngFilter { None }
    public enum ChromaSubsampleMode { Subsample420, Subsample444 }

    public readonly record struct InterpolationSettings(string Name)
    {
        public static InterpolationSettings Lanczos => new("Lanczos");
    }

    public interface IDecoderOptions;
    public sealed record TiffDecoderOptions(Range Frames) : IDecoderOptions;

    public interface IEncoderOptions;
    public sealed record GifEncoderOptions(int Colours, int[]? Palette, DitherMode Dither) : IEncoderOptions;
    public sealed record PngIndexedEncoderOptions(int Colours, int[]? Palette, DitherMode Dither, PngFilter Filter, bool Interlace) : IEncoderOptions;

    public sealed class ProcessImageSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public CropScaleMode ResizeMode { get; set; }
        public Rectangle Crop { get; set; }
        public OrientationMode OrientationMode { get; set; }
        public ColorProfileMode ColorProfileMode { get; set; }
        public HybridScaleMode HybridMode { get; set; }
        public bool Sharpen { get; set; }
        public InterpolationSettings? Interpolation { get; set; }
        public Color MatteColor { get; set; }
        public IDecoderOptions? DecoderOptions { get; set; }
        public IEncoderOptions? EncoderOptions { get; set; }
        public bool TrySetEncoderFormat(string mimeTypeOrExtension) => throw new NotImplementedException();
    }

    public sealed class ProcessingPipeline : IDisposable
    {
        public IPixelSource PixelSource => throw new NotImplementedException();
        public void Dispose() { }
    }

    public static class MagicImageProcessor
    {
        public static ProcessingPipeline BuildPipeline(string path, ProcessImageSettings settings) => throw new NotImplementedException();
        public static ProcessingPipeline BuildPipeline(Stream stream, ProcessImageSettings settings) => throw new NotImplementedException();
        public static ProcessingPipeline BuildPipeline(IPixelSource source, ProcessImageSettings settings) => throw new NotImplementedException();
        public static void ProcessImage(string path, Stream output, ProcessImageSettings settings) => throw new NotImplementedException();
        public static void ProcessImage(IPixelSource source, Stream output, ProcessImageSettings settings) => throw new NotImplementedException();
    }
}

namespace PhotoSauce.NativeCodecs.Libjpeg
{
    using PhotoSauce.MagicScaler;

    public enum JpegProgressiveMode { None, Full }
    public sealed record JpegOptimizedEncoderOptions(int Quality, ChromaSubsampleMode Subsample, JpegProgressiveMode Progressive, bool Arithmetic) : IEncoderOptions;

    public static class CodecCollectionExtensions
    {
        public static void UseLibjpeg(this CodecCollection codecs, bool replace) => throw new NotImplementedException();
    }
}

namespace PhotoSauce.NativeCodecs.Libwebp
{
    using PhotoSauce.MagicScaler;

    public sealed record WebpLossyEncoderOptions(int Quality) : IEncoderOptions;
    public sealed record WebpLosslessEncoderOptions(int Level) : IEncoderOptions;

    public static class WebpCodec
    {
        public static void UseLibwebp(this CodecCollection codecs, bool replace) => throw new NotImplementedException();
    }
}
