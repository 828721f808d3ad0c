/*
 * Stand-in for the game's networking of the world and for BepInEx's loading of plug-ins. Session
 * starts Netcode over loopback as a host or a client and keeps every peer's world the same, as
 * the game's own sync does: a world command goes to the host, which applies it, logs it and sends
 * it to every client. A client that joins gets the next free player slot (the host is slot 0),
 * then the host's log, so it sees what happened before it came. Loader finds the plug-ins as
 * BepInEx does and adds each to its own object, so that its Awake runs. The real game and BepInEx
 * replace them in the field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace StandInGame;

public sealed class Session
{
    const string MsgWorld = "standin.world", MsgWelcome = "standin.welcome";

    readonly Level _level;
    readonly List<string> _log = [];
    NetworkManager _net;

    Session(Level level) => _level = level;

    /// <summary>True once this peer has its player: at once on the host, on a client once the host let it in.</summary>
    public bool Ready => _level.Network.localPlayerController != null;

    public NetworkManager Net => _net;

    /// <summary>Hosts on 127.0.0.1:port; the host's own player takes slot 0.</summary>
    public static Session Host(Level level, int port)
    {
        var s = new Session(level);
        s._net = NetworkManager.StartHost(port);
        s._net.CustomMessagingManager.RegisterNamedMessageHandler(MsgWorld, (_, r) => s.Report(s.HostApply(ReadText(r))));
        s._net.OnClientConnectedCallback += s.Joined;
        s._net.OnClientDisconnectCallback += id => level.Round.ClientPlayerList.Remove(id);
        level.Round.ClientPlayerList[NetworkManager.ServerClientId] = 0;
        level.Network.localPlayerController = level.Players[0];
        s.HostApply("spawn 0");
        return s;
    }

    /// <summary>Joins the host on 127.0.0.1:port; the host names this peer's slot.</summary>
    public static Session Join(Level level, int port)
    {
        var s = new Session(level);
        s._net = NetworkManager.StartClient(port);
        var c = s._net.CustomMessagingManager;
        c.RegisterNamedMessageHandler(MsgWelcome, (_, r) =>
        {
            r.ReadValueSafe(out int slot);
            level.Network.localPlayerController = level.Players[slot];
            Console.WriteLine($"joined as player {slot} ({level.Players[slot].playerUsername})");
        });
        c.RegisterNamedMessageHandler(MsgWorld, (_, r) => s.Report(level.Apply(ReadText(r))));
        return s;
    }

    /// <summary>
    /// A world command typed on this peer: it reaches every peer, this one through the host. On the
    /// host the answer is what was wrong with it, or null; a client hears of that from the host.
    /// </summary>
    public string World(string line)
    {
        if (_net.IsServer) return HostApply(line);
        Send(NetworkManager.ServerClientId, MsgWorld, line);
        return null;
    }

    string HostApply(string line)
    {
        string error = _level.Apply(line);
        if (error != null) return error;
        _log.Add(line);
        foreach (var id in _net.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId)) Send(id, MsgWorld, line);
        return null;
    }

    /// <summary>The newcomer takes the first free slot, hears what happened so far, and is in the game.</summary>
    void Joined(ulong id)
    {
        var taken = _level.Round.ClientPlayerList.Values.ToHashSet();
        int slot = Enumerable.Range(1, _level.Players.Length - 1).FirstOrDefault(i => !taken.Contains(i));
        if (slot == 0) { Report("the ship is full"); return; }
        _level.Round.ClientPlayerList[id] = slot;
        using (var w = new FastBufferWriter(4, Allocator.Temp))
        {
            w.WriteValueSafe(slot);
            _net.CustomMessagingManager.SendNamedMessage(MsgWelcome, id, w);
        }
        foreach (var line in _log) Send(id, MsgWorld, line);
        HostApply("spawn " + slot);
        Console.WriteLine($"client {id} joined as player {slot} ({_level.Players[slot].playerUsername})");
    }

    void Send(ulong to, string name, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        using var w = new FastBufferWriter(4 + bytes.Length, Allocator.Temp);
        w.WriteValueSafe(bytes.Length);
        w.WriteBytesSafe(bytes);
        _net.CustomMessagingManager.SendNamedMessage(name, to, w);
    }

    static string ReadText(FastBufferReader r)
    {
        r.ReadValueSafe(out int n);
        var bytes = new byte[n];
        r.ReadBytesSafe(ref bytes, n);
        return Encoding.UTF8.GetString(bytes);
    }

    void Report(string error)
    {
        if (error != null) Console.WriteLine("? " + error);
    }
}

/// <summary>Loads plug-ins as BepInEx does: each [BepInPlugin] type, recorded by GUID, added to its own object.</summary>
public static class Loader
{
    /// <summary>
    /// The Coroner and menu stand-ins come first when asked for: BlackBox depends softly on the menu,
    /// and BepInEx loads a dependency before what depends on it.
    /// </summary>
    public static void Load(bool coroner, bool menu)
    {
        var types = new List<Type>();
        if (menu) types.Add(typeof(ModMenu.MenuPlugin));
        if (coroner) types.Add(typeof(Coroner.CoronerPlugin));
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BlackBox.dll"));
        types.AddRange(plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null));
        foreach (var t in types)
        {
            var meta = t.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
            Chainloader.PluginInfos[meta.GUID] = info;
            var host = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            info.Instance = (BaseUnityPlugin)host.AddComponent(t);
        }
    }
}
