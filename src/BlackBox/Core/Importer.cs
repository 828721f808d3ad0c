using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Blackbox.Core;

/// <summary>
/// Turns the event logs, Reliability Monitor's records and crash dump files into database rows: one row per
/// incident, with each source that recorded it attached to it.
///
/// The same application crash is often recorded by more than one source, so each one is looked for first by
/// its report ID, then by the name of the program that failed at about the same time. System crashes are
/// joined by the boot they ended, and dump files by their file name and crash time.
/// </summary>
public static class Importer
{
    public const string AppError = "Application Error";
    public const string AppHang = "Application Hang";
    public const string DotNet = ".NET Runtime";
    public const string Wer = "Windows Error Reporting";
    public const string KernelPower = "Microsoft-Windows-Kernel-Power";
    public const string BugCheck = "Microsoft-Windows-WER-SystemErrorReporting";
    public const string OldBugCheck = "BugCheck";
    public const string Whea = "Microsoft-Windows-WHEA-Logger";
    public const string WindowsUpdate = "Microsoft-Windows-WindowsUpdateClient";
    public const string Msi = "MsiInstaller";
    public const string EventLogSource = "EventLog";

    /// <summary>How far back to look before an incident for trouble that might explain it.</summary>
    const long ContextWindow = 6 * Fmt.Hour;

    public static readonly string[] AppProviders = [AppError, AppHang, DotNet, Wer];

    static readonly string[] CrashReports = ["APPCRASH", "BEX", "BEX64", "CLR20r3", "MoAppCrash", "MoBEX",
        "MoBEX64"];
    static readonly string[] HangReports = ["AppHangB1", "AppHangXProcB1", "MoAppHang", "MoAppHangXProc"];

    /// <summary>Names of the fields of a Windows Error Reporting record, in order.</summary>
    static readonly string[] ReportNames = ["Fault bucket", "Bucket type", "Event name", "Response", "Cab id",
        "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10", "Attached files", "Report stored at",
        "Analysis symbol", "Rechecking for solution", "Report id", "Report status", "Hashed bucket", "Cab GUID"];

    /// <summary>
    /// Microsoft Store apps updated through Windows Update are titled by their twelve-character Store ID
    /// followed by a dash.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex StoreApp = new(@"^[0-9A-Z]{12}-");

    static readonly string[] DiskSources = ["disk", "ntfs", "microsoft-windows-ntfs", "volmgr",
        "volsnap", "storahci", "stornvme", "storport", "microsoft-windows-storport", "iastor", "nvme", "atapi",
        "partmgr", "cdrom", "microsoft-windows-disk", "refs", "microsoft-windows-storagespaces", "amdsata",
        "nvstor", "secnvme", "microsoft-windows-volumesnapshot"];

    static readonly string[] NotDrivers = ["dcom", "distributedcom", "eventlog", "service control manager",
        "schannel", "lsasrv", "netlogon", "tcpip", "tcpip6", "dhcp", "dnsapi", "dnscache", "w32time", "user32",
        "application popup", "srv", "bowser", "mrxsmb", "netbt", "tpm", "win32k", "kerberos", "termdd",
        "termservice", "rasman", "remoteaccess", "print", "wininit", "winlogon", "userenv", "sam", "lsm", "ntfs",
        "volmgr", "bugcheck", "save dump", "system error", "bits", "wuauserv", "browser", "ipnathlp",
        "sharedaccess", "iphlpsvc", "vss", "esent"];

    /// <summary>Whether a name is an installed driver, remembered, since this is asked of thousands of names.</summary>
    static readonly Dictionary<string, bool> DriverNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Set when a log could not be read in this run, so the cursor stays where it was and the next run
    /// reads that span again rather than taking the failure for an empty log.</summary>
    static bool readFailed;

    sealed class Cursor
    {
        public long Ts { get; set; }
    }

    /// <summary>What is already in the database, and where new rows are being added.</summary>
    sealed class Ctx(Db db, ImportStats st)
    {
        public readonly Db Db = db;
        public readonly ImportStats St = st;
        public readonly HashSet<string> Keys = db.SourceKeys();
    }

