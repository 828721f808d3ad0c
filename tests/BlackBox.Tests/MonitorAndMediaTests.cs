/*
 * The replay on the map monitor, read as the stand-in game's `monitor` command reads the screen,
 * and the victim's own video and sound: what the recorder cuts at a death, the track's bytes, and
 * the menu that changes the settings they depend on.
 */
using System.Linq;
using Xunit;

namespace BlackBox.Tests;

public class MonitorAndMediaTests
{
    [Fact]
    public void ReplayShowsHeaderTimelineIconsAndEventLabels()
    {
        World.Fresh();
        World.KillAndSeal("1", "Mauling");
        World.Type("blackbox 1");
        // The timeline runs from -15.0s to +3.0s, so 15.5 s of playback puts the playhead just
        // past the death, where the KILLED label sits at 0.0s.
        World.Wait(15.5f);
        var screen = World.Monitor();
        Assert.Contains("text \"BOB  -  mauling\"", screen);
        Assert.Contains("text \"TAPE 1/1\"", screen);
        Assert.Contains("text \"-15.0s\"", screen);
        Assert.Contains("text \"+3.0s\"", screen);
        Assert.Contains("view: SPLIT    switch button: change view    power button: stop", screen);
        Assert.Contains("icon E1/Dot", screen);
        Assert.Contains("text \"KILLED  0.0s\"", screen);
    }

    [Fact]
    public void ButtonsChangeTheViewAndStopDuringAReplayAndDoTheGamesThingOtherwise()
    {
        World.Fresh();
        World.KillAndSeal("0", "Mauling");
        World.Type("blackbox 1");
        World.Wait(0.1f);
        // During a replay the radar switch button changes the layout instead of the radar target.
        // Starting from Split, three presses give Map, Video, Split.
        Layout Press()
        {
            World.Level.Monitor.SwitchRadarTargetForward(true);
            World.Wait(0.1f);
            return MonitorView.CurrentLayout;
        }
        Assert.Equal([Layout.Map, Layout.Video, Layout.Split], new[] { Press(), Press(), Press() });
        // The index is still 0, so the replay took those presses and the game's radar never
        // switched.
        Assert.Equal(0, World.Level.Monitor.targetTransformIndex);
        World.Level.Monitor.SwitchScreenButton();
        World.Wait(0.1f);
        Assert.False(MonitorView.Replaying);
        Assert.StartsWith("monitor: live radar", World.Monitor());

        // With the replay stopped, both buttons are the game's again: the press moves the radar
        // target to index 1, and the power button turns the monitor off.
        Press();
        Assert.Equal(1, World.Level.Monitor.targetTransformIndex);
        World.Level.Monitor.SwitchScreenButton();
        Assert.Equal("monitor: off", World.Monitor());
    }

    [Fact]
    public void TapeWithoutMediaStaysOnTheMap()
    {
        World.Fresh();
        // With every recording switch off, the tape has no media. It is listed as map only, and
        // the view button cannot leave Map.
        Plugin.RecordMyView.Value = Plugin.RecordMyAudio.Value = Plugin.RecordMyVoice.Value = false;
        var tape = World.KillAndSeal("0", "Mauling");
        Assert.True(tape.MediaUnavailable);
        Assert.Null(tape.Media);
        Assert.Contains("[map only]", World.Type("blackbox"));
        World.Type("blackbox 1");
        World.Wait(0.1f);
        World.Level.Monitor.SwitchRadarTargetForward(true);
        World.Wait(0.1f);
        Assert.Equal(Layout.Map, MonitorView.CurrentLayout);
    }

    [Fact]
    public void BannerShowsForTenSecondsAfterATapeIsSealed()
    {
        World.Fresh();
        World.KillAndSeal("1", "Mauling");
        Assert.Contains("text \"BLACK BOX: BOB   -   type BLACKBOX on the terminal\"", World.Monitor());
        // After ten seconds the banner is gone and the live radar shows again.
        World.Wait(10f);
        Assert.StartsWith("monitor: live radar", World.Monitor());
    }

