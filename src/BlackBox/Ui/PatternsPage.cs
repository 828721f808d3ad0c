/*
 * Shows where crashes keep coming from, grouped by program, faulting module, stop code and
 * exception code, and by hour and weekday. Each reload takes the history events inside the chosen
 * period, counts the top groups into four tables and counts only crash-type events into the two
 * bar charts. Reloads run when the period pill changes or when live data reports a new revision.
 */
using System.Windows;
using System.Windows.Controls;
using Blackbox.Core;

namespace Blackbox.Ui;

/// <summary>Which apps, modules, stop codes and hours crashes keep coming back from.</summary>
public sealed class PatternsPage : PageBase
{
    public override string Title => "Patterns";

    /// <summary>
    /// Column layout shared by the four group tables: label, right-aligned count, first and last
    /// dates, then a note column with no heading.
    /// </summary>
    static Table Groups(string what) => new(
        (what, 1.7, false), ("Count", 0.55, true), ("First", 0.8, false), ("Last", 0.8, false), ("", 1.3, false));

    readonly Table _apps = Groups("Program"), _modules = Groups("Faulting module or driver");
    readonly Table _stops = Groups("Stop code"), _codes = Groups("Exception code");
    readonly CountBars _hours = new() { LabelEvery = 3 }, _weekdays = new();
    readonly TextBlock _hourNote = Kit.T("", 12, Kit.Faint, wrap: true);

    int _period = 365;
    /// <summary>
    /// Starts at -1 so the first Update always reloads. Shown resets it so the page refreshes on
    /// return even when the data has not changed.
    /// </summary>
    int _rev = -1;
    /// <summary>
    /// Reference time for the period window, taken from live data. Zero until the first Update,
    /// when Reload falls back to Fmt.Now.
    /// </summary>
    long _now;

    public PatternsPage()
    {
        Content = Kit.Stack(14,
            Kit.Pills(Kit.Periods, _period, v => { _period = v; Reload(); }),
            Kit.Row(Kit.Titled("Crashes and freezes by program", _apps), Kit.Titled("By faulting module or driver", _modules)),
            Kit.Row(Kit.Titled("Blue screens by stop code", _stops), Kit.Titled("App crashes by exception code", _codes)),
            Kit.Row(14, [1.6, 1], Kit.Titled("Time of day", Kit.Stack(6, _hours, _hourNote)), Kit.Titled("Day of the week", _weekdays)),
            Kit.T("A faulting module is the file Windows says the crash happened in, which is not always the file "
                + "with the bug. A driver is listed for a blue screen only when a source on this PC names it.",
                12, Kit.Faint, wrap: true));
    }

    /// <summary>
    /// Only the 12 largest groups as returned are shown. Column 1 (count) is accented, column 0
    /// (name) uses the normal colour, and the date and note columns are dimmed.
    /// </summary>
    static void Fill(Table t, List<Group> groups, string empty) => t.SetRows(
        [.. groups.Take(12).Select(g => new[] { g.Name, g.Count.ToString("N0"), Fmt.Local(g.First).ToString("d MMM yy"), Fmt.Local(g.Last).ToString("d MMM yy"), g.Note })],
        (_, c) => c switch { 1 => Kit.Accent, 0 => Kit.Fg, _ => Kit.Dim }, empty);

    void Reload()
    {
        var rows = Hist.Get(App.Data);
        if (_now == 0) _now = Fmt.Now;
        // A period of 0 means everything, from time 0. Otherwise with 365 the window runs from 365
        // days before _now up to _now.
        var all = rows.In(_period == 0 ? 0 : _now - _period * Fmt.Day, _now).ToList();

        Fill(_apps, Patterns.ByApp(all), "No app has crashed or frozen in this period.");
        Fill(_modules, Patterns.ByModule(all), "No crash in this period names a module.");
        Fill(_stops, Patterns.ByStopCode(all), "No blue screen in this period.");
        Fill(_codes, Patterns.ByExceptionCode(all), "No app crash in this period.");

        // The hour and weekday charts count only crash-type events, unlike the group tables, which
        // get every event in the period.
        var crashes = all.Where(e => EvType.IsCrash(e.Type)).ToList();
        _hours.Set(Patterns.ByHour(crashes), [.. Enumerable.Range(0, 24).Select(i => i.ToString("00"))],
            i => $"{i:00}:00 to {i:00}:59");
        string[] days = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];
        // Short labels are the first three letters, so index 0 is "Mon", and the tooltip shows the
        // full name from the same array.
        _weekdays.Set(Patterns.ByWeekday(crashes), [.. days.Select(n => n[..3])], i => days[i]);

        var approx = crashes.Count(e => e.Approx);
        // With approx = 1 this appends " 1 stop with no recorded time is left out of the time of
        // day.", and with 0 it appends nothing.
        _hourNote.Text = "Blue screens, unexpected shutdowns, app crashes and freezes."
            + (approx <= 0 ? "" : $" {approx} stop{(approx == 1 ? "" : "s")} with no recorded time {(approx == 1 ? "is" : "are")} left out of the time of day.");
    }

    public override void Shown() => _rev = -1;

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        _now = d.Now;
        Reload();
    }
}