    public static ImportStats Run(Db db, bool full = false)
    {
        var sw = Stopwatch.StartNew();
        var st = new ImportStats();
        var c = new Ctx(db, st);
        long start = Fmt.Now;
        readFailed = false;
        long since = full ? 0 : Math.Max(0, (db.GetState<Cursor>("cursor")?.Ts ?? 0) - 2 * Fmt.Hour);
        var evs = new List<Ev>();

        evs.AddRange(Read("Application", [AppError], [1000], since));
        evs.AddRange(Read("Application", [AppHang], [1002], since));
        evs.AddRange(Read("Application", [DotNet], [1023, 1025, 1026], since));
        evs.AddRange(Read("Application", [Wer], [1001], since));
        evs.AddRange(Read("Application", [Msi], [1033, 1034], since));
        evs.AddRange(Read("System", [KernelPower], [41], since));
        evs.AddRange(Read("System", [EventLogSource], [6008], since));
        evs.AddRange(Read("System", [BugCheck, OldBugCheck], [1001], since));
        evs.AddRange(Read("System", [Whea], [], since, true));
        evs.AddRange(Read("System", [WindowsUpdate], [20], since));

        // What the logs say directly is preferred over Reliability Monitor's copy of the same record.
        var direct = evs.Select(e => e.Key).ToHashSet();
        var rel    = Reliability.Records(out st.ReliabilityOk, out st.ReliabilityNote);
        st.ReliabilityRecords = rel.Count;
        evs.AddRange(rel.Where(r => !direct.Contains(r.Key)));

        // The same crash can be recorded moments apart by both the application log and WER, so the application
        // log is written first and its rows are there to be joined.
        evs = evs.OrderBy(e => e.Ts).ThenBy(e => e.Provider == Wer ? 1 : 0).ToList();

        db.Batch(() =>
        {
            foreach (var ev in evs)
                if (!c.Keys.Contains(ev.Key)) try { Dispatch(c, ev); }
                catch (Exception e) { Log.Write($"Import of {ev.Where} at {Fmt.WhenSec(ev.Ts)}: {e.Message}"); }

            foreach (var s in Reliability.Stability())
            {
                db.SetStability(s);
                st.StabilityDays++;
            }

            ImportDumps(c);
        });

        try { ImportChanges(db, since, rel); } catch (Exception e) { Log.Write("Import of changes: " + e.Message); }
        try { ImportContext(db); } catch (Exception e) { Log.Write("Import of earlier warnings: " + e.Message); }

        if (!readFailed) db.SetState("cursor", new Cursor { Ts = start });
        st.TookMs = sw.ElapsedMilliseconds;
        return st;
    }

    /// <summary>
    /// Imports events handed over from elsewhere, through the same dispatch as a full import, and returns how
    /// many new rows there were.
    /// </summary>
    public static int Feed(Db db, List<Ev> evs)
    {
        var st = new ImportStats();
        var c = new Ctx(db, st);
        db.Batch(() =>
        {
            foreach (var ev in evs.OrderBy(e => e.Ts))
            {
                ev.Data = new Dictionary<string, string>(ev.Data, StringComparer.OrdinalIgnoreCase);
                while (ev.Names.Count < ev.All.Count) ev.Names.Add(null);
                if (!c.Keys.Contains(ev.Key)) Dispatch(c, ev);
            }
        });
        ImportContext(db);
        return st.New;
    }

    static List<Ev> Read(string log, string[] providers, int[] ids, long since, bool messages = false)
    {
        try { return EventLogs.Read(log, EventLogs.Q(providers, ids, since), messages, int.MaxValue); }
        catch (Exception e) { Log.Write($"Reading {providers[0]} from the {log} log: {e.Message}"); readFailed = true; return []; }
    }

    static void Dispatch(Ctx c, Ev ev)
    {
        switch (ev.Provider)
        {
            case AppError when ev.Id == 1000: AppCrash(c, ev); return;
            case AppHang when ev.Id == 1002: Hang(c, ev); return;
            case DotNet when ev.Id is 1023 or 1025 or 1026: NetCrash(c, ev); return;
            case Wer when ev.Id == 1001: Report(c, ev); return;
            case KernelPower when ev.Id == 41: SystemCrash(c, ev); return;
            case EventLogSource when ev.Id == 6008: SystemCrash(c, ev); return;
            case BugCheck when ev.Id == 1001: SystemCrash(c, ev); return;
            case OldBugCheck when ev.Id == 1001: SystemCrash(c, ev); return;
            case WindowsUpdate when ev.Id == 20: FailedUpdate(c, ev); return;
            case Msi when ev.Id is 1033 or 1034: FailedInstall(c, ev); return;
            case Whea: Hardware(c, ev); return;
        }
    }

    static void Keep(Ctx c, EventRow row, Ev ev, List<string[]> fields)
    {
        bool isNew = row.Id == 0;
        c.Db.Save(row);
        if (isNew) { c.St.New++; c.St.NewIds.Add(row.Id); } else c.St.Attached++;
        c.Db.AddSource(new SourceRow
        {
            EventId = row.Id, Key = ev.Key, Label = ev.Where, Ts = ev.Ts, Fields = fields,
        });
        c.Keys.Add(ev.Key);
    }

    static bool Has(Ctx c, EventRow row, Ev ev)
        => c.Db.Sources(row.Id).Any(s => s.Label == ev.Where);

    /// <summary>
    /// Finds what this occurrence is about: the same report, or failing that the same program at about the same
    /// time, which is how the application-log and WER recordings of one crash are joined.
    /// </summary>
    static EventRow Find(Ctx c, int type, string report, string app, Ev ev, long window)
    {
        if (report != null && report.Length >= 32 && c.Db.ByReport(report) is { } byReport && byReport.Type == type)
            return byReport;
        if (app == null) return null;
        if (c.Db.NearApp(type, app, ev.Ts, window) is not { } near || Has(c, near, ev)) return null;
        if (report != null && near.ReportId != null && !report.Equals(near.ReportId, StringComparison.OrdinalIgnoreCase))
            return null;
        return near;
    }

    static void OwnName(EventRow row, string app, string src)
    {
        if (row.App != null && !row.Src.GetValueOrDefault("App", "").Contains(Wer)) return;
        row.App = app;
        row.Src["App"] = src;
    }

