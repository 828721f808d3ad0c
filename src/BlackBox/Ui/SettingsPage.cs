/*
 * Runs the settings page: alert switches, a per-day app-crash threshold, theme pills, the dump
 * panel, a button to re-read Windows' logs, a start-up switch and an About table. Shown copies
 * stored settings into the controls. It clears _loaded first, so Save and PickTheme do nothing
 * until loading is done. Save and PickTheme each load the settings fresh and change only their own
 * fields. Update rebuilds the About table only when the live data revision changes. The static
 * autostart helpers read and write a per-user Run registry value that starts the app with --tray.
 */
using System.IO;
using Blackbox.Core;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;
using WpfTextBox = System.Windows.Controls.TextBox;
using StackPanel = System.Windows.Controls.StackPanel;

namespace Blackbox.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Windows starts the values under this per-user key at sign-in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Index order matches the pill values 0, 1 and 2; the name is what gets stored as the theme.
    /// </summary>
    static readonly string[] ThemeNames = ["system", "light", "dark"];

    readonly System.Windows.Controls.CheckBox _crashOn, _appOn, _hardwareOn, _autostart;
    readonly WpfTextBox _appCount;
    readonly System.Windows.Controls.TextBlock _saved, _importNote;
    readonly WpfPanel _themes;
    readonly DumpPanel _dumps;
    readonly Table _about;
    /// <summary>
    /// False while Shown is filling the controls, so changes made during loading are not written
    /// back.
    /// </summary>
    bool _loaded;
    public override string Title => "Settings";

    // -------- alerts --------

    static System.Windows.Controls.CheckBox Check(string text) => new() { Content = text,
        Foreground = Kit.Fg, FontSize = 13, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };

    /// <summary>
    /// Each part is an element or a string; strings become text through Kit.T, and any other type
    /// fails the cast. Every item gets an 8-pixel gap on its right, and the row gets 10 pixels
    /// below it.
    /// </summary>
    static System.Windows.FrameworkElement Line(params object[] parts)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        foreach (var p in parts)
        {
            var e = p as System.Windows.FrameworkElement ?? Kit.T((string)p);
            e.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            e.Margin = new(0, 0, 8, 0);
            row.Children.Add(e);
        }
        return row;
    }

    public SettingsPage()
    {
        _crashOn = Check("When I sign in after a blue screen or an unexpected shutdown, tell me what happened");
        _appOn = Check("Tell me when the same app has crashed more than");
        _hardwareOn = Check("Tell me when a hardware error is logged");
        _autostart = Check("Start Blackbox in the notification area when I sign in");
        _appCount = new() { Width = 56 };
        _saved = Kit.T("", 12.5, Kit.Good, sel: true);
        _importNote = Kit.T("", 12.5, Kit.Dim, sel: true);
        _dumps = new();
        _about = new(("", 1, false), ("", 3, false));
        var save = new WpfButton { Content = "Save", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        var importAgain = new WpfButton { Content = "Read Windows' logs again", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The note only reports the request; the rescan itself runs through App.
        importAgain.Click += (_, _) => { App.Rescan(force: true); _importNote.Text = "Reading everything again now. Nothing already recorded is removed or duplicated."; };
        // Start-up is written to the registry as soon as the box is clicked, not by the Save
        // button.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = System.Windows.VerticalAlignment.Center;

        // The values are indexes into ThemeNames, with 0 selected until Shown sets the stored
        // theme.
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, PickTheme);

        Content = Kit.Stack(14,
            Kit.Titled("Alerts", Kit.Stack(0,
                Line(_crashOn),
                Line(_appOn, _appCount, "times in one day"),
                Line(_hardwareOn),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. Clicking one opens the event it is about.", 12, Kit.Faint, sel: true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Blue-screen dump files", _dumps),
            Kit.Titled("Windows' logs", Kit.Stack(8, importAgain, _importNote)),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart,
                Kit.T("Blackbox collects while it sits in the notification area, and can tell you about a blue screen at sign-in only if it starts then. Whatever it misses while closed it reads from Windows' logs the next time it opens, as long as Windows still has it.", 12, Kit.Faint, sel: true))),
            Kit.Titled("About this installation", _about));
    }

    void PickTheme(int choice)
    {
        if (!_loaded) return;
        // Only Theme is changed, so unsaved edits to the alert controls are not saved by picking a
        // theme.
        var s = App.Data.LoadSettings();
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data.LoadSettings();
        _crashOn.IsChecked = s.CrashOn;
        _appOn.IsChecked = s.AppOn;
        _appCount.Text = s.AppCount.ToString();
        _hardwareOn.IsChecked = s.HardwareOn;
        ((System.Windows.Controls.RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        // Read from the registry, not from the settings, so it reflects the Run value as it
        // stands.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _importNote.Text = "Blackbox reads them by itself when it opens, within seconds of Windows logging a crash, and every half hour.";
        _dumps.Refresh();
        _loaded = true;
        // A revision of -1 makes the next Update rebuild the About table even if the data has not
        // changed.
        _rev = -1;
    }

    void Save()
    {
        if (!_loaded) return;
        // For example, " 5 " is accepted after trimming, while "0", "101" and "abc" are rejected
        // with the message below.
        if (!int.TryParse(_appCount.Text.Trim(), out var count) || count is < 1 or > 100)
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = $"\"{_appCount.Text}\" is not valid. Enter a whole number from 1 to 100.";
            _appCount.Focus();
            return;
        }
        // Settings are reloaded and only the four alert fields overwritten, so the stored theme is
        // kept.
        var s = App.Data.LoadSettings();
        s.CrashOn = _crashOn.IsChecked == true;
        s.AppOn = _appOn.IsChecked == true;
        s.AppCount = count;
        s.HardwareOn = _hardwareOn.IsChecked == true;
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
    }

    // -------- about --------

    int _rev = -1;

    public override void Update(LiveData d)
    {
        // Rebuilding the table is skipped while the live data revision is unchanged.
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        var h = Hist.Get(App.Data);
        var last = d.Status.Last;
        // The first event is labelled as the start of the record, so the "since" date relies on
        // the events being stored oldest first.
        var oldest = h.Events.FirstOrDefault();
        // Sums each event's Count rather than counting entries, so an entry can stand for several
        // occurrences.
        int Got(int type) => h.Events.Where(e => e.Type == type).Sum(e => e.Count);

        // Stability days are yyyymmdd integers, split into year, month and day by /10000, /100 %
        // 100 and % 100. Label cells (column 0) are dimmed.
        _about.SetRows([
            ["Version", Licensing.Version],
            ["Licence", Licensing.ShortLabel(Licensing.Status)],
            ["Events on record", oldest != null ? $"{h.Events.Sum(e => e.Count):N0} since {Fmt.Local(oldest.Ts):d MMM yyyy}" : "None yet"],
            ["Of which", string.Join(", ", EvType.All.Select(t =>
            {
                var c = Got(t);
                // Only a count of exactly 1 uses the singular, so 0 reads as plural.
                return $"{c:N0} {(c == 1 ? EvType.Name(t) : EvType.Plural(t)).ToLowerInvariant()}";
            }))],
            ["Stability index", h.Stability.Count > 0 ? $"{h.Stability.Count:N0} days, from {h.Stability[0].Day / 10000}-{h.Stability[0].Day / 100 % 100:00}-{h.Stability[0].Day % 100:00}" : "None from Windows yet"],
            ["Changes on record", $"{h.Changes.Count:N0} Windows updates, driver changes and program installs"],
            ["Reliability Monitor", last == null ? "Not read yet"
                : (last.ReliabilityOk ? $"Readable, {last.ReliabilityRecords:N0} records" : "Not readable: " + last.ReliabilityNote)],
            ["Built-in reference", $"{Reference.Entries} stop codes, exception codes and error codes"],
            ["Logs last read", d.Status.LastImport > 0 ? Fmt.WhenSec(d.Status.LastImport) : "Not yet"],
            ["Kept for", "Ever. Nothing is deleted, so the history outlives Windows' own logs."],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())],
        ], static (_, c) => c == 0 ? Kit.Dim : Kit.Fg);
    }

    // -------- autostart --------

    public static bool AutostartOn()
    {
        // A missing key gives null and so false; only the presence of the value is checked, not
        // the path it holds.
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Blackbox") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            // The path is quoted so a folder with spaces still runs. Any failure is only logged,
            // so the checkbox can show a state the registry does not have until the page is next
            // shown.
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // Start minimised, so sign-in is not greeted by a big window.
            if (on) k.SetValue("Blackbox", $"\"{Environment.ProcessPath}\" --tray");
            else k.DeleteValue("Blackbox", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// <summary>Turns start-up on once for an installed copy, unless the registry already
    /// records that the decision was made; after that it never does so again.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // An uninstaller beside the program marks an installed copy; without it, nothing is
            // changed.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;   // a portable copy
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Blackbox");
            // The marker is written before enabling, so start-up is turned on at most once and a
            // later choice to switch it off is not undone.
            if (k.GetValue("AutostartSet") != null) return;
            k.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
