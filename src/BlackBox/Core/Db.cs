using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Blackbox.Core;

/// <summary>Settings, read at startup and written when the user changes something.</summary>
public sealed class Settings
{
    /// <summary>Record crashes and system faults.</summary>
    public bool CrashOn { get; set; } = true;
    /// <summary>Record app crashes and hangs.</summary>
    public bool AppOn { get; set; } = true;
    public int AppCount { get; set; } = 3;
    /// <summary>Record hardware errors.</summary>
    public bool HardwareOn { get; set; } = true;
    /// <summary>"light", "dark" or "system".</summary>
    public string Theme { get; set; } = "system";
}

/// <summary>
/// What an entry is.
/// </summary>
public static class EvType
{
    public const int BlueScreen = 1, Unexpected = 2, AppCrash = 3, Freeze = 4, Hardware = 5, FailedUpdate = 6, FailedInstall = 7;

    public static readonly int[] All =
    {
        BlueScreen, Unexpected, AppCrash, Freeze, Hardware, FailedUpdate, FailedInstall,
    };

    public static string Name(int t) => t switch
    {
        BlueScreen => "Blue screen",
        Unexpected => "Unexpected shutdown",
        AppCrash => "App crash",
        Freeze => "Freeze",
        Hardware => "Hardware error",
        FailedUpdate => "Failed update",
        _ => "Failed install",
    };

    public static string Plural(int t) => t switch
    {
        BlueScreen => "Blue screens",
        Unexpected => "Unexpected shutdowns",
        AppCrash => "App crashes",
        Freeze => "Freezes",
        Hardware => "Hardware errors",
        FailedUpdate => "Failed updates",
        _ => "Failed installs",
    };

    /// <summary>True for anything that means Windows itself, as opposed to a program.</summary>
    public static bool IsSystem(int t) => t == BlueScreen || t == Unexpected;
    public static bool IsCrash(int t) => t == BlueScreen || t == Unexpected || t == AppCrash || t == Freeze;
}

/// <summary>
/// One occurrence, with the subject the entry is about.
/// </summary>
public sealed class EventRow
{
    public long Id;
    public int Type;
    public long Ts;
    public bool Approx;
    public long? BootTs;
    public string App;
    public string AppVersion;
    public string AppPath;
    public string Module;
    public string ModuleVersion;
    public string ModulePath;
    public string Code;
    public string Params;
    public string Offset;
    public string ReportId;
    public string Title;
    public string Detail;
    public string Culprit;
    public string CulpritSrc;
    public string DumpFile;
    public string Agg;
    public long? LastTs;
    public int Count = 1;
    public bool Alerted;
    public bool CtxDone;
    public Dictionary<string, string> Src = new();

    /// <summary>Fill a named field if it is still empty, remembering which source supplied it. Returns whether
    /// it did anything.</summary>
    public bool Fill(string field, ref string slot, string value, string source)
    {
        if (!string.IsNullOrWhiteSpace(slot) || string.IsNullOrWhiteSpace(value)) return false;
        slot = value.Trim();
        Src[field] = source;
        return true;
    }
}

/// <summary>One monitored source (a service, a program), and what it was running when something happened.</summary>
public sealed class SourceRow
{
    public long EventId;
    public long Ts;
    public string Key = "";
    public string Label = "";
    public List<string[]> Fields = new();
}

/// <summary>An error or warning shortly before a failure. Precursors, not causes.</summary>
public sealed class Precursor
{
    public long EventId;
    public long Ts;
    public int Eid;
    public int Level;
    public string Provider = "";
    public string Category = "";
    public string Message = "";
}

/// <summary>A change to the machine, dated.</summary>
public static class ChangeKind
{
    public const int Update = 0, Driver = 1, Program = 2;
    public static string Name(int k) => k switch { Update => "Windows update", Driver => "Driver", _ => "Program" };
}

public sealed class ChangeRow
{
    public long Ts;
    public int Kind;
    public string Title = "";
    public string Detail = "";
}

public sealed class AlertRow
{
    public long Id;
    public long Ts;
    public long EventId;
    public int Severity;
    public string Key = "";
    public string Title = "";
    public string Message = "";
}

/// <summary>Reliability Monitor's daily stability index.</summary>
public sealed class StabilityRow
{
    public int Day;
    public double Index;
    public long Ts;
}
