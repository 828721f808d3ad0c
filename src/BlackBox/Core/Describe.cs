namespace Blackbox.Core;

// How a thing is spoken about. One place for the words, so the window, the
// report and the toast cannot drift apart.
public static class Describe
{
	public static string Subject(EventRow e) => e.Type switch
	{
		EvType.BlueScreen => Reference.StopName(e.Code) ??
			(e.Code != null ? "Stop code " + e.Code : "Stop code not recorded"),
		EvType.Unexpected => "Windows stopped without shutting down",
		EvType.AppCrash or EvType.Freeze => e.App ?? "Unknown program",
		_ => e.Title ?? "Not named",
	};

	// What happened, said in words rather than in Event ID 41.
	public static string Headline(EventRow e) => e.Type switch
	{
		EvType.BlueScreen      => "Blue screen: " + Subject(e),
		EvType.Unexpected      => "Unexpected shutdown",
		EvType.AppCrash        => Subject(e) + " crashed",
		EvType.Freeze          => Subject(e) + " stopped responding",
		EvType.Hardware        => e.Title ?? "Hardware error",
		EvType.FailedUpdate    => "Update failed: " + Subject(e),
		_ => (e.Detail?.StartsWith("Removal") == true ? "Removal failed: " : "Install failed: ") + Subject(e),
	};

	// The Windows number for what happened, wherever it came from.
	public static string Code(EventRow e)
	{
		if (e.Code != null) return e.Code;
		if (e.Type == EvType.AppCrash && e.Detail is { } d &&
			e.Src.GetValueOrDefault("Detail", "").Contains(".NET Runtime"))
			return d.Split(':')[0].Trim();
		return "";
	}

	// The code as a human reads it: the last part of a dotted name.
	public static string ShortCode(EventRow e)
	{
		var c = Code(e);
		return c.StartsWith("0x") || c.StartsWith("WHEA") || !c.Contains('.') ? c
			: c[(c.LastIndexOf('.') + 1)..];
	}

	// Where the fault is, for the kinds of crash that have one.
	public static string Module(EventRow e) => e.Type switch
	{
		EvType.BlueScreen => e.Culprit ?? "Cause not determined",
		EvType.Unexpected => "",
		EvType.AppCrash => e.Module ?? "",
		_ => ""
	};

	public static string When(EventRow e) =>
		e.Approx ? "Before " + Fmt.When(e.BootTs ?? e.Ts) : Fmt.When(e.Ts);

	// The sentence used when someone reads this out: "the printer spooler
	// crashed at 14:02 on Thu 2 May", or for the one thing nothing recorded,
	// "Windows stopped with a blue screen some time before it started again
	// at 09:10". The same words as Headline, with the time joined on.
	public static string Sentence(EventRow e)
	{
		var stamp = e.Approx
			? "some time before it started again at " + Fmt.Local(e.BootTs ?? e.Ts).ToString("HH:mm 'on' ddd d MMM")
			: "at " + Fmt.Local(e.Ts).ToString("HH:mm 'on' ddd d MMM");

		return e.Type switch
		{
			EvType.BlueScreen =>
				"Windows stopped with a blue screen " + stamp + ": " +
				(Reference.StopName(e.Code) is { } cause
					? $"{cause} ({e.Code})" : e.Code ?? "no stop code recorded") +
				(e.Culprit != null ? $", in {e.Culprit}." : "."),
			EvType.Unexpected =>
				e.Approx
					? "Windows stopped without shutting down properly " + stamp + ": a power cut, a freeze or a held power button."
					: "Windows was last running " + stamp + " and did not shut down properly: " +
					  "a power cut, a freeze or a held power button.",
			_ => $"{Headline(e)} {stamp}."
		};
	}

	// What the patterns view counts: the thing, not the event.
	public static string? Offender(EventRow e) => e.Type switch
	{
		EvType.AppCrash or EvType.Freeze => e.App,
		EvType.BlueScreen => e.Culprit,
		EvType.Hardware => e.Title,
		_ => null
	};
}
