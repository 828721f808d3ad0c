/*
 * Stand-in for the Coroner plug-in, which no registry serves and which BlackBox asks, when it is
 * loaded, for the cause it keeps about each death. Its shape is the one BlackBox calls: the plug-in
 * under its GUID and name, and a static API class in namespace Coroner that keeps a cause per
 * player slot and gives it as text. The stand-in game loads the plug-in only when started with
 * --coroner, and records through the API the text of a death that it was given with the kill
 * command. The real Coroner plug-in replaces it in the field.
 */
using System.Collections.Generic;
using BepInEx;

namespace Coroner;

[BepInPlugin("com.elitemastereric.coroner", "Coroner", "1.0.0")]
public sealed class CoronerPlugin : BaseUnityPlugin
{
}

/// <summary>A cause of death as the stand-in keeps it: one text, the same in every language.</summary>
public sealed class AdvancedCauseOfDeath
{
    public readonly string Text;

    public AdvancedCauseOfDeath(string text) { Text = text; }
}

/// <summary>What other plug-ins call: a cause per player slot, set and read back.</summary>
public static class API
{
    static readonly Dictionary<int, AdvancedCauseOfDeath> Causes = new Dictionary<int, AdvancedCauseOfDeath>();

    /// <summary>Records the cause of that player's death; null forgets it.</summary>
    public static void SetCauseOfDeath(int playerId, AdvancedCauseOfDeath causeOfDeath)
    {
        if (causeOfDeath == null) Causes.Remove(playerId);
        else Causes[playerId] = causeOfDeath;
    }

    /// <summary>The cause kept for that player's death, or null when there is none.</summary>
    public static AdvancedCauseOfDeath GetCauseOfDeath(int playerId) => Causes.TryGetValue(playerId, out var c) ? c : null;

    /// <summary>The cause as text; with one text a cause, random has nothing to choose between.</summary>
    public static string StringifyCauseOfDeath(AdvancedCauseOfDeath causeOfDeath, System.Random random) => causeOfDeath?.Text;
}
