/*
 * Holds the program's one picture list, the current recipe and the state of adding, estimating and
 * running, and tells the window about changes through four events. Init must run on the window's
 * thread so that Post can send work back to it. Add walks the given paths and reads headers on a
 * pool thread, then posts each chunk of new rows to the window. StartEstimate converts a few
 * evenly spaced pictures on a pool thread, keeps each result in Trials under the recipe's saved
 * key, and extrapolates sizes for the rest. Run freezes a copy of the recipe, runs Batch.Run on a
 * pool thread and records the result in Data.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Darkroom.Core;

/// <summary>The whole session: what is in the list, what is being done to it, and the latest estimate.
/// One of these exists for the run.</summary>
public static class Session
{
    /// <summary>
    /// Stays null until Init; Run reads and writes settings and adds history through it.
    /// </summary>
    public static Db Data = null!;

    /// <summary>Asked before adding, estimating or running a batch.</summary>
    public static System.Func<bool> Allowed = () => true;

    /// <summary>
    /// Changed only on the window's thread: Add posts its chunks to it, and Run edits rows after
    /// its awaits have returned there.
    /// </summary>
    public static readonly List<Item> Items = new();

    public static Recipe Recipe { get; private set; } = new();
    public static string PresetName { get; private set; } = "";
    public static bool PresetEdited { get; private set; }
    public static bool Adding { get; private set; }
    public static bool Running { get; private set; }
    public static bool Busy => Adding || Running;

    public static BatchControl? Control { get; private set; }
    public static BatchReport? LastReport { get; private set; }

    /// <summary>The thread that may touch the window. Changes to Items are posted to it.</summary>
    private static SynchronizationContext? _ui;
    /// <summary>
    /// The source of the latest estimate. Cancelling it stops that estimate's sampling and makes
    /// its still queued publications be dropped.
    /// </summary>
    private static CancellationTokenSource? _estimating;

    /// <summary>
    /// Each trial carries the saved recipe key it was made with, so a trial from another recipe is
    /// ignored rather than removed. Concurrent because the estimate task writes it while the window
    /// reads it.
    /// </summary>
    private static readonly ConcurrentDictionary<Item, Trial> Trials = new();

    // What the list shows while a batch works on it. Written by the batch thread, read by the window.
    public static int ProgressDone;
    public static int ProgressTotal;
    public static string ProgressName = "";
    public static DateTime ProgressStarted;

    public static string Message { get; private set; } = "";
    public static bool MessageIsProblem { get; private set; }
    public static Estimate Estimate { get; private set; } = new();

    public static event Action? ListChanged;
    public static event Action? RecipeChanged;
    public static event Action? StateChanged;
    public static event Action? EstimateChanged;

    public static void Init(Db data)
    {
        Data = data;
        // When Init runs where there is no context, _ui is null and Post runs every action at once
        // on whatever thread calls it.
        _ui = SynchronizationContext.Current;
    }

    /// <summary>Runs the action on the window's thread: at once when already there, otherwise posted to it.</summary>
    public static void Post(Action action)
    {
        if (_ui == null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public static void Say(string message, bool problem = false)
    {
        Message = message; MessageIsProblem = problem;
        // Message is set on the caller's thread; only the event is moved to the window's thread.
        Post(() => StateChanged?.Invoke());
    }

    public static void SetRecipe(Recipe recipe, string presetName = "", bool edited = false)
    {
        // The recipe is cloned, so later edits to the caller's object do not change the session.
        // Trials made with the old recipe are dropped.
        Recipe = recipe.Clone(); PresetName = presetName; PresetEdited = edited;
        Trials.Clear();
        RecipeChanged?.Invoke();
    }

    /// <summary>The panel changed a control. Estimates from a different recipe are not shown.</summary>
    public static void Touch()
    {
        PresetEdited = true;
        Trials.Clear();
        RecipeChanged?.Invoke();
    }

    /// <summary>
    /// An empty preset name gives "Custom settings"; a preset named Web that has been edited gives
    /// "Web (changed)".
    /// </summary>
    public static string RecipeLabel =>
        PresetName.Length == 0 ? "Custom settings" : PresetName + (PresetEdited ? " (changed)" : "");

    /// <summary>
    /// The files under paths: the files themselves and, when subfolders is on, those under every
    /// folder. The output folder is not entered, so what was made is never picked up again;
    /// neither are system folders and links.
    /// </summary>
    private static IEnumerable<(string file, string root)> Expand(
        IEnumerable<string> paths, bool subfolders, string outputFolderName, List<string> ignored)
    {
        // Lazy: ignored is only filled as the caller enumerates, which is why Add calls ToList
        // before reading it.
        foreach (string given in paths)
        {
            string p;
            // A path that cannot be made absolute is skipped without being added to ignored.
            try { p = Path.GetFullPath(given); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }

            if (Directory.Exists(p))
            {
                // A stack gives a depth first walk. A folder's files are yielded before any of its
                // subfolders are entered.
                var pending = new Stack<string>();
                pending.Push(p);
                while (pending.Count > 0)
                {
                    string folder = pending.Pop();
                    string[] files = Array.Empty<string>();
                    string[] dirs = Array.Empty<string>();
                    try
                    {
                        // When either call throws, the whole folder is skipped, including files
                        // already listed.
                        files = Directory.GetFiles(folder);
                        if (subfolders) dirs = Directory.GetDirectories(folder);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                    // Files inside folders that are not pictures are passed over quietly; only
                    // files given directly go into ignored.
                    foreach (string f in files.Order(NaturalComparer.Instance))
                        if (Formats.LooksLikePicture(f)) yield return (f, p);

                    // Pushed in descending order so they pop in ascending order: for subfolders 2
                    // and 10, 10 is pushed first and 2 is entered first. Every file found keeps
                    // the top given folder as its root.
                    foreach (string d in dirs.OrderDescending(NaturalComparer.Instance))
                    {
                        // The output folder name is skipped at every depth, compared without
                        // regard to case.
                        if (Path.GetFileName(d).Equals(outputFolderName, StringComparison.OrdinalIgnoreCase)) continue;
                        try { if ((File.GetAttributes(d) & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue; }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                        pending.Push(d);
                    }
                }
            }
            else if (File.Exists(p))
            {
                // A file given directly has its own folder as root, or an empty root when the path
                // has no parent.
                if (Formats.LooksLikePicture(p)) yield return (p, Path.GetDirectoryName(p) ?? "");
                else ignored.Add(p);
            }
        }
    }

    /// <summary>Reads the files and adds them. Returns how many new files that is after the duplicates are taken out.</summary>
    public static async Task<int> Add(IEnumerable<string> paths, bool subfolders)
    {
        // A batch in progress or a refused Allowed gives 0. A second Add waits, checking every 50
        // ms, until the first one ends.
        if (!Allowed() || Running) return 0;
        while (Adding) await Task.Delay(50);
        Adding = true; StateChanged?.Invoke();
        int added = 0;
        var ignored = new List<string>();
        try
        {
            // A case-insensitive snapshot of the listed paths. have.Add in the Where filter drops
            // files already listed and files found twice in this call.
            var have = new HashSet<string>(Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
            string subfolder = Recipe.Subfolder;
            var list = paths.ToList();

            await Task.Run(() =>
            {
                // The walk and the reading happen here, off the window's thread. The Post below is
                // the only touch of Items.
                var files = Expand(list, subfolders, subfolder, ignored).Where(f => have.Add(f.file)).ToList();
                // Rows appear in chunks as they are read: 150 new files are posted as 64, 64 and
                // 22.
                const int chunk = 64;
                for (int i = 0; i < files.Count; i += chunk)
                {
                    var part = files.Skip(i).Take(chunk).ToArray();
                    var items = new Item[part.Length];
                    // Reading the container header is the whole cost of adding a thousand pictures.
                    // All cores but one, and at least two, share that work.
                    Parallel.For(0, part.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount - 1) },
                        k => items[k] = new Item(part[k].file, part[k].root, Engine.Probe(part[k].file)));

                    // Counted on the pool thread and read only after the await.
                    added += items.Length;
                    Post(() => { Items.AddRange(items); ListChanged?.Invoke(); });
                }
            });
        }
        finally { Adding = false; }

        // The left-out notice wins over the other messages, even when some files were added.
        if (ignored.Count > 0)
            Say($"{Fmt.Count(ignored.Count, "file is", "files are")} not a kind of picture Darkroom knows and {(ignored.Count == 1 ? "was" : "were")} left out.", true);
        else if (added == 0)
            Say("Nothing new to add: no pictures there, or they are already in the list.");
        else
            Say("");
        StateChanged?.Invoke();
        return added;
    }

    public static void Remove(IEnumerable<Item> items)
    {
        // Removing is refused while a batch runs. The matching trials go too.
        if (Running) return;
        var set = new HashSet<Item>(items);
        Items.RemoveAll(set.Contains);
        foreach (var i in set) Trials.TryRemove(i, out _);
        ListChanged?.Invoke();
    }

    public static void Clear()
    {
        // Clearing also stops the estimate and resets it to an empty one.
        _estimating?.Cancel();
        Items.Clear();
        Trials.Clear();
        Estimate = new Estimate();
        ListChanged?.Invoke();
    }

    /// <summary>
    /// Saved again on every read; the text serves as the identity of the recipe for trials.
    /// </summary>
    public static string RecipeKey => Recipe.Save();
    /// <summary>
    /// Gives a trial only when it was made with the current recipe.
    /// </summary>
    public static Trial? TrialOf(Item item) => Trials.TryGetValue(item, out var t) && t.Key == RecipeKey ? t : null;

    /// <summary>
    /// Only sizes and format are kept, not the converted bytes.
    /// </summary>
    public static void Remember(Item item, string key, Outcome o) => Trials[item] = new Trial
    {
        Key = key, Bytes = o.Bytes.Length, Width = o.Width, Height = o.Height, Format = o.Format,
        TargetMissed = o.TargetMissed,
    };

    /// <summary>
    /// Converts up to six pictures spread over the list and estimates the rest from their bytes per
    /// pixel, per output format. Publishes after every sample; a newer start cancels this one.
    /// </summary>
    public static void StartEstimate()
    {
        // Cancelled before the checks, so a running estimate stops even when the new one is
        // refused.
        _estimating?.Cancel();
        if (!Allowed() || Running) return;
        // cts is captured locally, so each publication checks its own estimate's token and not a
        // newer one.
        var cts = _estimating = new CancellationTokenSource();
        // Snapshots, so the background work does not see later changes to the list or the recipe.
        var items = Items.ToList();
        var recipe = Recipe.Clone();
        string key = recipe.Save();
        // Without items or with recipe problems, only the count and total size are published; here
        // Before counts unreadable items too.
        if (items.Count == 0 || recipe.Problems().Count > 0)
        {
            Estimate = new Estimate { Pictures = items.Count, Before = items.Sum(i => i.Info.Bytes) };
            EstimateChanged?.Invoke();
            return;
        }

        Task.Run(() =>
        {
            try
            {
                var readable = items.Where(i => !i.HasProblem).ToList();
                // Evenly spaced picks: with 20 readable pictures and 6 wanted, k×20/6 gives
                // indices 0, 3, 6, 10, 13 and 16.
                int want = Math.Min(readable.Count, 6);
                var samples = Enumerable.Range(0, want)
                    .Select(k => readable[(int)((long)k * readable.Count / want)]).Distinct().ToList();

                void Publish(bool ready)
                {
                    // Any matching trial without a problem counts, including trials left by an
                    // earlier estimate with the same key, so more than six can be known.
                    var known = readable.Select(i => (item: i,
                        trial: Trials.TryGetValue(i, out var t) && t.Key == key && t.Problem == null ? t : null)).ToList();
                    // Bytes per pixel for each output format, as total bytes over total pixels:
                    // JPEG trials of 1,000,000 bytes at 4,000,000 pixels and 500,000 at 2,000,000
                    // give 0.25. Math.Max keeps zero pixels from dividing by zero.
                    var perPixel = known.Where(k => k.trial != null).GroupBy(k => k.trial!.Format).ToDictionary(
                        g => g.Key,
                        g => g.Sum(k => (double)k.trial!.Bytes) / Math.Max(1d, g.Sum(k => (double)k.trial!.Width * k.trial!.Height)));
                    // An unweighted mean of the format rates, used for formats with no sample of
                    // their own.
                    double average = perPixel.Count > 0 ? perPixel.Values.Average() : 0d;
                    var (least, most) = Engine.TargetBytes(recipe);

                    long after = 0;
                    foreach (var (item, trial) in known)
                    {
                        // A sampled picture adds its real size; with no rate at all, an unsampled
                        // one adds its original size.
                        if (trial != null) after += trial.Bytes;
                        else if (average == 0d) after += item.Info.Bytes;
                        else
                        {
                            // Same becomes the output format that matches the picture's own kind.
                            OutFormat format = recipe.Format == OutFormat.Same ? Formats.SameAs(item.Info.Kind) : recipe.Format;
                            double guess = Plan.For(item.Info.Width, item.Info.Height, item.Info.Orientation, recipe).Pixels
                                * (perPixel.TryGetValue(format, out double rate) ? rate : average);
                            // For 3,000,000 planned pixels at 0.25, the guess is 750,000 bytes,
                            // then kept within the target range. Math.Min keeps the lower bound no
                            // greater than the upper, as Clamp requires.
                            after += (long)Math.Clamp(guess, Math.Min(least, most), most);
                        }
                    }

                    var estimate = new Estimate
                    {
                        Pictures = items.Count, Unreadable = items.Count - readable.Count,
                        Before = readable.Sum(i => i.Info.Bytes), After = after,
                        Sampled = known.Count(k => k.trial != null), Ready = ready,
                    };
                    Post(() =>
                    {
                        // A publication that arrives after a newer estimate started is dropped, so
                        // an older estimate never overwrites a newer one.
                        if (cts.IsCancellationRequested) return;
                        Estimate = estimate;
                        EstimateChanged?.Invoke();
                    });
                }

                // Publishes at once from any trials already known, before any conversion.
                Publish(false);
                // Lowered while sampling; the finally block puts it back because the pool thread
                // is reused.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                foreach (var item in samples)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // A picture already tried with this key is skipped, failed ones included.
                    if (Trials.TryGetValue(item, out var had) && had.Key == key) continue;
                    try
                    {
                        Remember(item, key, Engine.Process(item.Info, recipe, new Job { Cancel = cts.Token, Threads = 2 }));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failure is stored as a trial with a problem, so it is not tried again
                        // for this key and stays out of the rates.
                        Trials[item] = new Trial { Key = key, Problem = Engine.Reason(ex, item.Info.Kind) };
                    }
                    Publish(false);
                }
                Publish(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Write("Estimate: " + ex); }
            finally { Thread.CurrentThread.Priority = ThreadPriority.Normal; }
        }, cts.Token);
    }

    /// <summary>Runs the batch on items. Null when it could not start.</summary>
    public static async Task<BatchReport?> Run(IReadOnlyList<Item> items, Func<string, (ExistsKind, bool)> askExists)
    {
        // Null when refused, busy or given no items; the first recipe problem is shown as the
        // message.
        if (!Allowed() || Busy || items.Count == 0) return null;
        var problems = Recipe.Problems();
        if (problems != null && problems.Count > 0)
        {
            Say(problems[0], true);
            return null;
        }

        _estimating?.Cancel();
        // The recipe and its label are frozen for the batch, so panel changes during the run do
        // not affect it.
        var recipe = Recipe.Clone();
        string preset = RecipeLabel;
        var settings = Data.LoadSettings();
        Control = new BatchControl { AskExists = askExists };
        Running = true;
        ProgressDone = 0; ProgressTotal = items.Count; ProgressName = ""; ProgressStarted = DateTime.Now;
        // Every row in the batch starts with an empty status and tone.
        foreach (var item in items) { item.Status = ""; item.Tone = ""; }
        Message = "";
        StateChanged?.Invoke();

        BatchReport report;
        try
        {
            var control = Control;
            report = await Task.Run(() => Batch.Run(items, recipe, control, settings.LargerKind, (done, total, result) =>
            {
                // This callback runs on the batch thread; Show writes the row's status from there
                // too.
                Volatile.Write(ref ProgressDone, done);
                ProgressName = result.Item.Name;
                Show(result);
            }, 0, preset, null));

            // History is written only when at least one picture was done or kept.
            if (report.Results.Any(r => r.Verdict is Verdict.Done or Verdict.Kept))
            {
                report.HistoryId = Data.AddBatch(report, recipe);
                if (report.OutputFolder.Length > 0)
                {
                    // Settings are loaded again rather than reusing the earlier copy, so the last
                    // output folder is written over the current values.
                    settings = Data.LoadSettings();
                    settings.LastOutputFolder = report.OutputFolder;
                    Data.SaveSettings(settings);
                }
            }
            LastReport = report;
        }
        finally
        {
            Running = false;
            Control = null;
            GC.Collect();
        }

        // Replaced originals now live at new paths, so their rows are rebuilt with the new file,
        // keeping root, status and tone.
        if (recipe.Output == OutputKind.Replace)
        {
            var replaced = report.Results.Where(r => r.Verdict == Verdict.Done && r.Output.Length > 0).ToList();
            if (replaced.Count > 0)
            {
                var done = replaced.ToDictionary(r => r.Item, r => r.Output);
                for (int i = 0; i < Items.Count; i++)
                {
                    var old = Items[i];
                    if (!done.TryGetValue(old, out string? now)) continue;
                    string root = old.Root;
                    // Each new file is probed off the window's thread, because reading the header
                    // is what costs time. Rows can be removed or added meanwhile, so the row is
                    // looked up again; a removed one is gone, and the walk starts over.
                    var info = await Task.Run(() => Engine.Probe(now));
                    i = Items.IndexOf(old);
                    if (i >= 0) Items[i] = new Item(now, root, info) { Status = old.Status, Tone = old.Tone };
                }
                // Trials belonged to the old rows and are dropped.
                Trials.Clear();
                ListChanged?.Invoke();
            }
        }

        // Shown as a problem when anything failed, was skipped or missed its target.
        Say(Summary(report), report.Failed + report.Skipped + report.TargetMissed > 0);
        return report;
    }

    /// <summary>Puts the result of one picture on its row.</summary>
    public static void Show(ItemResult r)
    {
        switch (r.Verdict)
        {
            case Verdict.Done:
                r.Item.Status = Fmt.Size(r.After) + "  " + Fmt.Change(r.Before, r.After) + (r.TargetMissed ? "  target missed" : "");
                // && binds tighter than ||: watch when the target was missed, or when the output
                // is larger and the original was not used.
                r.Item.Tone = r.TargetMissed || r.LargerThanOriginal && !r.UsedOriginal ? "watch" : "good";
                break;
            case Verdict.Kept:
                r.Item.Status = "Original kept";
                r.Item.Tone = "";
                break;
            default:
                r.Item.Status = "Skipped: " + r.Reason;
                r.Item.Tone = "bad";
                break;
        }
    }

    public static string Summary(BatchReport r)
    {
        var parts = new List<string> { r.Cancelled ? "Cancelled." : "Finished." };
        parts.Add(Fmt.Count(r.Done, "picture", "pictures") + " done in " + Fmt.Duration(r.Took) + ".");
        if (r.Kept > 0) parts.Add(Fmt.Count(r.Kept, "original", "originals") + " kept as they were.");
        // Failed and skipped pictures are reported together as skipped.
        if (r.Skipped + r.Failed > 0) parts.Add($"{r.Skipped + r.Failed:N0} skipped.");
        if (r.TargetMissed > 0) parts.Add($"{r.TargetMissed:N0} missed the target size.");
        // A negative Saved is shown as the amount the output grew.
        if (r.Done > 0)
            parts.Add(r.Saved >= 0
                ? $"{Fmt.Size(r.Before)} → {Fmt.Size(r.After)}: {Fmt.Size(r.Saved)} saved."
                : $"{Fmt.Size(r.Before)} → {Fmt.Size(r.After)}: {Fmt.Size(-r.Saved)} larger.");
        return string.Join(" ", parts);
    }
}
