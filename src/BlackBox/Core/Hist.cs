namespace Blackbox.Core;

// This history as the window sees it: loaded once, re-read only when something
// has actually been recorded since the last time anyone looked.
public sealed class Hist
{
	public List<EventRow> Events = [];
	public List<ChangeRow> Changes = [];
	public List<StabilityRow> Stability = [];
	public int Rev = -1; // revision this copy was read at

	private static Hist _cache = new();
	private static readonly object Gate = new();

	public static Hist Get(Db db)
	{
		lock (Gate)
		{
			// A changed revision means something was recorded since this
			// copy was read; a steady one means the copy still holds.
			int rev = Recorder.Revision;
			if (_cache.Rev == rev) return _cache;
			return _cache = new Hist
			{
				Events = db.Events(), Changes = db.Changes(),
				Stability = db.Stability(), Rev = rev
			};
		}
	}

	public IEnumerable<EventRow> In(long from, long to, int type = 0) =>
		Events.Where(e => e.Ts >= from && e.Ts <= to && Match(e, type));

	public static bool Match(EventRow e, int type) =>
		type == 0 || e.Type == type || type == EvType.FailedUpdate && e.Type == EvType.UpdateFile;

	// The blue screen the diagnosis is about: the newest one in a list that is
	// already ordered oldest-first.
	public EventRow? LastBlueScreen => Events.LastOrDefault(e => e.Type == EvType.BlueScreen);

	// What changed in the days before something, newest first.
	public List<ChangeRow> ChangesBefore(long ts, int days = 7) =>
		Changes.Where(c => c.Ts <= ts && c.Ts >= ts - days * Fmt.Day).OrderByDescending(c => c.Ts).ToList();
}
