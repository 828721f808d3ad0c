/*
 * Turns one event row into labelled facts for display, each tagged with the source that supplied
 * it, and condenses precursor entries into summary groups. Of takes one of two paths: system
 * events describe the stop and restart and return early, while every other type gets timing lines,
 * then fields chosen by event type, then the report id. Per-field sources come from the row's Src
 * map, and the first stored source serves as a fallback.
 */
namespace Blackbox.Core;
public sealed record Fact(string Name, string Value, string Source);
public sealed record PrecursorGroup(string Category, string Provider, int Eid, int Level, int Count, long First, long Last, string Message);
public static class Facts
{
    public static List<Fact> Of(EventRow e)
    {
        var list=new List<Fact>();
        // Values that are null, empty or whitespace are dropped, so optional fields need no checks
        // at each call.
        void Add(string n, string? v, string s) { if(!string.IsNullOrWhiteSpace(v)) list.Add(new(n,v,s)); }
        // Looks up the source recorded for a field name, returning fb (empty by default) when
        // there is none.
        string Src(string f,string fb="")=>e.Src.GetValueOrDefault(f,fb);
        // General fallback source: the first source stored on the row, or empty when the row has
        // none.
        var src=e.Src.Values.FirstOrDefault()??"";
        if(EvType.IsSystem(e.Type))
        {
            // An approximate stop time is left out here and replaced by the "When it stopped" note
            // below.
            Add("Windows was last running",e.Approx?null:Fmt.WhenSec(e.Ts),Src("Ts"));
            Add("Windows started again",e.BootTs is {} bt?Fmt.WhenSec(bt):null,Src("Boot",src));
            if(e.Approx)Add("When it stopped","Not recorded; some time before Windows started again",Src("Boot",src));
            Add("Kind", e.Type==EvType.BlueScreen?"Blue screen (Windows recorded a stop code)":"No stop code was recorded, so this was not a blue screen Windows could log", Src("Type",src));
            Add("Stop code",e.Code,Src("Code"));Add("Stop code parameters",e.Params,Src("Params"));Add("Dump file",e.DumpFile,Src("DumpFile"));
            // Blue screens always get this line; with no culprit the value reads "Cause not
            // determined" and its source is an explanatory note.
            if(e.Type==EvType.BlueScreen)Add("Driver or module responsible",e.Culprit??"Cause not determined",e.Culprit!=null?Src("Culprit",e.CulpritSrc??""):"No source on this PC names one");
            // Shown only when the culprit's own source differs from the source recorded for the
            // Culprit field, so the same text is not listed twice.
            if(e.Culprit!=null&&e.CulpritSrc!=null&&e.CulpritSrc!=Src("Culprit"))Add("How it was determined",e.CulpritSrc,Src("Culprit"));
            Add("Also recorded",e.Detail,Src("Detail"));Add("Windows report id",e.ReportId,Src("ReportId"));
            return list;
        }
        // Hardware rows that stand for several entries (Count above 1) label their timestamp
        // "First logged".
        Add(e.Type==EvType.Hardware&&e.Count>1?"First logged":"When",Fmt.WhenSec(e.Ts),src);
        if(e.Count>1){Add("Times that day",e.Count.ToString("N0"),src);Add("Last logged",e.LastTs is {} lt?Fmt.WhenSec(lt):null,src);}
        switch(e.Type)
        {
            case EvType.AppCrash or EvType.Freeze:
                Add("Program",e.App,Src("App"));Add("Version",e.AppVersion,Src("AppVersion"));Add("Program file",e.AppPath,Src("AppPath"));
                Add("Faulting module",e.Module,Src("Module"));
                Add("Module version",e.ModuleVersion,Src("ModuleVersion"));Add("Module file",e.ModulePath,Src("ModulePath"));
                Add("Exception code",e.Code,Src("Code"));Add("Fault offset",e.Offset,Src("Offset"));
                // Freeze uses "Recorded as"; otherwise ".NET exception" when the Detail source
                // contains ".NET Runtime", else "Also recorded".
                Add(e.Type==EvType.Freeze?"Recorded as":Src("Detail").Contains(".NET Runtime")?".NET exception":"Also recorded",e.Detail,Src("Detail"));
                break;
            case EvType.Hardware:
                Add("Error",e.Title,Src("Title"));Add("Code",e.Code,Src("Code"));Add("Parameters",e.Params,Src("Params"));Add("Details",e.Detail,Src("Detail"));
                break;
            default:
                Add(e.Type==EvType.FailedUpdate?"Update":"Product",e.Title,Src("Title"));Add("Error code",e.Code,Src("Code"));Add("What was attempted",e.Detail,Src("Detail"));
                break;
        }
        Add("Windows report id",e.ReportId,Src("ReportId"));
        return list;
    }
    /// <summary>
    /// Groups on category, provider and event id, keeping the lowest level, the count, the earliest
    /// and latest timestamps and the first line of the group's last message; for example levels 2,
    /// 3, 3 give Level 2 and Count 3. Lowest level sorts first, then the newest Last.
    /// </summary>
    public static List<PrecursorGroup> Grouped(List<Precursor> list)=>list.GroupBy(p=>(p.Category,p.Provider,p.Eid)).Select(g=>new PrecursorGroup(g.Key.Category,g.Key.Provider,g.Key.Eid,g.Min(p=>p.Level),g.Count(),g.Min(p=>p.Ts),g.Max(p=>p.Ts),g.Last().Message.Split('\n')[0])).OrderBy(g=>g.Level).ThenByDescending(g=>g.Last).ToList();
}
