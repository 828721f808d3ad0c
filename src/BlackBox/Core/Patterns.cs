namespace Blackbox.Core;

// The things that recur: one programme, one driver, one stop code. A crash or
// a blue screen that happens and is never seen again is worth very little; the
// same fault twenty times running is where to start looking, and that is what
// this is for.
public sealed record Group(string Name, int Count, long First, long Last, string? Note);

public static class Patterns
{
	// Grouped and ordered once, here, so the window and a printed report
	// cannot disagree about which programme has crashed the most or when its
	// run of hangs began. Counted by the occurrences inside each record,
	// because a freeze that came back until Windows was restarted is many
	// occurrences and one record.
	private static List<Group> By(IEnumerable<EventRow> events,
		Func<EventRow, string?> key, Func<IGrouping<string, EventRow>, string?> note) =>
		events.Select(e => (e, k: key(e))).Where(p => !string.IsNullOrWhiteSpace(p.k))
			.GroupBy(p => p.k!, p => p.e, StringComparer.OrdinalIgnoreCase)
			.Select(g => new Group(g.Key, g.Sum(e => e.Count),
				g.Min(e => e.Ts), g.Max(e => e.LastTs ?? e.Ts), note(g)))
			.OrderByDescending(g => g.Count).ThenByDescending(g => g.Last).ToList();

	// Crashes and freezes of a programme are told apart in the note rather
	// than added into one number that means a different thing each time.
	public static List<Group> ByApp(IEnumerable<EventRow> events) =>
		By(events.Where(e => e.Type is EvType.AppCrash or EvType.Freeze),
			e => e.App, g =>
			{
				int crashes = g.Where(e => e.Type == EvType.AppCrash).Sum(e => e.Count), hangs = g.Sum(e => e.Count) - crashes;
				return string.Join(", ", new[]
				{
					crashes <= 0 ? null : $"{crashes} crash{(crashes == 1 ? "" : "es")}",
					hangs <= 0 ? null : $"{hangs} freeze{(hangs == 1 ? "" : "s")}"
				}.Where(s => s is not null));
			});

	// The module blamed by a blue screen or an application crash.
	public static List<Group> ByModule(IEnumerable<EventRow> events) =>
		By(events.Where(e => e.Type is EvType.BlueScreen or EvType.AppCrash),
			e => e.Type == EvType.BlueScreen ? e.Culprit : e.Module,
			g => g.Any(e => e.Type == EvType.BlueScreen)
				? "named for a blue screen"
				: "in " + string.Join(", ", g.Select(e => e.App).Where(a => a != null).Distinct(StringComparer.OrdinalIgnoreCase).Take(3)));

	// Which codes turn up as blue screens, over how long.
	public static List<Group> ByStopCode(IEnumerable<EventRow> events) =>
		By(events.Where(e => e.Type == EvType.BlueScreen),
			e => e.Code ?? "Not recorded",
			g => Reference.StopName(g.Key) ?? (g.Key.StartsWith("0x") ? "not in the built-in reference" : ""));

	// The exception code behind the programmes that crash, with the name of
	// what each one is.
	public static List<Group> ByExceptionCode(IEnumerable<EventRow> events) =>
		By(events.Where(e => e.Type == EvType.AppCrash),
			e => Describe.Code(e) is { Length: > 0 } c ? c : null,
			g => Reference.For(g.First())?.Name ?? "");

	// [0..23] count of crashes per hour of day, local.
	public static int[] ByHour(IEnumerable<EventRow> events)
	{
		var h = new int[24];
		foreach (var e in events.Where(e => !e.Approx)) h[Fmt.Local(e.Ts).Hour] += e.Count;
		return h;
	}

	// [Mon..Sun]
	public static int[] ByWeekday(IEnumerable<EventRow> events)
	{
		var d = new int[7];
		foreach (var e in events) d[((int)Fmt.Local(e.Ts).DayOfWeek + 6) % 7] += e.Count;
		return d;
	}

	// The one worth opening first, across everything that goes wrong: the
	// group with the most faults recorded against it.
	public static Group? TopOffender(IEnumerable<EventRow> events) =>
		By(events.Where(e => e.Type is EvType.AppCrash or EvType.Freeze
			or EvType.BlueScreen or EvType.Hardware),
			Describe.Offender,
			g => EvType.Plural(g.GroupBy(e => e.Type).OrderByDescending(t => t.Sum(e => e.Count)).First().Key).ToLowerInvariant()).FirstOrDefault();
}
