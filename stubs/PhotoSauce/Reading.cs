// A stand-in for PhotoSauce MagicScaler's decoders, doing their work through Magick.NET: a file, a stream or bytes
// read into Magick.NET images, its faults turned into the exceptions .NET code expects of a damaged picture.
using System.Text.RegularExpressions;
using ImageMagick;

namespace PhotoSauce.MagicScaler;

internal static class MagickFiles
{
    /// <summary>The first bytes of a file.</summary>
    /// <remarks>The file is opened here, before Magick.NET reads it, so that a missing, locked or forbidden file fails
    /// with the exception .NET gives for it rather than as a damaged picture.</remarks>
    public static byte[] Head(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[12];
        return head[..f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false)];
    }

    /// <summary>How to read: the one frame asked for, or every frame when none is named.</summary>
    public static MagickReadSettings Settings(ReadOnlySpan<byte> head, int? frame)
    {
        var settings = new MagickReadSettings();
        // An icon has no signature Magick.NET recognises, so it is named.
        if (head is [0, 0, 1, 0, ..]) settings.Format = MagickFormat.Ico;
        if (frame is { } f) { settings.FrameIndex = (uint)f; settings.FrameCount = 1; }
        return settings;
    }

    public static int FrameOf(IDecoderOptions? options) => options is TiffDecoderOptions t ? t.Frames.Start.Value : 0;

    public static MagickImage Read(string path, IDecoderOptions? options)
    {
        var head = Head(path);
        return Guard(() => new MagickImage(path, Settings(head, FrameOf(options))));
    }

    public static MagickImage Read(Stream stream, IDecoderOptions? options)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        return Guard(() => new MagickImage(bytes, Settings(bytes, FrameOf(options))));
    }

    /// <summary>Runs a Magick.NET call, turning its faults into the exceptions a reader of damaged or unknown pictures expects.</summary>
    public static T Guard<T>(Func<T> work)
    {
        try { return work(); }
        catch (MagickMissingDelegateErrorException e) { throw new NotSupportedException("No codec here reads this kind of picture.", e); }
        catch (MagickErrorException e) { throw new InvalidDataException(Plain(e.Message), e); }
    }

    public static void Guard(Action work) => Guard(() => { work(); return 0; });

    /// <summary>Magick.NET's fault without the file and source position it adds, in words ("InsufficientImageDataInFile" becomes
    /// "Insufficient image data in file").</summary>
    private static string Plain(string message)
    {
        var said = message.Split(" `")[0].Split(" @ ")[0].Trim();
        if (!said.Contains(' ')) said = Regex.Replace(said, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
        return said.Length == 0 ? "The picture could not be decoded." : char.ToUpperInvariant(said[0]) + said[1..];
    }
}
