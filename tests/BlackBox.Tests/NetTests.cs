/*
 * Keeping every peer in step: the network rules of Net.cs, checked on a host run in the test with
 * bare peers sending media, and one job only two processes can show, with the stand-in game
 * joining as a client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using StandInGame;
using Xunit;

namespace BlackBox.Tests;

public class NetTests
{
    /// <summary>A new host, with no peers and nothing in flight, and sealed tapes for Bob, Carol and Dave (keys 16, 32, 48).</summary>
    static void HostWithTapes()
    {
        World.Rehost();
        World.Fresh();
        World.Run("kill 1 Mauling", "kill 2 Mauling", "kill 3 Mauling");
        World.Wait(3.4f);
    }

    /// <summary>Steps the engine in real time until the condition holds, for at most 30 s.</summary>
    static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out");
            World.Wait(1f / 30f);
            Thread.Sleep(15);
        }
    }

    static Peer Join()
    {
        var p = new Peer(World.Port);
        Until(() => World.Level.Round.ClientPlayerList.ContainsKey(p.Id));
        return p;
    }

    static void Settle()
    {
        Thread.Sleep(200);
        World.Wait(0.2f);
    }

    [Fact]
    public void MediaInPiecesIsRebuiltAndAttached()
    {
        HostWithTapes();
        using var bob = Join();
        var track = new MediaTrack { Width = 2, Height = 2, Frames = [new byte[30000]], FrameTimes = [-1f] };
        var bytes = track.Serialize();
        bob.Begin(16, bytes.Length);
        for (int off = 0; off < bytes.Length; off += 12 * 1024)
            bob.Chunk(16, off, bytes.Skip(off).Take(12 * 1024).ToArray());
        Until(() => TapeStore.Get(16).Media != null);
        Assert.Equal(30000, TapeStore.Get(16).Media.Frames[0].Length);
    }

    [Fact]
    public void BeginsThatAreEmptyTooLargeOrNotTheSendersAreRefusedAndALeaversDownloadNoLongerCounts()
    {
        HostWithTapes();
        var bob = Join();
        using var carol = Join();
        bob.Begin(16, 0);
        bob.Begin(16, Net.MaxMediaBytes + 1);
        bob.Begin(32, 100);
        Settle();
        Assert.Equal(0, TapeStore.Get(16).MediaExpectedBytes);
        Assert.Equal(0, TapeStore.Get(32).MediaExpectedBytes);

        // Bob leaves mid-download and comes back as a new client in his old slot: his first
        // 8 MiB no longer count, so with his new 8 MiB and Carol's in flight, Dave's 8 MiB just
        // fits under the 24 MiB cap.
        bob.Begin(16, Net.MaxMediaBytes);
        Settle();
        Assert.Equal(Net.MaxMediaBytes, TapeStore.Get(16).MediaExpectedBytes);
        bob.Dispose();
        Until(() => World.Level.Round.ClientPlayerList.Count == 2);
        using var bobAgain = Join();
        bobAgain.Begin(17, Net.MaxMediaBytes);
        carol.Begin(32, Net.MaxMediaBytes);
        Settle();
        Assert.Equal(Net.MaxMediaBytes, TapeStore.Get(32).MediaExpectedBytes);
        using var dave = Join();
        dave.Begin(48, Net.MaxMediaBytes);
        Settle();
        Assert.Equal(Net.MaxMediaBytes, TapeStore.Get(48).MediaExpectedBytes);
    }

    [Fact]
    public void StrayPiecesAreIgnoredASecondBeginDropsTheFirstAndBadBytesMeanNoMedia()
    {
        HostWithTapes();
        using var bob = Join();
        using var carol = Join();
        bob.Begin(16, 100);
        carol.Chunk(16, 0, new byte[50]);
        bob.Chunk(16, 90, new byte[20]);
        Settle();
        Assert.Equal(0, TapeStore.Get(16).MediaReceivedBytes);
        bob.Chunk(16, 0, new byte[50]);
        Settle();
        Assert.Equal(50, TapeStore.Get(16).MediaReceivedBytes);

        bob.Begin(17, 100);
        bob.Chunk(16, 50, new byte[50]);
        Settle();
        Assert.Equal(50, TapeStore.Get(16).MediaReceivedBytes);
        Assert.False(TapeStore.Get(16).MediaUnavailable);

        carol.Begin(32, 10);
        carol.Chunk(32, 0, new byte[10]);
        Settle();
        Assert.True(TapeStore.Get(32).MediaUnavailable);
    }

    [Fact]
    public void JoinedClientPlaysSwitchesAndStopsForEveryoneAndItsMediaReachesTheHost()
    {
        World.Fresh();
        var output = new StringBuilder();
        var dir = Directory.CreateTempSubdirectory("blackbox-client-").FullName;
        var client = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" join {World.Port}")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        });
        client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        client.BeginOutputReadLine();
        try
        {
            Until(() => World.Level.Round.ClientPlayerList.Count == 2);
            client.StandardInput.WriteLine("talk 1 on");
            client.StandardInput.WriteLine("wait 5");
            client.StandardInput.WriteLine("kill 1 Mauling");
            client.StandardInput.WriteLine("wait 4");
            client.StandardInput.WriteLine("terminal blackbox 1");
            client.StandardInput.Flush();
            Until(() => TapeStore.Get(16)?.Media != null && MonitorView.PlayingKey == 16);
            Assert.True(TapeStore.Get(16).Media.Frames.Count > 50);

            // The host has sent its play message; a second lets the client take it in before it
            // reads its monitor, which it could otherwise do first in the same step.
            client.StandardInput.WriteLine("wait 1");
            client.StandardInput.WriteLine("monitor");
            client.StandardInput.WriteLine("terminal blackbox video");
            client.StandardInput.Flush();
            Until(() => MonitorView.CurrentLayout == Layout.Video);
            lock (output) Assert.Contains("text \"TAPE 1/1\"", output.ToString());

            client.StandardInput.WriteLine("terminal blackbox stop");
            client.StandardInput.Flush();
            Until(() => !MonitorView.Replaying);
        }
        finally
        {
            client.StandardInput.WriteLine("quit");
            if (!client.WaitForExit(5000)) client.Kill();
        }
    }
}
