/*
 * Answers BLACKBOX terminal commands by reading the text the player just typed after the game has
 * parsed it, and swaps in one reusable reply node when the line is one of these commands. Handle
 * returns the reply text, or null to leave the game's own result; stopping, changing the view and
 * playing all go through Net requests, so every monitor follows the host.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BlackBox;

/// <summary>
/// The terminal commands: BLACKBOX to list the tapes, BLACKBOX &lt;number or name&gt; to play one, BLACKBOX STOP, and BLACKBOX MAP/VIDEO/SPLIT.
/// </summary>
/// <remarks>
/// A postfix on ParsePlayerSentence with the last priority: it looks at the raw words and
/// replaces the result only when the line is one of ours.
/// </remarks>
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
static class TerminalCommand
{
    /// <summary>
    /// Created once and reused; only its displayText changes between replies.
    /// </summary>
    private static TerminalNode _node;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Terminal __instance, ref TerminalNode __result)
    {
        try
        {
            string reply = Handle(__instance);
            if (reply == null) return;  // not a word of ours

            if (_node == null)
            {
                _node = ScriptableObject.CreateInstance<TerminalNode>();
                _node.name = "BlackBoxReply";
                _node.clearPreviousText = true;
                _node.maxCharactersToType = 25;
            }
            _node.displayText = reply;
            __result = _node;
        }
        catch (Exception e)
        {
            // A throw here would visibly break the ship's own terminal. Log and get out of the way.
            Plugin.Log.LogWarning("Black Box: terminal: " + e);
        }
    }

    /// <summary>
    /// Looks at the line the person just typed and decides what it asked for.
    /// </summary>
    private static string Handle(Terminal term)
    {
        if (term.screenText == null) return null;
        string input = term.screenText.text;
        // textAdded counts the characters typed since the prompt; clamping keeps Substring in
        // range, and zero gives an empty line, which returns null.
        int n = Mathf.Clamp(term.textAdded, 0, input.Length);
        // Punctuation is removed first, so a trailing full stop is ignored and "black-box" loses
        // its hyphen, reading as "blackbox".
        string line = new string(input.Substring(input.Length - n)
            .Where(c => !char.IsPunctuation(c)).ToArray()).Trim();

        // At most two parts: the command word and the rest of the line kept whole, so a name with
        // spaces stays together.
        var word = line.Split([' '], 2, StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0) return null;

        string top = word[0].ToLowerInvariant();
        if (top != "blackbox" && top != "black-box" && top != "bb") return null;
        // A lone "bb" is too short to claim; it is left to the game.
        if (top == "bb" && word.Length == 1) return null;

        // The rest, if the person typed any, names the tape or the action.
        string rest = word.Length > 1 ? word[1].Trim() : "";
        string q = rest.ToLowerInvariant();

        // Listing works in any phase, even with the ship in orbit.
        if (q == "list")
        {
            return TapeStore.ListText();
        }

        if (q == "stop")
        {
            if (!MonitorView.Replaying)
            {
                return "BLACK BOX\n\nNothing is playing.\n\n";
            }
            Net.RequestStop();
            return "BLACK BOX\n\nStopped. The main monitor is back on the live radar.\n\n";
        }

        if (q == "map" || q == "video" || q == "split")
        {
            if (!MonitorView.Replaying)
            {
                return "BLACK BOX\n\nNothing is playing. Type BLACKBOX to see the tapes.\n\n";
            }
            var l = q == "map" ? Layout.Map : q == "video" ? Layout.Video : Layout.Split;
            Net.RequestLayout(l);
            return "BLACK BOX\n\nView: " + l.ToString().ToUpperInvariant() + ".\n\n";
        }

        // Stop and view changes work in any phase, but choosing a tape needs a landed ship; a bare
        // BLACKBOX in orbit gets this message rather than the list.
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            return "BLACK BOX\n\nTapes play while the ship is landed. They are wiped when the ship leaves.\n\n";
        }

        // The rest names the tape: LAST, its number in the list, or a name.
        Tape tape;
        if (rest.Length == 0)
        {
            return TapeStore.ListText();
        }
        if (q == "last" || q == "newest" || q == "latest")
        {
            tape = TapeStore.Newest;
        }
        else if (int.TryParse(q, out int number))
        {
            // A number with no tape falls back to the list with a note, or to the plain list when
            // there are no tapes.
            tape = TapeStore.ByNumber(number);
            if (tape == null)
            {
                return TapeStore.ListText(TapeStore.Tapes.Count == 0 ? null : $"No tape number {number}.");
            }
        }
        else
        {
            // The name lookup gets the text with its original case.
            tape = TapeStore.FindByName(rest);
        }
        if (tape == null)
        {
            return TapeStore.ListText(TapeStore.Tapes.Count == 0 ? null : $"No tape for \"{rest}\".");
        }

        // Relayed to every person's main monitor, too, not just ours.
        Net.RequestPlay(tape.Key);
        // The status comes from the local tape at request time; on a client the replay itself
        // starts only when the host's play message arrives.
        string video = tape.MediaUnavailable ? "Map only: no first-person video for this tape."
            : tape.Media == null ? "His first-person video is still arriving; the map plays now."
            : "Video and map.";
        return "BLACK BOX\n\nPlaying " + tape.VictimName.ToUpperInvariant() + " on the main monitor.\n" + video
            + "\n\nMonitor buttons: switch = change view, power = stop.\nBLACKBOX MAP / VIDEO / SPLIT, BLACKBOX STOP.\nBLACKBOX on its own lists every tape.\n\n";
    }
}
