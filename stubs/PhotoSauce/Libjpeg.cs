// A stand-in for PhotoSauce's Libjpeg codec for MagicScaler, doing its work through Magick.NET (which holds
// libjpeg-turbo itself).
using ImageMagick;
using PhotoSauce.MagicScaler;

namespace PhotoSauce.NativeCodecs.Libjpeg;

public enum JpegProgressiveMode { None, Full }

public sealed record JpegOptimizedEncoderOptions(int Quality, ChromaSubsampleMode Subsample, JpegProgressiveMode Progressive,
                                                 bool Arithmetic) : IEncoderOptions;

public static class CodecCollectionExtensions
{
    public static void UseLibjpeg(this CodecCollection codecs, bool replace) =>
        codecs.AddMagick("libjpeg-turbo JPEG", MagickFormat.Jpeg, ["image/jpeg"], [".jpg", ".jpeg", ".jpe", ".jfif"], true, replace);
}
