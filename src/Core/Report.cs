namespace Darkroom.Core;

/// <summary>What became of one picture in a batch.</summary>
public sealed class ItemResult
{
    public Item Item = null!;
    public Verdict Verdict;
    public string Reason = "";
    public List<string> Notes = new();
    public long Before, After;
    public int Width, Height;
    public OutFormat Format;
    public int Quality;
    public bool TargetMissed;
    public string Output = "";
    public bool LargerThanOriginal;
    public bool UsedOriginal;
}

/// <summary>A finished batch. The totals are counted from the results each time they are read, so they follow
/// later changes such as a copy of the original taking a larger result's place.</summary>
public sealed class BatchReport
{
    public string PresetName = "";
    public List<ItemResult> Results = new();
    public TimeSpan Took;
    public bool Cancelled;
    public long PeakMemory;
    public string OutputFolder = "";
    public long HistoryId;

    public int Done => Count(Verdict.Done);
    public int Kept => Count(Verdict.Kept);
    public int Skipped => Count(Verdict.Skipped);
    public int Failed => Count(Verdict.Failed);
    public int TargetMissed => Results.Count(r => r.TargetMissed);

    /// <summary>The pictures that were written or kept: before and after their sizes.</summary>
    public long Before => Results.Where(r => r.Verdict is Verdict.Done or Verdict.Kept).Sum(r => r.Before);
    public long After => Results.Where(r => r.Verdict is Verdict.Done or Verdict.Kept).Sum(r => r.After);
    /// <summary>Negative when the results came out larger.</summary>
    public long Saved => Before - After;

    private int Count(Verdict v) => Results.Count(r => r.Verdict == v);
}

/// <summary>Marks an expected failure: the picture is skipped with this message, and nothing is logged.</summary>
public sealed class PictureException(string message) : Exception(message);
