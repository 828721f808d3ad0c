/*
 * The tests' world: the stand-in game's level with the plug-in loaded once per run, as the loader
 * does, from a settings file written beforehand; the Coroner and menu stand-ins are loaded with it.
 * Fresh starts each test on a new landing with Alice (slot 0, the local player) at (0, 0, 0) and
 * Bob, Carol and Dave 20 m away from her and each other, and the settings back at what the file
 * gave. Wait runs engine steps of 1/30 s, as the game does.
 */
using System;
using System.IO;
using BlackBox;
using StandInGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlackBox.Tests;

internal static class World
{
    public static readonly Level Level;
    /// <summary>The level is always hosted, as the game is even for one player; peers may join on Port.</summary>
    public static Session Session { get; private set; }
    public static int Port { get; private set; } = Peer.FreePort();

    static World()
    {
        var dir = Path.Combine(Path.GetTempPath(), "blackbox-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // Out of range or list on purpose: the load test reads them back clamped.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "zenlebex.lethalcompany.blackbox.cfg"),
            "[Tape]\nMap samples per second = 1\nMax tapes per day = 99\n\n[Privacy]\nVideo quality = Ultra\n");
        Directory.SetCurrentDirectory(dir);
        Level = Level.Build();
        Loader.Load(coroner: true, menu: true);
        Session = Session.Host(Level, Port);
    }

    /// <summary>
    /// Stops the network and hosts anew on another port, so that nothing a peer sent before is still
    /// in flight; the plug-in drops its buffers when it sees the network down.
    /// </summary>
    public static void Rehost()
    {
        Session.Net.Shutdown();
        Wait(0.1f);
        Level.Round.ClientPlayerList.Clear();
        Port = Peer.FreePort();
        Session = Session.Host(Level, Port);
    }

    /// <summary>A new landing, nobody dead, no tapes, nothing playing, the settings as loaded.</summary>
    public static void Fresh()
    {
        Run("leave");
        Wait(0.1f);
        Plugin.TapeSeconds.Value = 15f;
        Plugin.AfterSeconds.Value = 3f;
        Plugin.MaxTapesPerDay.Value = 32;
        Plugin.AutoPlay.Value = false;
        Plugin.ShowKiller.Value = true;
        Plugin.ShowUnseenEnemies.Value = true;
        Plugin.DefaultLayout.Value = Layout.Split;
        Plugin.RecordMyView.Value = Plugin.RecordMyAudio.Value = Plugin.RecordMyVoice.Value = true;
        Plugin.VideoQuality.Value = "Low";
        MediaRecorder.MaxBytes = Net.MaxMediaBytes;
        var screen = Level.Monitor;
        if (screen.mesh.sharedMaterials[screen.materialIndex] == screen.offScreenMat) screen.SwitchScreenButton();
        Run("spawn 0 Alice", "spawn 1 Bob", "spawn 2 Carol", "spawn 3 Dave", "move 0 0 0 0 0", "move 1 20 0 0", "move 2 0 0 20", "move 3 -20 0 0", "land");
        Wait(0.1f);
    }

    /// <summary>World commands, as the stand-in game's README lists them, sent to every peer; each must be understood.</summary>
    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Assert.Null(Session.World(c));
    }

    public static void Wait(float seconds)
    {
        for (float t = 0; t < seconds - 1e-4f; t += 1f / 30f) Engine.Step(1f / 30f);
    }

    /// <summary>Kills a player and waits out the after-window, so the tape is sealed.</summary>
    public static Tape KillAndSeal(string who, string cause, string coronerText = "")
    {
        Run($"kill {who} {cause} {coronerText}".Trim());
        Wait(Plugin.AfterSeconds.Value + 0.4f);
        return TapeStore.Newest;
    }

    /// <summary>What the terminal shows after a player types the line.</summary>
    public static string Type(string line) => Commands.Terminal(Level, line);

    /// <summary>What the map monitor shows now.</summary>
    public static string Monitor() => Commands.Monitor(Level);
}
