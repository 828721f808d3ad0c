/*
 * Shows the event history as a calendar heatmap plus a table of events, filtered by event type, by
 * period and optionally by a single day. Reload rebuilds the heatmap from the whole period and the
 * table from the selection, which a chosen day narrows further. Save exports the current selection
 * as CSV or builds a PDF report over the same range. The selected day and the last constructed
 * page are static, so ShowDay can set the day and refresh the page from elsewhere. As on the
 * patterns page, Update reloads only when the data revision changes.
 */
using System.Windows;
using System.Windows.Controls;
using Blackbox.Core;

namespace Blackbox.Ui;

/// <summary>The calendar, a day, and the table of events.</summary>
public sealed class TimelinePage : PageBase
{
    /// <summary>
    /// The table shows at most this many events. The count line then explains that the rest are
    /// hidden.
    /// </summary>
    const int MaxRows = 250;

    /// <summary>
    /// The numbers are the type filters passed to Hist.In, and 0 means no type filter. The labels
    /// also name the table caption and the export file.
    /// </summary>
    static readonly (string Label, int Value)[] Types =
    [
        ("All", 0), ("Blue screens", 1), ("Unexpected shutdowns", 2),
        ("App crashes", 3), ("Freezes", 4), ("Hardware errors", 5),
        ("Failed updates", 6),
    ];

    readonly Heatmap _map = new();
    readonly StackPanel _periods;
    readonly Table _table = EventList.NewTable();
    readonly TextBlock _count = Kit.T("", 12, Kit.Dim), _note = Kit.T("", 12.5, Kit.Good);
    readonly TextBlock _dayNote = Kit.T("", 12.5, Kit.Fg, bold: true), _caption = Kit.Caption("Events");
    readonly StackPanel _dayRow;

    int _type;
    int _period = 90;
    int _rev = -1;
    long _now;
    /// <summary>
    /// Static so that ShowDay can set it before or without an instance, and it survives the page
    /// being rebuilt.
    /// </summary>
    static DateTime? _day;
    /// <summary>
    /// Set in the constructor, so ShowDay refreshes whichever page was constructed last.
    /// </summary>
    static TimelinePage? _instance;

    public override string Title => "Timeline";

    public TimelinePage()
    {
        _instance = this;
        _map.Click = d =>
        {
            _day = d;
            Reload();
        };
        _periods = Kit.Pills(Kit.Periods, _period, v =>
        {
            _period = v;
            // A new period clears any single-day view, so the table shows the whole new period.
            _day = null;
            Reload();
        });

        var csv = new Button { Content = "Export CSV", Margin = new Thickness(10, 0, 0, 0) };
        var pdf = new Button { Content = "PDF report" };
        csv.Click += (_, _) => Save(true);
        pdf.Click += (_, _) => Save(false);

        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        footer.Children.Add(pdf);
        footer.Children.Add(csv);
        var head = new DockPanel();
        DockPanel.SetDock(footer, Dock.Right);
        head.Children.Add(footer);

        _note.VerticalAlignment = VerticalAlignment.Center;
        _note.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(_note, Dock.Right);
        head.Children.Add(_note);
        head.Children.Add(_periods);

        var showAll = Kit.Link("Show the whole period", () => { _day = null; Reload(); });
        showAll.Margin = new Thickness(14, 0, 0, 0);
        _dayRow = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _dayRow.Children.Add(_dayNote);
        _dayRow.Children.Add(showAll);

        Content = Kit.Stack(14,
            Kit.Wrap(Kit.Pills(Types, 0, v => { _type = v; Reload(); })),
            head,
            Kit.Titled("Calendar", Kit.Stack(6, _map, Kit.T("Click a day to see only that day.", 12, Kit.Faint))),
            Kit.Titled(_caption, Kit.Stack(10, _dayRow, _table, _count)));
    }

    /// <summary>Jump here with a single day in view.</summary>
    public static void ShowDay(DateTime day)
    {
        _day = day;
        Kit.Navigate?.Invoke("Timeline");
        _instance?.Reload();
    }

    (long From, long To) Range(Hist h)
    {
        var to = _now;
        var oldest = h.Events.FirstOrDefault()?.Ts ?? to;
        // For "all" (0), the range starts one day before the first event in h.Events, or one day
        // before _now when there are no events.
        return (_period == 0 ? oldest - Fmt.Day : _now - _period * Fmt.Day, to);
    }

    List<EventRow> Selection(Hist h, out long from, out long to)
    {
        (from, to) = Range(h);
        if (_day is { } d)
        {
            from = Fmt.Unix(d);
            // Covers the chosen day from its start to one unit before the next day's start, so the
            // next midnight is excluded.
            to = Fmt.Unix(d.AddDays(1)) - 1;
        }
        // Newest events first, so the 250-row cap in Reload keeps the most recent ones.
        return [.. h.In(from, to, _type).OrderByDescending(e => e.Ts)];
    }

    void Reload()
    {
        var h = Hist.Get(App.Data);
        if (_now == 0) _now = Fmt.Now;
        var (from, to) = Range(h);
        // The calendar covers at most the last 730 days. With period "all" and events 5 years old,
        // it starts at to minus 730 days, while the table still spans everything.
        _map.Set(h.In(from, to, _type), Math.Max(from, to - 730 * Fmt.Day), to);

        var list = Selection(h, out _, out _);
        _dayRow.Visibility = _day is null ? Visibility.Collapsed : Visibility.Visible;
        _dayNote.Text = _day is { } d ? $"Showing {d:dddd d MMMM yyyy} only." : "";

        _caption.Text = (_type == 0 ? "Events" : Types.First(t => t.Value == _type).Label).ToUpperInvariant();
        EventList.Fill(_table, [.. list.Take(MaxRows)],
            Recorder.Status.Imported ? "Nothing of this kind in this period." : "Reading Windows' logs…");

        // Each row may stand for several events, so the shown total sums Count rather than
        // counting rows.
        var rows = list.Sum(e => e.Count);
        _count.Text = list.Count == 0 ? "" :
            list.Count <= MaxRows
                ? $"{rows:N0} event{(rows == 1 ? "" : "s")}. Click one for what happened and what it usually means."
                : $"Showing the newest {MaxRows} of {list.Count:N0}. Choose a shorter period or a day, or export the lot as CSV.";
    }

    void Save(bool csv)
    {
        var h = Hist.Get(App.Data);
        var list = Selection(h, out var from, out var to);
        // "Blue screens" becomes "blue-screens", giving a suggested name of
        // "blackbox-blue-screens".
        var name = _type == 0 ? "events" : Types.First(t => t.Value == _type).Label.ToLowerInvariant().Replace(' ', '-');
        var path = Kit.AskFile($"blackbox-{name}", csv ? "csv" : "pdf", csv ? "CSV file" : "PDF document");
        // A null path means the file dialog was cancelled, and nothing is saved or shown.
        if (path is null) return;

        try
        {
            if (csv)
            {
                var n = Core.Export.Events(list, path);
                _note.Text = $"Saved {n:N0} events.";
            }
            else
            {
                // The PDF is built from the same from/to as the table, so a chosen day narrows the
                // report to that day.
                Report.Range(h, from, to, _type, Licensing.Version, path);
                _note.Text = "Report saved.";
                Kit.Open(path);
            }
            _note.Foreground = Kit.Good;
        }
        catch (Exception e)
        {
            _note.Foreground = Kit.Bad;
            _note.Text = "Could not save: " + e.Message;
        }
    }

    public override void Shown() { _note.Text = ""; _rev = -1; }

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        _now = d.Now;
        Reload();
    }
}
