/*
 * Registers BlackBox's settings, the entries bound in Plugin.Awake, with the in-game menu plug-in
 * so that they can be changed in game. Plugin.Awake calls Register only when that plug-in is
 * loaded, so this is the one class that refers to its API directly. The menu sets an entry's Value,
 * which is what the recorder, tapes and monitor read, so a change applies at once.
 */
using BepInEx.Configuration;

namespace BlackBox;

internal static class MenuHooks
{
    public static void Register()
    {
        ConfigEntryBase[] settings =
        [
            Plugin.TapeSeconds, Plugin.AfterSeconds, Plugin.SampleRate, Plugin.AutoPlay, Plugin.ShowUnseenEnemies,
            Plugin.ShowKiller, Plugin.MaxTapesPerDay, Plugin.DefaultLayout, Plugin.RecordMyView, Plugin.RecordMyAudio,
            Plugin.RecordMyVoice, Plugin.VideoQuality, Plugin.ReplayVolume, Plugin.DebugLog,
        ];
        foreach (var entry in settings) ModMenu.Menu.AddSetting(PluginInfo.Name, entry);
        Plugin.Log.LogInfo($"Menu: {settings.Length} settings registered.");
    }
}
