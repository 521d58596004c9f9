using System.Drawing;
using System.IO;
using PhotoSauce.MagicScaler;

namespace Darkroom.Core;

/// <summary>
/// A picture unpacked into plain bytes, one array with no library behind it, so any operation can be written
/// directly. Rows run top to bottom, `Channels` bytes per pixel, blue first.
/// </summary>
/// <remarks>
/// The decoder hands pictures out in whatever layout the file happens to use (RGB, CMYK, indexed, and so on),
/// and the resizer refuses some of those layouts outright, so every picture passes through here to be turned
/// into ordinary uncompressed bytes before any work is done, and back out of it into one of a handful of
/// layouts the resizer does accept on the way out.
/// </remarks>
public sealed class Raster : IPixelSource
{
    public readonly int Width, Height;
    /// <summary>1 (greyscale), 3 (blue, green, red) or 4 (with alpha).</summary>
    public readonly int Channels;
    public readonly byte[] Data;
    /// <summary>What the pixels came from, where that matters to a writer.</summary>
    public PixelFormat Format;

    public Raster(int width, int height, int channels, byte[]? data = null)
    {
        if (width < 1 || height < 1) throw new ArgumentException("A picture needs at least one pixel.");
        // Counted in long so width times height times channels cannot overflow int before the
        // check.
        long bytes = (long)width * height * channels;
        // a picture this large cannot be held in memory at all, so it is refused rather than crashing the process
        if (bytes > Array.MaxLength)
            throw new InvalidDataException($"A {width:N0} × {height:N0} picture is too large to hold in memory.");
        Width = width; Height = height; Channels = channels;
        // A caller-supplied array is used as it is, with no check that its length matches.
        Data = data ?? new byte[bytes];
    }

    public int Stride => Width * Channels;
    public bool HasAlpha => Channels == 4;
    public long Pixels => (long)Width * Height;

    // the layouts exposed to the resizer are the only three Darkroom ever gives it (see WithAlpha, WithoutAlpha and ToGrey)
    Guid IPixelSource.Format => Channels switch
    {
        1 => PixelFormats.Grey8bpp,
        3 => PixelFormats.Bgr24bpp,
        _ => PixelFormats.Bgra32bpp,
    };
    int IPixelSource.Width => Width;
    int IPixelSource.Height => Height;

    /// <summary>
    /// Rows are copied one by one because the caller's stride may differ from this picture's own.
    /// </summary>
    void IPixelSource.CopyPixels(Rectangle area, int stride, Span<byte> buffer)
    {
        int rowBytes = area.Width * Channels;
        for (int y = 0; y < area.Height; y++)
            Data.AsSpan((area.Y + y) * Stride + area.X * Channels, rowBytes).CopyTo(buffer.Slice(y * stride, rowBytes));
    }

    /// <summary>Reads a picture fully into one of the same three layouts, after which no library need be consulted again for that frame.</summary>
    /// <remarks>
    /// Pulled in bands of rows rather than all together, with `beat` called after each band, so a long read can
    /// show that it is still going.
    /// </remarks>
    public static Raster From(IPixelSource src, Action? beat = null)
    {
        // Only the three layouts used here are accepted; anything else throws.
        int channels = src.Format == PixelFormats.Bgra32bpp ? 4
            : src.Format == PixelFormats.Bgr24bpp ? 3
            : src.Format == PixelFormats.Grey8bpp ? 1
            : throw new InvalidDataException("The picture came out in a pixel layout Darkroom does not handle.");
        var r = new Raster(src.Width, src.Height, channels);
        // about four megabytes of rows per pull, so that the decoder beneath still pulls in useful chunks rather than row by row
        int bandRows = Math.Max(1, 4194304 / r.Stride);
        for (int y = 0; y < r.Height; y += bandRows)
        {
            int rows = Math.Min(bandRows, r.Height - y);
            src.CopyPixels(new Rectangle(0, y, r.Width, rows), r.Stride, r.Data.AsSpan(y * r.Stride, rows * r.Stride));
            beat?.Invoke();
        }
        return r;
    }

    /// <summary>True if any pixel is not completely opaque. Checked before deciding whether PNG should be flattened onto white.</summary>
    public bool AnyTransparency()
    {
        if (Channels != 4) return false;
        var d = Data;
        // Alpha is the fourth byte of each pixel, so the scan starts at index 3.
        for (int i = 3; i < d.Length; i += 4) if (d[i] != 255) return true;
        return false;
    }

    /// <summary>True if every pixel has the same three colour values; lets a PNG be saved as greyscale instead.</summary>
    public bool IsGrey()
    {
        if (Channels == 1) return true;
        var d = Data;
        // The `i + 2` bound keeps the last pixel's reads inside the array.
        for (int i = 0; i + 2 < d.Length; i += Channels)
            if (d[i] != d[i + 1] || d[i] != d[i + 2]) return false;
        return true;
    }

    public Raster WithoutAlpha()
    {
        if (Channels != 4) return this;
        var r = new Raster(Width, Height, 3);
        var s = Data; var o = r.Data;
        for (int i = 0, j = 0; i < s.Length; i += 4, j += 3) { o[j] = s[i]; o[j + 1] = s[i + 1]; o[j + 2] = s[i + 2]; }
        return r;
    }

    public Raster ToGrey()
    {
        if (Channels == 1) return this;
        var r = new Raster(Width, Height, 1);
        var s = Data; var o = r.Data;
        // Offset +1 is green in both BGR and BGRA.
        for (int i = 0, j = 0; i < o.Length; i++, j += Channels) o[i] = s[j + 1]; // green stands in for brightness
        return r;
    }

