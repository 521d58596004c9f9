// A stand-in for PhotoSauce MagicScaler's codec registry, doing its work through Magick.NET: the codecs listed are
// the ones Magick.NET can decode (and encode) among the kinds Darkroom knows.
using ImageMagick;

namespace PhotoSauce.MagicScaler;

public interface IImageCodecInfo
{
    string Name { get; }
    IEnumerable<string> MimeTypes { get; }
    IEnumerable<string> FileExtensions { get; }
}

public interface IImageDecoderInfo : IImageCodecInfo;

/// <summary>A codec, known by the Magick.NET format that does its work; an encoder unless it is a decoder.</summary>
internal record MagickCodecInfo(string Name, IEnumerable<string> MimeTypes, IEnumerable<string> FileExtensions, MagickFormat Format)
    : IImageCodecInfo;

internal sealed record MagickDecoderInfo(string Name, IEnumerable<string> MimeTypes, IEnumerable<string> FileExtensions, MagickFormat Format)
    : MagickCodecInfo(Name, MimeTypes, FileExtensions, Format), IImageDecoderInfo;

public sealed class CodecCollection : List<IImageCodecInfo>
{
    /// <summary>Adds a decoder and, where asked and Magick.NET writes the format, an encoder; a format it cannot read adds nothing.</summary>
    internal void AddMagick(string name, MagickFormat format, string[] mimeTypes, string[] extensions, bool encoder, bool replace)
    {
        var info = MagickFormatInfo.Create(format);
        if (info is not { SupportsReading: true }) return;
        if (replace) RemoveAll(c => c.MimeTypes.Intersect(mimeTypes).Any());
        Add(new MagickDecoderInfo(name + " Decoder", mimeTypes, extensions, format));
        if (encoder && info.SupportsWriting) Add(new MagickCodecInfo(name + " Encoder", mimeTypes, extensions, format));
    }
}

public static class CodecManager
{
    // Until a program configures its own, the platform's codecs are there.
    private static CodecCollection _codecs = Configured(c => c.UseWicCodecs(WicCodecPolicy.Microsoft));

    public static void Configure(Action<CodecCollection> configure) => _codecs = Configured(configure);

    private static CodecCollection Configured(Action<CodecCollection> configure)
    {
        var codecs = new CodecCollection();
        configure(codecs);
        return codecs;
    }

    /// <summary>The encoder a mime type or a file extension (with or without its dot) names, if one is configured.</summary>
    internal static MagickFormat? EncoderFor(string mimeTypeOrExtension)
    {
        var key = mimeTypeOrExtension.Contains('/') || mimeTypeOrExtension.StartsWith('.') ? mimeTypeOrExtension : "." + mimeTypeOrExtension;
        return _codecs.OfType<MagickCodecInfo>().Where(c => c is not IImageDecoderInfo)
            .FirstOrDefault(c => c.MimeTypes.Concat(c.FileExtensions).Contains(key, StringComparer.OrdinalIgnoreCase))?.Format;
    }
}

public enum WicCodecPolicy { Microsoft }

public static class WindowsCodecExtensions
{
    /// <summary>
    /// There is no Windows Imaging Component off Windows, so the kinds Windows' own codecs would read are offered as far
    /// as Magick.NET reads them: camera raw through its raw decoder, HEIF through its HEIF one.
    /// </summary>
    public static void UseWicCodecs(this CodecCollection codecs, WicCodecPolicy policy)
    {
        codecs.AddMagick("JPEG", MagickFormat.Jpeg, ["image/jpeg"], [".jpg", ".jpeg", ".jpe", ".jfif"], true, false);
        codecs.AddMagick("PNG", MagickFormat.Png, ["image/png"], [".png"], true, false);
        codecs.AddMagick("GIF", MagickFormat.Gif, ["image/gif"], [".gif"], true, false);
        codecs.AddMagick("BMP", MagickFormat.Bmp, ["image/bmp"], [".bmp", ".dib"], true, false);
        codecs.AddMagick("TIFF", MagickFormat.Tiff, ["image/tiff"], [".tif", ".tiff"], true, false);
        codecs.AddMagick("ICO", MagickFormat.Ico, ["image/x-icon"], [".ico"], false, false);
        codecs.AddMagick("WebP", MagickFormat.WebP, ["image/webp"], [".webp"], false, false);
        codecs.AddMagick("HEIF", MagickFormat.Heic, ["image/heif", "image/heic"], [".heic", ".heif", ".hif"], false, false);

        // Magick.NET reads every camera format through one raw module; its extensions are the formats' own names.
        var raw = MagickNET.SupportedFormats.Where(f => f.ModuleFormat == MagickFormat.Dng && f.SupportsReading)
            .Select(f => "." + f.Format.ToString().ToLowerInvariant()).ToArray();
        if (raw.Length > 0) codecs.AddMagick("Camera Raw", MagickFormat.Dng, ["image/x-raw"], raw, false, false);
    }
}
