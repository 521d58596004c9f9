using System.IO;
using System.IO.Compression;

namespace Darkroom.Core;

/// <summary>Numbers written most significant byte first, as PNG stores them.</summary>
public static class Endian
{
    /// <summary>The low <paramref name="bytes"/> bytes of the value, the most significant first.</summary>
    public static byte[] Be(int value, int bytes)
    {
        var b = new byte[bytes];
        for (int i = 0; i < bytes; i++) b[i] = (byte)(value >> (8 * (bytes - 1 - i)));
        return b;
    }

    public static void Bw32(byte[] buf, int offset, int value) => Be(value, 4).CopyTo(buf, offset);
}

/// <summary>A zlib stream: the header, the data deflated as small as it goes, and its Adler-32 check.</summary>
public static class Adler
{
    public static byte[] DeflateMax(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(data);
        return ms.ToArray();
    }
}