    /// <summary>
    /// App:1000: Faulting application name, version, timestamp; faulting module name, version, timestamp;
    /// exception code; fault offset; process ID; process creation time; application path; faulting module path;
    /// report ID; app package full name; package-relative app ID.
    /// </summary>
    static void AppCrash(Ctx c, Ev ev)
    {
        if (ev.At(0) is not { } app) return;
        string report = ev.At(12);
        var row = Find(c, EvType.AppCrash, report, app, ev, 15000) ?? new EventRow { Type = EvType.AppCrash, Ts = ev.Ts };
        string src = ev.Where;
        row.Ts = Math.Min(row.Ts, ev.Ts);
        OwnName(row, app, src);
        row.Fill("AppVersion", ref row.AppVersion, ev.At(1), src);
        row.Fill("Module", ref row.Module, ev.At(3), src);
        row.Fill("ModuleVersion", ref row.ModuleVersion, ev.At(4), src);
        row.Fill("Code", ref row.Code, Codes.Hex(ev.At(6), 8), src);
        row.Fill("Offset", ref row.Offset, ev.At(7) is { } o ? "0x" + o.TrimStart('0').PadLeft(1, '0') : null, src);
        row.Fill("AppPath", ref row.AppPath, ev.At(10), src);
        row.Fill("ModulePath", ref row.ModulePath, ev.At(11), src);
        row.Fill("ReportId", ref row.ReportId, report, src);
        Keep(c, row, ev, ev.Fields(
            "Application", "Application version", "Application timestamp",
            "Faulting module", "Module version", "Module timestamp",
            "Exception code", "Fault offset", "Process id",
            "Process start time", "Application path", "Module path",
            "Report id", "Package full name", "Package-relative application id"));
    }

    /// <summary>
    /// App:1002: Hanging application name, version; process ID; process start and termination time; application
    /// path; report ID; app package full name; package-relative app ID; hang type.
    /// </summary>
    static void Hang(Ctx c, Ev ev)
    {
        if (ev.At(0) is not { } app) return;
        string report = ev.At(6);
        var row = Find(c, EvType.Freeze, report, app, ev, 15000) ?? new EventRow { Type = EvType.Freeze, Ts = ev.Ts };
        string src = ev.Where;
        row.Ts = Math.Min(row.Ts, ev.Ts);
        OwnName(row, app, src);
        row.Fill("AppVersion", ref row.AppVersion, ev.At(1), src);
        row.Fill("AppPath", ref row.AppPath, ev.At(5), src);
        row.Fill("ReportId", ref row.ReportId, report, src);
        row.Fill("Detail", ref row.Detail, ev.At(9) is { } type ? "Hang type: " + type : null, src);
        Keep(c, row, ev, ev.Fields(
            "Application", "Application version", "Process id",
            "Process start time", "Termination time", "Application path",
            "Report id", "Package full name", "Package-relative application id",
            "Hang type"));
    }

