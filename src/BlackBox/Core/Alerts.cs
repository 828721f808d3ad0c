/*
 * Walks the events the database has not yet alerted on and raises an alert for each recent blue
 * screen, unexpected shutdown, hardware error or repeated program crash whose setting is on. Every
 * pending event is then marked alerted, whether or not it produced an alert.
 */
namespace Blackbox.Core;

// Turns recorded events into alerts.
public static class Alerts
{
	public static void Check(Db db, long now)
	{
		var s = db.LoadSettings();

		var pending = db.NotAlerted();
		if (pending.Count == 0) return;

		foreach (var e in pending)
		{
			switch (e.Type)
			{
				// The age is measured from the boot time when one is stored, otherwise from the
				// event's own timestamp.
				case EvType.BlueScreen or EvType.Unexpected when s.CrashOn && now - (e.BootTs ?? e.Ts) < 12 * Fmt.Hour: // Blue screen, reset: 12h
					db.AddAlert("crash:" + e.Id, 2, e.Type == EvType.BlueScreen
						? "The PC stopped with a blue screen" : "The PC shut down unexpectedly",
						Describe.Sentence(e), 0, e.Id);
					break;

				case EvType.Hardware when s.HardwareOn && now - (e.LastTs ?? e.Ts) < Fmt.Hour: // Hardware error: 1h
					db.AddAlert("hardware:" + e.Id, 2, "A hardware error was logged",
						e.Title + (e.Count > 1 ? $" ({e.Count} times today)" : "") +
						". Open Blackbox to see which component.", 6 * Fmt.Hour, e.Id); // 6h
					break;

				case EvType.AppCrash when s.AppOn && e.App != null && now - e.Ts <= Fmt.Hour: // Liveness: 1h
				{
					// Counted for the local day the crash fell on; the key
					// carries that day.
					var d = Fmt.Local(e.Ts).Date;
					var from = Fmt.Unix(d);
					var to = Fmt.Unix(d.AddDays(1)); // Horizon: 1d
					// Counts from the full history, not just the pending events, and alerts only
					// above the setting: with AppCount 3, the fourth crash that day raises it.
					int today = Hist.Get(db).Events.Count(x => x.Type == EvType.AppCrash && x.Ts >= from && x.Ts < to &&
						string.Equals(x.App, e.App, StringComparison.OrdinalIgnoreCase));
					if (today > s.AppCount)
						db.AddAlert("app:" + e.App!.ToLowerInvariant() + ":" + Codes.Day(e.Ts),
							1, e.App + " keeps crashing",
							$"{e.App} has crashed {today} times today. Open Blackbox to see " +
							"what the crashes have in common.", Fmt.Day, e.Id); // 1d
					break;
				}
			}
			// An event is marked even when no case matched, so it can never alert later.
			db.MarkAlerted(e.Id);
		}
	}
}
