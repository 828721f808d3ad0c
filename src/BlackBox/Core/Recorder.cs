using System;
using System.Threading;

namespace Blackbox.Core;

/// <summary>What the recorder is doing, and what its last import found.</summary>
public sealed record RecorderStatus(string Text, bool Busy, bool Imported, long LastImport, ImportStats Last);

/// <summary>
/// Imports Windows' own record into Blackbox, on a timer and when Windows' logs change.
/// </summary>
public sealed class Recorder
{
    /// <summary>What the next render should show (the recorder publishes it each time).</summary>
    public static volatile RecorderStatus Status = new RecorderStatus("Starting…", true, false, 0, null);

    const int IntervalMs = 30 * 60 * 1000;

    /// <summary>Bumped after every import; the window repaints when it moves.</summary>
    public static volatile int Revision;

    readonly AutoResetEvent _wake = new(false);
    volatile bool _full;

    public void Wake(bool full = false) { if (full) _full = true; _wake.Set(); }

    public void Run(Db db, CancellationToken stop)
    {
        if (Paths.Demo)
        {
            Status = new RecorderStatus("Up to date with Windows' logs", false, true, Fmt.Now, null);
            Revision++;
            stop.WaitHandle.WaitOne();
            return;
        }
        Log.Write("Recorder started.");
        using var watcher = new LogWatch(() => _wake.Set());
        bool first = true;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                bool dbEmpty = !Status.Imported && db.Count("events") == 0;
                Status = Status with { Text = dbEmpty ? "Reading Windows' logs for the first time…" : "Reading Windows' logs…", Busy = true };
                var full = _full || dbEmpty;
                // Cleared only when this run is full: a Wake(full) landing after the read then
                // either stays set or is answered by the full import that follows.
                if (full) _full = false;
                var stats = Importer.Run(db, full);
                Revision++;

                if (first || full || stats.New > 0)
                    Log.Write($"Import: {stats.New} new events, {stats.Attached} more records attached, in {stats.TookMs} ms. Reliability Monitor: " +
                              (stats.ReliabilityOk ? $"{stats.ReliabilityRecords} records, {stats.StabilityDays} days of stability index" : $"not readable ({stats.ReliabilityNote})") +
                              $". Dump folder: {stats.DumpAccess}, {stats.DumpsRead} files taken in.");

                Alerts.Check(db, Fmt.Now);
                Status = new RecorderStatus("Up to date with Windows' logs", false, true, Fmt.Now, stats);
                first = false;
            }
            catch (Exception ex)
            {
                Log.Write("Recorder: " + ex);
                Status = Status with { Text = "Windows' logs could not be read; see the log file", Busy = false };
            }

            // Windows writes its logs in bursts; four seconds lets a burst land before one read of it.
            int hit = WaitHandle.WaitAny(new WaitHandle[] { stop.WaitHandle, _wake }, IntervalMs);
            if (hit == 0) break;
            if (hit == 1 && !_full)
                if (stop.WaitHandle.WaitOne(4000)) break;
        }
        Log.Write("Recorder stopped.");
    }
}
