/*
 * Works out where the app keeps its data: a value set in code first, then the BLACKBOX_DATA_DIR
 * environment variable, then a Blackbox folder under local application data. Other environment
 * switches turn on demo and expired-trial modes. Log appends timestamped lines under a lock and
 * discards any failure. Fmt converts between Unix milliseconds and local time and turns durations,
 * spans and byte counts into short text.
 */
using System;
using System.IO;

namespace Blackbox.Core;

public static class Paths
{
    /// <summary>Overrides the real one. Scratch runs point at somewhere disposable, never the recorded one.</summary>
    public static string Override;

    public static string DataDir
    {
        get
        {
            // Override is checked first, so it wins even when the environment variable is set.
            if (Override != null) return Override;
            var custom = Environment.GetEnvironmentVariable("BLACKBOX_DATA_DIR");
            return !string.IsNullOrEmpty(custom) ? custom : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blackbox");
        }
    }

    /// <summary>
    /// True only from the environment variable; setting Override does not make this true.
    /// </summary>
    public static bool Scratch => Environment.GetEnvironmentVariable("BLACKBOX_DATA_DIR") is { Length: > 0 };

    /// <summary>
    /// Each path is rebuilt from DataDir on every read, so a later change to Override or the
    /// variable moves all of them.
    /// </summary>
    public static string DumpsFile => Path.Combine(DataDir, "dumps.json");
    public static string DbFile => Path.Combine(DataDir, "blackbox.db");
    public static string LogFile => Path.Combine(DataDir, "blackbox.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>For verifying the paywalled (expired trial) experience without changing the system clock.</summary>
    public static bool DevExpired => Environment.GetEnvironmentVariable("BLACKBOX_DEV_EXPIRED") == "1";

    /// <summary>Illustrative data instead of reading this machine. For screenshots.</summary>
    public static bool Demo => Environment.GetEnvironmentVariable("BLACKBOX_DEMO") == "1";

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so it can run before every log
    /// write.
    /// </summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

/// <summary>A plain text log, capped so it can never grow without limit.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        // Any failure, including creating the folder, is swallowed, so a log write never throws
        // into its caller.
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var info = new FileInfo(Paths.LogFile);
                // The size check runs before appending, so the file can pass 2,000,000 bytes by
                // one message; past that it is deleted and starts empty.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/// <summary>Times are counted in Unix milliseconds.</summary>
public static class Fmt
{
    public const long Sec = 1000, Min = 60_000, Hour = 3_600_000, Day = 86_400_000;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    public static string Dur(double? ms)
    {
        // Null or NaN gives a dash; negative values are clamped to zero.
        if (ms is not { } v || double.IsNaN(v)) return "–";
        double s = Math.Max(0, v) / 1000;
        if (s < 60) return s.ToString("0.0") + " s";
        // 125,000 ms is 125 s, shown as "2 m 05 s".
        if (s < 3600) return $"{(int)(s / 60)} m {(int)s % 60:00} s";
        // 3,725,000 ms is 3725 s, shown as "1 h 02 m"; seconds are dropped.
        return $"{(int)(s / 3600)} h {(int)(s % 3600 / 60):00} m";
    }

    public static string Span(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // 90,061,000 ms shows as "1d 1h 1m"; seconds appear only for spans under a minute.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
        return $"{t.Seconds}s";
    }

    public static string When(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm");
    public static string WhenSec(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm:ss");

    public static string Size(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // 1536 bytes becomes 1.5 and shows "1.5 KB"; values of 100 or more, and plain bytes, drop
        // the decimal, and TB is the largest unit.
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[i];
    }
}
