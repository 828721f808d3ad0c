/*
 * Holds values describing one dump file and has no logic of its own. Every string starts empty and
 * Params starts as an empty array, so none of them is null unless a caller assigns null.
 */
namespace Blackbox.Core;

public sealed class DumpInfo
{
    public string File { get; set; } = "";
    public long Size { get; set; }
    public long Modified { get; set; }
    public string Problem { get; set; } = "";
    public string Code { get; set; } = "";
    public string[] Params { get; set; } = Array.Empty<string>();
    public long CrashTs { get; set; }
    public int Build { get; set; }
    public string Module { get; set; } = "";
    public string ModuleNote { get; set; } = "";
    public string DebuggerModule { get; set; } = "";
    public string DebuggerBucket { get; set; } = "";
    public string DebuggerProcess { get; set; } = "";
    public string Debugger { get; set; } = "";
    public int Processors { get; set; }
    public int DumpType { get; set; }
    public int Drivers { get; set; }
}
