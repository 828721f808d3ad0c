/*
 * Stand-in for the Coroner plug-in, which no registry serves and which BlackBox asks, when it is
 * loaded, for the text it keeps about each death. The stand-in game loads it only when started
 * with --coroner, and hands it the text of a death that it was given with the kill command. The
 * real Coroner plug-in replaces it in the field.
 */
using System.Collections.Generic;
using BepInEx;

namespace CoronerStandIn;

[BepInPlugin("standin.coroner", "Coroner", "1.0.0")]
public sealed class CoronerPlugin : BaseUnityPlugin
{
    static readonly Dictionary<int, string> Causes = new Dictionary<int, string>();

    /// <summary>The stand-in game records the text of a player's death here; null forgets it.</summary>
    public static void SetCauseOfDeath(int playerIndex, string text)
    {
        if (text == null) Causes.Remove(playerIndex);
        else Causes[playerIndex] = text;
    }

    /// <summary>The text kept for that player's death, or null when there is none.</summary>
    public string GetCauseOfDeath(int playerIndex) => Causes.TryGetValue(playerIndex, out var t) ? t : null;
}
