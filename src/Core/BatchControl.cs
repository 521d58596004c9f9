namespace Darkroom.Core;

/// <summary>The window's hold on a running batch: pause, resume, cancel, and the question about a name that is taken.</summary>
public sealed class BatchControl
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly ManualResetEventSlim _going = new(true);
    private ExistsKind? _forAll;

    /// <summary>Asks what to do about a file of that name already there, and whether the answer is for every other file too.</summary>
    public Func<string, (ExistsKind Kind, bool All)> AskExists { private get; set; } = _ => (ExistsKind.AddNumber, false);

    public CancellationToken Token => _cancel.Token;
    public bool Cancelled => _cancel.IsCancellationRequested;
    public bool Paused => !_going.IsSet;

    public void Pause() => _going.Reset();
    public void Resume() => _going.Set();

    public void Cancel()
    {
        _cancel.Cancel();
        // A paused worker wakes up to find the batch cancelled.
        _going.Set();
    }

    /// <summary>A worker's heartbeat: it waits here while the batch is paused and stops here when it is cancelled.</summary>
    public void Beat()
    {
        Token.ThrowIfCancellationRequested();
        _going.Wait(Token);
    }

    /// <summary>What to do about a name that is taken. Ask puts the question, and an answer for every file is kept for the rest of the batch.</summary>
    public ExistsKind Resolve(ExistsKind policy, string path)
    {
        if (policy != ExistsKind.Ask) return policy;
        if (_forAll is { } kept) return kept;
        var (kind, all) = AskExists(path);
        if (all) _forAll = kind;
        return kind;
    }
}

/// <summary>
/// Keeps the pictures a batch holds in memory at once under a budget. A picture larger than the whole
/// budget still gets in, alone.
/// </summary>
public sealed class MemoryGate(long budget)
{
    private readonly object _gate = new();
    private long _held;

    /// <summary>Half of the memory the process may use, and never less than 512 MB.</summary>
    public static long DefaultBudget => Math.Max(512L << 20, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2);

    /// <summary>The decoded source at its colour depth, and the result at four bytes a pixel.</summary>
    public static long Estimate(SourceInfo src, long pixels) => src.Pixels * (src.HasAlpha ? 4 : 3) + pixels * 4;

    public void Enter(long bytes, CancellationToken cancel)
    {
        lock (_gate)
        {
            while (_held > 0 && _held + bytes > budget)
            {
                cancel.ThrowIfCancellationRequested();
                Monitor.Wait(_gate, 100);
            }
            cancel.ThrowIfCancellationRequested();
            _held += bytes;
        }
    }

    public void Leave(long bytes)
    {
        lock (_gate)
        {
            _held -= bytes;
            Monitor.PulseAll(_gate);
        }
    }
}
