/*
 * Builds the detail page for one recorded event. Load fetches the event from App.Data and stacks
 * cards: a toolbar with copy and PDF export, the recorded facts, reference text about the code,
 * and raw source fields. For System-type events it adds the warnings logged in the six hours
 * before, changes from the seven days before, and a DumpPanel for blue screens that lack dump
 * data. Load stores the event id and the Recorder revision. Update rebuilds the page through Load
 * when the live data's revision differs. The page that opens this one sets Back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Blackbox.Core;

namespace Blackbox.Ui;

public sealed class EventPage : PageBase
{
    /// <summary>
    /// Zero means nothing has been loaded yet, and Update ignores data changes until Load succeeds.
    /// </summary>
    private long _id;
    private string _title = "Event";
    /// <summary>
    /// Revision at the last successful Load. Update compares it with LiveData.Rev to decide whether
    /// to rebuild.
    /// </summary>
    private int _rev = -1;

    public override string Title
    {
        get { return _title; }
    }

    /// <summary>
    /// Back to whatever page opened this one.
    /// </summary>
    public System.Action Back;

    /// <summary>
    /// Builds a three-column table. The optional weights set the relative column widths and default
    /// to 1 : 1.7 : 1.6.
    /// </summary>
    private static Table Three(string a, string b, string c, double wa = 1, double wb = 1.7, double wc = 1.6)
    {
        return new Table(new[] { (a, wa, false), (b, wb, false), (c, wc, false) });
    }

    /// <summary>
    /// Returns false, leaving the id, revision, title and content as they were, when App.Data has
    /// no event with this id.
    /// </summary>
    public bool Load(long id)
    {
        var detailEvent = App.Data.Event(id);
        if (detailEvent == null)
        {
            return false;
        }

        _id = id;
        // Stamped before the page is built, so a revision change during the build still triggers a
        // rebuild on the next Update.
        _rev = Recorder.Revision;
        _title = EvType.Name(detailEvent.Type);
        var hist = Hist.Get(App.Data);
        var sections = new List<UIElement>();

        // ---- Toolbar -------------------------------------------------
        var back = Kit.Link("‹  Back", () =>
        {
            // Back is a public field that may never be assigned, so the link does nothing until
            // the opener sets it.
            if (Back != null)
            {
                Back();
            }
        });

        var note = Kit.T("", 12.5, Kit.Good);

        var copyBtn = new Button { Content = "Copy everything", Margin = new Thickness(10, 0, 0, 0) };
        var exportBtn = new Button { Content = "PDF report" };

        copyBtn.Click += (_, _) =>
        {
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard. The message is shown in the note instead of escaping the handler.
                Clipboard.SetText(Export.Text(App.Data, detailEvent));
                note.Foreground = Kit.Good;
                note.Text = "Copied.";
            }
            catch (Exception ex)
            {
                note.Foreground = Kit.Bad;
                note.Text = "Could not copy: " + ex.Message;
            }
        };

        exportBtn.Click += (_, _) =>
        {
            // The suggested file name carries the event's local time as yyyyMMdd-HHmm after
            // "blackbox-event-".
            var path = Kit.AskFile("blackbox-event-" + Fmt.Local(detailEvent.Ts).ToString("yyyyMMdd-HHmm"), "pdf", "PDF document");
            // A null path means the save dialog was dismissed, so nothing is written and the note
            // is left unchanged.
            if (path == null)
            {
                return;
            }

            try
            {
                Report.Event(App.Data, Hist.Get(App.Data), detailEvent, Licensing.Version, path);
                note.Foreground = Kit.Good;
                note.Text = "Report saved.";
                // Opens the saved PDF only after Report.Event returns without throwing.
                Kit.Open(path);
            }
            catch (Exception ex)
            {
                note.Foreground = Kit.Bad;
                note.Text = "Could not save: " + ex.Message;
            }
        };

        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(0, 0, 14, 0);
        tools.Children.Add(note);
        tools.Children.Add(exportBtn);
        tools.Children.Add(copyBtn);

        var topRow = new DockPanel();
        // The tools panel is added first and docked right, so the headline stack added next fills
        // the remaining width on the left.
        DockPanel.SetDock(tools, Dock.Right);
        topRow.Children.Add(tools);

        // The repeat count is appended only when it is above one. A count of 1200 reads "1,200
        // times that day" under an English culture.
        var when = Describe.When(detailEvent) + (detailEvent.Count > 1 ? "  ·  " + detailEvent.Count.ToString("N0") + " times that day" : "");
        topRow.Children.Add(Kit.Stack(6,
            back,
            Kit.T(Describe.Headline(detailEvent), 19, null, true, true),
            Kit.Stack(0, Kit.TypeTag(detailEvent.Type)),
            Kit.T(when, 13, Kit.Dim)));

        sections.Add(Kit.Card(topRow, 20));

        // ---- What was recorded ---------------------------------------
        var facts = Three("", "", "Read from", 0.9, 1.9, 1.5);
        // Column colours: the value column uses the foreground colour, the name column is dim and
        // the source column is faint.
        facts.SetRows(
            Facts.Of(detailEvent).Select(f => new[] { f.Name, f.Value, f.Source }).ToList(),
            (r, cl) => cl == 1 ? Kit.Fg : cl == 0 ? Kit.Dim : Kit.Faint,
            "Nothing to show yet.");

        sections.Add(Kit.Titled("What happened",
            Kit.Stack(10,
                Kit.T("Facts read from this PC. The right-hand column says where each one came from.", 12, Kit.Faint, false, true),
                facts)));

        // ---- What it means -------------------------------------------
        sections.Add(Kit.Titled("What this usually means", Meaning(detailEvent)));

        // ---- Around the event (the causal chain) ---------------------
        // The distinctive thing: the disk, memory, driver and hardware warnings
        // logged in the hours BEFORE the event, pulled from the System log.
        if (EvType.IsSystem(detailEvent.Type))
        {
            // Precursor warnings are grouped so that repeats of the same message become one row
            // with a count and a last time.
            var before = Facts.Grouped(App.Data.Precursors(detailEvent.Id));
            var precursor = new Table(new[]
            {
                ("About", 0.6, false), ("Logged by", 1.2, false), ("Times", 0.45, true), ("Last", 0.8, false), ("Message", 3.0, false)
            });
            // The System log is only opened when an event is opened, so until then this holds
            // nothing -- and an empty table must not read as "nothing went wrong before".
            var precursorEmpty = detailEvent.CtxDone
                ? "The System log holds no disk, memory, driver or hardware warnings for those six hours."
                : "Not read yet; Blackbox reads these after the event itself.";
            // The category cell is red for levels 1 and 2 (critical and error in the Windows event
            // log) and amber for higher levels such as warnings.
            precursor.SetRows(before.Select(g => new[] { g.Category, g.Provider + " " + g.Eid, g.Count.ToString("N0"), Fmt.Local(g.Last).ToString("d MMM HH:mm:ss"), g.Message }).ToList(),
                (r, cl) => cl == 4 ? Kit.Fg : cl == 0 ? (before[r].Level <= 2 ? Kit.Bad : Kit.Watch) : Kit.Dim,
                precursorEmpty);

            sections.Add(Kit.Titled("Logged in the six hours before", Kit.Stack(10,
                Kit.T("Disk, memory, driver and hardware warnings and errors from the System log. They happened first; that alone does not make them the cause.", 12, Kit.Faint, false, true),
                precursor)));

            // ---- What changed just before (the change timeline) ------
            // Windows updates, driver installs and program installs in the days before.
            var changeDate = detailEvent.Approx ? (detailEvent.BootTs ?? detailEvent.Ts) : detailEvent.Ts;
            // Approximate events are dated from their boot time when one is known. This keeps the
            // seven-day window anchored near the real crash.
            var changes = hist.ChangesBefore(changeDate, 7);
            var changeTable = new Table(new[] { ("When", 0.9, false), ("Kind", 0.8, false), ("What", 2.6, false), ("From", 2.0, false) });
            changeTable.SetRows(changes.Select(c => new[] { Fmt.Local(c.Ts).ToString("ddd d MMM, HH:mm"), ChangeKind.Name(c.Kind), c.Title, c.Detail }).ToList(),
                (r, cl) => cl == 2 ? Kit.Fg : cl == 1 ? Kit.ChangeColor(changes[r].Kind) : Kit.Dim,
                "No Windows update, driver install or program install is on record for the seven days before.");

            sections.Add(Kit.Titled("What changed before this",
                Kit.Stack(10,
                    Kit.T("Windows updates, driver installs and program installs in the seven days before, from the logs.", 12, Kit.Faint, false, true),
                    changeTable)));

            // ---- Dump files -------------------------------------------
            // A blue screen leaves a small dump file. Reading it needs administrator
            // rights, so Blackbox offers to include it.
            if (detailEvent.Type == EvType.BlueScreen)
            {
                // The dump panel is offered only when none of the event's source labels starts
                // with "Dump file", meaning no dump has been matched to this event yet.
                bool hasDump = false;
                foreach (var key in detailEvent.Src.Values)
                {
                    if (key.StartsWith("Dump file"))
                    {
                        hasDump = true;
                    }
                }

                if (!hasDump)
                {
                    sections.Add(Kit.Titled("The dump file", new DumpPanel()));
                }
            }
        }

        // ---- Raw backup ----------------------------------------------
        var raw = new StackPanel();
        // Sources with no fields are skipped, so each header always has a field block under it.
        foreach (var s in App.Data.Sources(detailEvent.Id).Where(s => s.Fields.Count > 0))
        {
            var head = Kit.T(s.Label + "  ·  logged " + Fmt.WhenSec(s.Ts), 12.5, null, true, true);
            // The first header gets no top margin and each later one gets 16, which separates the
            // record blocks.
            head.Margin = new Thickness(0, raw.Children.Count == 0 ? 0 : 16, 0, 8);
            raw.Children.Add(head);
            // Each field prints as "name: value". A field with only a name prints an empty value
            // instead of failing on a missing index.
            raw.Children.Add(Kit.Raw(string.Join(Environment.NewLine, s.Fields.Select(f => f[0] + ": " + (f.Length > 1 ? f[1] : "")))));
        }

        // Nothing was added above, so a placeholder line is shown instead of an empty area.
        if (raw.Children.Count == 0)
        {
            raw.Children.Add(Kit.T("No raw fields were kept for this event.", 12.5, Kit.Faint));
        }

        sections.Add(Kit.Titled("All raw fields",
            Kit.Stack(10,
                Kit.T("Every field of every record this event was built from, as logged. Select text to copy it, or use Copy everything.", 12, Kit.Faint, false, true),
                raw)));

        // The whole page is replaced on every Load, which lets Update rebuild it by calling Load
        // again.
        Content = Kit.Stack(14, sections.ToArray());
        return true;
    }

    private static UIElement Meaning(EventRow e)
    {
        // Renders the items as rows with a fixed 22-wide marker: "1.", "2." and so on when
        // numbered, otherwise a bullet.
        StackPanel List(string[] items, bool numbered)
        {
            var panel = new StackPanel();
            for (int i = 0; i < items.Length; i++)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
                var mark = Kit.T(numbered ? (i + 1) + "." : "•", 13, Kit.Accent, true);
                mark.Width = 22;
                DockPanel.SetDock(mark, Dock.Left);
                row.Children.Add(mark);
                row.Children.Add(Kit.T(items[i], 13, null, false, true));
                panel.Children.Add(row);
            }
            return panel;
        }

        var ctx = Kit.T("General reference text built into Blackbox. It was not read from this PC and is not a diagnosis of it.", 12, Kit.Faint, false, true);

        var r = Reference.For(e);
        // Without a reference entry, the code itself is shown with a search link, or only a note
        // when no code was recorded.
        if (r == null)
        {
            var code = Describe.Code(e);
            var none = Kit.T(code == ""
                ? "No code was recorded for this event, so there is nothing to look up."
                : "Blackbox has no reference entry for " + code + ", so it offers no explanation rather than a made-up one.", 13.5, null, false, true);

            if (code == "")
            {
                return Kit.Stack(10, ctx, none);
            }

            var search = Kit.Link("Search this code  ›", () => Kit.Open(Reference.SearchUrl(e)));
            search.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            return Kit.Stack(10, ctx, Kit.T(code, 18, null, true), none, search);
        }

        // The code appears in the heading only when it contains something other than digits.
        // "0x7E" is shown, while a purely numeric code such as "41" shows just the entry's name.
        var heading = Kit.T((r.Code != "" && !r.Code.All(char.IsDigit) ? r.Code + "   " : "") + r.Name, 16, null, true, true);

        return Kit.Stack(10,
            ctx,
            heading,
            Kit.T(r.Meaning, 13.5, null, false, true),
            Kit.Row(18, new[] { 1.0, 1.0 },
                Kit.Stack(8,
                    Kit.T("Commonly caused by, most likely first", 12, Kit.Dim, true),
                    List(r.Causes, true)),
                Kit.Stack(8,
                    Kit.T("Sensible first steps", 12, Kit.Dim, true),
                    List(r.Steps, false))));
    }

    public override void Update(LiveData d)
    {
        // This skips the rebuild when nothing changed since the last Load, or when no event has
        // been loaded.
        if (d.Rev == _rev || _id == 0)
        {
            return;
        }

        // If the event has disappeared, Load returns false and leaves _rev unchanged. The old
        // content stays, and the next Update tries again.
        Load(_id);
    }

}
