using System.IO;
using PhotoSauce.MagicScaler;

namespace Darkroom.Core;

public sealed class SourceInfo
{
    public ImageKind Kind;
    public long Bytes;
    public DateTime Modified;
    public int Width, Height;
    /// <summary>
    /// These are EXIF orientation values; values 5 to 8 include a quarter turn.
    /// </summary>
    public int Orientation = 1;       // 5 and above swap width and height
    public int Frames = 1;
    public int Frame;                 // which frame was measured
    public string Path = "";
    public bool HasAlpha;
    public string? Problem;

    /// <summary>
    /// Only GIFs count as animated, whatever the frame count.
    /// </summary>
    public bool Animated => Frames > 1 && Kind == ImageKind.Gif;

    /// <summary>The width and height as they appear once the orientation is applied.</summary>
    public (int W, int H) Upright => Orientation >= 5 ? (Height, Width) : (Width, Height);
    /// <summary>
    /// Widened to long before multiplying so large images do not overflow int.
    /// </summary>
    public long Pixels => (long)Width * Height;
}

/// <summary>What a worker is given: a way to stop, a heartbeat, and how much effort to spend.</summary>
public sealed class Job
{
    public CancellationToken Cancel;
    public Action? Beat;            // called on every Check
    public bool Fast;
    public int Threads = 1;

    /// <summary>
    /// Cancellation is checked before the heartbeat, so a cancelled job gets no last beat.
    /// </summary>
    public void Check() { Cancel.ThrowIfCancellationRequested(); Beat?.Invoke(); }

    /// <summary>
    /// Each read makes a new Job that is never cancelled and has no heartbeat.
    /// </summary>
    public static Job None => new();
}

public sealed class Outcome
{
    public OutFormat Format;
    public int Width, Height;
    public int Quality;              // what the encoder was given
    public bool Unchanged;
    public bool Lossless;
    public bool Shrunk;
    public bool Padded;
    public bool TargetMissed;
    public bool FirstFrameOnly;      // the source is animated and will be saved as its first frame
    public byte[] Bytes = Array.Empty<byte>();
    public List<string> Notes = new();
}
