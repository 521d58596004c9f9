using System.IO;

namespace Darkroom.Core;

/// <summary>
/// A Windows icon: the picture at 16, 24, 32, 48, 64, 128 and 256 px, each centred on a transparent square
/// and stored as a PNG. Sizes larger than the picture are left out.
/// </summary>
public static class IcoWriter
{
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 128, 256];

    /// <param name="side">The largest size written.</param>
    public static byte[] Write(Raster r, out int side)
    {
        var longest = Math.Max(r.Width, r.Height);
        // A picture smaller than the smallest icon still gets that one.
        var sizes = Sizes.Where(s => s <= longest).DefaultIfEmpty(Sizes[0]).ToArray();
        var images = sizes.Select(s => PngWriter.Write(r.Squared(s), new MetaOut(), PngEffort.Best)).ToArray();
        side = sizes[^1];

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)sizes.Length);
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // A side of 256 is stored as 0.
            w.Write((byte)(sizes[i] & 0xFF)); w.Write((byte)(sizes[i] & 0xFF));
            w.Write((byte)0); w.Write((byte)0);                  // no palette, reserved
            w.Write((ushort)1); w.Write((ushort)32);             // planes, bits per pixel
            w.Write(images[i].Length); w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images) w.Write(image);
        w.Flush();
        return ms.ToArray();
    }
}
