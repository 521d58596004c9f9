using System.IO;

namespace Darkroom.Core;

/// <summary>
/// A flat file in the data dir, so that diagnostics have somewhere to go that
/// a user can send back.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // Serialises writers within this process only.
            lock (Gate)
            {
                // The data dir may not exist yet on a first run.
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past about 2 MB the log is deleted and starts over, so older entries are lost.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the app down */ }
    }
}