    /// <summary>.NET Runtime 1023, 1025 and 1026: 'Application: ... Description: ... Exception Info: ...'.</summary>
    static void NetCrash(Ctx c, Ev ev)
    {
        string raw = ev.At(0) ?? "";
        string Get(string name) => System.Text.RegularExpressions.Regex.Match(raw, @"^" + name + @":\s*(.+?)\s*$",
            System.Text.RegularExpressions.RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null;
        if (Get("Application") is not { } app) return;
        string runtime = Get(@"(?:CoreCLR|Framework) Version");
        string version = Get(@"\.NET Version");
        string descr = Get("Description");
        string info = Get("Exception Info");
        var row = Find(c, EvType.AppCrash, null, app, ev, 15000) ?? new EventRow { Type = EvType.AppCrash, Ts = ev.Ts };
        string src = ev.Where;
        row.Ts = Math.Min(row.Ts, ev.Ts);
        row.Fill("App", ref row.App, app, src);
        row.Fill("Detail", ref row.Detail, info ?? descr, src);
        var fields = new List<string[]> { new[] { "Application", app } };
        if (runtime != null) fields.Add(["Runtime version", runtime]);
        if (version != null) fields.Add([".NET version", version]);
        if (descr != null) fields.Add(["Description", descr]);
        if (info != null) fields.Add(["Exception", info]);
        fields.Add(["Full text", raw.Trim()]);
        Keep(c, row, ev, fields);
    }

    /// <summary>
    /// A Windows Error Reporting record, recognised by its event name: application crashes and hangs, live
    /// kernel events and blue screens.
    /// </summary>
    static void Report(Ctx c, Ev ev)
    {
        string app = ev.At(2);
        if (app == null) return;
        string report = ev.At(19);
        string src = ev.Where;
        var fields = ev.Fields(ReportNames);

        bool start = app.StartsWith("Mo", StringComparison.Ordinal);

        string Cp(int n) => ev.At(4 + n);

        if (CrashReports.Contains(app, StringComparer.OrdinalIgnoreCase))
        {
            if (Cp(1) is not { } named) return;
            string name = start ? named.Split('_')[0] : named;
            var row = Find(c, EvType.AppCrash, report, name, ev, 180000)
                      ?? new EventRow { Type = EvType.AppCrash, Ts = ev.Ts };
            bool bex   = app.Contains("BEX", StringComparison.OrdinalIgnoreCase);
            bool clr   = app.Equals("CLR20r3", StringComparison.OrdinalIgnoreCase);
            int shift  = start ? 1 : 0;
            row.Fill("App", ref row.App, name, src);
            row.Fill("AppVersion", ref row.AppVersion, Cp(2 + shift), src);
            row.Fill("Module", ref row.Module, Cp(4 + shift), src);
            row.Fill("ModuleVersion", ref row.ModuleVersion, Cp(5 + shift), src);
            if (clr)
                row.Fill("Detail", ref row.Detail, Cp(9), src);
            else
            {
                row.Fill("Code", ref row.Code, Codes.Hex(Cp((bex ? 8 : 7) + shift), 8), src);
                row.Fill("Offset", ref row.Offset, Cp((bex ? 7 : 8) + shift) is { } o ? "0x" + o.TrimStart('0').PadLeft(1, '0') : null, src);
            }
            row.Fill("ReportId", ref row.ReportId, report, src);
            Keep(c, row, ev, fields);
        }
        else if (HangReports.Contains(app, StringComparer.OrdinalIgnoreCase))
        {
            if (Cp(1) is not { } named) return;
            string name = start ? named.Split('_')[0] : named;
            var row = Find(c, EvType.Freeze, report, name, ev, 180000)
                      ?? new EventRow { Type = EvType.Freeze, Ts = ev.Ts };
            row.Fill("App", ref row.App, name, src);
            row.Fill("AppVersion", ref row.AppVersion, Cp(start ? 3 : 2), src);
            row.Fill("ReportId", ref row.ReportId, report, src);
            Keep(c, row, ev, fields);
        }
        else if (app.Equals("LiveKernelEvent", StringComparison.OrdinalIgnoreCase))
        {
            if (Codes.Parse(Cp(1)) is not { } code) return;
            var row = (report != null ? c.Db.ByReport(report) : null)
                      ?? new EventRow { Type = EvType.Hardware, Ts = ev.Ts };
            string hex = "0x" + code.ToString("X");
            row.Fill("Code", ref row.Code, hex, src);
            row.Fill("Params", ref row.Params,
                string.Join(", ", new[] { Cp(2), Cp(3), Cp(4), Cp(5) }.Where(p => p != null).Select(p => Codes.Hex(p, 1) ?? p)), src);
            row.Fill("Title", ref row.Title, "Live kernel event " + (Reference.LiveName(hex) ?? hex), src);
            row.Fill("ReportId", ref row.ReportId, report, src);
            Keep(c, row, ev, fields);
        }
        else if (app.Equals("BlueScreen", StringComparison.OrdinalIgnoreCase))
        {
            if (c.Db.NearBoot(ev.Ts, Fmt.Hour) is not { } existing)
            {
                existing = new EventRow { Type = EvType.BlueScreen, Ts = ev.Ts, Approx = true, BootTs = ev.Ts };
            }

            var row = existing;
            if (row.Type != EvType.BlueScreen) { row.Type = EvType.BlueScreen; row.Src["Type"] = src; }
            row.Fill("Code", ref row.Code, Codes.Hex(Cp(1), 8), src);
            row.Fill("Params", ref row.Params,
                string.Join(", ", new[] { Cp(2), Cp(3), Cp(4), Cp(5) }.Where(p => p != null).Select(p => Codes.Hex(p, 16) ?? p)), src);
            Keep(c, row, ev, fields);
        }
    }

    /// <summary>
    /// Kernel-Power 41, EventLog 6008 and the bugcheck record 1001: a system that stopped without shutting down
    /// cleanly, joined to the boot it ended.
    /// </summary>
    static void SystemCrash(Ctx c, Ev ev)
    {
        var src = ev.Where;
        var fields = new List<string[]>();

        // Joined to an incident already recorded within a few minutes of the same boot.
        var row = c.Db.NearBoot(ev.Ts, ((ev.Provider == KernelPower || ev.Provider == EventLogSource) ? 5 : 15) * Fmt.Min);
        if (row != null && Has(c, row, ev)) row = null;
        row ??= new EventRow { Type = EvType.Unexpected, Ts = ev.Ts, Approx = true, BootTs = ev.Ts };

        row.BootTs = Math.Min(row.BootTs ?? ev.Ts, ev.Ts);
        row.Src.TryAdd("Boot", src);
        if (row.Approx) row.Ts = row.BootTs.Value;
        void AddCode() { if (row.Type != EvType.BlueScreen) { row.Type = EvType.BlueScreen; row.Src["Type"] = src; } }
        string P(int i) => Codes.Hex(ev.Get("BugcheckParameter" + i, i), 16) ?? "?";

        if (ev.Provider == KernelPower)
        {
            fields = ev.Fields(["BugcheckCode", "BugcheckParameter1", "BugcheckParameter2", "BugcheckParameter3",
                "BugcheckParameter4", "SleepInProgress", "PowerButtonTimestamp"]);
            // A stop code of zero means no bugcheck was recorded.
            if (uint.TryParse(ev.Get("BugcheckCode", 0), out uint code) && code != 0)
            {
                AddCode();
                row.Fill("Code", ref row.Code, "0x" + code.ToString("X8"), src);
                row.Fill("Params", ref row.Params, string.Join(", ", Enumerable.Range(1, 4).Select(P)), src);
            }

            if (string.Equals(ev.Get("LongPowerButtonPressDetected", -1), "true", StringComparison.OrdinalIgnoreCase))
                row.Fill("Detail", ref row.Detail, "Windows recorded that the power button was held down.", src);
            else if (ev.Get("SleepInProgress", 5) is { } sleep && sleep != "0"
                && !sleep.Equals("false", StringComparison.OrdinalIgnoreCase))
                row.Fill("Detail", ref row.Detail, "Windows recorded that it was going to sleep or waking up at the "
                    + "time (SleepInProgress = " + sleep + ").", src);
        }
        else if (ev.Provider == EventLogSource)
        {
            // Event 6008 carries the last moment Windows was running; that time is used unless another source
            // has already set it or a clean stop was recorded at that moment.
            fields = ev.Fields(["Time Windows was last running (as logged)", "Date (as logged)"]);
            if (LastRunning(ev) is { } last && last < ev.Ts && last > Fmt.Unix(new DateTime(2005, 1, 1))
                && !row.Src.ContainsKey("Ts") && !c.Db.SystemStopAt(last, row.Id))
            {
                row.Ts = last;
                row.Approx = false;
                row.Src["Ts"] = src;
                fields.Add(["Last moment Windows was running (from the record's data)", Fmt.WhenSec(last)]);
            }
        }
        else
        {
            // Event 1001 from the bugcheck recorder: the stop code and parameters, the dump file and the report ID.
            fields = ev.Fields(["Stop code and parameters", "Dump file", "Report id"]);
            AddCode();
            var m = System.Text.RegularExpressions.Regex.Match(ev.At(0) ?? "", @"0x([0-9a-fA-F]+)\s*\(([^)]*)\)");
            if (m.Success)
            {
                row.Fill("Code", ref row.Code, Codes.Hex(m.Groups[1].Value, 8), src);
                row.Fill("Params", ref row.Params, string.Join(", ", m.Groups[2].Value.Split(',')
                    .Select(p => Codes.Hex(p, 16) ?? p.Trim())), src);
            }

            row.Fill("DumpFile", ref row.DumpFile, ev.At(1), src);
            row.Fill("ReportId", ref row.ReportId, ev.At(2), src);
        }

        Keep(c, row, ev, fields);
    }

    /// <summary>
    /// When Windows was last running, from the data inside Event 6008. Its fields are 16-bit values: year,
    /// month, weekday, day, hour, minute, second, millisecond; the weekday is not needed.
    /// </summary>
    static long? LastRunning(Ev ev)
    {
        byte[] b = ev.Binary;
        ushort W(int i) => BitConverter.ToUInt16(b, 16 + i * 2);
        if (b == null || b.Length < 32) return null;
        try { return new DateTimeOffset(W(0), W(1), W(3), W(4), W(5), W(6), W(7), TimeSpan.Zero).ToUnixTimeMilliseconds(); }
        catch { return null; }
    }

    /// <summary>
    /// WHEA-Logger records: hardware errors, collected into one row per kind of error, device and day, with the
    /// record's fields kept for the first three of them.
    /// </summary>
    static void Hardware(Ctx c, Ev ev)
    {
        string[] lines = (ev.Message ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries
                                                         | StringSplitOptions.TrimEntries);
        string name = lines.Length > 0 ? lines[0].Split(". ")[0].TrimEnd('.') : $"WHEA-Logger event {ev.Id}";
        var detail = lines.Skip(1).Where(l => l.Contains(':') && !l.EndsWith(':')).ToList();
        var fields = ev.Fields();

        if (ev.Get("RawData", -1) is { } raw)
        {
            try
            {
                var found = EventLogs.Strings(Convert.FromHexString(raw), 5)
                    .Where(s => s != "CPER").ToList();
                if (found.Count > 0)
                {
                    string joined = string.Join(", ", found);
                    detail.Add("Text found in the error record: " + joined);
                    fields.Add(["Text found in RawData", joined]);
                }
            }
            catch { }
        }

        if (ev.Message is { Length: > 0 }) fields.Insert(0, ["Message", ev.Message.Trim()]);

        string device  = ev.Get("PrimaryDeviceName", -1)
                      ?? string.Join("/", new[] { ev.Get("ErrorSource", -1), ev.Get("ApicId", -1), ev.Get("MCABank", -1) }.Where(v => v != null));
        string agg     = $"whea:{ev.Id}:{device}:{Codes.Day(ev.Ts)}";
        string src     = ev.Where;
        var row        = c.Db.ByAgg(agg);

        if (row == null)
        {
            row = new EventRow { Type = EvType.Hardware, Ts = ev.Ts, Agg = agg };
            row.Fill("Code", ref row.Code, "WHEA " + ev.Id, src);
            row.Fill("Title", ref row.Title, name, src);
            row.Fill("Detail", ref row.Detail, string.Join("; ", detail), src);
        }
        else
        {
            row.Count++;
            row.LastTs = Math.Max(row.LastTs ?? row.Ts, ev.Ts);
            row.Alerted = false;
        }

        Keep(c, row, ev, row.Count <= 3 ? fields : []);
    }

    /// <summary>WindowsUpdateClient 20: an update that failed to install.</summary>
    static void FailedUpdate(Ctx c, Ev ev)
    {
        string title = ev.Get("updateTitle", 1);
        if (title == null) return;
        string src = ev.Where;
        var row = new EventRow { Type = EvType.FailedUpdate, Ts = ev.Ts };
        row.Fill("Title", ref row.Title, title, src);
        row.Fill("Code", ref row.Code, Codes.Hex(ev.Get("errorCode", 0), 8), src);
        if (StoreApp.IsMatch(title))
            row.Fill("Detail", ref row.Detail, "A Microsoft Store app, updated through Windows Update.", src);
        Keep(c, row, ev, ev.Fields("errorCode", "updateTitle", "updateGuid", "updateRevisionNumber",
            "serviceGuid"));
    }

    static void FailedInstall(Ctx c, Ev ev)
    {
        // 1033 'Windows Installer installed the product ...' 1034 'removed the product ...', same parameters.
        if (!(ev.At(0) is { } product && ev.At(3) is { } status and not "0")) return;
        string src = ev.Where;
        var row = new EventRow { Type = EvType.FailedInstall, Ts = ev.Ts };
        row.Fill("Title", ref row.Title, (product + " " + ev.At(1)).TrimEnd(), src);
        row.Fill("Code", ref row.Code, status, src);
        row.Fill("Detail", ref row.Detail, ev.Id == 1033 ? "Installation by Windows Installer" : "Removal by Windows Installer", src);
        Keep(c, row, ev, ev.Fields("Product", "Version", "Language", "Status", "Manufacturer"));
    }

    /// <summary>
    /// Reads the Minidump folder, when it can be read, and the separately saved dump list, joining each dump
    /// to the crash row it belongs to.
    /// </summary>
    static void ImportDumps(Ctx c)
    {
        var st = c.St;
        st.DumpAccess = Dumps.Check(out st.DumpFiles);
        var dumps = new List<DumpInfo>();

        if (st.DumpAccess == Dumps.Access.Readable && st.DumpFiles > 0)
        {
            try { dumps.AddRange(Dumps.ReadAll(false)); }
            catch (UnauthorizedAccessException) { st.DumpAccess = Dumps.Access.Denied; }
        }

        dumps.AddRange(Dumps.Load(Paths.DumpsFile));

        foreach (var d in dumps)
        {
            string file  = Path.GetFileName(d.File);
            string key   = $"dump:{file}:{d.Size}:{d.Modified / 1000}";
            string kdKey = "kd:" + key;
            bool newHeader   = !c.Keys.Contains(key);
            bool newDebugger = d.DebuggerModule != "" && !c.Keys.Contains(kdKey);
            if (!newHeader && !newDebugger) continue;

            if (d.Problem != "")
            {
                // A file that cannot be read is logged and skipped.
                if (newHeader) Log.Write("Dump file " + file + ": " + d.Problem);
                c.Keys.Add(key);
                continue;
            }

            var existing = c.Db.ForDump(file, d.CrashTs > 0 ? d.CrashTs : null);

            // A row with a different stop code belongs to another crash, unless it already names this dump.
            if (existing != null && existing.Code != null && !existing.Code.Equals(d.Code, StringComparison.OrdinalIgnoreCase)
                && !(existing.DumpFile ?? "").EndsWith(file, StringComparison.OrdinalIgnoreCase))
                existing = null;

            existing ??= new EventRow { Type = EvType.BlueScreen, Ts = d.CrashTs > 0 ? d.CrashTs : d.Modified,
                                        Approx = d.CrashTs == 0 };

            bool isCrash = existing.Id == 0;
            string src = "Dump file header, " + d.File;
            if (existing.Type != EvType.BlueScreen) { existing.Type = EvType.BlueScreen; existing.Src["Type"] = src; }
            if (d.CrashTs > 0 && existing.Src.GetValueOrDefault("Ts") != src)
            {
                existing.Ts = d.CrashTs;
                existing.Approx = false;
                existing.Src["Ts"] = src;
            }

            existing.Fill("Code", ref existing.Code, d.Code, src);
            existing.Fill("Params", ref existing.Params, string.Join(", ", d.Params), src);
            existing.Fill("DumpFile", ref existing.DumpFile, d.File, src);
            if (d.DebuggerModule != "")
            {
                // A module that is part of Windows itself is noted, but not named as the culprit.
                if (Dumps.IsWindowsCore(d.DebuggerModule))
                    existing.Fill("Detail", ref existing.Detail,
                        "Windows' debugging engine could narrow it down only to " + d.DebuggerModule
                        + ", which is part of Windows itself.",
                        "Windows debugging engine (" + d.Debugger + ")");
                else
                {
                    existing.Culprit = d.DebuggerModule;
                    existing.CulpritSrc = "Windows debugging engine (" + d.Debugger + "), analysing " + d.File;
                    existing.Src["Culprit"] = existing.CulpritSrc;
                }
            }
            else if (d.Module != "")
            {
                if (Dumps.IsWindowsCore(d.Module))
                    existing.Fill("Detail", ref existing.Detail, d.ModuleNote, "Dump file, loaded driver list (" + d.File + ")");
                else if (existing.Fill("Culprit", ref existing.Culprit, d.Module, "Dump file, loaded driver list (" + d.File + ")"))
                    existing.CulpritSrc = d.ModuleNote;
            }

            c.Db.Save(existing);
            if (isCrash) { st.New++; st.NewIds.Add(existing.Id); }
            if (newHeader)
            {
                st.DumpsRead++;
                c.Db.AddSource(new SourceRow
                {
                    EventId = existing.Id, Key = key, Label = src,
                    Ts = d.CrashTs > 0 ? d.CrashTs : d.Modified, Fields = DumpFields(d),
                });
                c.Keys.Add(key);
            }

            if (newDebugger)
            {
                c.Db.AddSource(new SourceRow
                {
                    EventId = existing.Id, Key = kdKey, Label = "Windows debugging engine (" + d.Debugger + ")",
                    Ts = d.Modified, Fields = new[]
                    {
                        new[] { "Image named", d.DebuggerModule }, new[] { "Failure bucket", d.DebuggerBucket },
                        new[] { "Process running", d.DebuggerProcess },
                    }.Where(f => f[1] != "").ToList(),
                });
                c.Keys.Add(kdKey);
            }
        }
    }

    static List<string[]> DumpFields(DumpInfo d)
    {
        List<string[]> f =
        [
            ["File", d.File], ["Size", Fmt.Size(d.Size)], ["File written", Fmt.WhenSec(d.Modified)],
            ["Stop code", d.Code],
        ];
        for (int i = 0; i < d.Params.Length; i++) f.Add([$"Parameter {i + 1}", d.Params[i]]);
        f.Add(["Crash time in the header", d.CrashTs > 0 ? Fmt.WhenSec(d.CrashTs) : "not plausible, so not used"]);
        f.Add(["Windows build", "" + d.Build]);
        f.Add(["Processors", "" + d.Processors]);
        f.Add(["Dump type", d.DumpType == 4 ? "4 (minidump)" : "" + d.DumpType]);
        if (d.Drivers > 0) f.Add(["Loaded drivers listed", "" + d.Drivers]);
        if (d.ModuleNote != "") f.Add(["Instruction address", d.ModuleNote]);
        return f;
    }

    /// <summary>
    /// Which kind of precursor a record is - hardware, disk, memory or driver - or null for one that does not
    /// count.
    /// </summary>
    static string Category(string provider, int id)
    {
        string p = provider.ToLowerInvariant();
        if (p is "microsoft-windows-whea-logger" or "microsoft-windows-kernel-whea") return "Hardware";
        if (DiskSources.Any(p.StartsWith)) return "Disk";
        if (p.Contains("memorydiagnostics") || p.Contains("resource-exhaustion")) return "Memory";
        if (p == "service control manager") return id == 7026 ? "Driver" : null;
        if (p == "microsoft-windows-kernel-pnp") return id is 219 or 411 or 442 ? "Driver" : null;
        if (p.StartsWith("microsoft-windows-driverframeworks")) return "Driver";
        if (p == "display" || p.StartsWith("nvlddmkm") || p.StartsWith("amdkmdag") || p.StartsWith("amdwddmg")
            || p.StartsWith("igfx")) return "Driver";
        if (p.StartsWith("microsoft-windows-") || p.StartsWith("microsoft-") || NotDrivers.Contains(p)) return null;

        // Anything else counts as a driver only when a driver of that name is installed.
        return IsDriver(provider) ? "Driver" : null;
    }

    static bool IsDriver(string name)
    {
        lock (DriverNames)
        {
            if (DriverNames.TryGetValue(name, out bool yes)) return yes;
            bool found = false;
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
                found = ((k?.GetValue("Type") as int? ?? 0) & 3) != 0;
            }
            catch { }
            return DriverNames[name] = found;
        }
    }

