using System.Diagnostics;
using System.IO;

namespace Darkroom.Core;

/// <summary>AVIF through the avifenc and avifdec tools that ship beside the program, in the codecs folder.</summary>
public static class Avif
{
    /// <summary>Decodes to a scratch PNG that the resizer can open; the caller deletes it.</summary>
    public static string Decode(string path, int threads, CancellationToken cancel)
    {
        var png = Paths.NewTemp(".png");
        // "--" ends the options, so a path that starts with a dash is read as a file.
        Run("avifdec.exe", ["--jobs", threads.ToString(), "--", path, png], png, cancel);
        return png;
    }

    /// <summary>Encodes a PNG; quality 1 to 100 becomes the encoder's quantizer, 63 to 0.</summary>
    public static byte[] Encode(byte[] png, int quality, bool lossless, int threads, CancellationToken cancel)
    {
        var input = Paths.NewTemp(".png");
        var output = Paths.NewTemp(".avif");
        try
        {
            File.WriteAllBytes(input, png);
            // Quality 1 to 100 maps by integer division: 100 gives 0, 50 gives 50 * 63 / 100 = 31,
            // and 1 gives 99 * 63 / 100 = 62. Equal min and max hold the quantizer at that one
            // value.
            var q = (100 - Math.Clamp(quality, 1, 100)) * 63 / 100;
            string[] how = lossless ? ["--lossless"] : ["--min", q.ToString(), "--max", q.ToString()];
            Run("avifenc.exe", [.. how, "--jobs", threads.ToString(), "--", input, output], output, cancel);
            return File.ReadAllBytes(output);
        }
        finally
        {
            // A file that cannot be deleted is left behind, so that it does not hide the encoded
            // bytes or an earlier exception.
            foreach (var f in new[] { input, output })
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Lengthens the file to padTo bytes with a trailing free box, which readers skip.</summary>
    public static byte[] Pad(byte[] avif, long padTo)
    {
        if (padTo <= avif.Length) return avif;
        // A box needs at least its 8-byte header, so a gap under 8 bytes still adds 8. For
        // example, 3 bytes short of padTo ends 5 bytes past it.
        var box = (int)Math.Max(8, padTo - avif.Length);
        var padded = new byte[avif.Length + box];
        avif.CopyTo(padded, 0);
        // The size field counts the whole box, its header included.
        Endian.Bw32(padded, avif.Length, box);
        "free"u8.CopyTo(padded.AsSpan(avif.Length + 4));
        return padded;
    }

    private static void Run(string tool, string[] arguments, string made, CancellationToken cancel)
    {
        var start = new ProcessStartInfo(Path.Combine(Paths.CodecDir, tool))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in arguments) start.ArgumentList.Add(a);
        using var p = Process.Start(start) ?? throw new PictureException("The AVIF codec could not be started.");
        // Both pipes are drained while the tool runs, so it cannot stall on a full pipe. Standard
        // output is read only to be thrown away.
        var said = p.StandardError.ReadToEndAsync(cancel);
        p.StandardOutput.ReadToEndAsync(cancel);
        try { p.WaitForExitAsync(cancel).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { try { p.Kill(); } catch (InvalidOperationException) { } throw; }
        // Exit code 0 without the expected file still counts as a failure.
        if (p.ExitCode != 0 || !File.Exists(made))
        {
            try { File.Delete(made); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The reason shown is the last line of standard error. It stays empty if reading did
            // not finish.
            var why = said.IsCompletedSuccessfully ? said.Result.Trim().Split('\n')[^1].Trim() : "";
            throw new PictureException("The AVIF codec failed" + (why.Length > 0 ? ": " + why : "."));
        }
    }
}
