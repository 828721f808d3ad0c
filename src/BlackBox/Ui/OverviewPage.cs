/*
 * Fills the overview dashboard from Hist.Get(App.Data): four stat tiles, a six-month heatmap of
 * days, a 90-day stability chart, the last eight events and a summary line. Update does this work
 * again only when the data revision or the current minute has changed. EventList turns event rows
 * into the five-column table used here and opens the matching event when a row is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Blackbox.Core;

namespace Blackbox.Ui;

internal static class EventList
{
    public static Table NewTable()
    {
        return new Table(
            ("When", 1.25, false),
            ("Type", 1.05, false),
            ("What", 1.9, false),
            ("Code", 1.15, false),
            ("Faulting module or driver", 1.5, false));
    }

    public static void Fill(Table table, List<EventRow> rows, string empty)
    {
        // Cells are built from the list in its own order, so row index r in the colour and click
        // callbacks points back at rows[r]. A count above one is appended, for example 1234 as "
        // ×1,234" in an English culture.
        table.SetRows(rows.Select(e => new[]
        {
            Describe.When(e),
            EvType.Name(e.Type),
            Describe.Subject(e) + (e.Count > 1 ? "  ×" + e.Count.ToString("N0") : ""),
            Describe.ShortCode(e),
            Describe.Module(e),
        }).ToList(), (r, c) => c switch
        {
            0 => Kit.Fg,
            1 => Kit.TypeColor(rows[r].Type),
            2 => Kit.Fg,
            _ => Kit.Dim,
        }, empty, r => Kit.OpenEvent?.Invoke(rows[r].Id));
    }
}

public sealed class OverviewPage : PageBase
{
    // Recomputed on time as well as data, because how many days have passed since today.
    long minute;

    public OverviewPage()
    {
        // A click on a heatmap day opens that day on the timeline page.
        map.Click = day => TimelinePage.ShowDay(day);

        var moreLink = Kit.Link("See the whole timeline  ›", () => Kit.Navigate?.Invoke("Timeline"));
        moreLink.HorizontalAlignment = HorizontalAlignment.Left;

        Content = Kit.Stack(14,
            Kit.Tiles(days, crashes, index, top),
            Kit.Titled("Every day of the last six months", map),
            Kit.Titled("Windows' stability index, last 90 days", Kit.Stack(8, chart, Kit.T(
                "The line is Windows' own figure from Reliability Monitor, 10 being perfectly stable. The ticks along the bottom are crashes and freezes; the tall ones are blue screens and unexpected shutdowns.",
                12, Kit.Faint))),
            Kit.Titled("Latest events", Kit.Stack(12, recent, moreLink)),
            span);
    }

    public override string Title { get { return "Overview"; } }

    readonly Stat days = new("Days since a blue screen", 24);
    readonly Stat crashes = new("Crashes, last 30 days", 24);
    readonly Stat index = new("Stability index", 24);
    readonly Stat top = new("Most frequent offender", 20);
    readonly Heatmap map = new();
    readonly IndexChart chart = new();
    readonly Table recent = EventList.NewTable();
    readonly TextBlock span = Kit.T("", 12, Kit.Faint);

    /// <summary>
    /// Starts at -1 so the first Update renders for any revision other than -1.
    /// </summary>
    int rev = -1;

    public override void Update(LiveData d)
    {
        // Returns only when both the revision and the minute match the last render.
        if (d.Rev == rev && d.Now / Fmt.Min == minute) return;
        rev = d.Rev;
        minute = d.Now / Fmt.Min;

        var hist = Hist.Get(App.Data);
        var now = d.Now;

        var lastBlue = hist.LastBlueScreen;
        if (lastBlue != null)
        {
            var gap = now - lastBlue.Ts;
            // Days are the gap divided by Fmt.Day; a blue screen under seven days ago is shown in
            // the bad colour.
            days.Set((gap / Fmt.Day).ToString("N0"),
                     Describe.Subject(lastBlue) + ", " + Fmt.Local(lastBlue.Ts).ToString("d MMM yyyy"),
                     gap < 7 * Fmt.Day ? Kit.Bad : null);
        }
        else days.Set("None", d.Status.Imported ? "No blue screen in Windows' logs or dump files" : "Reading Windows' logs…", Kit.Good);

        var crashList = hist.In(now - 30 * Fmt.Day, now).Where(e => EvType.IsCrash(e.Type)).ToList();
        // The total sums each row's Count, not the number of rows. Two rows of one type with
        // counts 3 and 1 show 4, and the detail lists each type's total in type-key order, using
        // the plural name unless the total is 1.
        crashes.Set(crashList.Sum(e => e.Count).ToString("N0"),
            crashList.Count == 0
                ? "No blue screens, app crashes or freezes"
                : string.Join(" · ", crashList.GroupBy(e => e.Type).OrderBy(g => g.Key)
                      .Select(g => g.Sum(e => e.Count) + " " + (g.Sum(e => e.Count) == 1 ? EvType.Name(g.Key) : EvType.Plural(g.Key)).ToLowerInvariant())));

        var lastIndex = hist.Stability.LastOrDefault();
        if (lastIndex != null)
        {
            // The latest index picks the colour: 7 or more good, 4 up to 7 watch, below 4 bad, so
            // 5.2 shows as watch.
            index.Set(lastIndex.Index.ToString("0.0"), "of 10, from Reliability Monitor, " + Fmt.Local(lastIndex.Ts).ToString("d MMM"),
                      lastIndex.Index >= 7 ? Kit.Good : lastIndex.Index >= 4 ? Kit.Watch : Kit.Bad);
        }
        else index.Set("–", "Windows has not worked one out on this PC", null);

        var offender = Patterns.TopOffender(hist.In(now - 90 * Fmt.Day, now).ToList());
        if (offender != null) top.Set(offender.Name, offender.Count.ToString("N0") + " " + offender.Note + " in 90 days");
        else top.Set("None", "Nothing has crashed in 90 days", Kit.Good);

        // 182 days spans about six months back from now.
        long start = now - 182 * Fmt.Day;
        map.Set(hist.In(start, now), start, now);
        chart.Set(hist.Stability, hist.Events, now - 90 * Fmt.Day, now);
        // The last eight entries of hist.Events, in reverse order.
        EventList.Fill(recent, hist.Events.AsEnumerable().Reverse().Take(8).ToList(),
            d.Status.Imported ? "Nothing has gone wrong that Windows kept a record of." : "Reading Windows' logs…");

        var first = hist.Events.FirstOrDefault();
        // With no events on record the summary line is left empty.
        span.Text = first != null
            ? hist.Events.Sum(e => e.Count).ToString("N0") + " events on record since " + Fmt.Local(first.Ts).ToString("d MMM yyyy") + ". Blackbox keeps them all; Windows discards its own after a while."
            : "";
    }
}
