using ImageMagick;

namespace Darkroom.Tests;

/// <summary>Pictures the tests make with Magick.NET, each in a folder of its own, and a way to read results back.</summary>
public static class Pictures
{
    /// <summary>A new empty folder under the system's temporary one.</summary>
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "darkroom-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A picture with detail all over (plasma), so that it compresses as a photo does.</summary>
    public static MagickImage Photo(int width, int height) => new("plasma:", (uint)width, (uint)height);

    /// <summary>A transparent picture with an opaque square in the middle.</summary>
    public static MagickImage Cutout(int width, int height)
    {
        var img = new MagickImage(MagickColors.Transparent, (uint)width, (uint)height);
        img.Draw(new ImageMagick.Drawing.DrawableFillColor(MagickColors.OrangeRed),
                 new ImageMagick.Drawing.DrawableRectangle(width / 4, height / 4, width * 3 / 4, height * 3 / 4));
        return img;
    }

    /// <summary>Writes a picture (and disposes of it); the format goes by the name's extension unless given.</summary>
    public static string Save(string dir, string name, MagickImage img, MagickFormat format = MagickFormat.Unknown)
    {
        var path = Path.Combine(dir, name);
        using (img)
            if (format == MagickFormat.Unknown) img.Write(path); else img.Write(path, format);
        return path;
    }

    /// <summary>A photo with a camera's EXIF: maker, model and the orientation given (6 is a phone held upright).</summary>
    public static string CameraJpeg(string dir, string name, int width, int height, ushort orientation = 1)
    {
        var img = Photo(width, height);
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "Testmaker");
        exif.SetValue(ExifTag.Model, "T-1");
        exif.SetValue(ExifTag.Orientation, orientation);
        img.SetProfile(exif);
        img.Orientation = (Orientation)orientation;          // the JPEG writer puts this one in the EXIF
        return Save(dir, name, img, MagickFormat.Jpeg);
    }

    /// <summary>Several frames or pages of the given sizes in one file: an animation, a multi-page TIFF or an icon.</summary>
    public static string Frames(string dir, string name, MagickFormat format, params (int W, int H)[] sizes)
    {
        var path = Path.Combine(dir, name);
        using var frames = new MagickImageCollection();
        foreach (var (w, h) in sizes)
        {
            var frame = Photo(w, h);
            frame.AnimationDelay = 20;
            frames.Add(frame);
        }
        frames.Write(path, format);
        return path;
    }

    /// <summary>Decodes file bytes (icons too, which Magick.NET does not know by their bytes alone).</summary>
    public static MagickImageCollection Read(byte[] file) =>
        new(file, new MagickReadSettings { Format = file is [0, 0, 1, 0, ..] ? MagickFormat.Ico : MagickFormat.Unknown });
}
