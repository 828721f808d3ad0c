/*
 * Loading the plug-in and the BLACKBOX terminal commands, typed on the stand-in terminal as a
 * player types them and read from the node the game then shows.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BlackBox.Tests;

public class LoadAndTerminalTests
{
    [Fact]
    public void LoadedPluginAnswersBlackboxWithItsEmptyList()
    {
        World.Fresh();
        Assert.Contains("No tapes yet.", World.Type("BLACKBOX"));
    }

    [Fact]
    public void SettingsComeFromTheFileClampedIntoTheirRanges()
    {
        World.Fresh();
        // The file said 1, 99 and Ultra: a range clamps to its ends, a list falls back to Low.
        Assert.Equal(5, Plugin.SampleRate.Value);
        var saved = File.ReadAllText(Path.Combine("BepInEx", "config", "zenlebex.lethalcompany.blackbox.cfg"));
        Assert.Contains("Max tapes per day = 32", saved);
        Assert.Contains("Video quality = Low", saved);
    }

    [Fact]
    public void ListNumbersRepeatedNamesAndMarksMediaAndPlaying()
    {
        World.Fresh();
        World.KillAndSeal("1", "Mauling");
        World.Level.Players[1].isPlayerDead = false;
        World.Wait(0.5f);
        World.KillAndSeal("1", "Crushing");
        World.KillAndSeal("0", "Gravity");
        World.Type("blackbox 2");
        var list = World.Type("BLACKBOX LIST");
        Assert.Contains("BLACK BOX: 3 TAPES", list);
        Assert.Contains("1. BOB  just now\n   mauling  [map]", list);
        Assert.Contains("2. BOB (2nd)  just now  << PLAYING\n   CRUSHED (crushing)  [map]", list);
        Assert.Contains("3. ALICE  just now\n   FALL (gravity)  [video+sound]", list);
        // A name plays that player's newest tape.
        World.Type("blackbox bob");
        Assert.Equal(17, MonitorView.PlayingKey);
    }

    [Fact]
    public void TapesAreChosenByNumberNameOrLast()
    {
        World.Fresh();
        World.Run("spawn 2 Sal");
        World.KillAndSeal("0", "Mauling");
        World.KillAndSeal("2", "Mauling");
        // Prefix beats substring, though Sal is newer; case and symbols do not count.
        World.Type("blackbox AL");
        Assert.Equal(0, MonitorView.PlayingKey);
        World.Type("blackbox s-a-l!");
        Assert.Equal(32, MonitorView.PlayingKey);
        World.Type("blackbox 1");
        Assert.Equal(0, MonitorView.PlayingKey);
        World.Type("blackbox last");
        Assert.Equal(32, MonitorView.PlayingKey);

        Assert.StartsWith("No tape number 3.\n\nBLACK BOX: 2 TAPES", World.Type("blackbox 3"));
        Assert.StartsWith("No tape for \"zed\".\n\nBLACK BOX: 2 TAPES", World.Type("blackbox zed"));
        World.Run("leave");
        Assert.Contains("Tapes play while the ship is landed.", World.Type("blackbox 1"));
    }

    [Fact]
    public void StopAndViewsNeedAReplayAndOtherSpellingsAreRead()
    {
        World.Fresh();
        Assert.EndsWith("\n\nNothing is playing.", World.Type("blackbox stop"));
        Assert.Contains("Nothing is playing. Type BLACKBOX", World.Type("BLACKBOX video"));
        // A lone BB is the game's; a trailing full stop and black-box still mean BLACKBOX.
        Assert.StartsWith("[There was no action supplied", World.Type("bb"));
        Assert.Contains("No tapes yet.", World.Type("black-box."));
        Assert.Contains("No tapes yet.", World.Type("bb list"));
    }
}
