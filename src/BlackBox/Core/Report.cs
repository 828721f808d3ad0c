/*
 * Builds one-page PDF reports from the app's database and history through the Pdf writer, with the
 * private Sheet class doing the layout. Event covers one event: its facts, reference notes, for
 * system events the warnings and changes before it, then its raw logged fields. Range covers a
 * time span: totals, stability figures, grouped tables and a list of events. Both methods create a
 * Pdf and a Sheet, add blocks from top to bottom, and drop whatever no longer fits. Neither calls
 * NewPage, so every report is the single page the Pdf constructor makes, closed by Footer and
 * Save.
 */
namespace Blackbox.Core;


/// <summary>
/// Writes the PDFs you can attach to a complaint: one page about one crash, or every crash in a
/// range summarised for a laptop repair shop. Plain black text on white, so they look like a
/// document rather than an app screenshot.
/// Every line is taken from the database the app has built from the logs on this PC.
/// </summary>
public static class Report
{
    // A4 in PDF's fixed units, and the layout everything is measured against.
    private const double Left = 46, Right = Pdf.W - 46, Wide = Right - Left, Bottom = Pdf.H - 58;

    /// <summary>
    /// The leading space is needed because this text is appended straight after Stamp's closing
    /// full stop.
    /// </summary>
    private const string Disclaimer = " Facts are labelled with where they were read from on this PC. " +
        "The 'usually means' section is general reference text, not a diagnosis of this PC.";

    /// <summary>
    /// The date uses local time and the current culture's month names; any character Latin-1 cannot
    /// hold becomes a question mark when drawn.
    /// </summary>
    private static string Stamp(string version) =>
        $"Made by Blackbox {version} on {DateTime.Now:d MMM yyyy 'at' HH:mm} for {Environment.MachineName}, {Environment.OSVersion.VersionString}.";

    /// <summary>One event: what happened, the reference notes, what was logging nearby.</summary>
    public static void Event(Db db, Hist h, EventRow e, string version, string file)
    {
        var pdf = new Pdf();
        var s = new Sheet(pdf);

        // The subtitle is cut with an ellipsis to one line, so a long headline or machine name
        // cannot wrap into the next block.
        s.Title(Describe.Headline(e), $"{EvType.Name(e.Type)}  |  {Describe.When(e)}  |  {Environment.MachineName}");

        s.Heading("What happened", "read from this PC; the right-hand column says where");
        // 96 + 205 + 202 = 503; the middle column (the value) is bold, and the loop stops at the
        // first row that no longer fits.
        var wF = new[] { 96.0, 205, 202 };
        foreach (var f in Facts.Of(e))
            if (!s.Row(wF, new[] { f.Name, f.Value, f.Source }, new[] { 1, 2, 1 }, new[] { 0.30, 0.00, 0.45 }, 8.8, 3)) break;

        // Heading returns false when less than 34 units remain, and the whole section is then
        // skipped.
        if (s.Heading("What this usually means", "general reference, not read from this PC"))
        {
            var r = Reference.For(e);
            if (r != null)
            {
                // An empty code leaves the name on its own, without leading spaces.
                s.Para((r.Code != "" ? r.Code + "  " : "") + r.Name, 2, 9.5);
                s.Para(r.Meaning, 1, 9.5);
                s.Para("Commonly caused by, most likely first:", 1, 8.8, 0.30);
                // Bullet's result is not checked here, but once the sheet is full every later
                // block also fails, so nothing overlaps the footer.
                for (var i = 0; i < r.Causes.Length; i++) s.Bullet((i + 1) + ".", r.Causes[i], 9);
                s.Gap(3);
                s.Para("Sensible first steps:", 1, 8.8, 0.30);
                foreach (var st in r.Steps) s.Bullet("-", st, 9);
            }
            else s.Para("The built-in reference has no entry for " + Describe.Code(e)
                + ", so no explanation is offered. Search for the code as shown above.", 1, 9.5);
        }

        if (EvType.IsSystem(e.Type))
        {
            // At most six warning groups are listed, with a note giving the count of the rest.
            var pre = Facts.Grouped(db.Precursors(e.Id));
            if (s.Heading("Logged in the six hours before", "disk, memory, driver and hardware warnings from the System log"))
            {
                if (pre.Count == 0) s.Para(e.CtxDone ? "None in the System log for those hours." : "Not read yet.", 1, 9, 0.30);
                var wP = new[] { 58.0, 118, 62, 265 };
                foreach (var g in pre.Take(6))
                    if (!s.Row(wP, new[] { g.Category, $"{g.Provider} {g.Eid}", g.Count == 1 ? Fmt.Local(g.Last).ToString("HH:mm") : $"{g.Count} times", g.Message },
                        new[] { 2, 1, 1, 1 }, new[] { 0.0, 0.20, 0.20, 0.20 }, 8.2, 2)) break;
                if (pre.Count > 6) s.Para($"and {pre.Count - 6} more kinds of warning; see the app.", 1, 8.0, 0.45);
            }

            // An event with an approximate time is measured from its boot instead, when that is known.
            var changes = h.ChangesBefore(e.Approx ? e.BootTs ?? e.Ts : e.Ts, 7);
            if (s.Heading("What changed in the seven days before", "Windows updates, driver and program installs, from the logs"))
            {
                if (changes.Count == 0) s.Para("Nothing on record for those days.", 1, 9, 0.30);
                var wC = new[] { 78.0, 78, 347 };
                foreach (var c in changes.Take(7))
                    if (!s.Row(wC, new[] { Fmt.Local(c.Ts).ToString("d MMM HH:mm"), ChangeKind.Name(c.Kind), c.Title },
                        new[] { 1, 1, 1 }, new[] { 0.20, 0.20, 0.0 }, 8.2, 1))
                        break;
                if (changes.Count > 7) s.Para($"and {changes.Count - 7} more; see the app.", 1, 8.0, 0.45);
            }
        }

        if (s.Heading("Raw fields", "as logged"))
        {
            // shown counts the fields drawn, and total counts every field of every source that has
            // any.
            var shown = 0;
            int total = 0;
            foreach (var src in db.Sources(e.Id).Where(x => x.Fields.Count > 0))
            {
                total += src.Fields.Count;
                // Once the sheet is full, or a source label does not fit, the source is skipped.
                // Its fields still count towards total, so the note below reports every hidden
                // field.
                if (s.Full || !s.Para(src.Label + ", logged " + Fmt.WhenSec(src.Ts), 2, 8)) continue;
                foreach (var f in src.Fields)
                {
                    var v = f.Length > 1 ? f[1] : "";
                    // Only these three long free-text fields are cut, at 300 characters.
                    if ((f[0] == "Full text" || f[0] == "RawData" || f[0] == "Message") && v.Length > 300) v = v[..300] + " ... (complete in the app)";
                    if (!s.Row(new[] { 150.0, 353 }, new[] { f[0], v }, new[] { 3, 3 }, new[] { 0.35, 0.10 }, 7.2, 3)) break;
                    shown++;
                }
            }
            // y = 790 lies between Bottom (784) and the footer rule (798). Drawing straight on the
            // Pdf puts the note there even after the sheet is full.
            if (shown < total) pdf.Text(Left, 790, Pdf.Regular, 7.5, $"{total - shown} more raw fields did not fit on the page; they are in the app and in its Copy button.", 0.45);
        }

        s.Footer(Stamp(version) + Disclaimer);
        pdf.Save(file);
    }

