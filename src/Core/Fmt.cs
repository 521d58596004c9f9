/*
 * Turns byte counts, counts, dates, percentage changes, pixel totals and durations into short
 * English strings, formatting numbers with the invariant culture so the output is the same on any
 * machine; Local and Now convert between Unix seconds and DateTime.
 */
using System.Globalization;

namespace Darkroom.Core;

/// <summary>How file sizes and dates are written for a person to read. Fixed wording, never needs the machine's own language.</summary>
public static class Fmt
{
    public static string Size(double bytes)
    {
        // NaN or a negative size gives an empty string rather than a number.
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int u = 0;
        // Divides by 1024 until the value is below it, stopping at TB. For example, 1536 gives 1.5
        // with u = 1, and the next line picks two decimals, so the result is "1.50 KB"; 150000
        // gives "146 KB".
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        string digits = u == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00";
        return bytes.ToString(digits, CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>Kilobytes, the unit sizes are quoted in ("how big should the file be").</summary>
    public static string Kb(long bytes)
    {
        double kb = bytes / 1024.0;
        // Uses one decimal below 100 KB, so 51200 bytes gives "50.0 KB" and 204800 gives "200 KB".
        return kb.ToString(bytes < 100 * 1024 ? "0.0" : "0", CultureInfo.InvariantCulture) + " KB";
    }

    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : n.ToString("N0", CultureInfo.InvariantCulture) + " " + many;

    public static string Date(DateTime t) => t == default ? "" : t.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>How much a result grew or shrank, as "+12%" / "-40%".</summary>
    public static string Change(long before, long after)
    {
        if (before <= 0) return "";
        // Before 200 and after 120 gives −40, written "−40%"; a change under 10% keeps one
        // decimal, as in "+5.0%".
        double pct = (after - before) * 100.0 / before;
        string sign = pct > 0 ? "+" : "−";
        double size = Math.Abs(pct);
        return sign + size.ToString(Math.Abs(pct) < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + "%";
    }

    public static string Megapixels(long pixels)
    {
        double mp = pixels / 1_000_000.0;
        return mp.ToString(pixels < 10_000_000 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MP";
    }

    public static string Duration(TimeSpan t)
    {
        // Under a minute, this shows seconds, with one decimal below ten: 5.23 s gives "5.2 s", 95
        // s gives "1 min 35 s" and 3700 s gives "1 h 1 min".
        if (t.TotalSeconds < 60) return t.TotalSeconds.ToString(t.TotalSeconds < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " s";
        if (t.TotalMinutes < 60) return $"{(int)t.TotalMinutes} min {t.Seconds} s";
        return $"{(int)t.TotalHours} h {t.Minutes} min";
    }

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
