/*
 * Mutable counters and notes from one import: new and attached rows, reliability records,
 * stability days, dump reads and elapsed time.
 */
using System.Diagnostics.Eventing.Reader;
namespace Blackbox.Core;
public sealed class ImportStats
{
    public int New,Attached;public List<long> NewIds=new();
    public bool ReliabilityOk;public int ReliabilityRecords;public string ReliabilityNote="";
    public int StabilityDays;
    public Dumps.Access DumpAccess;public int DumpFiles,DumpsRead;
    public long TookMs;
}