    /// <summary>Every crash in a range, for the repair shop.</summary>
    public static void Range(Hist h, long from, long to, int type, string version, string file)
    {
        // Sorting by time, newest first, decides both the order of the event list and which events
        // are cut when it overflows.
        var events = h.In(from, to, type).OrderByDescending(e => e.Ts).ToList();
        var pdf = new Pdf();
        var s = new Sheet(pdf);

        var span = $"{Fmt.Local(from):d MMM yyyy} to {Fmt.Local(to):d MMM yyyy}";
        // Events are summed by Count rather than counted, because one row can stand for repeats;
        // for example, rows with counts 1 and 3 give 4 events.
        s.Title($"Crash report for {Environment.MachineName}",
            $"{span}  |  {(type == 0 ? "all event types" : EvType.Plural(type).ToLowerInvariant())}  |  {events.Sum(e => e.Count):N0} events");

        s.Heading("Totals", "read from this PC's logs and Reliability Monitor");
        // The totals follow EvType.All's order and leave out types with no events.
        var counts = EvType.All.Select(t => (Type: t, N: events.Where(e => e.Type == t).Sum(e => e.Count))).Where(p => p.N > 0).ToList();
        s.Para(counts.Count == 0 ? "Nothing on record in this period." : string.Join("  |  ", counts.Select(p => $"{EvType.Plural(p.Type)}: {p.N:N0}")), 2, 9.5);

        // A day of margin on each side takes in stability records just outside the range; latest
        // is the last record in the filtered list.
        var idx = h.Stability.Where(d => d.Ts >= from - Fmt.Day && d.Ts <= to + Fmt.Day).ToList();
        if (idx.Count > 0) s.Para($"Windows stability index (1 to 10): lowest {idx.Min(d => d.Index):0.0}, average " +
            $"{idx.Average(d => d.Index):0.0}, latest {idx[^1].Index:0.0}. From Reliability Monitor.", 1, 9, 0.2);
        var bs = h.LastBlueScreen;
        if (bs != null) s.Para($"Last blue screen on record: {Describe.When(bs)}, {Describe.Subject(bs)}.", 1, 9, 0.2);
        else s.Para("No blue screen on record.", 1, 9, 0.2);

        // The local function writes to the shared Sheet, and it adds nothing when there are no
        // groups or no room for the heading.
        void Table(string title, string note, List<Group> groups)
        {
            if (groups.Count == 0 || !s.Heading(title, note)) return;
            var w = new[] { 160.0, 44, 78, 78, 143 };
            // The header row's result is ignored: if it does not fit, Full is set and the first
            // data row returns at once.
            s.Row(w, new[] { "", "Count", "First seen", "Last seen", "" }, new[] { 1, 1, 1, 1, 1 },
                new[] { 0.45, 0.45, 0.45, 0.45, 0.45 }, 7.8, 1);
            foreach (var g in groups.Take(5))
                if (!s.Row(w, new[] { g.Name, g.Count.ToString("N0"), Fmt.Local(g.First).ToString("d MMM yyyy"), Fmt.Local(g.Last).ToString("d MMM yyyy"), g.Note },
                    new[] { 2, 1, 1, 1, 1 }, new[] { 0.0, 0.0, 0.20, 0.20, 0.35 }, 8.5, 1)) return;
        }
        Table("By program", "crashes and freezes", Patterns.ByApp(events));
        Table("By faulting module or driver", "as named in the logs", Patterns.ByModule(events));
        Table("By stop code", "blue screens", Patterns.ByStopCode(events));

        // An empty list gets no heading at all, and an empty note means only the heading text is
        // drawn.
        if (events.Count > 0 && s.Heading("Events, newest first", ""))
        {
            var w = new[] { 86.0, 84, 150, 78, 105 };
            int fit = 0;
            foreach (var e in events)
            {
                // A subject that stands for repeats gets a suffix; for example, Count 4 adds "
                // (x4)".
                if (!s.Row(w, new[] { Fmt.Local(e.Ts).ToString("d MMM yy HH:mm"), EvType.Name(e.Type),
                    Describe.Subject(e) + (e.Count > 1 ? $" (x{e.Count})" : ""), Describe.ShortCode(e), Describe.Module(e) },
                    new[] { 1, 1, 2, 3, 1 }, new[] { 0.2, 0.2, 0.0, 0.1, 0.2 }, 8.0, 1)) break;
                fit++;
            }
            // Saying the list was cut keeps one page from passing for the whole picture.
            if (fit < events.Count) pdf.Text(Left, 790, Pdf.Regular, 7.5, $"{events.Count - fit:N0} earlier events did not fit on the page; the CSV export has them all.", 0.45);
        }

        s.Footer(Stamp(version) + " Every figure was read from this PC's event logs, Reliability Monitor records or dump files; nothing is estimated.");
        pdf.Save(file);
    }

