// A stand-in for PhotoSauce MagicScaler's ImageFileInfo, doing its work through Magick.NET: the frames of a picture
// read from their headers, without decoding the pixels.
using ImageMagick;

namespace PhotoSauce.MagicScaler;

/// <summary>The EXIF orientation, 1 (stored upright) to 8; 5 to 8 are stored turned a quarter.</summary>
public enum Orientation { Normal = 1 }

public sealed class ImageFileInfo
{
    public sealed class FrameInfo
    {
        /// <summary>The width and height as displayed, with the orientation applied.</summary>
        public int Width { get; init; }
        public int Height { get; init; }
        public bool HasAlpha { get; init; }
        public Orientation ExifOrientation { get; init; }
    }

    /// <summary>One for each frame of an animation, page of a TIFF or picture in an icon.</summary>
    public IReadOnlyList<FrameInfo> Frames { get; private init; } = [];

    public static ImageFileInfo Load(string path)
    {
        var head = MagickFiles.Head(path);
        return Of(MagickFiles.Guard(() =>
        {
            var frames = new MagickImageCollection();
            frames.Ping(path, MagickFiles.Settings(head, null));
            return frames;
        }));
    }

    public static ImageFileInfo Load(ReadOnlySpan<byte> file)
    {
        var bytes = file.ToArray();
        return Of(MagickFiles.Guard(() =>
        {
            var frames = new MagickImageCollection();
            frames.Ping(bytes, MagickFiles.Settings(bytes, null));
            return frames;
        }));
    }

    private static ImageFileInfo Of(MagickImageCollection frames)
    {
        using (frames)
            return new ImageFileInfo
            {
                Frames = frames.Select(f =>
                {
                    var orientation = Math.Max(1, (int)f.Orientation);
                    var turned = orientation >= 5;
                    return new FrameInfo
                    {
                        Width = (int)(turned ? f.Height : f.Width),
                        Height = (int)(turned ? f.Width : f.Height),
                        HasAlpha = f.HasAlpha,
                        ExifOrientation = (Orientation)orientation,
                    };
                }).ToList(),
            };
    }
}
