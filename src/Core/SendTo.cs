#pragma warning disable CA1416

using System.IO;
using System.Runtime.InteropServices;

namespace Darkroom.Core;

/// <summary>
/// The «Send to» entries this program adds for itself in the Explorer: a plain «Darkroom» one and one per
/// pinned preset.
///
/// Each is a shortcut to the running program, combined with the `--run-preset` switch that `Run` already
/// understands — the plain one with no argument at all.  So they can never drift apart from what the
/// installed program actually does; and since the program may be replaced by an update, the shortcuts point
/// at wherever it runs from now rather than a path recorded at install time.  Turning them on and off needs
/// no elevation: they live in the current user's own "Send to" folder.
/// </summary>
public static class SendTo
{
    /// <summary>The plain «Darkroom» entry: open the chosen pictures, without any preset.</summary>
    public const string OpenName = "Open with Darkroom";

    /// <summary>
    /// One entry per pinned preset, named «Darkroom - &lt;preset&gt;».  The «Darkroom» prefix is how a stale
    /// one is recognised when the pins change — so it must not be given to a preset and back confusingly.
    /// </summary>
    private const string PresetPrefix = "Darkroom - ";

    /// <summary>
    /// The folder the entries are made in.  Normally the current user's own `Send to` folder; the
    /// `DARKROOM_SENDTO_DIR` variable, when set and not empty, [redirects it](/implementation.md#what-it-changes-outside)
    /// for the tests and the screenshots, which would otherwise write a real entry into the one who's runnning.
    /// </summary>
    private static string Folder =>
        Environment.GetEnvironmentVariable("DARKROOM_SENDTO_DIR") is { Length: > 0 } dir
            ? dir
            : Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    /// <summary>One entry's link inside that folder.</summary>
    private static string LinkFile(string name) => Path.Combine(Folder, name + ".lnk");

    /// <summary>Whether the plain «Open with Darkroom» entry is there.</summary>
    public static bool OpenExists => File.Exists(LinkFile(OpenName));

    /// <summary>Add the plain «Open with Darkroom» entry.</summary>
    public static void CreateOpen() =>
        Create(OpenName, "", "Open the selected pictures in Darkroom");

    /// <summary>Remove it.</summary>
    public static void RemoveOpen()
    {
        // Only the plain entry's own link is touched; a missing one is no error, so removing twice
        // is harmless.
        if (File.Exists(LinkFile(OpenName))) File.Delete(LinkFile(OpenName));
    }

    /// <summary>
    /// Darkroom's entries currently in the folder — whether they're still wanted is for `Sync` to decide.
    /// </summary>
    public static List<string> PresetEntries()
    {
        // An unreadable or missing folder reads as holding no entries, so Sync then only creates.
        try
        {
            // The prefix pattern is what picks out this program's preset entries; the plain entry
            // lacks it and is never listed here.
            return Directory.GetFiles(Folder, PresetPrefix + "*.lnk")
                            .Select(Path.GetFileNameWithoutExtension).OfType<string>().ToList();
        }
        catch (IOException) { return new(); }
    }

    /// <summary>
    /// Make the folder's Darkroom presets entries say what <paramref name="pinnedPresets"/> holds
    /// now: add the new ones, remove the dropped ones, leave the rest be.  Only the shortcuts' names carry
    /// the presets, so that's all there is to keep in step with the pins.
    /// </summary>
    public static void Sync(IEnumerable<string> pinnedPresets)
    {
        // What the folder should hold: an entry per pinned preset, by the name it will have there.
        var wanted = pinnedPresets.Where(p => Safe(p).Length > 0)
                                  .ToDictionary(PresetEntry, p => p, StringComparer.OrdinalIgnoreCase);

        // Names compare ignoring case, as the file system does, so an entry differing only in case
        // from a wanted one is kept, not deleted.
        foreach (var entry in PresetEntries())
            if (!wanted.ContainsKey(entry)) File.Delete(LinkFile(entry));

        // Every wanted entry is rewritten, not just the new ones, so each link ends up pointing at
        // the current program path.
        foreach (var (entry, preset) in wanted)
            Create(entry, $"--run-preset \"{preset.Replace("\"", "")}\"",
                          $"Run the Darkroom preset \"{preset}\" on the selected pictures");
    }

    /// <summary>The file name (sans extension) of the entry for a preset — the one the Explorer shows.</summary>
    public static string PresetEntry(string preset) => PresetPrefix + Safe(preset);

    /// <summary>A preset's name as it has to be for a file name — `Presets.Save()` cuts more off again.</summary>
    private static string Safe(string preset) =>
        string.Concat(preset.Split(Path.GetInvalidFileNameChars())).Trim();

    /// <summary>Make one entry: a shortcut in the right folder, running this program with the arguments.</summary>
    private static void Create(string name, string arguments, string description)
    {
        // Taken from the running process, so the link follows wherever the program now lives.
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own path is not known.");

        // Through Windows Script Host, so there's no library to pull in for one chore.
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                    ?? throw new InvalidOperationException("Windows Script Host is not available on this PC."))!;
        // The COM objects are released explicitly; a failed save still releases the shell through
        // the finally.
        try
        {
            dynamic d = shell;
            // CreateShortcut opens or makes the link in memory only; nothing reaches the disk
            // until Save.
            dynamic link = d.CreateShortcut(LinkFile(name));
            link.TargetPath = exe;
            link.Arguments = arguments;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Description = description;
            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