    // --------------------------------------------------------------------------------------------

    /// <summary>
    /// A page laid out top to bottom as text comes in. Every block measures itself before drawing,
    /// so nothing runs into the footer.
    /// </summary>
    private sealed class Sheet
    {
        private readonly Pdf P;
        /// <summary>
        /// Y is measured down from the top of the page; Pdf turns it into PDF's bottom-up
        /// coordinates.
        /// </summary>
        public double Y = 50;
        /// <summary>
        /// Room sets Full but never clears it, so after the first block that does not fit every
        /// later block also fails.
        /// </summary>
        public bool Full;   // nothing more of interest fits; callers stop rather than overlap

        public Sheet(Pdf pdf) => P = pdf;

        /// <summary>True if <paramref name="height"/> more units fit above the footer rule.</summary>
        private bool Room(double height)
        {
            if (Y + height > Bottom) Full = true;
            return !Full;
        }

        public void Title(string title, string under)
        {
            // This draws a 4 by 34 accent bar at the left margin. Title does not check Room, since
            // it is always the first block.
            P.Box(Left, Y - 4, 4, 34, 1, 0.31, 0);
            // The text starts at 60, which is Left + 14, so it is trimmed to Wide - 14.
            P.Text(60, Y + 12, Pdf.Bold, 17, Trim(title, Pdf.Bold, 17, Wide - 14));
            P.Text(60, Y + 27, Pdf.Regular, 9, Trim(under, Pdf.Regular, 9, Wide - 14), 0.35);
            Y += 48;
        }