    /// <summary>
    /// Collects the warnings and errors in the System log in the hours before each incident that has none yet,
    /// and marks it done.
    /// </summary>
    static void ImportContext(Db db)
    {
        foreach (var row in db.NeedingContext())
        {
            long end = row.Approx ? (row.BootTs ?? row.Ts) - 30000 : row.Ts + 5000;
            long start = end - ContextWindow;

            var found = new List<Precursor>();
            try
            {
                foreach (var e in EventLogs.Read("System", EventLogs.Problems(start, end), true, 3000))
                    if (Category(e.Provider, e.Id) is { } cat)
                    {
                        string msg = (e.Message ?? "").Replace("\r", "").Trim();
                        if (msg.Length > 500) msg = msg[..500] + "…";
                        found.Add(new Precursor
                        {
                            EventId = row.Id, Ts = e.Ts, Provider = e.Provider, Eid = e.Id,
                            Level = e.Level, Category = cat, Message = msg,
                        });
                    }
            }
            catch (Exception e)
            { Log.Write("Reading the System log for earlier warnings: " + e.Message); continue; }

            // Only the last 400 before the incident are kept.
            db.Batch(() =>
            {
                foreach (var p in found.TakeLast(400)) db.AddPrecursor(p);
                row.CtxDone = true;
                db.Save(row);
            });
        }
    }

