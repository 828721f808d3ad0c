/*
 * The stand-in game's start: `Game host PORT` or `Game join PORT`, with --coroner and --menu to
 * load those plug-ins' stand-ins too. It builds the level, loads the plug-ins as BepInEx does,
 * starts Netcode over loopback, then runs engine steps in real time, about 30 a second, and takes
 * one command a line from standard input between them, so a person can play and a script can be
 * piped in. World commands reach every peer; terminal, switch, power, monitor, menu, wait and quit
 * stay on this one. When standard input ends, the game quits. It stands in for the real game.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace StandInGame;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "host" && args[0] != "join") || !int.TryParse(args[1], out int port))
        {
            Console.Error.WriteLine("usage: Game host PORT | join PORT  [--coroner] [--menu]");
            return 2;
        }
        var level = Level.Build();
        Loader.Load(args.Contains("--coroner"), args.Contains("--menu"));
        var session = args[0] == "host" ? Session.Host(level, port) : Session.Join(level, port);
        Console.WriteLine(args[0] == "host" ? $"hosting on 127.0.0.1:{port}" : $"joining 127.0.0.1:{port}");

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // One command a step, so each sees the frame after the one before. Commands wait while a
            // `wait` runs and, on a client, until the host has let it in.
            if (session.Ready && now >= waitUntil && lines.TryTake(out var line))
            {
                var reply = Commands.Run(level, session, line.Trim(), out double wait);
                if (reply == null) return Quit(session);
                if (reply.Length > 0) Console.WriteLine(reply);
                waitUntil = now + wait;
            }
            if (lines.IsCompleted && lines.Count == 0 && now >= waitUntil) return Quit(session);
            Engine.Step((float)Math.Min(0.1, now - last));
            last = now;
            int rest = 33 - (int)((clock.Elapsed.TotalSeconds - now) * 1000);
            if (rest > 0) Thread.Sleep(rest);
        }
    }

    static int Quit(Session session)
    {
        session.Net.Shutdown();
        Console.Out.Flush();
        return 0;
    }
}