        public bool Heading(string text, string note = "")
        {
            // A heading uses 30 units (8 of gap and 22 of advance), but it needs 34 free before it
            // is drawn.
            if (!Room(34)) return false;
            Y += 8;
            P.Text(Left, Y + 9, Pdf.Bold, 10.5, text.ToUpperInvariant());
            // The text is measured after Clean, like the text Text actually draws, so the note
            // starts 8 units after the heading.
            if (note != "") P.Text(Left + Pdf.Width(Pdf.Clean(text.ToUpperInvariant()), Pdf.Bold, 10.5) + 8, Y + 9, Pdf.Regular, 8, note, 0.45);
            P.Line(Left, Y + 14, Right, Y + 14);
            Y += 22;
            return true;
        }

        /// <summary>
        /// A paragraph. <paramref name="maxLines"/> keeps one long reference entry from eating the
        /// rest of the page.
        /// </summary>
        public bool Para(string text, int font = Pdf.Regular, double size = 9.5, double gray = 0, double indent = 0, int maxLines = 99)
        {
            var lines = Pdf.Wrap(text, font, size, Wide - indent);
            if (lines.Count > maxLines)
            {
                lines = lines.Take(maxLines).ToList();
                // The ellipsis marks the cut. It is added after wrapping, so the last line can end
                // up slightly wider than the column.
                lines[^1] += " ...";
            }
            // For example, at size 9.5 each line advances 12.54 units.
            double lh = size * 1.32;
            // The check covers the whole paragraph, so it is either drawn in full or not at all.
            if (!Room(lines.Count * lh)) return false;
            // Text positions by baseline, so 0.85 × size drops the first line below the current
            // top.
            foreach (var l in lines) { P.Text(Left + indent, Y + size * 0.85, font, size, l, gray); Y += lh; }
            Y += 2;
            return true;
        }

        public bool Bullet(string mark, string text, double size = 9.5)
        {
            // The wrap width matches the 16-unit indent of the text. Unlike Para, Bullet adds no
            // 2-unit gap after itself.
            var lines = Pdf.Wrap(text, Pdf.Regular, size, Wide - 16);
            double lh = size * 1.32;
            if (!Room(lines.Count * lh)) return false;
            P.Text(Left + 2, Y + size * 0.85, Pdf.Regular, size, mark, 0.30);
            foreach (var l in lines) { P.Text(Left + 16, Y + size * 0.85, Pdf.Regular, size, l); Y += lh; }
            return true;
        }

        /// <summary>
        /// A row of cells on one baseline. <paramref name="fonts"/>, <paramref name="grays"/> and the
        /// widths are per cell; each cell wraps within its column, up to <paramref name="maxLines"/> lines.
        /// </summary>
        public bool Row(double[] widths, string[] cells, int[] fonts, double[] grays, double size = 8.8, int maxLines = 4)
        {
            var wrapped = new List<List<string>>();
            for (int i = 0; i < widths.Length; i++)
            {
                // The 8 units taken off each width leave a gutter between columns. Missing cells
                // are drawn blank, but fonts and grays need an entry for every width.
                var l = Pdf.Wrap(i < cells.Length ? cells[i] : "", fonts[i], size, widths[i] - 8);
                if (l.Count > maxLines) { l = l.Take(maxLines).ToList(); l[^1] += " ..."; }
                wrapped.Add(l);
            }
            double lh = size * 1.30;
            // The row is as tall as its tallest cell; for example, at size 8.2 a 2-line cell gives
            // 2 × 10.66 + 3 = 24.32. Math.Max keeps an all-empty row one line tall.
            double rh = Math.Max(1, wrapped.Max(l => l.Count)) * lh + 3;
            if (!Room(rh)) return false;
            double x = Left;
            for (int c = 0; c < widths.Length; c++)
            {
                double yy = Y;
                foreach (var l in wrapped[c])
                {
                    P.Text(x, yy + size * 0.85, fonts[c], size, l, grays[c]);
                    yy += lh;
                }
                x += widths[c];
            }
            Y += rh;
            return true;
        }

        public void Gap(double h) => Y += h;

        /// <summary>One line, cut to its column with an ellipsis when it does not fit.</summary>
        private static string Trim(string text, int font, double size, double width)
        {
            text = Pdf.Clean(text);
            if (Pdf.Width(text, font, size) <= width) return text;
            while (text.Length > 4 && Pdf.Width(text + "...", font, size) > width) text = text[..^1];
            return text + "...";
        }

        public void Footer(string text)
        {
            P.Line(Left, Pdf.H - 44, Right, Pdf.H - 44);
            // The footer is placed at fixed positions below Bottom, whatever Y is, and any text
            // past two lines is dropped.
            var lines = Pdf.Wrap(text, Pdf.Regular, 7.5, Wide).Take(2).ToList();
            double yy = Pdf.H - 34;
            foreach (var l in lines) { P.Text(Left, yy, Pdf.Regular, 7.5, l, 0.45); yy += 10; }
        }
    }
}