    /// <summary>Installed drivers, updates and programs, for the changes view.</summary>
    static void ImportChanges(Db db, long since, List<Ev> reliability)
    {
        var changes = new List<ChangeRow>();

        // Servicing: Windows updates installed by the servicing stack, from the Setup log.
        foreach (var e in Read("Setup", ["Microsoft-Windows-Servicing"], [2], since))
        {
            if (e.Get("IntendedPackageStateTextized", -1) != "Installed") continue;
            if (Codes.Parse(e.Get("ErrorCode", -1)).GetValueOrDefault() != 0) continue;
            if (e.Get("PackageIdentifier", -1) is not { } pkg) continue;
            changes.Add(new ChangeRow { Ts = e.Ts, Kind = ChangeKind.Update, Title = "Windows update " + pkg,
                Detail = "Installed by " + (e.Get("Client", -1) ?? "Windows") + ". From the Setup log." });
        }

        var updates = Read("System", [WindowsUpdate], [19], since);
        var seen = updates.Select(e => e.Key).ToHashSet();
        foreach (var e in updates.Concat(reliability.Where(r => r.Provider == WindowsUpdate && r.Id == 19 && !seen.Contains(r.Key))))
        {
            if (e.Get("updateTitle", 0) is not { } title) continue;
            // Definition updates and Microsoft Store apps say nothing about what changed on the computer.
            if (title.Contains("Security Intelligence Update", StringComparison.OrdinalIgnoreCase)
                || title.Contains("Definition Update", StringComparison.OrdinalIgnoreCase)
                || StoreApp.IsMatch(title)) continue;
            bool driver = title.Contains("driver", StringComparison.OrdinalIgnoreCase);
            changes.Add(new ChangeRow
            {
                Ts = e.Ts, Kind = driver ? ChangeKind.Driver : ChangeKind.Update,
                Title = title, Detail = "Installed by Windows Update. From the "
                    + (e.Reliability ? "Reliability Monitor record of the System log" : "System log") + ".",
            });
        }

        foreach (var e in Read("System", ["Microsoft-Windows-UserPnp"], [20001], since))
        {
            if (e.Get("DriverName", -1) is not { } drv) continue;
            changes.Add(new ChangeRow
            {
                Ts = e.Ts, Kind = ChangeKind.Driver,
                Title = ("Driver installed: " + drv + " " + e.Get("DriverVersion", -1)).TrimEnd(),
                Detail = "For " + (e.Get("DeviceInstanceID", -1) ?? "a device") + ". From the System log.",
            });
        }

        // Kernel-PnP records which driver each device was configured with; a device whose driver name or
        // version differs from its previous record had its driver changed.
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in Read("Microsoft-Windows-Kernel-PnP/Configuration", ["Microsoft-Windows-Kernel-PnP"], [400], 0))
        {
            if (e.Get("DeviceInstanceId", -1) is not { } dev) continue;
            if (e.Get("DriverName", -1) is not { } name) continue;
            if (e.Get("DriverVersion", -1) is not { } ver) continue;
            string cur = name + " " + ver;
            if (known.TryGetValue(dev, out string prev) && prev != cur)
                changes.Add(new ChangeRow
                {
                    Ts = e.Ts, Kind = ChangeKind.Driver,
                    Title = ("Driver changed: " + e.Get("DriverProvider", -1) + " " + cur).Replace("  ", " "),
                    Detail = $"Was {prev}, for {dev}. From the Kernel-PnP configuration log.",
                });
            known[dev] = cur;
        }

