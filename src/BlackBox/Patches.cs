/*
 * Takes over one ManualCameraRenderer while a replay plays: MapPatch records which monitor is in
 * use and how the radar-name label was set, then each frame moves the map camera to the taped
 * position and hides the live overlays. MonitorPatches runs those steps as postfixes on the
 * monitor's Update and LateUpdate and turns its switch and power buttons into layout and stop
 * requests, all gated by MapPatch.Active. BeginReplay has to be called before Active can be true,
 * and EndReplay puts back the label state saved then.
 */
using HarmonyLib;
using UnityEngine;

namespace BlackBox;

/// <summary>
/// Remembers whether the main monitor is being shown a replay rather than the scanner output.
/// </summary>
/// <remarks>
/// WHY HERE. Every place that has to know which screen we are writing to, `Update` and
/// `LateUpdate`, is patched already, so they check this rather than anything new. Keeping
/// the flag next to those patches means there is exactly one thing to turn off.
/// </remarks>
static class MapPatch
{
    /// <summary>
    /// A direct reference to the monitor's private isScreenOn field.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ManualCameraRenderer, bool> ScreenOn =
        AccessTools.FieldRefAccess<ManualCameraRenderer, bool>("isScreenOn");

    /// <summary>
    /// The monitor this mod is currently replaying on, or null.
    /// </summary>
    private static ManualCameraRenderer _screen;

    /// <summary>
    /// What the main monitor's own radar-name label was before a tape took it, so that
    /// restoring does not turn on something that had been switched off.
    /// </summary>
    private static bool _nameWas, _nameBgWas;

    public static void BeginReplay(ManualCameraRenderer screen)
    {
        if (_screen == null)
        {
            // Only the first time: a second clip must not overwrite what the monitor
            // really had with our own setting.
            var r = StartOfRound.Instance;
            // A label that does not exist is recorded as off.
            _nameWas = r.mapScreenPlayerName != null && r.mapScreenPlayerName.enabled;
            _nameBgWas = r.mapScreenPlayerNameBG != null && r.mapScreenPlayerNameBG.enabled;
        }
        _screen = screen;
    }

    public static void EndReplay()
    {
        // Restores only after a BeginReplay, so a second call, or a call with no replay running,
        // leaves the labels alone.
        if (_screen == null) return;
        _screen = null;

        var r = StartOfRound.Instance;
        if (r == null) return;
        if (r.mapScreenPlayerName != null) r.mapScreenPlayerName.enabled = _nameWas;
        if (r.mapScreenPlayerNameBG != null) r.mapScreenPlayerNameBG.enabled = _nameBgWas;
    }

    /// <summary>
    /// Everything a live game can write onto the monitor once per frame, switched off.
    /// </summary>
    /// <remarks>
    /// The head-mounted cam, its UI and the local player placeholder are disabled so the
    /// live view does not show through the replay, and the radar name goes with them.
    /// </remarks>
    public static void HideLiveUi(ManualCameraRenderer r)
    {
        if (r.headMountedCamUI != null) r.headMountedCamUI.enabled = false;
        if (r.headMountedCam != null) r.headMountedCam.enabled = false;
        if (r.localPlayerPlaceholder != null) r.localPlayerPlaceholder.enabled = false;

        var round = StartOfRound.Instance;
        if (round.mapScreenPlayerName != null) round.mapScreenPlayerName.enabled = false;
        if (round.mapScreenPlayerNameBG != null) round.mapScreenPlayerNameBG.enabled = false;
    }

    /// <summary>
    /// True only for the monitor given to BeginReplay, and only while MonitorView reports a replay,
    /// so other renderers, and this one once playback ends, run the game's code unchanged.
    /// </summary>
    internal static bool Active(ManualCameraRenderer r)
        => _screen != null && ReferenceEquals(r, _screen) && MonitorView.Replaying;

    /// <summary>
    /// How far above the recorded position the map camera sits.
    /// </summary>
    private const float CameraHeight = 3.636f;

    /// <summary>
    /// Puts the map camera above where the tape says the player was, with the monitor's own
    /// clip planes inside and wider ones outside.
    /// </summary>
    public static void Apply(ManualCameraRenderer r)
    {
        var cam = r.mapCamera;
        if (cam == null) return;

        if (MonitorView.FocusInside)
        {
            // The monitor's own planes are written back every frame inside, so the widened outside
            // values never linger.
            cam.nearClipPlane = r.cameraNearPlane;
            cam.farClipPlane = r.cameraFarPlane;
        }
        else
        {
            // Outside, widen the planes so nothing near the player is clipped.
            cam.nearClipPlane = r.cameraNearPlane - 18f;
            cam.farClipPlane = r.cameraFarPlane + 18f;
        }

        var p = MonitorView.FocusPos;
        // Only the position follows the tape, raised by CameraHeight; the camera's rotation is
        // left as it is.
        cam.transform.position = new Vector3(p.x, p.y + CameraHeight, p.z);

        // The line from the radar target to the exit would point from the live target, so it is
        // hidden.
        if (r.lineFromRadarTargetToExit != null) r.lineFromRadarTargetToExit.enabled = false;
        // Keeps the head-mounted cam from coming back on.
        r.enableHeadMountedCam = false;

        // Last, so the camera is on whatever was written to it earlier in the frame.
        cam.enabled = true;
    }
}

[HarmonyPatch]
static class MonitorPatches
{
    /// <summary>
    /// After the monitor's own update, so the replay's camera position is the one that is shown.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ManualCameraRenderer), "Update")]
    static void AfterUpdate(ManualCameraRenderer __instance)
    {
        // Runs every frame after the game's Update, so it overrides wherever the game placed the
        // camera.
        if (MapPatch.Active(__instance))
        {
            MapPatch.Apply(__instance);
        }
    }

    /// <summary>
    /// After the live UI has been told to switch itself on for this frame, so what gets
    /// drawn is what gets shown.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ManualCameraRenderer), "LateUpdate")]
    static void AfterLateUpdate(ManualCameraRenderer __instance)
    {
        if (MapPatch.Active(__instance))
        {
            MapPatch.HideLiveUi(__instance);
        }
    }

    /// <summary>
    /// While a tape is playing, the switch button changes the view instead of the radar
    /// target, for everyone.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ManualCameraRenderer), "SwitchRadarTargetForward")]
    static bool SwitchTarget(ManualCameraRenderer __instance)
    {
        // Returning true lets the game's method run as usual; returning false skips it.
        if (!MapPatch.Active(__instance))
        {
            return true;
        }
        // The next layout is worked out locally but only requested, so the host decides and
        // broadcasts the view, this monitor included.
        Net.RequestLayout(MonitorView.NextLayout());
        return false;
    }

    /// <summary>
    /// While a tape is playing, the power button stops it for everyone instead of turning
    /// the monitor off.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ManualCameraRenderer), "SwitchScreenButton")]
    static bool PowerButton(ManualCameraRenderer __instance)
    {
        if (!MapPatch.Active(__instance))
        {
            return true;
        }
        // Every peer, this one included, stops when the host's stop arrives or the host applies it
        // itself.
        Net.RequestStop();
        return false;
    }
}
