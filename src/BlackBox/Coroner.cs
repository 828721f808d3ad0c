/*
 * Asks the Coroner plug-in, when it is loaded, for the text it keeps about a player's death.
 * BlackBox declares no dependency on it, so it is found by its GUID among BepInEx's loaded plug-ins
 * and asked through reflection, with no compile-time reference: the static class Coroner.API in
 * its assembly answers GetCauseOfDeath(int playerId) with a cause, and StringifyCauseOfDeath(cause,
 * null) turns that cause into text in the player's language. Absent, answering nothing, or failing,
 * it gives null, and the tape shows the game's own cause.
 */
using System;
using BepInEx.Bootstrap;

namespace BlackBox;

internal static class Coroner
{
    /// <summary>The plug-in's GUID in its BepInPlugin attribute.</summary>
    private const string PluginGuid = "com.elitemastereric.coroner";

    /// <summary>The Coroner text for the death of the player in that slot, or null.</summary>
    public static string TryGetCause(int playerSlot)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info.Instance == null) return null;
            var api = info.Instance.GetType().Assembly.GetType("Coroner.API");
            var cause = api?.GetMethod("GetCauseOfDeath", [typeof(int)])?.Invoke(null, [playerSlot]);
            if (cause == null) return null;
            // A null Random lets Coroner pick its own wording.
            var stringify = api.GetMethod("StringifyCauseOfDeath", [cause.GetType(), typeof(Random)]);
            var text = stringify?.Invoke(null, [cause, null]) as string;
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception e)
        {
            // Its callers take null as "no text", so a failing Coroner costs only the text.
            Plugin.Debug("Coroner: " + e.Message);
        }
        return null;
    }
}