        var ins = Read("Application", [Msi], [1033], since);
        seen = ins.Select(e => e.Key).ToHashSet();
        foreach (var e in ins.Concat(reliability.Where(r => r.Provider == Msi && r.Id == 1033 && !seen.Contains(r.Key))))
        {
            if (!(e.At(0) is { } p && e.At(3) is { } s and "0")) continue;
            changes.Add(new ChangeRow { Ts = e.Ts, Kind = ChangeKind.Program, Title = (p + " " + e.At(1)).TrimEnd(),
                Detail = "Installed by Windows Installer. From the " + (e.Reliability ? "Reliability Monitor record of the Application log" : "Application log") + "." });
        }

        changes.AddRange(InstalledPrograms());

        db.Batch(() =>
        {
            foreach (var ev in changes) db.AddChange(ev);
        });
    }

    /// <summary>
    /// Installed programs from the registry's Uninstall lists, each once. Only entries with an install date
    /// are taken, since only those can be placed in time.
    /// </summary>
    static IEnumerable<ChangeRow> InstalledPrograms()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                 (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            RegistryKey root = null;
            try { root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall"); }
            catch { continue; }
            if (root == null) continue;
            using (root)
                foreach (var name in root.GetSubKeyNames())
                {
                    ChangeRow row = null;
                    try
                    {
                        using var k = root.OpenSubKey(name);
                        if (k?.GetValue("DisplayName") is not string title || title.Trim() == "") continue;
                        // SystemComponent hides an entry from the installed-programs list; ParentKeyName marks an
                        // update to another product.
                        if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                        if (k.GetValue("ParentKeyName") != null) continue;
                        // The install date has no time of day, so the entry is placed at midday.
                        if (k.GetValue("InstallDate") is not string date
                            || !DateTime.TryParseExact(date.Trim(), "yyyyMMdd", null,
                                System.Globalization.DateTimeStyles.None, out var day)) continue;
                        string label = (title.Trim() + " "
                            + (k.GetValue("DisplayVersion") as string)).TrimEnd();
                        if (!found.Add(label + date)) continue;
                        row = new ChangeRow { Ts = Fmt.Unix(day.AddHours(12)), Kind = ChangeKind.Program,
                            Title = label,
                            Detail = "Day taken from the installed-programs list; the time of day is not recorded." };
                    }
                    catch { }
                    if (row != null) yield return row;
                }
        }
    }
}
