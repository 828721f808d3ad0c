/*
 * Seed writes every demo row through one db.Batch callback, using local functions that share the
 * seeded Random, the instant captured in now, and the counter n for excerpt keys. E saves a system
 * shutdown and its excerpts, Pre adds warnings before it, AppCrash and AppHang save application
 * events, and Src stores an excerpt under an event's Id. Each event goes through db.Save before
 * any excerpt or precursor reads its Id. The stability index comes last, because it reads back the
 * crash events saved earlier in the same batch.
 */
namespace Blackbox.Core;

// Seeds a made-up but plausible history: a few system crashes with the
// warnings logged before them, months of application crashes and hangs,
// corrected hardware errors, failed updates and installs, software changes,
// and a daily stability index worked out from all of it. The random numbers
// come from a fixed seed, so every run produces the same demo.
public static class Demo
{
    public static void Seed(Db db)
    {
        // Every random value comes from this one sequence in call order, so adding, removing or
        // moving any rnd.Next call shifts every draw after it and changes the rest of the demo,
        // though each run still matches the last.
        var rnd = new Random(7);
        // Read once so that every timestamp below is measured from the same instant.
        var now = Fmt.Now;
        var n = 0;
        long Ts(int daysAgo, int hour, int minute)
        {
            // Starts from local midnight of today, steps back daysAgo days, then adds the time of
            // day. For example, Ts(9, 22, 41) is 22:41 local time nine days before today. A time
            // later than now is possible when daysAgo is 0.
            var d = Fmt.Local(now).Date.AddDays(-daysAgo).AddHours(hour).AddMinutes(minute);
            return Fmt.Unix(d);
        }

        db.Batch(() =>
        {
            // A stop 0xD1 inside the network driver, with the adapter's
            // warnings from the hour before it

            var network = E(9, 22, 41, "0x000000D1", "0x0000000000000028, 0x0000000000000002, 0x0000000000000000, 0xFFFFF8061A2C4F10", "netfast64.sys", "Parameter 4 of the stop code is the address of the instruction that was running. That address is inside netfast64.sys.");
            // Four rows, each 41 seconds earlier than the one before, at 3:00, 3:41, 4:22 and 5:03
            // minutes before the stop.
            Pre(network, 3, "netfast64", 5007, 2, "Driver", "The network adapter reported an internal error and was reset.", 4);
            Pre(network, 47, "netfast64", 5002, 3, "Driver", "The network adapter took longer than expected to answer.", 2);

            // No culprit and no explanation are passed, so E leaves Culprit and CulpritSrc unset
            // for this stop.
            var display = E(58, 14, 5, "0x0000009F", "0x0000000000000003, 0xFFFFB10E5A2D1060, 0xFFFFF8051E86F7B0, 0xFFFFB10E61FA9010", null, null);
            Pre(display, 12, "Display", 4101, 3, "Driver", "Display driver stopped responding and has successfully recovered.");

            // A stop 0x124 preceded by corrected hardware errors
            var whea = E(131, 20, 17, "0x00000124", "0x0000000000000000, 0xFFFFC98F1B6E4028, 0x00000000BE000000, 0x000000000100110A", null, null);
            // Placed on day 131, which also holds the aggregated hardware-error run below. Those
            // six warnings fall between 19:51 and 19:47, and the stop is at 20:17.
            Pre(whea, 26, "Microsoft-Windows-WHEA-Logger", 19, 3, "Hardware", "A corrected hardware error has occurred. Reported by component: Processor Core. Error Type: Cache Hierarchy Error.", 6);

            // Shutdowns with no stop code, one of them after disk retries
            var disk = E(33, 3, 12, null, null, null, null);
            // A null code makes E record an unexpected shutdown rather than a blue screen. These
            // three disk warnings come 95 minutes before 03:12.
            Pre(disk, 95, "disk", 153, 3, "Disk", "The IO operation at logical block address 0x1a2b3c for Disk 1 was retried.", 3);

            // The returned event is not needed because no precursors are attached to this
            // shutdown.
            E(102, 16, 48, null, null, null, null);

            // Change events: drivers, OS updates and installed programs
            foreach (var (d, t, detail, kind) in new[]
            {
                (10, "FastNet Wireless Adapter driver 23.40.0.4", "Installed by Windows Update. From the System log.", 1),
                (11, "2026-09 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5099001)", "Installed by Windows Update. From the System log.", 0),
                (13, "Frame Studio 8.2.1", "Installed by Windows Installer. From the Application log.", 2),
                (15, "Driver changed: FastNet netfast64.inf 23.40.0.4", "Was netfast64.inf 22.180.0.2, for PCI\\VEN_0000&DEV_1A2B. From the Kernel-PnP configuration log.", 1),
                (60, "2026-08 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5098002)", "Installed by Windows Update. From the System log.", 0),
                (62, "Northwind Graphics driver 31.0.15.5222", "Installed by Windows Update. From the System log.", 1),
                (35, "Lumen Notes 4.1.0", "Installed by Windows Installer. From the Application log.", 2),
            })
                db.AddChange(new ChangeRow { Ts = Ts(d, 11, 20), Kind = kind, Title = t, Detail = detail });

            // Application crashes spread over months, with a few different
            // faulting modules, codes and offsets per program
            var appCrashDays = new[] { 1, 1, 2, 4, 4, 4, 6, 9, 12, 13, 17, 21, 21, 26, 30, 37, 44, 45, 52, 61, 66, 75, 89, 97, 110, 126, 140, 151, 163 };
            // Repeated days such as 4, which appears three times, put several crashes on one day,
            // and each gets its own random minute.
            foreach (var d in appCrashDays)
            {
                // One draw for the module and its version, so a system module carries Windows' version
                var inWindows = rnd.Next(4) == 0;
                // The hour is 9 to 20. About one crash in four blames ntdll.dll, and about one in
                // five uses 0xC0000409. The offset is drawn from 0x1000 up to 0xFFFFE, because the
                // upper bound of Next is exclusive.
                AppCrash(d, 9 + rnd.Next(12), "FrameStudio.exe", "8.2.1.0", inWindows ? "ntdll.dll" : "fxrender.dll", inWindows ? "10.0.19041.5915" : "8.2.1.0", rnd.Next(5) == 0 ? "0xC0000409" : "0xC0000005", "0x" + rnd.Next(4096, 1048575).ToString("x"));
            }
            // Hours run from 10 to 20, and offsets from 0x10000 to 0x3FFFE.
            foreach (var d in new[] { 3, 19, 40, 41, 77, 118, 149 })
                AppCrash(d, 10 + rnd.Next(11), "LumenNotes.exe", "4.1.0.0", "KERNELBASE.dll", "10.0.19041.5915", "0xE0434352", "0x" + rnd.Next(65536, 262143).ToString("x"));
            // Hours run from 19 to 22, in the evening.
            foreach (var d in new[] { 7, 23, 54, 92, 133 })
                AppCrash(d, 19 + rnd.Next(4), "OrbitGame.exe", "1.14.2.0", "ngfx64.dll", "31.0.15.5222", "0xC0000005", "0x" + rnd.Next(4096, 1048575).ToString("x"));
            foreach (var d in new[] { 28, 86 })
            {
                // Offsets run from 0x1000 to 0xFFFE. The module is a .dll, so AppCrash gives it a
                // System32 path.
                var offset = rnd.Next(4096, 65535);
                AppCrash(d, 8, "explorer.exe", "10.0.19041.5915", "shellview.dll", "2.3.0.0", "0xC0000374", "0x" + offset.ToString("x"));
            }
            foreach (var d in new[] { 2, 5, 16, 31, 48, 70, 71, 104, 137 })
            {
                // One draw for the program and its version, so each hang names a version it has
                var lumen = rnd.Next(3) == 0;
                // About one hang in three goes to LumenNotes, and the hour is 10 to 19.
                AppHang(d, 10 + rnd.Next(10), lumen ? "LumenNotes.exe" : "FrameStudio.exe", lumen ? "4.1.0.0" : "8.2.1.0");
            }
            // The hour is fixed at 21, so only the minute inside AppHang is random.
            foreach (var d in new[] { 14, 63 })
                AppHang(d, 21, "OrbitGame.exe", "1.14.2.0");

            // Runs of corrected hardware errors, one row per day with a count
            foreach (var (daysAgo, count) in new[] { (131, 14), (132, 9), (20, 2) })
            {
                // One row stands for a whole run of errors, spanning 13:05 to 19:40 on that day
                // with Count repeats. Agg is "demo:" plus the day, for example "demo:131", which
                // keeps each day's row distinct.
                var w = new EventRow { Type = EvType.Hardware, Ts = Ts(daysAgo, 13, 5), LastTs = Ts(daysAgo, 19, 40), Count = count, Agg = "demo:" + daysAgo, Alerted = true };
                // The source label given to Fill is the same string later passed to Src as the
                // excerpt label.
                w.Fill("Code", ref w.Code, "WHEA 19", "System log, WHEA-Logger event 19");
                w.Fill("Title", ref w.Title, "A corrected hardware error has occurred", "System log, WHEA-Logger event 19");
                w.Fill("Detail", ref w.Detail, "Reported by component: Processor Core; Error Source: Corrected Machine Check; Error Type: Cache Hierarchy Error; Processor APIC ID: 4", "System log, WHEA-Logger event 19");
                // Saved before Src, which reads w.Id.
                db.Save(w);
                Src(w, "System log, WHEA-Logger event 19", new[]
                {
                    new[] { "Message", "A corrected hardware error has occurred.\nReported by component: Processor Core\nError Source: Corrected Machine Check\nError Type: Cache Hierarchy Error\nProcessor APIC ID: 4" },
                    new[] { "ErrorSource", "1" }, new[] { "ApicId", "4" }, new[] { "MCABank", "5" },
                    new[] { "MciStat", "0x9c2000000000017a" },
                });
            }
            {
                // At 13:51 on day 58, this comes 14 minutes before the 14:05 display stop. That
                // stop's display warning falls at 13:53.
                var e = new EventRow { Type = EvType.Hardware, Ts = Ts(58, 13, 51), Alerted = true };
                e.Fill("Code", ref e.Code, "0x141", "Application log, Windows Error Reporting event 1001");
                e.Fill("Title", ref e.Title, "Live kernel event VIDEO_ENGINE_TIMEOUT_DETECTED", "Application log, Windows Error Reporting event 1001");
                // These values match P2 to P5 in the excerpt below, where they are lowercase and
                // have no 0x prefix.
                e.Fill("Params", ref e.Params, "0xFFFFB10E5C3A2460, 0xFFFFF8052C0E1A84, 0x0, 0x1F3C", "Application log, Windows Error Reporting event 1001");
                db.Save(e);
                Src(e, "Application log, Windows Error Reporting event 1001", new[]
                {
                    new[] { "Event name", "LiveKernelEvent" }, new[] { "P1", "141" }, new[] { "P2", "ffffb10e5c3a2460" }, new[] { "P3", "fffff8052c0e1a84" }, new[] { "P4", "0" }, new[] { "P5", "1f3c" }, new[] { "Report id", Guid.NewGuid().ToString() },
                });
            }
            foreach (var (daysAgo, title, code) in new[]
            {
                (12, "2026-09 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5099001)", "0x800F0922"),
                (47, "2026-08 .NET 8.0.19 Security Update for x64 Client (KB5098113)", "0x80070643"),
                (90, "Northwind Graphics - Display - 31.0.15.5186", "0x80070002"),
                (155, "2026-05 Cumulative Update for Windows 10 Version 22H2 for x64-based Systems (KB5095004)", "0x8024200D"),
            })
            {
                // Every failed update is placed at 04:15 on its day.
                var e = new EventRow { Type = EvType.FailedUpdate, Ts = Ts(daysAgo, 4, 15), Alerted = true };
                e.Fill("Title", ref e.Title, title, "System log, WindowsUpdateClient event 20");
                e.Fill("Code", ref e.Code, code, "System log, WindowsUpdateClient event 20");
                db.Save(e);
                // The excerpt stores the code in lowercase, for example "0x800F0922" becomes
                // "0x800f0922".
                Src(e, "System log, WindowsUpdateClient event 20", new[] { new[] { "errorCode", code.ToLowerInvariant() }, new[] { "updateTitle", title }, new[] { "updateRevisionNumber", "1" } });
            }
            {
                // At 11:02 on day 13, this is 18 minutes before the Frame Studio 8.2.1 install
                // change at 11:20 that day.
                var e = new EventRow { Type = EvType.FailedInstall, Ts = Ts(13, 11, 2), Alerted = true };
                e.Fill("Title", ref e.Title, "Frame Studio 8.2.0", "Application log, MsiInstaller event 1033");
                e.Fill("Code", ref e.Code, "1603", "Application log, MsiInstaller event 1033");
                e.Fill("Detail", ref e.Detail, "Installation by Windows Installer", "Application log, MsiInstaller event 1033");
                db.Save(e);
                Src(e, "Application log, MsiInstaller event 1033", new[]
                {
                    new[] { "Product", "Frame Studio" }, new[] { "Version", "8.2.0" }, new[] { "Language", "1033" }, new[] { "Status", "1603" }, new[] { "Manufacturer", "Frame Studio Ltd" },
                });
                // A daily stability index: it recovers slowly each day and
                // drops on days with crashes, system crashes costing more
                var byDay = db.Events().Where(e => EvType.IsCrash(e.Type)).GroupBy(e => Codes.DayInt(e.Ts)).ToDictionary(g => g.Key, g => g.Sum(e => EvType.IsSystem(e.Type) ? 2.2 : 0.45));
                // byDay sums a penalty per day: 2.2 for each system crash and 0.45 for any other
                // crash. For example, day 4 with three application crashes costs 1.35. The index
                // starts at 8.6 before the oldest day.
                var idx = 8.6;
                // Runs from the oldest day to today, so each day's index carries on from the day
                // before, giving 181 rows.
                for (var daysAgo = 180; daysAgo >= 0; daysAgo--)
                {
                    var ts = Ts(daysAgo, 23, 0);
                    // Recovers by 0.2 a day and never exceeds 10. From 8.6, seven quiet days reach
                    // 10.
                    idx = Math.Min(10, idx + 0.2);
                    // A crash day subtracts its penalty, and the index never falls below 1.4.
                    if (byDay.TryGetValue(Codes.DayInt(ts), out var c)) idx = Math.Max(1.4, idx - c);
                    // The row time is capped at now, because 23:00 today may not have happened
                    // yet.
                    db.SetStability(new StabilityRow { Day = Codes.DayInt(ts), Index = Math.Round(idx, 3), Ts = Math.Min(ts, now) });
                }
            }
        });

        // The local functions below capture db, rnd, n, now and Ts.
        return;

        // Stores one log excerpt for an event, each with its own demo key
        void Src(EventRow e, string label, string[][] fields)
        {
            // The pre-increment makes the keys start at "demo:1". The excerpt time is 800 after
            // the event's, and the spread copies the field pairs into Fields.
            db.AddSource(new SourceRow { EventId = e.Id, Key = "demo:" + ++n, Label = label, Ts = e.Ts + 800, Fields = [.. fields] });
        }

        void AppCrash(int daysAgo, int hour, string app, string version, string module, string moduleVersion, string code, string offset)
        {
            // The minute is random, from 0 to 59.
            var e = new EventRow { Type = EvType.AppCrash, Ts = Ts(daysAgo, hour, rnd.Next(60)), Alerted = true };
            // Builds the install path from the program name, so "FrameStudio.exe" becomes
            // C:\Program Files\FrameStudio\FrameStudio.exe.
            var path = "C:\\Program Files\\" + app.Replace(".exe", "") + "\\" + app;
            // Only a module ending in .exe takes the program's path. Every other module, including
            // fxrender.dll, gets a System32 path.
            var mpath = module.EndsWith(".exe") ? path : "C:\\Windows\\System32\\" + module;

            e.Fill("App", ref e.App, app, "Application log, Application Error event 1000");
            e.Fill("AppVersion", ref e.AppVersion, version, "Application log, Application Error event 1000");
            e.Fill("AppPath", ref e.AppPath, path, "Application log, Application Error event 1000");
            e.Fill("Module", ref e.Module, module, "Application log, Application Error event 1000");
            e.Fill("ModuleVersion", ref e.ModuleVersion, moduleVersion, "Application log, Application Error event 1000");
            e.Fill("ModulePath", ref e.ModulePath, mpath, "Application log, Application Error event 1000");
            e.Fill("Code", ref e.Code, code, "Application log, Application Error event 1000");
            e.Fill("Offset", ref e.Offset, offset, "Application log, Application Error event 1000");
            // What Windows called this crash, which is what the WER report event
            // and the excerpt below both say, so the report event can point at
            // this same event rather than at a copy of it
            e.Fill("ReportId", ref e.ReportId, Guid.NewGuid().ToString(), "Application log, Application Error event 1000");
            db.Save(e);

            // code[2..] drops the "0x" prefix. The offset loses its prefix and is zero-padded to
            // 16 digits, so "0x1a2b" becomes "0000000000001a2b". The process id is drawn here, so
            // it comes after the minute in the random sequence.
            Src(e, "Application log, Application Error event 1000", new[]
            {
                new[] { "Application", app }, new[] { "Application version", version }, new[] { "Faulting module", module },
                new[] { "Module version", moduleVersion }, new[] { "Exception code", code[2..].ToLowerInvariant() }, new[] { "Fault offset", offset[2..].PadLeft(16, '0') },
                new[] { "Process id", rnd.Next(4096, 32767).ToString("x") }, new[] { "Application path", path }, new[] { "Module path", mpath }, new[] { "Report id", e.ReportId },
            });
            // This second excerpt repeats the same ReportId, which ties it to the same event.
            Src(e, "Application log, Windows Error Reporting event 1001", new[]
            {
                new[] { "Event name", "APPCRASH" }, new[] { "P1", app }, new[] { "P2", version }, new[] { "P4", module }, new[] { "P5", moduleVersion }, new[] { "P7", code[2..].ToLowerInvariant() }, new[] { "Report id", e.ReportId },
            });
        }

        void AppHang(int daysAgo, int hour, string app, string version)
        {
            // The event is saved as a Freeze and carries no module, code or offset.
            var e = new EventRow { Type = EvType.Freeze, Ts = Ts(daysAgo, hour, rnd.Next(60)), Alerted = true };
            var path = "C:\\Program Files\\" + app.Replace(".exe", "") + "\\" + app;

            e.Fill("App", ref e.App, app, "Application log, Application Hang event 1002");
            e.Fill("AppVersion", ref e.AppVersion, version, "Application log, Application Hang event 1002");
            e.Fill("AppPath", ref e.AppPath, path, "Application log, Application Hang event 1002");
            e.Fill("Detail", ref e.Detail, "Hang type: Top level window is idle", "Application log, Application Hang event 1002");
            e.Fill("ReportId", ref e.ReportId, Guid.NewGuid().ToString(), "Application log, Application Hang event 1002");
            db.Save(e);

            Src(e, "Application log, Application Hang event 1002", new[]
            {
                new[] { "Application", app }, new[] { "Application version", version }, new[] { "Process id", rnd.Next(4096, 32767).ToString("x") }, new[] { "Application path", path }, new[] { "Report id", e.ReportId }, new[] { "Hang type", "Top level window is idle" },
            });
        }

        // A null code yields an Unexpected event, and any code yields a BlueScreen. BootTs is
        // placed 96,000 after the crash time.
        EventRow E(int daysAgo, int hour, int minute, string? code, string? parameters, string? culprit, string? how)
        {
            var ts = Ts(daysAgo, hour, minute);
            var e = new EventRow { Type = code == null ? EvType.Unexpected : EvType.BlueScreen, Ts = ts, BootTs = ts + 96_000, Alerted = true, CtxDone = true };
            // These labels suit the no-code case. For a blue screen, the Ts label is replaced
            // below once the dump file name is known.
            e.Src["Ts"] = code == null ? "System log, EventLog event 6008" : "Dump file header, C:\\Windows\\Minidump\\demo.dmp";
            e.Src["Type"] = code == null ? "System log, Kernel-Power event 41" : "System log, WER-SystemErrorReporting event 1001";
            e.Src["Boot"] = "System log, Kernel-Power event 41";
            if (code != null)
            {
                // The file name takes the crash's local date as MMddyy plus a random number from
                // 6000 to 9998.
                var f = $"C:\\Windows\\Minidump\\{Fmt.Local(ts):MMddyy}-{rnd.Next(6000, 9999)}-01.dmp";
                e.Src["Ts"] = "Dump file header, " + f;
                e.Fill("Code", ref e.Code, code, "System log, WER-SystemErrorReporting event 1001");
                e.Fill("Params", ref e.Params, parameters, "System log, WER-SystemErrorReporting event 1001");
                e.Fill("DumpFile", ref e.DumpFile, f, "System log, WER-SystemErrorReporting event 1001");
                if (culprit != null)
                {
                    // The culprit is recorded only when one is given, with how stored as its
                    // explanation.
                    e.Fill("Culprit", ref e.Culprit, culprit, "Dump file, loaded driver list (" + f + ")");
                    e.CulpritSrc = how;
                }
            }
            db.Save(e);

            // The hex stop code becomes a decimal string, because ToUInt32 with base 16 accepts
            // the 0x prefix. For example, 0x000000D1 gives 209. A shutdown with no code logs "0".
            Src(e, "System log, Kernel-Power event 41", new[] { new[] { "BugcheckCode", code == null ? "0" : Convert.ToUInt32(code, 16).ToString() }, new[] { "SleepInProgress", "0" }, new[] { "PowerButtonTimestamp", "0" }, new[] { "BootAppStatus", "0" } });
            // Added for every shutdown, including blue screens.
            Src(e, "System log, EventLog event 6008", new[] { new[] { "Time Windows was last running (as logged)", Fmt.Local(ts).ToString("h:mm:ss tt") }, new[] { "Date (as logged)", Fmt.Local(ts).ToString("M/d/yyyy") } });
            if (code != null)
            {
                // Every call to E in this file that passes a code also passes parameters.
                Src(e, "System log, WER-SystemErrorReporting event 1001", new[] { new[] { "Stop code and parameters", code.ToLowerInvariant() + " (" + parameters!.ToLowerInvariant() + ")" }, new[] { "Dump file", e.DumpFile! }, new[] { "Report id", Guid.NewGuid().ToString() } });
                Src(e, "Dump file header, " + e.DumpFile, new[] { new[] { "File", e.DumpFile! }, new[] { "Size", "1.6 MB" }, new[] { "Stop code", code }, new[] { "Crash time in the header", Fmt.WhenSec(ts) }, new[] { "Windows build", "19045" }, new[] { "Processors", "8" }, new[] { "Dump type", "4 (minidump)" }, new[] { "Loaded drivers listed", "187" } });
            }
            return e;
        }

        void Pre(EventRow e, int minutesBefore, string provider, int id, int level, string category, string message, int times = 1)
        {
            // Rows go backwards from minutesBefore minutes before the event, each 41,000 earlier
            // than the last, which treats timestamps as milliseconds.
            for (var i = 0; i < times; i++)
                db.AddPrecursor(new Precursor { EventId = e.Id, Ts = e.Ts - minutesBefore * 60_000L - i * 41_000, Provider = provider, Eid = id, Level = level, Category = category, Message = message });
        }
    }
}