    [Fact]
    public void ReplayStopsTwoSecondsPastItsEnd()
    {
        World.Fresh();
        World.KillAndSeal("1", "Mauling");
        World.Type("blackbox 1");
        // The window is 15 s before and 3 s after the death, plus 2 s: 20 s in all. So 19.8 s is
        // still playing and 20.2 s has stopped.
        World.Wait(19.8f);
        Assert.True(MonitorView.Replaying);
        World.Wait(0.4f);
        Assert.False(MonitorView.Replaying);
    }

    [Fact]
    public void AutoPlayPlaysANewTapeOnTheHost()
    {
        World.Fresh();
        Plugin.AutoPlay.Value = true;
        World.KillAndSeal("1", "Mauling");
        // Key 16 is slot 1's first tape, so with AutoPlay on the host plays it without any
        // terminal command.
        Assert.Equal(16, MonitorView.PlayingKey);
    }

    [Fact]
    public void LocalDeathCutsTheWindowIntoVideoAndSoundThatTheReplayShows()
    {
        World.Fresh();
        World.Run("talk 0 on");
        World.Wait(16f);
        // The voice has run 16 s before the mine goes off, so the 15 s window holds speech
        // throughout and the blast only at its end.
        World.Run("mine 1 5 0 5");
        World.Wait(0.5f);
        var m = World.KillAndSeal("0", "Blast").Media;

        // 15 s at 16000 samples a second gives 240000 samples. A frame count of 215 to 235 in 15 s
        // is roughly 15 frames a second.
        Assert.Equal((320, 192), (m.Width, m.Height));
        Assert.All(m.FrameTimes, t => Assert.InRange(t, -15f, 0f));
        Assert.True(m.FrameTimes[0] < -14.8f && m.FrameTimes[^1] > -0.35f);
        Assert.InRange(m.Frames.Count, 215, 235);
        Assert.Equal(15 * 16000, m.AudioSamples);
        // The voice sounds throughout, the mine from half a second before the death.
        var pcm = Adpcm4.Decode(m.Adpcm, m.AudioSamples);
        // The first 16000 samples are the first second, voice alone. The last 8000 are the final
        // half second, where the blast peaks above 0.5.
        Assert.InRange(pcm.Take(16000).Max(), 0.1f, 0.4f);
        Assert.True(pcm.Skip(pcm.Length - 8000).Select(System.Math.Abs).Max() > 0.5f);

        World.Type("blackbox 1");
        World.Wait(10f);
        var screen = World.Monitor();
        Assert.Contains("image VideoImg shows Texture2D 320x192", screen);
        Assert.Contains("line Wave of ", screen);
        Assert.Contains("speaker plays BlackBoxTape", screen);
    }

    [Fact]
    public void VoiceSwitchedOffLeavesTheTapeEvenWhenRecordedBefore()
    {
        // Switched off right at the death, then half a second (some ticks) before it.
        foreach (float gap in new[] { 0f, 0.5f })
        {
            World.Fresh();
            World.Run("talk 0 on");
            World.Wait(2f);
            Plugin.RecordMyVoice.Value = false;
            World.Wait(gap);
            var m = World.KillAndSeal("0", "Mauling").Media;
            // Every decoded sample stays near zero, though the voice was on for 2 s before the
            // switch went off.
            Assert.All(Adpcm4.Decode(m.Adpcm, m.AudioSamples), s => Assert.InRange(s, -0.01f, 0.01f));
        }
    }

    [Fact]
    public void SoundEndsAtTheLastStepThePlayerWasAlive()
    {
        // At 5 map samples a second the death is seen up to 0.2 s after the kill, on a later step.
        World.Fresh();
        World.Wait(2f);
        float alive = UnityEngine.Time.time;
        var tape = World.KillAndSeal("0", "Mauling");
        // The track's end, AudioStart plus samples over 16000, must match the time taken before
        // the kill, not the later step on which the death was seen.
        Assert.Equal(alive - tape.RealDeathTime, tape.Media.AudioStart + tape.Media.AudioSamples / 16000f, 0.01f);
    }

