/*
 * Recording: when a death becomes a tape, what goes on it, which deaths make none, the tape cap,
 * the wipe on leaving, the key of a second death, the events the recorder notices, and the killer
 * it names, all through world commands on the stand-in level.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace BlackBox.Tests;

public class RecorderTests
{
    [Fact]
    public void DeathBecomesTapeOnceItsAfterWindowHasPassed()
    {
        // Steps of 0.35 s sample every step, so the samples fall 15.05 s before the death and
        // 3.15 s after it: inside the 0.2 s of slack that snapshots get, outside the exact window
        // that events get.
        static void Steps(int n)
        {
            for (int i = 0; i < n; i++) UnityEngine.Engine.Step(0.35f);
        }
        World.Fresh();
        Steps(10);
        World.Run("flicker");
        Steps(40);
        World.Run("hurt 1 20");
        Steps(3);
        World.Run("kill 1 Mauling");
        Steps(9);
        Assert.Empty(TapeStore.Tapes);
        Steps(1);

        var tape = Assert.Single(TapeStore.Tapes);
        Assert.Equal(16, tape.Key);
        Assert.Equal("Bob", tape.VictimName);
        Assert.Equal(-15.05f, tape.Snaps[0].Time, 0.01f);
        Assert.Equal(3.15f, tape.Snaps[^1].Time, 0.01f);
        // The flicker 15.4 s before the death is outside the exact window.
        Assert.DoesNotContain(tape.Events, e => e.Type == EventType.LightsFlicker);
        Assert.Contains(tape.Events, e => e.Type == EventType.Death && e.Entity == 1 && e.Time == 0f);
        Assert.Contains(tape.Events, e => e.Type == EventType.Damage && e.Value == 20 && e.Time < -0.7f);
    }

    [Fact]
    public void DeadAtLandingAbandonedOrWhileLeavingMakesNoTape()
    {
        World.Fresh();
        World.Run("leave");
        World.Wait(0.1f);
        World.Run("kill 2 Mauling", "land");
        World.Wait(0.5f);
        World.Run("kill 1 Abandoned");
        World.Wait(0.5f);
        World.Run("leaving", "kill 3 Mauling");
        World.Wait(4f);
        Assert.Empty(TapeStore.Tapes);
    }

    [Fact]
    public void CapDropsTheOldestAndLeavingWipesAll()
    {
        World.Fresh();
        Plugin.MaxTapesPerDay.Value = 2;
        World.KillAndSeal("1", "Mauling");
        World.KillAndSeal("2", "Mauling");
        World.KillAndSeal("3", "Mauling");
        Assert.Equal(["Carol", "Dave"], TapeStore.Tapes.Select(t => t.VictimName));

        World.Run("leave");
        World.Wait(0.1f);
        Assert.Empty(TapeStore.Tapes);
    }

    [Fact]
    public void SameSlotDyingAgainGetsTheNextKey()
    {
        World.Fresh();
        Assert.Equal(16, World.KillAndSeal("1", "Mauling").Key);
        World.Level.Players[1].isPlayerDead = false;
        World.Wait(0.5f);
        Assert.Equal(17, World.KillAndSeal("1", "Mauling").Key);
    }

    [Fact]
    public void EventsAreTakenOnChangesAndFromThePatchedGameCalls()
    {
        World.Fresh();
        // Before landing nothing is kept.
        World.Run("leave");
        World.Wait(0.1f);
        World.Run("flicker", "land", "door 1 close 21 0 0", "bigdoor 1 close 22 0 0", "turret 1 stop 60 0 0");
        World.Wait(5.3f);
        World.Run("hold 1 shovel");
        World.Wait(0.5f);
        World.Run("pocket 1", "hurt 1 10");
        World.Wait(0.5f);
        World.Run("hold 1 lamp");
        World.Wait(0.5f);
        World.Run("drop 1", "door 1 open", "bigdoor 1 open");
        World.Wait(0.5f);
        World.Run("door 1 open", "bigdoor 1 open");
        World.Wait(0.5f);
        World.Run("door 1 close", "turret 1 fire");
        World.Wait(1f);
        World.Run("turret 1 stop");
        World.Wait(0.5f);
        World.Run("turret 1 fire", "mine 1 80 0 0", "flicker", "power off", "power on", "enemy 7 Thumper 20 0 1", "grab 7 1");
        World.Wait(3f);
        var tape = World.KillAndSeal("1", "Crushing");

        int Count(EventType t) => tape.Events.Count(e => e.Type == t);
        Assert.Equal(1, Count(EventType.Damage));
        Assert.Equal(1, Count(EventType.ItemDropped));
        Assert.Equal(1, Count(EventType.Grabbed));
        Assert.Equal(1, Count(EventType.DoorOpened));
        Assert.Equal(1, Count(EventType.DoorClosed));
        Assert.Equal(1, Count(EventType.BigDoorOpened));
        Assert.Equal(0, Count(EventType.BigDoorClosed));
        Assert.Equal(2, Count(EventType.TurretFiring));
        Assert.Equal(1, Count(EventType.MineExploded));
        Assert.Equal(1, Count(EventType.LightsFlicker));
        Assert.Equal(1, Count(EventType.PowerOff));
        Assert.Equal(1, Count(EventType.PowerOn));
        Assert.False(tape.Events.Single(e => e.Type == EventType.PowerOff).HasPos);
        Assert.Equal("THUMPER", tape.Killer);
    }

    [Fact]
    public void KillerIsTheHolderThenANearMineThenTheCause()
    {
        World.Fresh();
        World.Run("enemy 7 Thumper 40 0 40", "grab 7 1");
        var held = World.KillAndSeal("1", "Crushing");
        Assert.Equal(("THUMPER", false), (held.Killer, held.KillerIsGuess));

        // A mine 3 m off in the last two seconds beats a targeting enemy right beside Carol.
        World.Run("enemy 8 Bracken 0 0 21", "target 8 2", "mine 2 3 0 20");
        World.Wait(0.5f);
        Assert.Equal("LANDMINE", World.KillAndSeal("2", "Blast").Killer);

        // Ten metres is too far for the mine, so the cause names it.
        World.Run("mine 3 -30 0 0");
        World.Wait(0.5f);
        Assert.Equal("EXPLOSION (blast)", World.KillAndSeal("3", "Blast").CauseText);
    }

    [Fact]
    public void FiringTurretCountsOnlyForGunshots()
    {
        World.Fresh();
        World.Run("turret 1 fire 100 0 0");
        World.Wait(5.3f);
        World.Run("kill 1 Gunshots", "kill 2 Mauling");
        World.Wait(3.3f);
        Assert.Equal("TURRET", TapeStore.Get(16).Killer);
        Assert.Null(TapeStore.Get(32).Killer);
        Assert.Equal("mauling", TapeStore.Get(32).CauseText);
    }

    [Fact]
    public void NearestEnemyWithinSixMetresIsLikelyAndTargetingCountsCloser()
    {
        World.Fresh();
        // Bob at (20, 0, 0): the hoarder 2 m off scores 5, the targeting jester 4 m off scores 4.
        World.Run("enemy 5 Hoarder 22 0 0", "enemy 6 Jester 20 0 4", "target 6 1", "enemy 9 Giant 0 0 27");
        var tape = World.KillAndSeal("1", "Mauling");
        Assert.Equal("likely JESTER (mauling)", tape.CauseText);
        // The giant is 7 m from Carol: too far, so the cause decides.
        Assert.Equal("CRUSHED", World.KillAndSeal("2", "Crushing").Killer);
    }

    [Fact]
    public void CauseTextIsCoronersWhenLoadedAndLeavesTheKillerOutWhenHidden()
    {
        World.Fresh();
        Assert.Equal("FALL (Fell into a pit)", World.KillAndSeal("1", "Gravity", "Fell into a pit").CauseText);

        Plugin.ShowKiller.Value = false;
        var coroner = Chainloader.PluginInfos["com.elitemastereric.coroner"];
        Chainloader.PluginInfos.Remove("com.elitemastereric.coroner");
        try
        {
            Assert.Equal("gravity", World.KillAndSeal("2", "Gravity", "Fell off the catwalk").CauseText);
        }
        finally
        {
            Chainloader.PluginInfos["com.elitemastereric.coroner"] = coroner;
        }
    }
}
