// A stand-in for PhotoSauce's Libwebp codec for MagicScaler, doing its work through Magick.NET (which holds libwebp
// itself).
using ImageMagick;
using PhotoSauce.MagicScaler;

namespace PhotoSauce.NativeCodecs.Libwebp;

public sealed record WebpLossyEncoderOptions(int Quality) : IEncoderOptions;

/// <summary>The level is the effort spent, from 0 (fastest); Magick.NET's WebP writer goes up to 6.</summary>
public sealed record WebpLosslessEncoderOptions(int Level) : IEncoderOptions;

public static class WebpCodec
{
    public static void UseLibwebp(this CodecCollection codecs, bool replace) =>
        codecs.AddMagick("libwebp WebP", MagickFormat.WebP, ["image/webp"], [".webp"], true, replace);
}
