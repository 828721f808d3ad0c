/*
 * Stand-in for the in-game settings menu plug-in (GUID zenlebex.lethalcompany.modmenu), which no
 * registry serves. Other plug-ins hand it their settings; it keeps them, lists them, and sets one
 * from the text a player enters, through the setting itself so that its acceptable values still
 * apply. The stand-in game loads it only when started with --menu. The real menu plug-in replaces
 * it in the field.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu;

[BepInPlugin("zenlebex.lethalcompany.modmenu", "ModMenu", "1.0.0")]
public sealed class MenuPlugin : BaseUnityPlugin
{
}

/// <summary>The settings that plug-ins registered, in the order they came.</summary>
public static class Menu
{
    static readonly List<(string Mod, ConfigEntryBase Entry)> Registered = new List<(string, ConfigEntryBase)>();

    public static IReadOnlyList<(string Mod, ConfigEntryBase Entry)> Settings => Registered;

    public static void AddSetting(string mod, ConfigEntryBase entry) => Registered.Add((mod, entry));

    /// <summary>Sets the setting with that key (case ignored) from text and gives it back; null when there is none.</summary>
    public static ConfigEntryBase Set(string key, string value)
    {
        var entry = Registered.FirstOrDefault(r => string.Equals(r.Entry.Definition.Key, key, System.StringComparison.OrdinalIgnoreCase)).Entry;
        entry?.SetSerializedValue(value);
        return entry;
    }
}
