/*
 * Shows whether the blue-screen dump folder can be read and, when only an administrator can open
 * it, offers a button that runs an elevated read. Refresh picks one of three states from
 * Dumps.Check and from whether Paths.DumpsFile already exists, and sets the heading, body text and
 * button visibility. Include runs Dumps.RequestElevatedRead off the UI thread, reports the outcome
 * in the note line, triggers a rescan when it succeeds, and then calls Refresh again. The _busy
 * flag keeps a second click from starting another elevated read while one is pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Blackbox.Core;

namespace Blackbox.Ui;

/// <summary>
/// Starts Blackbox once more, as an administrator, to read the blue-screen dump files.
/// Windows lets only administrators open the dump folder, so the user's own consent,
/// through Windows' approval prompt, is the route taken.
/// </summary>
public sealed class DumpPanel : StackPanel
{
    private readonly TextBlock _head;
    private readonly TextBlock _text;
    private readonly TextBlock _note;
    private readonly Button _include;
    /// <summary>
    /// Set while an elevated read is pending, so repeated clicks on the button return at once.
    /// </summary>
    private bool _busy;

    public DumpPanel()
    {
        _head = Kit.T("", 15, null, true);
        _text = Kit.T("", 13, Kit.Dim, false, true);
        _note = Kit.T("", 12.5, Kit.Good, false, true);

        _include = new Button { Content = "Include blue-screen dump files", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };

        Children.Add(_head);

        _text.Margin = new Thickness(0, 6, 0, 0);
        Children.Add(_text);

        Children.Add(_include);

        _note.Margin = new Thickness(0, 8, 0, 0);
        _note.Visibility = Visibility.Collapsed;
        Children.Add(_note);

        // The handler awaits Include, so the panel is updated on the UI thread after the elevated
        // read returns.
        _include.Click += async (_, _) => await Include();

        // Fills in the heading and text straight away, so the panel never shows its empty initial
        // strings.
        Refresh();
    }

    private async System.Threading.Tasks.Task Include()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        Say("Waiting for Windows' administrator prompt…", Kit.Dim);

        // This can sit on Windows' consent prompt for as long as the user takes to answer.
        var o = await System.Threading.Tasks.Task.Run(Dumps.RequestElevatedRead);

        // Cleared before the outcome is reported, so the button works again whatever the result
        // was.
        _busy = false;

        switch (o)
        {
            case Dumps.Outcome.Done:
                // Reads back the file the elevated process wrote, to report how many dumps it
                // held. For example, a count of 1 gives "1 dump file read" and a count of 3 gives
                // "3 dump files read".
                var made = Dumps.Load(Paths.DumpsFile);
                Say(made.Count == 0
                    ? "Done. The folder holds no dump files."
                    : "Done. " + made.Count + " dump file" + (made.Count == 1 ? "" : "s") + " read; adding what they say to the history now.", Kit.Good);
                // Rescans so the newly read dump data reaches the event history.
                App.Rescan(false);
                break;

            case Dumps.Outcome.Cancelled:
                Say("The administrator prompt was declined, so nothing was read.", Kit.Watch);
                break;

            default:
                Say("That did not work. The details are in Blackbox's log file.", Kit.Bad);
                break;
        }

        // Re-evaluates the panel so the heading now reports the count that was read.
        Refresh();
    }

    private void Say(string text, Brush color)
    {
        _note.Text = text;
        _note.Foreground = color;
        _note.Visibility = Visibility.Visible;
    }

    public void Refresh()
    {
        int sent;
        var access = Dumps.Check(out sent);
        // -1 means no elevated read has ever written Paths.DumpsFile. This keeps "never read"
        // apart from "read and found zero files".
        var had = File.Exists(Paths.DumpsFile) ? Dumps.Load(Paths.DumpsFile).Count : -1;

        if (access == Dumps.Access.NoFolder)
        {
            _head.Text = "This PC has no blue-screen dump files";
            _text.Text = "Windows writes a small dump file to " + Dumps.Folder + " at each blue screen. That folder does not exist here, so Windows has not written one, and there is nothing to include. Blackbox works from the event logs and Reliability Monitor.";
            _include.Visibility = Visibility.Collapsed;
            return;
        }

        // Any access state other than NoFolder and NeedsAdmin means this account reads the folder
        // directly, so the button is not needed.
        if (access != Dumps.Access.NeedsAdmin)
        {
            _head.Text = sent == 0 ? "The dump folder is empty" : "Dump files are included (" + sent + " in the folder)";
            _text.Text = "This account can read " + Dumps.Folder + ", so Blackbox reads each dump file's stop code, parameters and crash time by itself.";
            _include.Visibility = Visibility.Collapsed;
            return;
        }

        // After an earlier elevated read, the heading shows the count from that time. The button
        // stays visible so a later blue screen can be included too.
        _head.Text = had >= 0 ? "Dump files were read (" + had + " at the time)" : "Dump files are not included";
        _text.Text = "Windows writes a small dump file to " + Dumps.Folder + " at each blue screen and lets only administrators open it. "
            + "The button starts Blackbox once more as an administrator, through Windows' own approval prompt, to read each file's stop code, parameters and crash time"
            + (Dumps.FindDebugger() != null ? ", and to ask Windows' debugging tools, which this PC has, which driver was responsible. " : ". ")
            + "Nothing is changed on the PC, and declining the prompt changes nothing. Until then Blackbox works from the event logs alone."
            + (had >= 0 ? " Press it again after a new blue screen." : "");
        _include.Visibility = Visibility.Visible;
    }
}
