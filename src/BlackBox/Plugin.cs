/*
 * Registers the add-on's settings, creates a hidden object that lives across scenes and carries
 * the Runner component, applies every Harmony patch in the assembly, and hooks into the menu
 * plugin only when that plugin is loaded. The static config entries are read directly by the
 * recorder, tape and monitor code, so Awake must run before anything reads them. Debug checks for
 * null so that it can be called before the settings are bound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BlackBox
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Its id matches the plugin GUID. PatchAll below applies every [HarmonyPatch] class in
        /// this assembly through it, EventPatches included.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginInfo.Guid);

        /// <summary>
        /// Assigned first in Awake so every later step can log. Other classes log through this
        /// static.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Read when each tape is sealed. Together with AfterSeconds it also sizes the recorder's
        /// ring buffer, but only when recording begins, so a change to its size takes full effect
        /// on the next landing.
        /// </summary>
        internal static ConfigEntry<float> TapeSeconds;
        internal static ConfigEntry<float> AfterSeconds;
        /// <summary>
        /// The recorder clamps this to at least one before dividing. It sizes its ring for 20
        /// samples a second, the top of this range, so any allowed value fits the window.
        /// </summary>
        internal static ConfigEntry<int> SampleRate;
        internal static ConfigEntry<bool> AutoPlay;
        internal static ConfigEntry<bool> ShowUnseenEnemies;
        internal static ConfigEntry<bool> ShowKiller;
        internal static ConfigEntry<int> MaxTapesPerDay;
        internal static ConfigEntry<Layout> DefaultLayout;
        internal static ConfigEntry<bool> RecordMyView;
        internal static ConfigEntry<bool> RecordMyAudio;
        internal static ConfigEntry<bool> RecordMyVoice;
        internal static ConfigEntry<string> VideoQuality;
        internal static ConfigEntry<float> ReplayVolume;
        internal static ConfigEntry<bool> DebugLog;

        private void Awake()
        {
            Log = Logger;

            // BepInEx clamps a ranged value into its acceptable range when it is set, so the
            // recorder can rely on 5 to 30 seconds here and 0 to 5 after.
            TapeSeconds = Config.Bind("Tape", "Seconds before death", 15f,
                new ConfigDescription("How much of the run-up to a death a tape keeps.",
                    new AcceptableValueRange<float>(5f, 30f)));
            AfterSeconds = Config.Bind("Tape", "Seconds after death", 3f,
                new ConfigDescription("How long the map keeps going after the death (Zenlebex: 3).",
                    new AcceptableValueRange<float>(0f, 5f)));
            SampleRate = Config.Bind("Tape", "Map samples per second", 10,
                new ConfigDescription("Position samples per second for the map replay.",
                    new AcceptableValueRange<int>(5, 20)));
            AutoPlay = Config.Bind("Tape", "Auto play", false,
                "Host: play a tape on the main monitor as soon as it is ready, instead of waiting for BLACKBOX on the terminal.");
            ShowUnseenEnemies = Config.Bind("Tape", "Show unseen enemies", true,
                "Show every enemy on the map replay, including ones the victim could not see (Ghost Girl, invisible modded monsters).");
            ShowKiller = Config.Bind("Tape", "Show killer", true,
                "Name the likely killer in the replay header.");
            MaxTapesPerDay = Config.Bind("Tape", "Max tapes per day", 10,
                new ConfigDescription("Oldest tapes are dropped first.", new AcceptableValueRange<int>(1, 32)));

            DefaultLayout = Config.Bind("Monitor", "Default layout", Layout.Split,
                "Split (video left, map right), Map (map full screen) or Video (video full screen). The monitor's switch button cycles them during a replay.");

            RecordMyView = Config.Bind("Privacy", "Record my view", true,
                "Record your own first-person video for your tape.");
            RecordMyAudio = Config.Bind("Privacy", "Record my audio", true,
                "Record what you hear for your tape.");
            RecordMyVoice = Config.Bind("Privacy", "Record my voice", true,
                "Include your own microphone on your tape, only while you are transmitting.");
            // Limited to the two listed strings. A value outside the list is replaced by the first
            // entry, Low.
            VideoQuality = Config.Bind("Privacy", "Video quality", "Low",
                new ConfigDescription("Low: 320x192 at 15 fps (about 2.3 MB a tape). High: 480x288 at 20 fps (about 6 MB, slower to arrive).",
                    new AcceptableValueList<string>("Low", "High")));
            ReplayVolume = Config.Bind("Monitor", "Replay volume", 0.8f,
                new ConfigDescription("Volume of a tape's sound from the monitor.",
                    new AcceptableValueRange<float>(0f, 1f)));

            DebugLog = Config.Bind("Testing", "Debug log", false, "Log every tape, event and network message.");

            // A home for the coroutines, so one scene changing under the recorder does not stop it.
            GameObject host = new GameObject("BlackBox.Runner");
            // Keeping the runner through scene loads lets recording run from landing to takeoff.
            // HideAndDontSave also keeps it out of the hierarchy and out of saved scenes.
            Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<Runner>();

            // Patched game calls can fire before landing. Recorder.Push drops them while recording
            // is inactive, so nothing is stored early.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // The dependency is soft, so the menu hooks are registered only when the menu plugin's
            // GUID is among the loaded plugins. Otherwise MenuHooks is never touched.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            {
                MenuHooks.Register();
            }

            Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded.");
        }

        /// <summary>
        /// Logs only when the Debug log option is on.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (DebugLog != null && DebugLog.Value) Log.LogInfo(msg);
        }
    }
}
