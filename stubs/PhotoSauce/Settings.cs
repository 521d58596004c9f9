// A stand-in for PhotoSauce MagicScaler's processing settings, doing its work through Magick.NET: what a pipeline is
// asked to do, and how its result is to be encoded.
using System.Drawing;
using ImageMagick;

namespace PhotoSauce.MagicScaler;

public enum CropScaleMode { Stretch }
public enum OrientationMode { Normalize, Ignore }
public enum ColorProfileMode { ConvertToSrgb, Preserve, Ignore }
public enum HybridScaleMode { FavorQuality, Turbo, Off }
public enum DitherMode { Auto }
public enum PngFilter { None }
public enum ChromaSubsampleMode { Subsample420, Subsample444 }

public readonly record struct InterpolationSettings
{
    internal FilterType Filter { get; private init; }

    public static InterpolationSettings Lanczos => new() { Filter = FilterType.Lanczos };
}

public interface IDecoderOptions;

/// <summary>Which frames (pages, icon sizes) to decode; the pipeline takes the first of the range.</summary>
public sealed record TiffDecoderOptions(Range Frames) : IDecoderOptions;

public interface IEncoderOptions;
public sealed record GifEncoderOptions(int MaxPaletteSize, int[]? Palette, DitherMode Dither) : IEncoderOptions;
public sealed record PngIndexedEncoderOptions(int MaxPaletteSize, int[]? Palette, DitherMode Dither, PngFilter Filter, bool Interlace)
    : IEncoderOptions;

public sealed class ProcessImageSettings
{
    /// <summary>The size to resize to; 0 keeps that side as it is.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public CropScaleMode ResizeMode { get; set; }
    /// <summary>In the pixels after the orientation is applied; empty crops nothing.</summary>
    public Rectangle Crop { get; set; }
    public OrientationMode OrientationMode { get; set; }
    public ColorProfileMode ColorProfileMode { get; set; }
    public HybridScaleMode HybridMode { get; set; }
    public bool Sharpen { get; set; }
    public InterpolationSettings? Interpolation { get; set; }
    /// <summary>Transparency is flattened onto this colour unless it is empty.</summary>
    public Color MatteColor { get; set; }
    public IDecoderOptions? DecoderOptions { get; set; }
    public IEncoderOptions? EncoderOptions { get; set; }

    internal MagickFormat? EncoderFormat { get; private set; }

    public bool TrySetEncoderFormat(string mimeTypeOrExtension)
    {
        var format = CodecManager.EncoderFor(mimeTypeOrExtension);
        if (format is null) return false;
        EncoderFormat = format;
        return true;
    }
}
