/*
 * Builds the licence screen: a status card, the key entry or licence-owner buttons, what a licence
 * includes, and update checking and installing. Render rebuilds the status text and decides which
 * action panel shows. It runs on construction, on every Licensing.Changed event and whenever the
 * page is shown. Every button action goes through Busy, which ignores a click while another action
 * is still awaited and turns an unexpected exception into a log line and a red note. A found
 * update is kept in Licensing.PendingUpdate, so ShowPendingUpdate can show it again later and
 * Install reads the same value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace Blackbox.Ui;

/// <summary>
/// The licence and update screen. Always two parts: what licence you have (or
/// how to get one) and what updates are available.
/// </summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state = Kit.T("", 24, bold: true, selectable: false);
    readonly TextBlock _message = Kit.T("", 13.5, selectable: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, selectable: true);
    /// <summary>
    /// Holds the outcome of the last action, set through Say; Shown clears it so an old result does
    /// not reappear on a later visit.
    /// </summary>
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, selectable: true);

    /// <summary>
    /// Upper casing turns typed letters into capitals as they are entered; Activate later trims
    /// only the surrounding whitespace.
    /// </summary>
    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    readonly Button _activate = Btn("Activate");
    readonly Button _buy = Btn("Buy a licence");
    readonly Button _check = Btn("Check licence now");
    readonly Button _deactivate = Btn("Deactivate this PC");
    readonly Button _manage = Btn("Manage licence online");

    /// <summary>
    /// Render keeps exactly one of these two panels visible: the key panel while no licence is
    /// present, the owner panel once one is.
    /// </summary>
    readonly StackPanel _keyPanel;
    readonly StackPanel _ownerPanel;

    readonly TextBlock _updateText = Kit.T("", 13, selectable: true);
    readonly Button _updateCheck = Btn("Check for updates");
    readonly Button _install = Btn("Download and install");

    /// <summary>
    /// Set for the whole of an action by Busy; a second click during an await is dropped, not
    /// queued.
    /// </summary>
    bool _busy;

    public override string Title { get { return "Licence"; } }

    static Button Btn(string text)
    {
        return new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    }

    /// <summary>
    /// Lays the given controls out in a row, centring each FrameworkElement vertically so the text
    /// box and buttons line up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(kid);
        }
        return panel;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12,
                            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim),
                            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box does the same as clicking Activate.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // A single untitled column; the colour callback gives every cell Kit.Fg, and the empty
        // text never shows because the rows are fixed.
        var includes = new Table(("", 1, false));
        includes.SetRows(
        [
            new[] { "Blackbox keeps running after the 14-day trial: collecting, the timeline, patterns, event pages, reports, alerts and export" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The history recorded during the trial, carried straight on" },
        ], (_, _) => Kit.Fg, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12, includes,
                Kit.T("Blackbox is free to try for 14 days with every feature. After that it needs a licence: without one it stops collecting and shows only a trial-ended screen. What it has already recorded stays on this PC and is there again once a key is entered.", 12, Kit.Faint))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        // The install button stays hidden until an update is found.
        _install.Visibility = Visibility.Collapsed;

        // Subscribing and then rendering at once means the page shows the current status now and
        // follows every later change.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // The note is cleared before Render, so Render sees empty text and collapses it.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    // ------------------------------------------------------------------ licence

    void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // A full licence shows Kit.Good, a state that can still run (such as the trial)
        // Kit.Accent, and one that cannot run Kit.Watch.
        _state.Foreground = s.State == Mint.Client.LicenceState.Licensed ? Kit.Good
                          : s.CanRun ? Kit.Accent
                          : Kit.Watch;

        // Trial and Expired get fixed text and Licensed shows the status message as is; any other
        // state adds that the program has stopped.
        _message.Text = s.State switch
        {
            Mint.Client.LicenceState.Trial =>
                "Everything works during the trial. When it ends, Blackbox stops until a licence key is entered.",
            Mint.Client.LicenceState.Expired =>
                "The trial has ended, so Blackbox has stopped: it is not collecting crashes or sending alerts. "
                + "Enter a licence key to start it again. Everything recorded so far is kept.",
            Mint.Client.LicenceState.Licensed => s.Message,
            _ => s.Message + " Blackbox has stopped until this is sorted out; everything recorded so far is kept."
        };

        // With a licence that has an offline limit this gives two sentences joined by a space.
        // With no licence and no rejected file the list stays empty and the detail line is
        // collapsed.
        var bits = new List<string>();
        if (s.Licence is { } info)
        {
            bits.Add("Covers versions released until " + info.UpdatesUntil.ToString("d MMM yyyy") + ".");
            bits.Add(info.OfflineUntil is { } off
                ? "Works without reaching the licence server until " + off.LocalDateTime.ToString("d MMM yyyy") + "; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", bits);
        _detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Whether a licence object exists, not the state value, picks the panel.
        var activated = s.Licence != null;
        _keyPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        // Empty text hides the note; problem picks the red colour instead of the green.
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler. Process.Start may
            // return null, hence the conditional Dispose, which releases only the handle.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            // A failed launch is only logged; the user sees no message.
            Core.Log.Write("Open link: " + e.Message);
        }
    }

    async Task Busy(Func<Task> action)
    {
        // The check and set need no lock because the handlers and the code after each await run on
        // the UI thread.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e)
        {
            Core.Log.Write("Licence action: " + e);
            // The finally below clears _busy even when the action throws, so later clicks still
            // work.
            Say("Something went wrong: " + e.Message, problem: true);
        }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty key never reaches the server.
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }

        // Clears the previous note before the network call.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The box is cleared only on success, so a mistyped key can be corrected. Set runs either
        // way so a rejected result's status is shown too.
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        // The status is applied before the outcome is reported; any outcome other than the three
        // below leaves the note as it was.
        var result = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(result.Status);
        switch (result.Outcome)
        {
            case Mint.Client.CheckOutcome.Verified:
                Say("Confirmed with the licence server just now.");
                break;
            case Mint.Client.CheckOutcome.Unreachable:
                Say("The licence server could not be reached, so nothing changed.", problem: true);
                break;
            case Mint.Client.CheckOutcome.Rejected:
                Say(result.Status.Message, problem: true);
                break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        // The confirmation runs inside Busy, so no other action can start while it is open;
        // anything but OK returns without changes.
        var answer = MessageBox.Show(Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one?",
            "Blackbox", MessageBoxButton.OKCancel);
        if (answer != MessageBoxResult.OK) return;

        var done = await Licensing.Client.DeactivateAsync();
        // Reloads and then pushes the reloaded status through Set, so the panels follow whether
        // the deactivation actually took effect.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.",
            problem: !done);
    });

    // ------------------------------------------------------------------ update

    void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        // With nothing pending the existing update text is left as it is.
        if (update == null) return;

        // Size is divided by 1048576 to give megabytes, so 52428800 becomes 50.0 MB. TrimEnd drops
        // the trailing newline when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // Cleared first so a stale install button or pending update survives neither a failed
        // check nor a newer answer.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update != null)
            {
                ShowPendingUpdate();
            }
            else if (!result.Entitled)
            {
                // A newer version exists but falls outside the licence's update period, so nothing
                // is stored to install.
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. "
                                 + $"Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            }
            else
            {
                _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
            }
        }
        catch (Mint.Client.UpdateVerificationException e)
        {
            // An unverifiable update is never offered, even though it may be real.
            _updateText.Text = e.Message;
        }
        catch (Mint.Client.MintUnreachableException)
        {
            // Other exceptions fall through to Busy's generic message.
            _updateText.Text = "The update server could not be reached.";
        }
    });

    Task Install() => Busy(async () =>
    {
        // Without a pending update there is nothing to download.
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // Progress is created on the UI thread, so each report updates the text there; p is
            // read as a fraction, so 0.5 shows 50%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(path, update, silentArgs: "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // Quitting happens only after the launch returns; if launching throws, the catch below
            // runs and the app keeps running.
            App.QuitForUpdate();
        }
        catch (Mint.Client.UpdateVerificationException e)
        {
            _updateText.Text = e.Message;
        }
        catch (Mint.Client.MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (Win32Exception)
        {
            _updateText.Text = "The installer could not be started. Nothing was installed.";
        }
    });
}
