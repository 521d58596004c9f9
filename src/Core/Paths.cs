using System.IO;

namespace Darkroom.Core;

/// <summary>
/// Where mutable state lives. User data — the database, the licence file, the
/// Inbox drop folder, the log — belongs under the user's profile. An
/// environment override is the escape hatch for portable installs and for
/// testing against a scratch database without touching real data.
/// </summary>
public static class Paths
{
    private static string _override;

    /// <summary>Portable mode. Everything lives in the directory given.</summary>
    public static void Init(string[] args)
    {
        int i = Array.IndexOf(args, "--data");
        // A trailing "--data" with no value, or with an empty value, is ignored.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0) _override = args[i + 1];
    }

    public static string DataDir
    {
        get
        {
            // Precedence is the command line, then the environment variable, then the profile
            // folder.
            if (_override != null) return _override;
            string env = Environment.GetEnvironmentVariable("DARKROOM_DATA_DIR");
            return string.IsNullOrEmpty(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Darkroom")
                : env;
        }
    }

    /// <summary>True when the data dir is anywhere but the profile default.</summary>
    public static bool Overridden
    {
        get
        {
            // Must follow the same precedence as DataDir, or the two will disagree.
            if (_override != null) return true;
            string env = Environment.GetEnvironmentVariable("DARKROOM_DATA_DIR");
            return !string.IsNullOrEmpty(env);
        }
    }

    public static string DbFile => Path.Combine(DataDir, "darkroom.db");
    public static string LogFile => Path.Combine(DataDir, "darkroom.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");
    public static string InboxDir => Path.Combine(DataDir, "Inbox");
    /// <summary>
    /// Under DataDir, so a portable install keeps its working files with its data.
    /// </summary>
    public static string TempDir => Path.Combine(DataDir, "Temp");

    // Optional image codecs ship next to the exe.
    public static string CodecDir => Path.Combine(AppContext.BaseDirectory, "codecs");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>A working file that will not collide with anything.</summary>
    public static string NewTemp(string extension)
    {
        Directory.CreateDirectory(TempDir);
        // "N" gives 32 hex digits with no dashes. The extension must include its dot.
        return Path.Combine(TempDir, Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// Clears leftover working files from earlier runs: a previous run that
    /// was force-closed or lost power cannot have cleaned up its own.
    /// </summary>
    public static void ClearTemp()
    {
        try
        {
            if (!Directory.Exists(TempDir)) return;
            foreach (var f in Directory.GetFiles(TempDir))
            {
                try
                {
                    // leave anything written within the last hour alone
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1))
                        File.Delete(f);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
