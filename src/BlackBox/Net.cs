/*
 * Keeps every peer's main monitor on the same replay and moves each tape's media between peers
 * over Netcode named messages. Requests from clients go to the host, which applies them locally
 * and broadcasts the resulting play, stop or layout message; the host's own requests skip the
 * round trip. Media is split into begin and chunk messages held in one static queue, which Pump
 * drains at a byte budget each time EnsureRegistered runs, so EnsureRegistered has to be called
 * regularly. Receivers rebuild each tape in a per-key buffer, hand the finished bytes to
 * MediaTrack.Deserialize, and the host relays them to everyone but the sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BlackBox;

// The replay and its media, shared so the whole crew watches one tape.
// Plain named messages.
//
// -- Control, everyone: the moment one person plays a tape everyone shows it ------------------
//
//   client  ── PLAY_REQ / STOP_REQ / LAYOUT_REQ ──>  host
//   host    ── PLAY / STOP / LAYOUT ───────────────> everyone else
//
// Only the host is authoritative, so two people cannot play different tapes at once.
//
// -- Media -------------------------------------------------------------------------------------
//
//   A tape's media goes in fixed pieces, paced so control messages and voice are not starved.
//   A client sends its own tapes' media to the host, which relays it to everyone else; the host
//   sends its own to everyone. A sender may only send media for its own tapes.
static class Net
{
    /// <summary>
    /// Shared prefix that keeps these message names apart from any other named messages on the same
    /// manager.
    /// </summary>
    private const string Prefix = "zenlebex.blackbox.";
    private const string MsgPlayReq = Prefix + "playreq", MsgPlay = Prefix + "play";
    private const string MsgStopReq = Prefix + "stopreq", MsgStop = Prefix + "stop";
    private const string MsgLayoutReq = Prefix + "layoutreq", MsgLayout = Prefix + "layout";
    private const string MsgMediaBegin = Prefix + "mbegin", MsgMediaChunk = Prefix + "mchunk", MsgMediaNone = Prefix + "mnone";

    /// <summary>
    /// Every name registered below; EnsureRegistered unregisters all of them before registering, so
    /// each name starts from an empty handler slot on the manager.
    /// </summary>
    private static readonly string[] All =
    {
        MsgPlayReq, MsgPlay, MsgStopReq, MsgStop, MsgLayoutReq, MsgLayout,
        MsgMediaBegin, MsgMediaChunk, MsgMediaNone,
    };

    /// <summary>12 KiB pieces, sent at up to 300 KiB a second per peer.</summary>
    private const int ChunkSize = 12 * 1024;
    /// <summary>
    /// Per-peer rate; Pump multiplies it by the host's number of other peers and caps the product
    /// at 1536 KiB, so 5 peers get 1500 KiB a second and 6 or more all get the 1536 KiB ceiling.
    /// </summary>
    private const int BytesPerSecond = 300 * 1024;

    /// <summary>
    /// The largest media a tape may carry, so nobody can make a huge one arrive.
    /// </summary>
    internal const int MaxMediaBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Cap on the total size of unfinished downloads from other senders, checked in OnMediaBegin:
    /// 24 MiB with the 8 MiB tape limit.
    /// </summary>
    private const int MaxIncomingBytes = MaxMediaBytes * 3; // several tapes, no more

    /// <summary>
    /// Rebuild buffer for one tape: Data is allocated at its full announced length, Received counts
    /// bytes copied in, and From is the only sender whose pieces are accepted.
    /// </summary>
    private sealed class Incoming
    {
        public byte[] Data;
        public int Received;
        public ulong From;
    }

    /// <summary>
    /// Keyed by tape key; each sender has at most one entry, because OnMediaBegin drops a sender's
    /// unfinished tape when that sender begins another, and drops the tapes of senders who have left.
    /// </summary>
    private static readonly Dictionary<int, Incoming> _incoming = [];

    public static bool IsHost
    {
        get
        {
            var m = NetworkManager.Singleton;
            return m != null && m.IsServer;
        }
    }

    private static bool Connected
    {
        get
        {
            var m = NetworkManager.Singleton;
            return m != null && m.IsListening && m.CustomMessagingManager != null;
        }
    }

    /// <summary>
    /// Compared by reference, so a new NetworkManager instance triggers registration again; reset
    /// together with the queue and buffers once networking stops.
    /// </summary>
    private static NetworkManager _registeredOn;

    /// <summary>
    /// Keeps the handlers registered on the current game instance, also a fresh one after
    /// the scene loads again, and sends whatever media is waiting.
    /// </summary>
    public static void EnsureRegistered()
    {
        var m = NetworkManager.Singleton;
        // When networking is down, queued pieces and partial downloads are discarded once, so
        // nothing left over is sent or completed in the next session.
        if (m == null || !m.IsListening || m.CustomMessagingManager == null)
        {
            if (_registeredOn != null)
            {
                _registeredOn = null;
                _incoming.Clear();
                _queue.Clear();
            }
            return;
        }

        if (!ReferenceEquals(_registeredOn, m))
        {
            var c = m.CustomMessagingManager;
            foreach (var name in All)
            {
                c.UnregisterNamedMessageHandler(name);
            }

            // Host: someone else wants to play something, or stop it.
            // Only ever handled here, only ever sent to here.
            c.RegisterNamedMessageHandler(MsgPlayReq, (_, r) => { if (IsHost) { r.ReadValueSafe(out int key); HostPlay(key); } });
            // Stop has no body; layout travels as a single byte cast from and back to the Layout
            // enum.
            c.RegisterNamedMessageHandler(MsgStopReq, (_, r) => { if (IsHost) HostStop(); });
            c.RegisterNamedMessageHandler(MsgLayoutReq, (_, r) => { if (IsHost) { r.ReadValueSafe(out byte l); HostLayout((Layout)l); } });

            // Client: change what the main monitor shows.
            c.RegisterNamedMessageHandler(MsgPlay, OnPlay);
            // Play, stop and layout are obeyed only when the sender is the server, so a client
            // cannot change other monitors except through the host.
            c.RegisterNamedMessageHandler(MsgStop, (s, r) => { if (s == NetworkManager.ServerClientId) MonitorView.StopReplay(true); });
            c.RegisterNamedMessageHandler(MsgLayout, (s, r) => { if (s == NetworkManager.ServerClientId) { r.ReadValueSafe(out byte l); MonitorView.SetLayout((Layout)l); } });

            // Media, in both directions.
            c.RegisterNamedMessageHandler(MsgMediaBegin, OnMediaBegin);
            c.RegisterNamedMessageHandler(MsgMediaChunk, OnMediaChunk);
            c.RegisterNamedMessageHandler(MsgMediaNone, OnMediaNone);

            _registeredOn = m;
            Plugin.Log.LogInfo("Net: handlers registered (" + (m.IsServer ? "host" : "client") + ").");
        }

        // Runs on every call, whether or not registration just happened, so the media queue drains
        // only as often as EnsureRegistered is called.
        Pump();
    }

    public static void RequestPlay(int key)
    {
        // The 0 target is the server's client id. A client's request changes its own monitor only
        // when the host's broadcast comes back, because Others includes every connected client
        // except the host.
        if (IsHost) HostPlay(key);
        else SendSmall(MsgPlayReq, 0, w => w.WriteValueSafe(ref key));
    }

    /// <summary>Stop, everywhere. Anyone may ask; one person can end it for the company.</summary>
    public static void RequestStop()
    {
        if (IsHost) HostStop();
        else SendSmall(MsgStopReq, 0, _ => { });
    }

    public static void RequestLayout(Layout l)
    {
        if (IsHost) HostLayout(l);
        else SendSmall(MsgLayoutReq, 0, w => { byte b = (byte)l; w.WriteValueSafe(ref b); });
    }

    private static void HostPlay(int key)
    {
        // Every new replay starts in the configured default layout, whatever view is showing now.
        byte layout = (byte)Plugin.DefaultLayout.Value;
        var t = TapeStore.Get(key);
        // The window comes from the host's tape when it has one and from the config otherwise; it
        // travels in the message, so clients use the host's values rather than their own.
        float b = t?.Before ?? Plugin.TapeSeconds.Value, a = t?.After ?? Plugin.AfterSeconds.Value;
        // The shared server clock. A receiver subtracts this from its own ServerTime to skip ahead
        // by the delivery delay: chosen at 100.0 and read at 100.4 gives 0.4 seconds elapsed.
        double started = NetworkManager.Singleton.ServerTime.Time;

        // The host starts at zero elapsed, since it chose the moment itself.
        MonitorView.StartReplay(key, (Layout)layout, b, a, 0f);
        foreach (var to in Others())
        {
            SendSmall(MsgPlay, to, w =>
            {
                w.WriteValueSafe(ref key);
                w.WriteValueSafe(ref layout);
                // Where the replay starts, so someone who was a second behind is not ten seconds
                // out forever. The window travels with it, so everyone shows the same part.
                w.WriteValueSafe(ref started);
                w.WriteValueSafe(ref b);
                w.WriteValueSafe(ref a);
            });
        }
    }

    private static void OnPlay(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int key);
        reader.ReadValueSafe(out byte layout);

        // Optional tail: the start time and the window; without it the local tape decides.
        float b = TapeStore.Get(key)?.Before ?? Plugin.TapeSeconds.Value,
              a = TapeStore.Get(key)?.After ?? Plugin.AfterSeconds.Value;
        float elapsed = 0f;
        // TryBeginRead checks that the 20-byte tail (one double, two floats) is present, which
        // also covers the unchecked ReadValue calls after it; a message without the tail keeps
        // elapsed at zero and the local window.
        if (reader.TryBeginRead(sizeof(double) + 2 * sizeof(float)))
        {
            reader.ReadValue(out double chosenAt);
            reader.ReadValue(out b);
            reader.ReadValue(out a);
            // Clamped at zero so a clock disagreement never starts the replay before its
            // beginning.
            elapsed = (float)Math.Max(0, NetworkManager.Singleton.ServerTime.Time - chosenAt);
        }
        MonitorView.StartReplay(key, (Layout)layout, b, a, elapsed);
    }

    private static void HostStop()
    {
        MonitorView.StopReplay(true);
        foreach (var to in Others())
        {
            SendSmall(MsgStop, to, _ => { });
        }
    }

    private static void HostLayout(Layout l)
    {
        MonitorView.SetLayout(l);
        foreach (var to in Others())
        {
            SendSmall(MsgLayout, to, w => { byte b = (byte)l; w.WriteValueSafe(ref b); });
        }
    }

    // -- small control messages -------------------------------------------------------------------

    private static IEnumerable<ulong> Others(ulong except = ulong.MaxValue)
    {
        // Yields every connected client except the host and the optional except id; the default
        // ulong.MaxValue serves as no extra exclusion.
        var m = NetworkManager.Singleton;
        foreach (var id in m.ConnectedClientsIds)
        {
            if (id != NetworkManager.ServerClientId && id != except) yield return id;
        }
    }

    private static void SendSmall(string name, ulong to, Action<FastBufferWriter> write)
    {
        if (!Connected) return;
        // Sends nothing when not connected. The 64-byte writer covers the largest body here, a
        // play message of 21 bytes (4 + 1 + 8 + 4 + 4).
        using var w = new FastBufferWriter(64, Allocator.Temp);
        write(w);
        NetworkManager.Singleton.CustomMessagingManager?.SendNamedMessage(name, to, w, NetworkDelivery.Reliable);
    }

    // -- media ------------------------------------------------------------------------------------
    //
    //   mbegin  key and length
    //   mchunk  key, offset and one piece
    //   mnone   key: this tape has no media

    /// <summary>
    /// One queued message. Pieces are paced out of the queue rather than sent all at once, so
    /// a whole tape never needs one huge writer and never crowds out everything else.
    /// </summary>
    private struct Out
    {
        /// <summary>
        /// Name is the begin or chunk message name; To is the single peer this copy goes to.
        /// </summary>
        public string Name;
        public ulong To;
        public byte[] Payload;   // one piece of data, including its eight-byte header
    }

    /// <summary>
    /// Holds pieces for every destination in FIFO order, so a tape's begin always reaches a peer
    /// before that tape's chunks.
    /// </summary>
    private static readonly Queue<Out> _queue = [];
    /// <summary>
    /// Bytes that may be sent now; refilled in Pump from real elapsed time and reset to zero
    /// whenever the queue empties, so idle time never banks.
    /// </summary>
    private static float _budget;

    /// <summary>Called where a tape gains media: the host sends it to everyone, a client to the host.</summary>
    /// <remarks>
    /// A client that has the media shows it to nobody unless the host relays. A host that has the media
    /// just sends it.
    /// </remarks>
    public static void SendMedia(int key, byte[] data)
    {
        if (!Connected) return;
        // The host passes its own id as the sender to leave out, which Others skips anyway, so
        // every client gets a copy; a client queues one copy, for the host.
        if (IsHost) Relay(key, data, NetworkManager.ServerClientId);
        else QueueMedia(key, data, NetworkManager.ServerClientId);
    }

    public static void SendMediaNone(int key)
    {
        // The no-media notice is small and goes out straight away rather than through the paced
        // queue.
        if (!Connected) return;
        if (IsHost)
        {
            foreach (var to in Others())
            {
                SendSmall(MsgMediaNone, to, w => w.WriteValueSafe(ref key));
            }
        }
        else
        {
            SendSmall(MsgMediaNone, NetworkManager.ServerClientId, w => w.WriteValueSafe(ref key));
        }
    }

    /// <summary>
    /// Queues a full copy for every client but the one the media came from, so the queue grows with
    /// the number of peers.
    /// </summary>
    private static void Relay(int key, byte[] data, ulong from)
    {
        foreach (var to in Others(from))
        {
            QueueMedia(key, data, to);
        }
    }

    private static void QueueMedia(int key, byte[] data, ulong to)
    {
        // Both headers start with the key; the begin header then holds the total length and each
        // chunk header its byte offset, written by BitConverter in the machine's own byte order.
        var head = new byte[8];
        BitConverter.GetBytes(key).CopyTo(head, 0);
        BitConverter.GetBytes(data.Length).CopyTo(head, 4);
        _queue.Enqueue(new Out { Name = MsgMediaBegin, To = to, Payload = head });

        // A 30,000-byte tape gives pieces at offsets 0, 12288 and 24576, the last carrying 5424
        // bytes; an empty array queues only the begin.
        for (int off = 0; off < data.Length; off += ChunkSize)
        {
            int take = Math.Min(ChunkSize, data.Length - off);
            var c = new byte[8 + take];
            BitConverter.GetBytes(key).CopyTo(c, 0);
            BitConverter.GetBytes(off).CopyTo(c, 4);
            Buffer.BlockCopy(data, off, c, 8, take);
            _queue.Enqueue(new Out { Name = MsgMediaChunk, To = to, Payload = c });
        }
    }

    private static void Pump()
    {
        if (_queue.Count == 0) { _budget = 0f; return; }

        // A host has one copy per other peer to keep up, so the rate grows with the number of
        // peers, up to a ceiling of a megabyte and a half a second. The budget never banks more
        // than four pieces per peer. Control messages bypass this queue and are unaffected.
        int peers = IsHost ? Math.Max(1, NetworkManager.Singleton.ConnectedClientsIds.Count - 1) : 1;
        // The host counts every connected client but itself. With three clients that is 900 KiB a
        // second, and the budget banks at most 144 KiB (12 × 4 × 3).
        int rate = Math.Min(BytesPerSecond * peers, 1536 * 1024);

        // unscaledDeltaTime keeps the pacing in real time when the game's time scale changes.
        _budget = Mathf.Min(_budget + rate * Time.unscaledDeltaTime, ChunkSize * 4 * peers);
        // A piece goes once the budget covers it, or covers one ChunkSize for full pieces, which
        // carry eight bytes more; the budget can then go slightly negative and is paid back on
        // later frames.
        while (_queue.Count > 0 && _budget >= Math.Min(ChunkSize, _queue.Peek().Payload.Length))
        {
            var o = _queue.Dequeue();
            _budget -= o.Payload.Length;
            if (o.To != NetworkManager.ServerClientId && !NetworkManager.Singleton.ConnectedClientsIds.Contains(o.To))
            {
                continue;   // they left while this was waiting
            }
            // Each message is an int length followed by the payload, the framing ReadPayload
            // expects.
            using var w = new FastBufferWriter(o.Payload.Length + 8, Allocator.Temp);
            int n = o.Payload.Length;
            w.WriteValueSafe(ref n);
            w.WriteBytesSafe(o.Payload);
            // Sequenced delivery keeps a tape's pieces in order, and fragmentation lets a 12 KiB
            // message span several packets.
            NetworkManager.Singleton.CustomMessagingManager?.SendNamedMessage(o.Name, o.To, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    private static byte[] ReadPayload(FastBufferReader r)
    {
        // Returns null unless the four-byte length is there; the length must cover the eight-byte
        // header, be at most one full piece plus header and fit in what remains, so a false length
        // never allocates more than 12 KiB plus 8.
        if (!r.TryBeginRead(4)) return null;
        r.ReadValue(out int n);
        if (n < 8 || n > ChunkSize + 8 || n > r.Length - r.Position) return null;
        var p = new byte[n];
        r.ReadBytesSafe(ref p, n);
        return p;
    }

    /// <summary>
    /// A client may send media for its own tapes and nothing else. The key names the source, so
    /// this is just arithmetic on existing data.
    /// </summary>
    private static bool Allowed(ulong sender, int key)
    {
        // On a client only the host may send media, since it relays everyone's; on the host the
        // sender's player number must equal key / 16 in integer division, so key 35 belongs to
        // player 2.
        if (!IsHost) return sender == NetworkManager.ServerClientId;
        var r = StartOfRound.Instance;
        return r != null && r.ClientPlayerList != null
            && r.ClientPlayerList.TryGetValue(sender, out int n)
            && key / 16 == n;   // key / 16 is the player number of the tape's owner
    }

    private static void OnMediaBegin(ulong sender, FastBufferReader r)
    {
        var p = ReadPayload(r);
        if (p == null) return;
        int key = BitConverter.ToInt32(p, 0), len = BitConverter.ToInt32(p, 4);

        // A length of zero or less, anything over MaxMediaBytes, or a key the sender does not own
        // is refused before anything is allocated.
        if (len <= 0 || len > MaxMediaBytes || !Allowed(sender, key))
        {
            Plugin.Debug($"Net: refused media {key} ({len} bytes) from {sender}.");
            return;
        }
        var t = TapeStore.Get(key);
        // A second copy of media already held is ignored without allocating.
        if (t != null && t.Media != null) return;   // already have it

        // One tape per sender at a time, and a bounded total, so nobody can run memory up indefinitely.
        var stale = new List<int>();
        long total = 0;
        foreach (var pair in _incoming)
        {
            // This sender's entries are removed rather than counted, so a new begin replaces its
            // unfinished tape; with two 8 MiB downloads from others in flight, at most 8 MiB more
            // fits. So are those of a client that left mid-upload, as in Pump: they will never
            // finish, and would otherwise hold the cap until networking stops.
            if (pair.Value.From == sender
                || (pair.Value.From != NetworkManager.ServerClientId && !NetworkManager.Singleton.ConnectedClientsIds.Contains(pair.Value.From)))
            {
                stale.Add(pair.Key);
            }
            else total += pair.Value.Data.Length;
        }
        foreach (var k in stale)
        {
            _incoming.Remove(k);
        }
        if (total + len > MaxIncomingBytes)
        {
            Plugin.Debug($"Net: refused media {key}: too much in flight.");
            return;
        }

        // Replaces any entry already under this key, whoever sent it, and reports progress from
        // zero.
        _incoming[key] = new Incoming { Data = new byte[len], From = sender };
        TapeStore.SetProgress(key, 0, len);
        Plugin.Debug($"Net: media {key} begins, {len} bytes from {sender}.");
    }

    private static void OnMediaChunk(ulong sender, FastBufferReader r)
    {
        var p = ReadPayload(r);
        if (p == null) return;
        int key = BitConverter.ToInt32(p, 0), off = BitConverter.ToInt32(p, 4);

        // Pieces are accepted only for a download that has begun, and only from the sender that
        // began it.
        if (!_incoming.TryGetValue(key, out var inc) || inc.From != sender) return;
        int n = p.Length - 8;
        // The offset and piece length have to fall inside the announced buffer.
        if (off < 0 || off + n > inc.Data.Length) return;

        Buffer.BlockCopy(p, 8, inc.Data, off, n);
        // Completion goes by the count of bytes received, not by which offsets arrived.
        inc.Received += n;
        TapeStore.SetProgress(key, inc.Received, inc.Data.Length);
        if (inc.Received < inc.Data.Length) return;

        // Removed before parsing, so a failed parse leaves nothing in flight and the tape is
        // marked as having no media.
        _incoming.Remove(key);
        var m = MediaTrack.Deserialize(inc.Data);
        if (m == null)
        {
            TapeStore.MarkUnavailable(key);
            return;
        }
        // Relay before attaching, so the others do not wait on the host.
        if (IsHost) Relay(key, inc.Data, inc.From);
        // If media arrived by another route meanwhile, it is kept; this copy attaches only when
        // the tape has none.
        var held = TapeStore.Get(key);
        if (held == null || held.Media == null) TapeStore.AttachMedia(key, m);
    }

    private static void OnMediaNone(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int key);
        // The same ownership rule as for media, so a client cannot mark another player's tape as
        // having no video.
        if (!Allowed(sender, key)) return;
        var held = TapeStore.Get(key);
        if (held != null && held.Media != null) return;   // the video won; the map still plays from it

        TapeStore.MarkUnavailable(key);
        // Relay to everyone but the sender, so the other clients hear it too.
        if (IsHost)
        {
            foreach (var to in Others(sender))
            {
                SendSmall(MsgMediaNone, to, w => w.WriteValueSafe(ref key));
            }
        }
    }
}
