using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;

namespace Blackbox.Core;

/// <summary>
/// Reliability Monitor, the store Windows keeps for every problem report. The process name and the crash
/// signature already sit in their own fields here.
/// </summary>
public static class Reliability
{
    /// <summary>Every Reliability Monitor record. <see cref="Parse"/> does the interpreting.
    /// <paramref name="ok"/> distinguishes "there are none" from "the store could not be read".</summary>
    public static List<Ev> Records(out bool ok, out string note)
    {
        var events = new List<Ev>();
        ok = false;
        note = "";
        if (Paths.Demo) { ok = true; return events; }
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT SourceName, EventIdentifier, TimeGenerated, Logfile, RecordNumber, InsertionStrings FROM Win32_ReliabilityRecords");
            foreach (ManagementObject row in searcher.Get())
                using (row)
                {
                    if (row["TimeGenerated"] is not string stamp) continue;
                    var ev = new Ev
                    {
                        Ts = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(stamp)).ToUnixTimeMilliseconds(),
                        Log = row["Logfile"] as string ?? "",
                        Provider = row["SourceName"] as string ?? "",
                        Id = (int)Convert.ToUInt32(row["EventIdentifier"] ?? 0) & 0xFFFF,
                        RecordId = Convert.ToInt64(row["RecordNumber"] ?? 0),
                        Reliability = true,
                    };
                    if (row["InsertionStrings"] is string[] strings)
                        foreach (var s in strings) { ev.All.Add(s ?? ""); ev.Names.Add(null); }
                    events.Add(ev);
                }
            ok = true;
        }
        catch (Exception ex)
        {
            note = ex.Message;
            Log.Write("Reliability Monitor records: " + ex.Message);
        }
        return events;
    }

    /// <summary>The daily stability index Windows computes (0 to 10), the latest reading of each day, oldest
    /// day first. Empty where the class cannot be read.</summary>
    public static List<StabilityRow> Stability()
    {
        var byDay = new Dictionary<int, StabilityRow>();
        if (Paths.Demo) return new List<StabilityRow>();
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics");
            foreach (ManagementObject row in searcher.Get())
                using (row)
                {
                    if (row["TimeGenerated"] is not string stamp) continue;
                    var ts = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(stamp)).ToUnixTimeMilliseconds();
                    int day = Codes.DayInt(ts);
                    if (!byDay.TryGetValue(day, out var held) || ts > held.Ts)
                        byDay[day] = new StabilityRow { Day = day, Index = Convert.ToDouble(row["SystemStabilityIndex"]), Ts = ts };
                }
        }
        catch (Exception ex) { Log.Write("Reliability Monitor stability index: " + ex.Message); }
        var list = new List<StabilityRow>();
        list.AddRange(byDay.Values.OrderBy(d => d.Day));
        return list;
    }
}
