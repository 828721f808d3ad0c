/*
 * Draws one rounded bar per count, scaled against the largest count, with a label under every
 * LabelEvery-th bar, a tooltip for the bar under the pointer, and a message when every count is
 * zero. Set replaces the counts, the labels and the tooltip naming function together and asks for
 * a redraw. Values and labels are read by the same index.
 */
using System.Windows;
using System.Windows.Media;

namespace Blackbox.Ui;

/// <summary>Plain vertical bars over named buckets. The bucketing and the naming belong to the
/// caller; this only knows how to draw a list of counts, highlight one, and say so out loud.</summary>
public sealed class CountBars : Chart
{
    int[] _values = Array.Empty<int>();
    string[] _labels = Array.Empty<string>();
    Func<int, string> _name = i => i.ToString();
    public int LabelEvery = 1;

    public CountBars() => Height = 150;

    public void Set(int[] values, string[] labels, Func<int, string> name)
    {
        _values = values; _labels = labels; _name = name;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 60 || _values.Length == 0) return;
        dc.DrawRectangle(Brushes.Transparent, null, new(0, 0, w, h));

        const double top = 16, bottom = 20;
        double plot = h - bottom, barH = plot - top, slot = w / _values.Length;
        double barW = Math.Clamp(slot * 0.7, 3, 34);
        // Math.Max keeps the divisor at one or more, so an all-zero list gives heights of zero
        // instead of dividing by zero, and the zero check below skips those bars.
        int max = Math.Max(1, _values.Max());
        dc.DrawLine(new(Kit.Line, 1), new(0, Math.Round(plot) + 0.5), new(w, Math.Round(plot) + 0.5));

        // The focused bar is the slot the pointer's X falls in: with a slot of 20, a pointer at X
        // 45 picks bar 2. A missing pointer or a negative Y gives no focus.
        int focus = Hover is { Y: >= 0 } p ? (int)(p.X / slot) : -1;
        for (int i = 0; i < _values.Length; i++)
        {
            double cx = slot * i + slot / 2;
            double bh = (double)_values[i] / max * barH;
            // Non-zero bars get at least 2 pixels of height so small counts stay visible. The
            // hovered bar uses the foreground brush, bars at the maximum use full accent, and the
            // rest use a faded accent.
            if (_values[i] > 0)
                dc.DrawRoundedRectangle(
                    i == focus ? Kit.Fg : _values[i] == max ? Kit.Accent : Kit.Alpha(Kit.Accent, 150),
                    null, new(cx - barW / 2, plot - Math.Max(bh, 2), barW, Math.Max(bh, 2)), 2, 2);
            if (i % LabelEvery == 0)
            {
                var t = Text(_labels[i], Kit.Dim, 10.5);
                dc.DrawText(t, new(cx - t.Width / 2, plot + 4));
            }
        }
        // The bounds check drops pointer positions that map past the last bar index.
        if (focus >= 0 && focus < _values.Length && Hover is { } q)
            Tip(dc, new[] { _name(focus), $"{_values[focus]:N0} event{(_values[focus] == 1 ? "" : "s")}" }, q.X, q.Y);
        if (_values.All(v => v == 0))
        {
            var none = Text("Nothing in this period", Kit.Faint, 12);
            dc.DrawText(none, new((w - none.Width) / 2, top + (barH - none.Height) / 2));
        }
    }
}
