/*
 * Asks the Coroner plug-in, when it is loaded, for the text it keeps about a player's death.
 * BlackBox declares no dependency on it, so it is found by name among BepInEx's loaded plug-ins
 * and asked through reflection, with no compile-time reference: its plug-in object answers
 * GetCauseOfDeath(int playerIndex). Absent, answering nothing, or failing, it gives null, and the
 * tape shows the game's own cause.
 */
using System;
using BepInEx.Bootstrap;

namespace BlackBox;

internal static class Coroner
{
    /// <summary>The plug-in's name in its BepInPlugin attribute.</summary>
    private const string PluginName = "Coroner";

    /// <summary>The Coroner text for the death of the player in that slot, or null.</summary>
    public static string TryGetCause(int playerSlot)
    {
        try
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info.Metadata?.Name != PluginName || info.Instance == null) continue;
                var ask = info.Instance.GetType().GetMethod("GetCauseOfDeath", [typeof(int)]);
                var text = ask?.Invoke(info.Instance, [playerSlot])?.ToString();
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }
        catch (Exception e)
        {
            // Its callers take null as "no text", so a failing Coroner costs only the text.
            Plugin.Debug("Coroner: " + e.Message);
        }
        return null;
    }
}