    public Raster WithAlpha()
    {
        if (Channels == 4) return this;
        var r = new Raster(Width, Height, 4);
        var s = Data; var o = r.Data;
        if (Channels == 3)
            for (int i = 0, j = 0; i < s.Length; i += 3, j += 4) { o[j] = s[i]; o[j + 1] = s[i + 1]; o[j + 2] = s[i + 2]; o[j + 3] = 255; }
        else
            for (int i = 0, j = 0; i < s.Length; i++, j += 4) { o[j] = o[j + 1] = o[j + 2] = s[i]; o[j + 3] = 255; }
        return r;
    }

    /// <summary>Three channels in blue, green, red order, whatever came in.</summary>
    public Raster ToBgr() => Channels == 3 ? this : Channels == 4 ? WithoutAlpha() : WithAlpha().WithoutAlpha();

    /// <summary>Lays a picture with transparency over a flat colour, for formats that cannot hold transparency.</summary>
    public Raster Flatten(Colour bg)
    {
        if (Channels != 4) return this;
        var r = new Raster(Width, Height, 3);
        var s = Data; var o = r.Data;
        for (int i = 0, j = 0; i < s.Length; i += 4, j += 3)
        {
            // Fully opaque pixels are copied directly so they keep exact values; others are
            // blended.
            int a = s[i + 3];
            if (a == 255) { o[j] = s[i]; o[j + 1] = s[i + 1]; o[j + 2] = s[i + 2]; }
            else
            {
                // Adding 127 before dividing by 255 rounds to nearest instead of truncating.
                o[j] = (byte)((s[i] * a + bg.B * (255 - a) + 127) / 255);
                o[j + 1] = (byte)((s[i + 1] * a + bg.G * (255 - a) + 127) / 255);
                o[j + 2] = (byte)((s[i + 2] * a + bg.R * (255 - a) + 127) / 255);
            }
        }
        return r;
    }

    /// <summary>Rotation clockwise in whole right angles, and mirroring. Lossless: no pixel value changes, only where it lands.</summary>
    public Raster Turn(int degrees, bool flipH, bool flipV)
    {
        // Brings any angle, negative too, into 0 to 359: -90 becomes 270. Angles that are not
        // whole right angles fall to the default case and are not turned.
        degrees = (degrees % 360 + 360) % 360;
        if (degrees == 0 && !flipH && !flipV) return this;
        bool quarter = degrees is 90 or 270;
        // A quarter turn swaps width and height.
        int w = quarter ? Height : Width, h = quarter ? Width : Height;
        int c = Channels;
        var r = new Raster(w, h, c);
        var s = Data; var o = r.Data;
        int sw = Width, sh = Height;
        // Rows are independent, since each one writes only its own part of the output, so they can
        // run in parallel.
        Parallel.For(0, h, y =>
        {
            // where a pixel of the source goes read from: work backwards, so every output pixel is written exactly once
            for (int x = 0; x < w; x++)
            {
                // The flips are applied to output coordinates before the source position is worked
                // out, so mirroring happens after rotation.
                int ox = flipH ? w - 1 - x : x;
                int oy = flipV ? h - 1 - y : y;
                int sx, sy;
                switch (degrees)
                {
                    case 90: sx = oy; sy = sh - 1 - ox; break;
                    case 180: sx = sw - 1 - ox; sy = sh - 1 - oy; break;
                    case 270: sx = sw - 1 - oy; sy = ox; break;
                    default: sx = ox; sy = oy; break;
                }
                int so = (sy * sw + sx) * c, to = (y * w + x) * c;
                for (int k = 0; k < c; k++) o[to + k] = s[so + k];
            }
        });
        return r;
    }

    /// <summary>Scaled with the resizer's own filtering.</summary>
    public Raster Scale(int width, int height)
    {
        if (width == Width && height == Height) return this;
        var s = new ProcessImageSettings
        {
            Width = width, Height = height,
            ResizeMode = CropScaleMode.Stretch,
            ColorProfileMode = ColorProfileMode.Ignore,      // pixels only in, pixels out: no metadata is read, reordered or rewritten
            OrientationMode = OrientationMode.Ignore,
            Sharpen = false,
            HybridMode = HybridScaleMode.FavorQuality,
        };
        using var pipe = MagicImageProcessor.BuildPipeline(this, s);
        var r = From(pipe.PixelSource);
        // The resizer may give back a different layout, so the result is put back to the original
        // channel count.
        return r.Channels == Channels ? r : Channels switch { 3 => r.ToBgr(), 4 => r.WithAlpha(), _ => r.ToGrey() };
    }

    /// <summary>Shrunk to fit inside a square of the given size and centred, transparent round the edges. For icons.</summary>
    public Raster Squared(int size)
    {
        double scale = Math.Min(size / (double)Width, size / (double)Height);
        // Clamped so that a very thin picture still keeps at least one pixel on its short side.
        int w = Math.Clamp((int)Math.Round(Width * scale), 1, size), h = Math.Clamp((int)Math.Round(Height * scale), 1, size);
        var small = WithAlpha().Scale(w, h);
        if (w == size && h == size) return small;
        var o = new Raster(size, size, 4);
        // Centres by integer halving; an odd leftover pixel goes to the right or bottom.
        int x0 = (size - w) / 2, y0 = (size - h) / 2;
        for (int y = 0; y < h; y++)
            small.Data.AsSpan(y * small.Stride, small.Stride).CopyTo(o.Data.AsSpan(((y + y0) * size + x0) * 4));
        return o;
    }
}
