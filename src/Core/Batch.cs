using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Darkroom.Core;

/// <summary>
/// Runs a whole batch: every picture, its own Job, on a few worker threads.
/// When an original is replaced, the result first goes to a temp file beside it, and the
/// original is moved to the Recycle Bin before the result takes its place.
/// </summary>
public static class Batch
{
    /// <param name="workers">How many pictures at once. 0 = one per core. Each worker's decoder is
    /// told it has cores/workers threads, so the same pool does not run in each of them too.</param>
    /// <param name="memory">What the batch may have in memory at once. Null makes one from
    /// <see cref="MemoryGate.DefaultBudget"/>. The gate is what keeps a batch of very large pictures
    /// from opening all of them at the same time.</param>
    public static BatchReport Run(
        IReadOnlyList<Item> items, Recipe recipe, BatchControl control,
        LargerKind larger = LargerKind.Ask,
        Action<int, int, ItemResult>? progress = null,
        int workers = 0, string presetName = "", MemoryGate? memory = null)
    {
        Engine.Init();   // activate the library's services before the workers start
        // The batch works on its own copy, so changes the caller makes to the recipe while the
        // batch runs do not reach pictures already in progress.
        var r = recipe.Clone();
        var report = new BatchReport { PresetName = presetName };
        var results = new ItemResult[items.Count];

        var clock = Stopwatch.StartNew();
        workers = workers > 0 ? workers : Environment.ProcessorCount;
        // There are never more workers than items, and always at least one. With an empty list,
        // that one worker returns at once and the report is empty.
        workers = Math.Clamp(workers, 1, Math.Max(1, items.Count));
        memory ??= new MemoryGate(MemoryGate.DefaultBudget);

        // The date is taken once, so every name pattern in the batch uses the same date, even if
        // the run crosses midnight.
        var today = DateTime.Now;
        // Where each source is, so two of them can never share a name in one folder.
        var sources = new HashSet<string>(items.Select(i => Path.GetFullPath(i.Path)), StringComparer.OrdinalIgnoreCase);

        // Paths handed out to earlier pictures in this batch. Taking a name and checking
        // it was free are two different things, and both happen under `names`.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new object();
        int next = -1, finished = 0;

        // What the batch has in memory at its most demanding moment. The process is the whole
        // answer: the decoders, the engine and the encoders all allocate inside it.
        long peak = 0;
        using var self = Process.GetCurrentProcess();
        using var sampler = new Timer(_ =>
        {
            // peak only ever moves up. Sampling every 200 ms means a short spike between samples
            // can be missed.
            try { self.Refresh(); long now = self.WorkingSet64; if (now > Interlocked.Read(ref peak)) Interlocked.Exchange(ref peak, now); }
            catch (InvalidOperationException) { } // the process has gone away while the batch is winding down
        }, null, 0, 200);

        var threads = new Thread[workers];
        for (int w = 0; w < workers; w++)
        {
            threads[w] = new Thread(Worker, 4 * 1024 * 1024)   // 4 MB: a decode + encode chain can be deep
            { IsBackground = true, Name = "Darkroom worker " + (w + 1), Priority = ThreadPriority.BelowNormal };
            threads[w].Start();
        }
        foreach (var t in threads) t.Join();

        clock.Stop();
        // Every index a worker takes gets a result. Nulls remain only for indices no worker
        // reached.
        report.Results = results.Where(x => x != null).ToList();
        report.Took = clock.Elapsed;
        report.Cancelled = control.Cancelled;
        report.PeakMemory = Interlocked.Read(ref peak);
        // Only pictures that were written count. A batch where every picture was kept or skipped
        // reports an empty folder.
        report.OutputFolder = CommonFolder(report.Results.Where(x => x.Output.Length > 0)
            .Select(x => Path.GetDirectoryName(x.Output)!).ToList());
        return report;

        void Worker()
        {
            while (true)
            {
                // next starts at -1, so the first increment hands out index 0. Each index goes to
                // exactly one worker, with no lock.
                int k = Interlocked.Increment(ref next);
                if (k >= items.Count) return;
                var item = items[k];
                var result = new ItemResult { Item = item, Before = item.Info.Bytes };
                // held and entered let the finally block release exactly what was taken. If Enter
                // throws, for example on cancel, entered stays false and nothing is released.
                long held = 0; bool entered = false;
                try
                {
                    control.Beat();
                    if (item.Info.Problem != null) throw new PictureException(item.Info.Problem);
                    if (!File.Exists(item.Path)) throw new PictureException("The file is no longer there.");

                    // What the decode will really come to is the decoder's own buffer, which is
                    // derived from the shape and the colour depth. The gate is entered before the
                    // picture is opened, so a very large one waits here instead of being held whole.
                    var plan = Plan.For(item.Info.Width, item.Info.Height, item.Info.Orientation, r);
                    held = MemoryGate.Estimate(item.Info, plan.Pixels);
                    // This can block until other pictures leave the gate. A cancel while waiting
                    // throws OperationCanceledException, which marks the picture Skipped.
                    memory.Enter(held, control.Token);
                    entered = true;

                    var job = new Job
                    {
                        Cancel = control.Token,
                        Beat = control.Beat,
                        // Leave the machine usable: only a fair share of the cores for my own parallelism.
                        Threads = Math.Max(1, Environment.ProcessorCount / workers),
                    };
                    var outcome = Engine.Process(item.Info, r, job);
                    Finish(item, k, outcome, result);
                }
                catch (OperationCanceledException)
                {
                    result.Verdict = Verdict.Skipped;
                    result.Reason = "The batch was cancelled before this picture was done.";
                }
                catch (Exception ex)
                {
                    result.Verdict = ex is PictureException ? Verdict.Skipped : Verdict.Failed;
                    result.Reason = Engine.Reason(ex, item.Info.Kind);
                    if (ex is not PictureException) Log.Write($"{item.Path}: {ex.GetType().Name}: {ex.Message}");
                    // After an OutOfMemoryException, collecting at once frees the failed picture's
                    // buffers before this worker takes the next picture.
                    if (ex is OutOfMemoryException) GC.Collect();
                }
                finally { if (entered) memory.Leave(held); }
                // Storing results by index keeps the report in input order, whatever order the
                // workers finish in.
                results[k] = result;
                progress?.Invoke(Interlocked.Increment(ref finished), items.Count, result);
            }
        }

        /// <summary>Writes one picture's outcome: in place with a Recycle Bin copy of the original, or into the output folder.</summary>
        void Finish(Item item, int index, Outcome o, ItemResult result)
        {
            result.Notes = o.Notes;
            result.Width = o.Width; result.Height = o.Height;
            result.Format = o.Format; result.Quality = o.Quality;
            result.TargetMissed = o.TargetMissed;
            result.After = o.Bytes.Length;

            bool sameShape = Formats.SameFormat(item.Info.Kind, o.Format)
                          && o.Width == item.Info.Upright.W && o.Height == item.Info.Upright.H;
            // This only counts when the format and the upright size are both unchanged. A result
            // that grows after a resize or a format change is never flagged, because the two files
            // are not comparable.
            bool tooBig = o.Bytes.Length > item.Info.Bytes && sameShape && !o.Unchanged;
            string source = Path.GetFullPath(item.Path);

            // ---- in place: the picture itself takes the place of the original --------------------
            if (r.Output == OutputKind.Replace)
            {
                if (o.Unchanged)
                {
                    Keep(result, "Already as asked: the original was left as it is.");
                    return;
                }
                if (tooBig)
                {
                    // Making a picture bigger by replacing it is never what "convert, shrink,
                    // an edit" is asking for; the original is already small. Leave it.
                    Keep(result, "The result would be larger than the original (" + Fmt.Size(o.Bytes.Length) +
                        " against " + Fmt.Size(item.Info.Bytes) + "), so the original was left as it is.");
                    return;
                }

                // Same folder, same name, new format. The result is placed beside it under a
                // unique temp name FIRST, so the picture being read is never written to.
                string target = Path.Combine(item.Folder, Path.GetFileNameWithoutExtension(item.Path) + Ext(item, o.Format));
                // When the result keeps the original's full path, the name is not checked or
                // reserved, because the original goes to the Recycle Bin before the result is
                // moved in. Any other name goes through ReserveFree like an output-folder name.
                lock (names)
                {
                    if (!string.Equals(target, source, StringComparison.OrdinalIgnoreCase) &&
                        !ReserveFree(target, source, result, out target)) return;
                    reserved.Add(target);   // taken until this replacement lands
                }

                // The random suffix keeps two temp files for the same target apart, and the
                // extension marks any leftover as this program's.
                var tmp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".darkroom-tmp";
                try
                {
                    File.WriteAllBytes(tmp, o.Bytes);
                    // A cancel here is caught below, so no outside cancel handler has been told
                    // the picture is done while its file stands half-replaced.
                    control.Token.ThrowIfCancellationRequested();
                    // The order is write the temp file, send the original to the Recycle Bin, then
                    // move. If sending fails, the finally block deletes the temp file and the
                    // original stays exactly as it was.
                    string? problem = RecycleBin.Send(source);
                    if (problem != null)
                    {
                        result.Verdict = Verdict.Failed;
                        result.Reason = "The original could not be put in the Recycle Bin, so it was left alone and nothing was replaced. " + problem;
                        return;
                    }
                    // Move -- not overwrite -- so no write goes to a path the original may still
                    // occupy. A file that turned up at the target since the check makes this
                    // throw. The original is in the Recycle Bin by now, so the new picture is kept
                    // under its temp name and the report says where.
                    try { File.Move(tmp, target, false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        result.Verdict = Verdict.Failed;
                        result.Reason = "The original is in the Recycle Bin, but the new picture could not take its place (" + ex.Message + "), so it was kept as " + Path.GetFileName(tmp) + ".";
                        tmp = "";
                        return;
                    }
                    // Clearing tmp marks the move as done, so the finally block does not delete
                    // the file that now sits at the target.
                    tmp = "";
                }
                finally
                {
                    if (tmp.Length > 0) try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                result.Output = target;
                result.Verdict = Verdict.Done;
                result.Notes.Add("The original is in the Recycle Bin.");
                return;
            }

            // ---- the output folder ---------------------------------------------------------------
            var bytes = o.Bytes;
            if (tooBig)
            {
                result.LargerThanOriginal = true;
                if (larger == LargerKind.UseOriginal)
                {
                    // The original, untouched. "Use the original" is literal: the picture goes
                    // out unchanged, and the report says it did.
                    bytes = File.ReadAllBytes(source);
                    result.UsedOriginal = true;
                    result.After = bytes.Length;
                    result.Notes.Add("The result came out larger than the original (" + Fmt.Size(o.Bytes.Length) +
                        " against " + Fmt.Size(bytes.Length) + "), so a copy of the original was used instead.");
                }
                else result.Notes.Add("Larger than the original: " + Fmt.Size(o.Bytes.Length) + " against " + Fmt.Size(item.Info.Bytes) + ".");
            }

            string target2 = Path.Combine(Naming.Folder(r, item),
                Naming.FileName(r.NamePattern, item, index + 1, o.Width, o.Height, o.Format, today));
            lock (names)
            {
                if (!ReserveFree(target2, source, result, out target2)) return;
                reserved.Add(target2);
            }
            // The folder is created only after a name was reserved, so a skipped picture leaves no
            // empty folder behind.
            Directory.CreateDirectory(Path.GetDirectoryName(target2)!);

            var tmp2 = target2 + "." + Guid.NewGuid().ToString("N")[..8] + ".darkroom-tmp";
            // A move, not an overwrite. `File.Move(overwrite: false)` throws if the target
            // exists - but only at this moment, and another batch, another copy of
            // Darkroom, or Explorer may have found the same free name since
            // `ReserveFree` looked. Retrying under a new name here, inside the memory
            // gate, wastes one encode rather than overwriting somebody's file.
            try
            {
                File.WriteAllBytes(tmp2, bytes);
                while (true)
                {
                    try
                    {
                        File.Move(tmp2, target2, false);
                        break;
                    }
                    catch (IOException) when (File.Exists(target2))
                    {
                        // Another writer took the name. The lock is the whole registry.
                        lock (names)
                        {
                            // Numbered looks at both this batch's reservations and the disk, so
                            // the retried name avoids both. The loop repeats until a move succeeds
                            // or fails for another reason.
                            target2 = Naming.Numbered(target2, p => reserved.Contains(p) || File.Exists(p));
                            reserved.Add(target2);
                        }
                        // loop: the move goes once under the name next to it
                    }
                }
                tmp2 = "";
            }
            finally { if (tmp2.Length > 0) try { File.Delete(tmp2); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            result.Output = target2;
            result.Verdict = Verdict.Done;
        }

        static void Keep(ItemResult result, string why)
        {
            result.Verdict = Verdict.Kept;
            result.Reason = why;
            // After is set equal to Before, so the report shows no change in size for a kept
            // picture.
            result.After = result.Before;
        }

        /// <summary>Replacing needs the same extension as the format it is written in.</summary>
        static string Ext(Item item, OutFormat f)
            => Formats.SameFormat(item.Info.Kind, f) ? Path.GetExtension(item.Path) : Formats.Extension(f);

        /// <summary>Resolves a name that is already taken in the output folder.</summary>
        /// <returns>False when the picture was skipped and no replacement was made.</returns>
        bool ReserveFree(string wanted, string source, ItemResult result, out string path)
        {
            path = wanted;
            if (reserved.Contains(path))
            {   // another of this batch's pictures got there first
                // A clash inside the batch is always settled with a number. The user is not asked,
                // because the file at that path may not exist yet.
                path = Naming.Numbered(path, p => reserved.Contains(p) || File.Exists(p));
                result.Notes.Add("Another picture in this batch has the same name, so a number was added.");
                return true;
            }
            if (!File.Exists(path)) return true;

            // A name that belongs to one of this batch's sources always gets a number and is never
            // asked about. That way no policy can skip a picture or recycle an original that
            // another worker may still be reading.
            bool fromInput = sources.Contains(path);
            var how = fromInput ? ExistsKind.AddNumber : control.Resolve(r.IfExists, path);
            switch (how)
            {
                case ExistsKind.Skip:
                    result.Verdict = Verdict.Skipped;
                    result.Reason = "A file named " + Path.GetFileName(path) + " is already in the output folder.";
                    return false;
                case ExistsKind.Replace:
                    // The existing file must be gone before the later move with overwrite false,
                    // or that move would throw.
                    string? problem = RecycleBin.Send(path);
                    if (problem != null)
                    {
                        result.Verdict = Verdict.Skipped;
                        result.Reason = Path.GetFileName(path) + " is already in the output folder and could not be put in the Recycle Bin. " + problem;
                        return false;
                    }
                    result.Notes.Add("A file of the same name was already there; it is in the Recycle Bin now.");
                    return true;
                default:
                    path = Naming.Numbered(path, p => reserved.Contains(p) || File.Exists(p));
                    result.Notes.Add(fromInput
                        ? "The name belongs to one of the originals, so a number was added."
                        : "A file of that name was already there, so a number was added.");
                    return true;
            }
        }
    }

    /// <summary>
    /// This returns the deepest folder that holds every output, or "" when there are none. For
    /// example, C:\a\b and C:\a\c give C:\a.
    /// </summary>
    static string CommonFolder(List<string> folders)
    {
        if (folders.Count == 0) return "";
        string common = folders[0];
        foreach (var f in folders.Skip(1))
            while (common.Length > 0 &&
                   !(f + Path.DirectorySeparatorChar).StartsWith(common.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                common = Path.GetDirectoryName(common) ?? "";
            }
        return common;
    }

    /// <summary>
    /// Replaces every result that came out larger than its original, and was kept as it was,
    /// with a copy of the original.
    /// </summary>
    public static int UseOriginals(IEnumerable<ItemResult> results)
    {
        int restored = 0;
        foreach (var r in results.Where(r => r.LargerThanOriginal && !r.UsedOriginal && r.Output.Length > 0 && File.Exists(r.Output)))
        {
            // Copying to a temp file and then moving it over the output means the output is never
            // left half-written.
            var tmp = r.Output + ".darkroom-tmp";
            try
            {
                File.Copy(r.Item.Path, tmp, true);
                // The overwrite is deliberate here: the file being replaced is this batch's own
                // result.
                File.Move(tmp, r.Output, true);
                r.UsedOriginal = true;
                r.After = new FileInfo(r.Output).Length;
                r.Notes.Add("A copy of the original was used instead of the larger result.");
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                r.Notes.Add("The original could not be copied over the result: " + ex.Message);
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return restored;
    }
}