    [Fact]
    public void TrackPastTheSizeLimitLosesItsOldestFrames()
    {
        World.Fresh();
        World.Wait(5f);
        // Lowering the cap forces a trim. The first frame must move later than -4 s while the last
        // stays near the death, so frames go from the front.
        MediaRecorder.MaxBytes = 50_000;
        var m = World.KillAndSeal("0", "Mauling").Media;
        Assert.True(m.Serialize().Length <= 50_000);
        Assert.True(m.FrameTimes[0] > -4f && m.FrameTimes[^1] > -0.35f);
    }

    [Fact]
    public void TrackSurvivesItsBytesAndAnythingElseIsRefused()
    {
        // 1001 samples of a sine at half amplitude, encoded and then decoded, to compare after the
        // round trip.
        var pcm = Enumerable.Range(0, 1001).Select(i => (float)System.Math.Sin(i / 10.0) * 0.5f).ToArray();
        var track = new MediaTrack
        {
            Width = 4, Height = 2, Frames = [[1, 2, 3], [4]], FrameTimes = [-1.5f, -0.5f],
            AudioStart = -2f, AudioSamples = pcm.Length, Adpcm = Adpcm4.Encode(pcm),
        };
        var bytes = track.Serialize();
        var back = MediaTrack.Deserialize(bytes);
        Assert.Equal(track.Frames, back.Frames);
        Assert.Equal(track.FrameTimes, back.FrameTimes);
        Assert.Equal((4, 2, -2f), (back.Width, back.Height, back.AudioStart));
        var sound = Adpcm4.Decode(back.Adpcm, back.AudioSamples);
        // ADPCM's step starts small, so the first samples lag; after those it follows closely.
        Assert.All(Enumerable.Range(20, pcm.Length - 20), i => Assert.InRange(sound[i] - pcm[i], -0.05f, 0.05f));

        // Copies the bytes and writes an int's four bytes over them at the given offset.
        byte[] Altered(int at, int value)
        {
            var b = (byte[])bytes.Clone();
            System.BitConverter.GetBytes(value).CopyTo(b, at);
            return b;
        }
        // One byte short or one byte extra is each refused with null rather than an exception.
        Assert.Null(MediaTrack.Deserialize(bytes.Take(bytes.Length - 1).ToArray()));
        Assert.Null(MediaTrack.Deserialize([.. bytes, 0]));
        Assert.Null(MediaTrack.Deserialize(Altered(16, 3)));            // frame count
        Assert.Null(MediaTrack.Deserialize(Altered(24, -1)));           // first frame's length
        Assert.Null(MediaTrack.Deserialize(Altered(31, System.BitConverter.SingleToInt32Bits(-1.6f)))); // times out of order
        Assert.Null(MediaTrack.Deserialize(Altered(bytes.Length - 509, 1000)));  // samples against ADPCM length
    }

    [Fact]
    public void MenuHoldsTheSettingsAndWhatItSetsIsWhatThePluginReads()
    {
        World.Fresh();
        var keys = ModMenu.Menu.Settings.Where(s => s.Mod == "BlackBox").Select(s => s.Entry.Definition.Key).ToList();
        // The menu holds 14 entries under the BlackBox mod, and a value set there is read straight
        // back from Plugin.
        Assert.Equal(14, keys.Count);
        Assert.Contains("Record my voice", keys);
        Assert.NotNull(ModMenu.Menu.Set("Max tapes per day", "3"));
        Assert.Equal(3, Plugin.MaxTapesPerDay.Value);
        // 100 is past the range's upper end, so the setting clamps to 30.
        ModMenu.Menu.Set("Seconds before death", "100");
        Assert.Equal(30f, Plugin.TapeSeconds.Value);
    }
}
