/*
 * Plots stability index readings as a line on a one-to-ten scale across the chosen time range,
 * with date labels below and a short mark at the baseline for each crash event. Set trims the
 * readings to the range and keeps only crash-type events. Rendering maps times and values through
 * the local X and Y functions, which are shared by the grid, the labels, the marks, the line and
 * the hover readout. Hovering shows the reading nearest the pointer along with that local day's
 * crash total.
 */
using System.Windows;
using System.Windows.Media;
using Blackbox.Core;

namespace Blackbox.Ui;

/// <summary>Windows' own rating of how the machine has been, out of ten, with the days it logged
/// the bad stuff tucked under it. Every other view here is something we made up; this one is the
/// number the OS keeps for itself.</summary>
public sealed class IndexChart : Chart
{
    long _from, _to;
    List<StabilityRow> _days = new();
    List<EventRow> _events = new();

    public IndexChart() => Height = 190;

    public void Set(List<StabilityRow> days, IEnumerable<EventRow> events, long from, long to)
    {
        // Readings are kept from one Fmt.Day before the start, so one just before the range can
        // still begin the line, which X pins to the left edge.
        _days = days.Where(d => d.Ts >= from - Fmt.Day && d.Ts <= to).ToList();
        _events = events.Where(e => EvType.IsCrash(e.Type) && e.Ts >= from && e.Ts <= to).ToList();
        // Pushing _to past _from keeps the divisor in X from being zero when the range is empty or
        // reversed.
        _from = from; _to = Math.Max(to, from + 1);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 80) return;
        dc.DrawRectangle(Brushes.Transparent, null, new(0, 0, w, h));

        // The index runs from one to ten.
        const double left = 26, top = 8;
        double right = w - 6, bottom = h - 22, pw = right - left, ph = bottom - top;
        // X pins out-of-range times to the plot edges. Y pins values to 1–10, so a reading of 5.5
        // sits exactly halfway up the plot.
        double X(long t) => left + Math.Clamp((double)(t - _from) / (_to - _from), 0, 1) * pw;
        double Y(double v) => bottom - (Math.Clamp(v, 1, 10) - 1) / 9 * ph;
        var grid = new Pen(Kit.Line, 1);
        foreach (int v in new[] { 1, 4, 7, 10 })
        {
            double y = Math.Round(Y(v)) + 0.5;
            dc.DrawLine(grid, new(left, y), new(right, y));
            var t = Text(v.ToString(), Kit.Dim, 11);
            dc.DrawText(t, new(left - t.Width - 8, y - t.Height / 2));
        }

        long days = (_to - _from) / Fmt.Day;
        // The label step widens with the range. A 30-day range gets weekly labels, and a 365-day
        // range gets monthly labels that include the year.
        int step = days <= 14 ? 2 : days <= 45 ? 7 : days <= 120 ? 14 : days <= 400 ? 30 : 91;
        double last = double.MinValue;
        for (var day = Fmt.Local(_from).Date.AddDays(1); Fmt.Unix(day) <= _to; day = day.AddDays(step))
        {
            var label = Text(day.ToString(step >= 30 ? "MMM yyyy" : "d MMM"), Kit.Dim, 11);
            double x = X(Fmt.Unix(day)) - label.Width / 2;
            // A label that would start within 10 pixels of the previous one, or run past the right
            // edge, is skipped rather than moved.
            if (x < last + 10 || x + label.Width > w) continue;
            dc.DrawText(label, new(x, bottom + 4));
            last = x + label.Width;
        }

        // A mark above the baseline for each crash, taller for system-level ones.
        foreach (var e in _events)
            dc.DrawRectangle(Kit.Alpha(Kit.TypeColor(e.Type), 200), null,
                new(X(e.Ts) - 1, bottom - (EvType.IsSystem(e.Type) ? 14 : 7), 2, EvType.IsSystem(e.Type) ? 14 : 7));

        // This early return comes after the grid, labels and crash marks are already drawn, so
        // only the line is left out.
        if (_days.Count == 0)
        {
            var none = Text("Windows has no stability index for this period", Kit.Faint, 12);
            dc.DrawText(none, new(left + (pw - none.Width) / 2, top + (ph - none.Height) / 2));
            return;
        }
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The line starts at the first kept reading and joins the rest in the order Set kept
            // them.
            ctx.BeginFigure(new(X(_days[0].Ts), Y(_days[0].Index)), false, false);
            foreach (var d in _days.Skip(1)) ctx.LineTo(new(X(d.Ts), Y(d.Index)), true, true);
        }
        dc.DrawGeometry(null, new Pen(Kit.Accent, 2) { LineJoin = PenLineJoin.Round }, geo);
        // A single reading makes a line of zero length, so a dot marks it instead.
        if (_days.Count == 1) dc.DrawEllipse(Kit.Accent, null, new(X(_days[0].Ts), Y(_days[0].Index)), 3, 3);

        if (Hover is { } p && p.X >= left && p.X <= right)
        {
            // The nearest reading is chosen by horizontal pixel distance alone.
            var d = _days.MinBy(d => Math.Abs(X(d.Ts) - p.X))!;
            var at = new Point(X(d.Ts), Y(d.Index));
            dc.DrawEllipse(Kit.Bg, new(Kit.Accent, 2), at, 4, 4);
            var day = Fmt.Local(d.Ts).Date;
            // The crash total sums Count over the kept crash events that fall on the same local
            // date as the reading.
            int crashes = _events.Where(e => Fmt.Local(e.Ts).Date == day).Sum(e => e.Count);
            Tip(dc, new[] { $"{day:ddd d MMM yyyy}",
                $"Stability index {d.Index:0.0} of 10",
                crashes == 0 ? "Nothing crashed that day" : $"{crashes} crash{(crashes == 1 ? "" : "es")} or freeze{(crashes == 1 ? "" : "s")} that day" },
                at.X, p.Y);
        }
    }
}
