using System.Text.Json;
using System.Text.Json.Serialization;

namespace Darkroom.Core;

public sealed class Estimate
{
    /// <summary>Total size of the pictures that could be measured.</summary>
    public long Before;
    /// <summary>
    /// Estimated total size of the same pictures after preparing.
    /// </summary>
    public long After;
    public int Pictures;
    /// <summary>How many were actually encoded to measure this.</summary>
    public int Sampled;
    /// <summary>Pictures noticed in the list but unreadable, so left out of the figure.</summary>
    public int Unreadable;
    /// <summary>
    /// Figures are shown only once this is true.
    /// </summary>
    public bool Ready;
}

public sealed class Trial
{
    /// <summary>
    /// Identifies which picture this trial result belongs to.
    /// </summary>
    public string Key = "";
    /// <summary>
    /// Encoded size of the trial output, in bytes.
    /// </summary>
    public long Bytes;
    public int Width;
    public int Height;
    public OutFormat Format;
    /// <summary>True when the picture was still over target at the best it could manage.</summary>
    public bool TargetMissed;
    /// <summary>Set when the picture could not be prepared at all.</summary>
    public string? Problem;
}
