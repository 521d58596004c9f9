namespace Darkroom.Core;

/// <summary>A 24-bit BMP, rows bottom to top; BMP has no transparency, so an alpha channel is left out.</summary>
public static class BmpWriter
{
    /// <summary>padTo lengthens the file with zero bytes after the picture, counted in its stated size.</summary>
    public static byte[] Write(Raster r, int? dpi, long padTo = 0)
    {
        int w = r.Width, h = r.Height, sc = r.Channels;
        // Each row is padded to a multiple of four bytes.
        int row = (w * 3 + 3) & ~3;
        long size = 54 + (long)row * h;
        if (size > int.MaxValue) throw new InvalidDataException("The picture is too large for a BMP file.");
        var b = new byte[Math.Max(size, padTo)];
        int ppm = (int)Math.Round((dpi ?? 96) / 0.0254);

        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.TryWriteBytes(b.AsSpan(2), b.Length);
        BitConverter.TryWriteBytes(b.AsSpan(10), 54);          // where the pixels start
        BitConverter.TryWriteBytes(b.AsSpan(14), 40);          // BITMAPINFOHEADER
        BitConverter.TryWriteBytes(b.AsSpan(18), w);
        BitConverter.TryWriteBytes(b.AsSpan(22), h);
        BitConverter.TryWriteBytes(b.AsSpan(26), (short)1);    // planes
        BitConverter.TryWriteBytes(b.AsSpan(28), (short)24);   // bits per pixel
        BitConverter.TryWriteBytes(b.AsSpan(34), row * h);
        BitConverter.TryWriteBytes(b.AsSpan(38), ppm);
        BitConverter.TryWriteBytes(b.AsSpan(42), ppm);

        var d = r.Data;
        for (int y = 0; y < h; y++)
        {
            int o = 54 + (h - 1 - y) * row, s = y * w * sc;
            for (int x = 0; x < w; x++, s += sc, o += 3)
            {
                // The raster is blue first already, as BMP is; grey repeats its one value.
                b[o] = d[s];
                b[o + 1] = d[sc == 1 ? s : s + 1];
                b[o + 2] = d[sc == 1 ? s : s + 2];
            }
        }
        return b;
    }
}
