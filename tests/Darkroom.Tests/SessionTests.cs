/*
 * Runs the session's jobs against real files in a temporary folder. Session.Add fills the item
 * list, Session.Run converts those items through a Recipe into a BatchReport, and Session.Data, a
 * Db in the same folder, keeps history, settings and presets. Session is static, so the
 * constructor resets it for each test: it points Paths at the data folder, sends the bin into the
 * test folder, drops any synchronization context, opens a new Db and clears the items and recipe.
 * Dispose closes that Db before deleting the folder.
 */
using System.Runtime.InteropServices;
using Darkroom.Core;
using ImageMagick;
using Xunit;

namespace Darkroom.Tests;

/// <summary>The jobs the Pictures, History and Presets pages start, through Session, Batch and Db on a data folder of their own.</summary>
public sealed class SessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("darkroom-").FullName;

    /// <summary>
    /// The last argument of setenv, passed as 1, lets it overwrite a value already set.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    public SessionTests()
    {
        Paths.Init(["--data", Path.Combine(_dir, "data")]);
        // The shell32 stand-in reads the process's own environment, so the bin goes through libc.
        SetEnv("XDG_DATA_HOME", Path.Combine(_dir, "xdg"), 1);
        // With no context, awaited Session work resumes on pool threads, and the removal test
        // installs its own context starting from this clean state.
        SynchronizationContext.SetSynchronizationContext(null);
        // Opening the Db after Paths.Init ties it to this test's data folder, and Dispose closes
        // it.
        Session.Init(new Db());
        Session.Clear();
        Session.SetRecipe(new Recipe());
    }

    public void Dispose()
    {
        Session.Data.Dispose();
        // An IOException while deleting is swallowed, so a file still held open cannot fail a test
        // that passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a path under the test folder, for example In("in", "sub", "b.png").
    /// </summary>
    private string In(params string[] parts) => Path.Combine([_dir, .. parts]);
    /// <summary>
    /// This is the freedesktop Trash layout under XDG_DATA_HOME, which the constructor redirected
    /// into the test folder.
    /// </summary>
    private string Trashed(string name) => In("xdg", "Trash", "files", name);

    /// <summary>
    /// Writes a Photo of the given size and quality, creating its folder first; the format follows
    /// the file extension. A low quality gives a small file, which the replace tests use to make a
    /// result larger than its original.
    /// </summary>
    private static string Picture(string path, int width = 120, int height = 80, int quality = 90)
    {
        var photo = Pictures.Photo(width, height);
        photo.Quality = (uint)quality;
        return Pictures.Save(Directory.CreateDirectory(Path.GetDirectoryName(path)!).FullName, Path.GetFileName(path), photo);
    }

    /// <summary>
    /// Sets the recipe, runs every current item and unwraps the nullable report. The default asker
    /// throws, so a test fails if Run asks about a taken name when it was not expected to.
    /// </summary>
    private static async Task<BatchReport> Run(Recipe recipe, Func<string, (ExistsKind, bool)>? ask = null)
    {
        Session.SetRecipe(recipe);
        return (await Session.Run(Session.Items.ToList(), ask ?? (_ => throw new InvalidOperationException("Not asked for."))))!;
    }

    [Fact]
    public async Task Adding_walks_subfolders_and_leaves_out_earlier_output_other_files_and_duplicates()
    {
        Picture(In("in", "a.jpg"));
        Picture(In("in", "sub", "b.png"));
        // This copy stands for an earlier batch's output folder, and the text file for a
        // non-picture; Add is expected to leave both out.
        Picture(In("in", "Darkroom", "a.jpg"));
        File.WriteAllText(In("in", "notes.txt"), "not a picture");

        // Two of the four files are added, and both record the added folder as their Root, from
        // which output subfolders are kept.
        Assert.Equal(2, await Session.Add([In("in")], subfolders: true));
        Assert.Equal(["a.jpg", "b.png"], Session.Items.Select(i => i.Name));
        Assert.All(Session.Items, i => Assert.Equal(In("in"), i.Root));

        // The jpg is a duplicate and the text file is no picture, so nothing is added and Message
        // names the second reason.
        Assert.Equal(0, await Session.Add([In("in", "a.jpg"), In("in", "notes.txt")], subfolders: true));
        Assert.Contains("not a kind of picture Darkroom knows", Session.Message);
        Assert.Equal(2, Session.Items.Count);
    }

    [Fact]
    public async Task A_batch_goes_to_the_subfolder_with_the_name_pattern_and_is_kept_in_the_history()
    {
        Picture(In("in", "a.jpg"));
        Picture(In("in", "sub", "b.png"));
        await Session.Add([In("in")], subfolders: true);

        // {counter} numbers the batch in order, so a.jpg becomes a_1 and b.png, now a JPEG,
        // becomes b_2. The results land in a Darkroom folder in the root, with sub kept.
        var report = await Run(new Recipe { Format = OutFormat.Jpeg, Resize = ResizeKind.Width, Width = 60, NamePattern = "{name}_{counter}" });

        using (var a = new MagickImage(In("in", "Darkroom", "a_1.jpg"))) Assert.Equal(60u, a.Width);
        Assert.True(File.Exists(In("in", "Darkroom", "sub", "b_2.jpg")));
        Assert.Equal(2, report.Done);
        Assert.StartsWith("Finished. 2 pictures done in ", Session.Summary(report));
        Assert.Equal(Session.Summary(report), Session.Message);

        var row = Assert.Single(Session.Data.Batches());
        // The history row counts in longs: two pictures, two done, none skipped. It also keeps the
        // report's byte totals and output folder.
        Assert.Equal((report.HistoryId, 2L, 2L, 0L), (row.Id, row.Pictures, row.Done, row.Skipped));
        Assert.Equal((report.Before, report.After), (row.BytesBefore, row.BytesAfter));
        Assert.Equal(In("in", "Darkroom"), row.OutputFolder);
        // The saved settings remember that folder for next time.
        Assert.Equal(In("in", "Darkroom"), Session.Data.LoadSettings().LastOutputFolder);
    }

    [Theory]
    [InlineData(ExistsKind.AddNumber)]
    [InlineData(ExistsKind.Skip)]
    [InlineData(ExistsKind.Replace)]
    public async Task A_name_already_taken_is_settled_as_the_recipe_says(ExistsKind kind)
    {
        await Session.Add([Picture(In("in", "a.jpg"))], subfolders: false);
        Directory.CreateDirectory(In("out"));
        // A text file already holds the output name, so every run meets a clash.
        File.WriteAllText(In("out", "a.jpg"), "older");

        var result = Assert.Single((await Run(new Recipe { Output = OutputKind.Folder, Folder = In("out"), IfExists = kind })).Results);

        switch (kind)
        {
            case ExistsKind.AddNumber:
                // AddNumber takes the first free name in the form a (2).jpg and leaves the older
                // file alone.
                Assert.Equal(In("out", "a (2).jpg"), result.Output);
                Assert.Equal("older", File.ReadAllText(In("out", "a.jpg")));
                break;
            case ExistsKind.Skip:
                Assert.Equal(Verdict.Skipped, result.Verdict);
                Assert.Equal("A file named a.jpg is already in the output folder.", result.Reason);
                break;
            default:
                Assert.Equal(In("out", "a.jpg"), result.Output);
                // Replace takes the name, but the older file goes to the bin first, where its text
                // is still readable.
                Assert.Equal("older", File.ReadAllText(Trashed("a.jpg")));
                break;
        }
    }

    [Fact]
    public async Task Asking_once_for_every_file_is_remembered_for_the_rest_of_the_batch()
    {
        await Session.Add([Picture(In("in", "a.jpg")), Picture(In("in", "b.jpg"))], subfolders: false);
        Directory.CreateDirectory(In("out"));
        File.WriteAllText(In("out", "a.jpg"), "older");
        File.WriteAllText(In("out", "b.jpg"), "older");
        var asked = 0;

        // The second value of the answer makes it stand for the rest of the batch, so two clashes
        // cost one question.
        var report = await Run(new Recipe { Output = OutputKind.Folder, Folder = In("out") },
                               _ => { asked++; return (ExistsKind.AddNumber, true); });

        Assert.Equal(1, asked);
        // The outputs are sorted, so the check does not depend on the order the results come back
        // in.
        Assert.Equal([In("out", "a (2).jpg"), In("out", "b (2).jpg")], report.Results.Select(r => r.Output).Order());
    }

    [Fact]
    public async Task Replacing_puts_the_original_in_the_bin_unless_the_result_is_larger()
    {
        await Session.Add([Picture(In("in", "a.jpg")), Picture(In("in", "small.jpg"), quality: 30)], subfolders: false);
        var small = File.ReadAllBytes(In("in", "small.jpg"));
        // small.jpg is kept for later, so the first run replaces only a.jpg.
        Session.Remove(Session.Items.Where(i => i.Name == "small.jpg"));

        var replaced = Assert.Single((await Run(new Recipe { Output = OutputKind.Replace, Resize = ResizeKind.Width, Width = 60 })).Results);
        Assert.Equal((Verdict.Done, In("in", "a.jpg")), (replaced.Verdict, replaced.Output));
        using (var now = new MagickImage(In("in", "a.jpg"))) Assert.Equal(60u, now.Width);
        using (var old = new MagickImage(Trashed("a.jpg"))) Assert.Equal(120u, old.Width);
        // Replacing also refreshes the item's info, which now reads the new 60 width.
        Assert.Equal(60, Session.Items[0].Info.Width);

        Session.Clear();
        await Session.Add([In("in", "small.jpg")], subfolders: false);
        // Re-encoding the quality-30 file at 100 would make it larger, so Replace keeps it: the
        // verdict is Kept and the bytes on disk are unchanged.
        var kept = Assert.Single((await Run(new Recipe { Output = OutputKind.Replace, JpegQuality = 100 })).Results);
        Assert.Equal(Verdict.Kept, kept.Verdict);
        Assert.StartsWith("The result would be larger than the original", kept.Reason);
        Assert.Equal(small, File.ReadAllBytes(In("in", "small.jpg")));

        // A row removed while the new files are read leaves every other row to its own file.
        Session.Clear();
        await Session.Add([Picture(In("in", "c.jpg")), Picture(In("in", "d.jpg"))], subfolders: false);
        var c = Session.Items[0];
        // Every time Session posts back, c is removed first. The run must still finish d and leave
        // d's item pointing at its own file, now 60 wide.
        SynchronizationContext.SetSynchronizationContext(new UserBetweenSteps(() => Session.Remove([c])));
        await Run(new Recipe { Output = OutputKind.Replace, Resize = ResizeKind.Width, Width = 60 });
        Assert.Equal([(In("in", "d.jpg"), 60)], Session.Items.Select(i => (i.Path, i.Info.Width)));
    }

    /// <summary>A window's thread, where the user can act between two steps of the session's work.</summary>
    private sealed class UserBetweenSteps(Action user) : SynchronizationContext
    {
        /// <summary>
        /// Each posted continuation runs on a pool thread with this context current and the user
        /// action just before it, so the action falls between every pair of steps. The context is
        /// cleared afterwards so the pool thread does not keep it.
        /// </summary>
        public override void Post(SendOrPostCallback step, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            try { user(); step(state); }
            finally { SetSynchronizationContext(null); }
        });
    }

    [Fact]
    public async Task A_larger_result_can_be_swapped_for_the_original_and_the_history_follows()
    {
        var original = File.ReadAllBytes(Picture(In("in", "a.jpg"), quality: 30));
        await Session.Add([In("in", "a.jpg")], subfolders: false);
        // AddNumber keeps the second run from asking when it meets the first run's output, which
        // the default asker would turn into a failure.
        var recipe = new Recipe { JpegQuality = 100, IfExists = ExistsKind.AddNumber };

        Session.Data.SaveSettings(new Settings { Larger = nameof(LargerKind.UseOriginal) });
        // With UseOriginal, a result bigger than its quality-30 source is written as the
        // original's bytes.
        var used = Assert.Single((await Run(recipe)).Results);
        Assert.True(used.UsedOriginal);
        Assert.Equal(original, File.ReadAllBytes(used.Output));

        Session.Data.SaveSettings(new Settings { Larger = nameof(LargerKind.KeepLarger) });
        var report = await Run(recipe);
        var larger = Assert.Single(report.Results);
        Assert.True(larger.LargerThanOriginal && !larger.UsedOriginal);
        var before = report.After;
        // UseOriginals swaps one larger result for its original after the run, and report.After
        // then reads the original's length. The history row is updated by hand from the total kept
        // just before.
        Assert.Equal(1, Batch.UseOriginals(report.Results));
        Session.Data.UpdateBatchSize(report.HistoryId, before, report.After);

        Assert.Equal(original, File.ReadAllBytes(larger.Output));
        Assert.Equal(original.Length, report.After);
        Assert.Equal(original.Length, Session.Data.Batches().Single(b => b.Id == report.HistoryId).BytesAfter);
    }

    [Fact]
    public async Task A_cancelled_batch_skips_the_pictures_not_done()
    {
        for (var i = 0; i < 6; i++) Picture(In("in", $"{i}.jpg"), 600, 400);
        await Session.Add([In("in")], subfolders: false);
        Session.SetRecipe(new Recipe { Format = OutFormat.Png });

        // The clash asker gives AddNumber without remembering it. Six 600x400 pictures to PNG give
        // Cancel, sent right after Run starts, work left to stop.
        var running = Session.Run(Session.Items.ToList(), _ => (ExistsKind.AddNumber, false));
        Session.Control!.Cancel();
        var report = (await running)!;

        Assert.True(report.Cancelled);
        Assert.StartsWith("Cancelled.", Session.Message);
        var skipped = report.Results.Where(r => r.Verdict != Verdict.Done).ToList();
        Assert.NotEmpty(skipped);
        // Every picture not done carries the same cancel reason.
        Assert.All(skipped, r => Assert.Equal("The batch was cancelled before this picture was done.", r.Reason));
    }

    [Fact]
    public async Task The_estimate_converts_samples_and_publishes_a_figure()
    {
        await Session.Add([Picture(In("in", "a.jpg"), 400, 300), Picture(In("in", "b.jpg"), 400, 300)], subfolders: false);
        Session.SetRecipe(new Recipe { Resize = ResizeKind.Width, Width = 100 });

        Session.StartEstimate();
        // StartEstimate works in the background, so the loop polls every 100 ms for up to 600
        // tries, about a minute.
        for (var waited = 0; !Session.Estimate.Ready && waited < 600; waited++) await Task.Delay(100);

        Assert.True(Session.Estimate.Ready);
        Assert.Equal(2, Session.Estimate.Sampled);
        // Resizing 400 wide down to 100 must make the sampled output smaller than its source but
        // not empty.
        Assert.InRange(Session.Estimate.After, 1, Session.Estimate.Before - 1);
    }

    [Fact]
    public async Task History_rows_describe_their_recipe_and_deleting_one_keeps_the_lifetime_totals()
    {
        await Session.Add([Picture(In("in", "a.jpg"), 400, 300)], subfolders: false);
        await Run(new Recipe { Format = OutFormat.Jpeg, JpegQuality = 70, Resize = ResizeKind.Width, Width = 100 });
        var saved = Session.Data.LifetimeSaved;

        var row = Assert.Single(Session.Data.Batches());
        Assert.Contains("Save as JPG, quality 70, progressive", Recipe.Load(row.Recipe).Describe());
        // The lifetime saving is this one batch's bytes before minus bytes after.
        Assert.Equal(row.BytesBefore - row.BytesAfter, saved);
        Assert.Equal(1, Session.Data.LifetimePictures);

        Session.Data.DeleteBatch(row.Id);
        Assert.Empty(Session.Data.Batches());
        // Deleting the history row leaves the lifetime totals as they were.
        Assert.Equal((saved, 1L), (Session.Data.LifetimeSaved, Session.Data.LifetimePictures));
    }

    [Fact]
    public void Presets_are_kept_renamed_pinned_deleted_and_carried_in_a_file()
    {
        var db = Session.Data;
        // A new Db starts with the starter presets in StarterPresets order, all built in.
        var starters = db.Presets();
        Assert.Equal(StarterPresets.All().Select(p => p.Name), starters.Select(p => p.Name));
        Assert.All(starters, p => Assert.True(p.BuiltIn));

        db.SavePreset("Mine", new Recipe { Format = OutFormat.Webp }.Save(), "My own.");
        // The lookup by mine finds the preset saved as Mine, so names match regardless of case.
        var mine = db.Preset("mine")!;
        // Email is already taken by a starter, so the rename breaks a uniqueness rule in the
        // database and throws SqliteException.
        Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => db.RenamePreset(mine.Id, "Email"));
        db.RenamePreset(mine.Id, "Ours");
        db.PinPreset(mine.Id, true);
        Assert.True(db.Preset("Ours")!.Pinned);

        var file = In("presets.darkroompreset");
        // Export returns how many presets it wrote: the starters plus the user's own.
        Assert.Equal(starters.Count + 1, PresetFiles.Export(db.Presets(), file));
        db.DeletePreset(mine.Id);
        Assert.Null(db.Preset("Ours"));

        Paths.Init(["--data", In("fresh")]);
        using var fresh = new Db();
        // The fresh Db has its own starters, so the imported Email becomes Email (2), while Ours
        // keeps its recipe and its description.
        var imported = PresetFiles.Import(fresh, file);
        Assert.Contains("Email (2)", imported);
        Assert.Contains("Ours", imported);
        Assert.Equal(OutFormat.Webp, Recipe.Load(fresh.Preset("Ours")!.Recipe).Format);
        Assert.Equal("My own.", fresh.Preset("Ours")!.About);

        File.WriteAllText(file, "{\"App\":\"Something else\"}");
        // A file whose App field is not Darkroom's is refused.
        Assert.Equal("This is not a Darkroom preset file.", Assert.Throws<InvalidDataException>(() => PresetFiles.Import(fresh, file)).Message);
    }
}
