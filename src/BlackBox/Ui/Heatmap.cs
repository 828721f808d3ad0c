/*
 * Lays out one rounded square per day in columns of Monday-to-Sunday weeks, with month labels
 * along the top and a legend below. Each day is coloured by the most serious event type logged
 * that day, or otherwise by how many events it had. Set groups the events by local calendar day
 * into a dictionary that both the squares and the tooltip read. Each render recomputes the day
 * under the pointer into _over, which the mouse-up handler reads to raise Click with that date.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Blackbox.Core;

namespace Blackbox.Ui;

/// <summary>One cell a day, lined up GitHub-style in weeks. Click a day to drill in.</summary>
public sealed class Heatmap : Chart
{
    const double Top = 20, LeftPad = 34;
    List<EventRow> _events = new();
    readonly Dictionary<DateTime, List<EventRow>> _days = new();
    DateTime _from, _to;
    DateTime? _over;

    public Action<DateTime>? Click;

    public Heatmap()
    {
        Height = 7 * 15 + Top + 26;
        // Click fires with whatever day the last render found under the pointer, including a day
        // with no events.
        MouseLeftButtonUp += (_, _) => { if (_over is { } d) Click?.Invoke(d); };
    }

    public void Set(IEnumerable<EventRow> events, long from, long to)
    {
        _events = events.ToList();
        _to = Fmt.Local(to).Date;
        _from = Fmt.Local(from).Date;
        // DayOfWeek is 0 for Sunday, so a Sunday start moves back 6 days and a Wednesday (3) moves
        // back 2.
        _from = _from.AddDays(-(((int)_from.DayOfWeek + 6) % 7));   // week begins Monday
        _days.Clear();
        // Keys are local dates at midnight, the same form as the dates the render loop builds by
        // adding days to _from.
        foreach (var e in _events) { var d = Fmt.Local(e.Ts).Date; if (!_days.TryGetValue(d, out var l)) _days[d] = l = new(); l.Add(e); }
        InvalidateVisual();
    }

    /// <summary>
    /// A blue screen outranks an unexpected shutdown, which outranks everything else. Otherwise
    /// each event adds its Count capped at 5: a single event with Count 12 adds 5, giving alpha
    /// 200, and a total of 7 or more gives full opacity.
    /// </summary>
    static Brush Shade(List<EventRow> list)
    {
        if (list.Any(e => e.Type == EvType.BlueScreen)) return Kit.Blue;
        if (list.Any(e => e.Type == EvType.Unexpected)) return Kit.Violet;
        int n = list.Sum(e => Math.Min(e.Count, 5));
        return Kit.Alpha(Kit.Accent, n >= 7 ? (byte)255 : n >= 4 ? (byte)200 : n >= 2 ? (byte)140 : (byte)85);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        // _to stays default until Set has run, so nothing is drawn before data arrives.
        if (w < 120 || _to == default) return;
        dc.DrawRectangle(Brushes.Transparent, null, new(0, 0, w, ActualHeight));
        int weeks = (int)((_to - _from).TotalDays / 7) + 1;
        // Cells share the width right of the weekday labels across all weeks, floored to whole
        // pixels and held between 5 and 26. For example, a width of 434 over 20 weeks gives 20.
        double cell = Math.Clamp(Math.Floor((w - LeftPad) / weeks), 5, 26);
        double gap = cell >= 9 ? 3 : 1, box = cell - gap;
        Height = Top + 7 * cell + 26;

        string[] days = { "Mon", "", "Wed", "", "Fri", "", "Sun" };
        for (int i = 0; i < 7; i++)
            if (days[i] != "") dc.DrawText(Text(days[i], Kit.Faint, 10.5), new(0, Top + i * cell + (box - 13) / 2));

        _over = null;
        double lastMonth = -100;
        for (int col = 0; col < weeks; col++)
        {
            var monday = _from.AddDays(col * 7);
            double x = LeftPad + col * cell;
            // A month label goes on the first column whose Monday is day 1 to 7 of a month, unless
            // it would start within LeftPad pixels of the previous label. January labels also show
            // the year.
            if (monday.Day <= 7 && x - lastMonth > LeftPad)
            {
                dc.DrawText(Text(monday.ToString(monday.Month == 1 ? "MMM yyyy" : "MMM"), Kit.Dim, 10.5), new(x, 0));
                lastMonth = x;
            }
            for (int dow = 0; dow < 7; dow++)
            {
                var day = monday.AddDays(dow);
                // The last column stops at _to, so the grid can end partway through a week.
                if (day > _to) break;
                var r = new Rect(x, Top + dow * cell, box, box);
                bool any = _days.TryGetValue(day, out var list);
                dc.DrawRoundedRectangle(any ? Shade(list!) : Kit.Panel2, null, r, 2, 2);
                // The hit area spans the whole cell, so the gap to the right of a square and below
                // it still selects that day.
                if (Hover is { } p && p.X >= x && p.X < x + cell && p.Y >= r.Y && p.Y < r.Y + cell) _over = day;
            }
        }

        // legend
        double lx = LeftPad, ly = Top + 7 * cell + 8;
        void Legend(string name, Brush brush)
        {
            dc.DrawRoundedRectangle(brush, null, new(lx, ly + 2, 10, 10), 2, 2);
            var t = Text(name, Kit.Dim, 10.5);
            dc.DrawText(t, new(lx + 15, ly));
            lx += t.Width + 30;
        }
        Legend("Blue screen", Kit.Blue);
        Legend("Unexpected shutdown", Kit.Violet);
        Legend("Other events, darker for more", Kit.Alpha(Kit.Accent, 170));
        Legend("Nothing logged", Kit.Panel2);

        if (_over is { } hovered && Hover is { } pointer)
        {
            // The column and weekday are recomputed from the date so the outline lands on the
            // hovered square, using the same Monday-first shift as Set.
            int col = (int)((hovered - _from).TotalDays / 7), dow = ((int)hovered.DayOfWeek + 6) % 7;
            dc.DrawRoundedRectangle(null, new(Kit.Fg, 1), new(LeftPad + col * cell - 1, Top + dow * cell - 1, box + 2, box + 2), 2, 2);
            var tip = new List<string> { hovered.ToString("ddd d MMM yyyy") };
            if (_days.TryGetValue(hovered, out var list))
                tip.AddRange(list.GroupBy(e => e.Type).OrderBy(g => g.Key)
                    .Select(g => $"{g.Sum(e => e.Count)} × {(g.Sum(e => e.Count) == 1 ? EvType.Name(g.Key) : EvType.Plural(g.Key)).ToLowerInvariant()}"));
            else tip.Add("Nothing logged");
            Tip(dc, tip.ToArray(), pointer.X, pointer.Y);
        }
        // The hand cursor shows only when a Click handler is attached and the hovered day has
        // events.
        Cursor = _over != null && Click != null && _days.ContainsKey(_over.Value) ? Cursors.Hand : Cursors.Arrow;
    }
}
