/*
 * Three Harmony postfixes record a mine detonation at the mine's position, and light flicker and
 * power switches as level-wide events without a position. Each runs after the game method and only
 * calls Recorder.Push, which drops the event unless recording is active.
 */
using HarmonyLib;
using UnityEngine;

namespace BlackBox
{
    /// Level events the recorder cannot see by watching values. Each patch only takes one
    /// reference and calls Recorder.Push; the game is otherwise untouched.
    [HarmonyPatch]
    internal static class EventPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Landmine), "Detonate")]
        private static void MineDetonated(Landmine __instance)
        {
            Recorder.Push(EventType.MineExploded, __instance.transform.position, -1, 0);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "FlickerLights")]
        private static void Flicker()
        {
            Recorder.Push(EventType.LightsFlicker, Vector3.zero, -1, 0, hasPos: false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), "SwitchPower")]
        private static void Power(bool on)
        {
            Recorder.Push(on ? EventType.PowerOn : EventType.PowerOff, Vector3.zero, -1, 0, hasPos: false);
        }
    }
}
