using System.Globalization;
using System.IO;

namespace Darkroom.Core;

/// <summary>Where a result goes and what it is called.</summary>
public static class Naming
{
    /// <summary>The tokens a name pattern may hold, with what each stands for.</summary>
    public static IEnumerable<(string Token, string Meaning)> Tokens =>
    [
        ("{name}", "the original's name"),
        ("{counter}", "a number counting up from 1"),
        ("{date}", "today's date"),
        ("{width}", "the width in pixels"),
        ("{height}", "the height in pixels"),
    ];

    /// <summary>The folder a result goes to. Pictures from subfolders of an added folder keep those subfolders inside it.</summary>
    public static string Folder(Recipe r, Item item)
    {
        var below = Path.GetRelativePath(item.Root, item.Folder);
        if (below == "." || below.StartsWith("..")) below = "";
        return r.Output == OutputKind.Folder
            ? Path.Combine(r.Folder, below)
            : Path.Combine(item.Root, r.Subfolder, below);
    }

    /// <summary>The result's file name from the pattern, with the extension of its format.</summary>
    public static string FileName(string pattern, Item item, int counter, int width, int height, OutFormat format, DateTime today) =>
        pattern.Replace("{name}", Path.GetFileNameWithoutExtension(item.Path))
               .Replace("{counter}", counter.ToString(CultureInfo.InvariantCulture))
               .Replace("{date}", today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
               .Replace("{width}", width.ToString(CultureInfo.InvariantCulture))
               .Replace("{height}", height.ToString(CultureInfo.InvariantCulture))
        + Formats.Extension(format);

    /// <summary>The first of "name (2)", "name (3)" and so on that is not taken.</summary>
    public static string Numbered(string path, Func<string, bool> taken)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var next = Path.Combine(folder, $"{name} ({n}){extension}");
            if (!taken(next)) return next;
        }
    }
}
