/*
 * Keeps the finished death tapes in one list, oldest first and newest last, trimmed from the front
 * to the configured cap, and pairs each tape with video and sound that may arrive before or after
 * it. Add takes any media or "unavailable" mark parked for its key, prefers the host's own local
 * capture, replaces an older copy of the same death, then tells the monitor and may ask for
 * playback. AttachMedia and MarkUnavailable update a stored tape or park the fact until Add;
 * SetProgress only touches tapes already stored. Lookups go by key, list number, spoken name or
 * stepping back through the list, and WipeAll clears everything at a new round.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlackBox;

/// <summary>
/// Finished tapes, newest last, capped.
/// </summary>
internal static class TapeStore
{
    /// <summary>
    /// Index 0 is the oldest and the first dropped over the cap; ByNumber and the terminal list
    /// both count from 1 in this order.
    /// </summary>
    public static readonly List<Tape> Tapes = [];

    // Media can reach us before its tape: the victim's client streams it as soon as it measures
    // it, and on a dying client that is immediate, so it can win the race by a frame or more.
    static readonly Dictionary<int, MediaTrack> _earlyMedia = [];

    public static Tape Newest => Tapes.Count > 0 ? Tapes[^1] : null;

    public static Tape Get(int key)
    {
        // Keys are unique here because Add removes any same-key tape before appending.
        foreach (var tp in Tapes) if (tp.Key == key) return tp;
        return null;
    }

    /// <summary>By the name someone says, case and spacing and symbols don't count.</summary>
    public static Tape FindByName(string name)
    {
        // Example: "  Bob-2!" becomes "bob2"; input with no letters or digits becomes empty and
        // returns null instead of matching every tape.
        name = Plain(name);
        if (name.Length == 0) return null;
        // Prefix matches beat substring matches, each pass newest first: with an older "Alice" and
        // a newer "Sal", "al" finds Alice.
        for (var i = Tapes.Count - 1; i >= 0; i--)
            if (Plain(Tapes[i].VictimName).StartsWith(name)) return Tapes[i];
        for (var i = Tapes.Count - 1; i >= 0; i--)
            if (Plain(Tapes[i].VictimName).Contains(name)) return Tapes[i];
        return null;
    }

    static string Plain(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    public static void Add(Tape tape)
    {
        // Parked media and marks are consumed here, so each is applied to one tape at most.
        if (_earlyMedia.TryGetValue(tape.Key, out var early))
        {
            tape.Media = early; // arrived first; we were waiting for that memory
            _earlyMedia.Remove(tape.Key);
        }
        if (_earlyUnavailable.Remove(tape.Key)) tape.MediaUnavailable = true;

        // Applied after the parked media, so the local capture wins over a streamed copy.
        var local = MediaRecorder.TakeLocal(tape.Key); // the host watched the victim's own memory
        if (local != null) tape.Media = local;

        Tapes.RemoveAll(t => t.Key == tape.Key); // resending shouldn't leave two of one death
        Tapes.Add(tape);
        while (Tapes.Count > Plugin.MaxTapesPerDay.Value) Tapes.RemoveAt(0);

        // Runs after the list is final, so the new tape already sits in its place.
        MonitorView.OnTapeSealed(tape);
        // Only the host asks for automatic playback.
        if (Plugin.AutoPlay.Value && Net.IsHost) Net.RequestPlay(tape.Key);
    }

    /// <summary>
    /// The victim's own frames and sound: attached to its tape, or held until that tape arrives.
    /// </summary>
    public static void AttachMedia(int key, MediaTrack media)
    {
        var tp = Get(key);
        if (tp != null)
        {
            tp.Media = media;
            // Clears the expected size so the tape no longer counts as "video arriving".
            tp.MediaExpectedBytes = 0;
        }
        else _earlyMedia[key] = media;
        Plugin.Debug($"TapeStore: media for {key} attached ({media.Frames.Count} frames, {media.AudioSamples} audio samples).");
    }

    /// <summary>They tried, the crew never had it, and it's time to say so rather than spin forever.</summary>
    public static void MarkUnavailable(int key)
    {
        var tp = Get(key);
        if (tp != null) { tp.MediaUnavailable = true; tp.MediaExpectedBytes = 0; }
        else _earlyUnavailable.Add(key);
    }

    /// <summary>So someone watching the tape can see it arriving, rather than wait on a blank line.</summary>
    public static void SetProgress(int key, int received, int expected)
    {
        var tp = Get(key);
        // Progress for a tape not yet stored is dropped, not parked.
        if (tp == null) return;
        tp.MediaReceivedBytes = received;
        tp.MediaExpectedBytes = expected;
    }

    static readonly HashSet<int> _earlyUnavailable = [];

    /// <summary>The new round: whatever came from before is not ours to claim any more.</summary>
    public static void WipeAll()
    {
        Tapes.Clear();
        _earlyMedia.Clear();
        _earlyUnavailable.Clear();
        MonitorView.StopReplay(keepAlertOff: false);
    }

    /// <summary>Which one "BLACKBOX" with a number should play: 1 is the first in the list.</summary>
    public static Tape ByNumber(int n) => n >= 1 && n <= Tapes.Count ? Tapes[n - 1] : null;

    /// <summary>
    /// "BLACKBOX PLAY" pressed again: the one before whatever is showing now, the newest if nothing is,
    /// wrapping round, so the button walks the day instead of stopping on its first tape.
    /// </summary>
    public static Tape OlderThan(int key)
    {
        if (Tapes.Count == 0) return null;
        var i = Tapes.FindIndex(t => t.Key == key);
        // Example with three tapes: showing index 0 gives (0 - 1 + 3) % 3 = 2, the newest; a key
        // not in the list gives the newest.
        return i < 0 ? Newest : Tapes[(i - 1 + Tapes.Count) % Tapes.Count];
    }

    /// <summary>The list of tapes, for asking about it on the terminal.</summary>
    public static string ListText(string header = null)
    {
        var sb = new System.Text.StringBuilder();
        if (header != null) sb.Append(header).Append("\n\n");

        if (Tapes.Count == 0)
        {
            sb.Append("BLACK BOX\n\nNo tapes yet. The black box records the last seconds of anyone who dies.\n\n");
            return sb.ToString();
        }

        sb.Append(Tapes.Count == 1 ? "BLACK BOX: 1 TAPE\n\n" : $"BLACK BOX: {Tapes.Count} TAPES\n\n");
        var watching = MonitorView.PlayingKey;
        // Counts exact names, not the plain form FindByName uses.
        var seen = new Dictionary<string, int>();
        for (var i = 0; i < Tapes.Count; i++)
        {
            var tp = Tapes[i];
            seen.TryGetValue(tp.VictimName, out var n);
            seen[tp.VictimName] = ++n; // a name with an ordinal beats two indistinguishable lines
            // Precedence: media present, then marked unavailable, then bytes still expected, else
            // map only.
            var kind = tp.Media != null ? "video+sound" : tp.MediaUnavailable ? "map only" : tp.MediaExpectedBytes > 0 ? "video arriving" : "map";
            var again = n > 1 ? " (" + Ordinal(n) + ")" : "";
            var now = tp.Key == watching ? "  << PLAYING" : "";
            sb.Append($"{i + 1}. {tp.Label}{again}  {Ago(tp.RealDeathTime)}{now}\n");
            sb.Append($"   {tp.CauseText}  [{kind}]\n");
        }
        sb.Append("\nBLACKBOX <number>  play that tape (e.g. BLACKBOX 1)\n");
        sb.Append("BLACKBOX <name>    that player's newest tape\n");
        sb.Append("BLACKBOX LAST      the newest tape\n");
        sb.Append("BLACKBOX MAP / VIDEO / SPLIT   change the view\n");
        sb.Append("BLACKBOX STOP      stop\n\n");
        return sb.ToString();
    }

    // The list is one tape per death, in order, so someone dying twice gets two lines that could be
    // anyone; this tells them apart.
    static string Ordinal(int n) => n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";

    static string Ago(float deathTime)
    {
        // Clamped at zero so a death time ahead of the clock reads "just now"; 150 seconds gives
        // 2, "2 min ago".
        var s = Mathf.Max(0f, Time.time - deathTime);
        if (s < 60f) return "just now";
        var m = Mathf.FloorToInt(s / 60f);
        return m == 1 ? "1 min ago" : m + " min ago";
    }
}
