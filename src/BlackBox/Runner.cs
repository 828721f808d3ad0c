/*
 * Runs the add-on's per-frame work and supplies the building blocks for its on-screen views.
 * Runner's Update ticks network registration, the recorder, the media recorder and the monitor in
 * that order, and LateUpdate runs the monitor's late tick; an exception is logged and skips the
 * rest of that frame, and the next frame tries again. UiKit makes uGUI objects on the parent's
 * layer, text in the HUD chat font when it exists, and white sprites whose alpha comes from a
 * shape function over coordinates from -1 to 1. UiLine draws a polyline as one quad per segment,
 * fading toward its first point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BlackBox;

/// <summary>Drives the per-frame work.</summary>
internal sealed class Runner : MonoBehaviour
{
    void Update()
    {
        try
        {
            // First each frame, ahead of the recorders and the monitor.
            Net.EnsureRegistered();
            Recorder.Tick();
            MediaRecorder.Tick();
            MonitorView.Tick();
        }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    void LateUpdate()
    {
        try { MonitorView.LateTick(); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }
}

internal static class UiKit
{
    static TMPro.TMP_FontAsset _font;

    public static TMPro.TMP_FontAsset Font
    {
        get
        {
            // Cached only once found; until the HUD's chat text exists, each call falls back to
            // the TextMeshPro default without caching it.
            if (_font == null && HUDManager.Instance != null && HUDManager.Instance.chatText != null)
                _font = HUDManager.Instance.chatText.font;
            return _font != null ? _font : TMPro.TMP_Settings.defaultFontAsset;
        }
    }

    public static RectTransform Rect(string name, Transform parent)
    {
        // Takes the parent's layer so whatever draws the parent also draws the child.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)go.transform;
        // With false, the new child keeps local values instead of keeping its world position.
        rt.SetParent(parent, false);
        return rt;
    }

    public static void Place(RectTransform rt, float x0, float y0, float x1, float y1)
    {
        // Anchors are fractions of the parent's rect, from 0 to 1 on each axis.
        rt.anchorMin = new Vector2(x0, y0);
        rt.anchorMax = new Vector2(x1, y1);
        rt.offsetMin = rt.offsetMax = Vector2.zero; // stretch to the anchors; place by those alone, or parents resize children
    }

    public static UnityEngine.UI.Image Box(string name, Transform parent, Color c)
    {
        var img = Rect(name, parent).gameObject.AddComponent<UnityEngine.UI.Image>();
        img.color = c;
        // Decorations take no pointer hits, so they never block clicks on the UI beneath.
        img.raycastTarget = false;
        return img;
    }

    public static TMPro.TextMeshProUGUI Text(string name, Transform parent, float size, Color c,
        TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.Left)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        t.font = Font;
        t.fontSize = size;
        t.color = c;
        t.alignment = align;
        // No wrapping and overflow allowed: long text runs past its rect instead of breaking.
        t.enableWordWrapping = false;
        t.overflowMode = TMPro.TextOverflowModes.Overflow;
        t.raycastTarget = false;
        return t;
    }

    // 64px sprites are plenty for markers this small.
    static Sprite _circle, _arrow, _ring;
    public static Sprite Circle
        => _circle ??= MakeSprite(64, (x, y) => Mathf.Clamp01((1f - Mathf.Sqrt(x * x + y * y)) * 24f));
    public static Sprite Ring
        => _ring ??= MakeSprite(64, (x, y) =>
        {
            var r = Mathf.Sqrt(x * x + y * y);
            // Outer fade times an inner fade near r = 0.8: r = 0.9 gives 1, r = 0.5 gives 0, a
            // thin band.
            return Mathf.Clamp01((1f - r) * 24f) * Mathf.Clamp01((r - 0.8f) * 24f);
        });
    public static Sprite Arrow
        => _arrow ??= MakeSprite(64, (x, y) =>
        {
            // Wide at the base, pointing up: an arrowhead among the round blips.
            var t = (y + 1f) / 2f;
            // t is 0 at the bottom and 1 at the top, so the half-width narrows from 0.75 to 0; the
            // edges are hard, with no ramp.
            var halfWidth = (1f - t) * 0.75f;
            return Mathf.Abs(x) < halfWidth && y > -0.9f && y < 0.95f ? 1f : 0f;
        });

    static Sprite MakeSprite(int n, Func<float, float, float> alpha)
    {
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                px[y * n + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(
                    alpha((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f))));
        tex.SetPixels32(px);
        // No mipmaps, and the CPU copy is released, so the pixels can't be read or edited later.
        tex.Apply(false, true);
        // Pixels per unit equals the size, so the sprite is one unit wide, pivoted at its center.
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
    }
}

/// <summary>
/// A polyline drawn as quads of constant width, one per segment, in a single mesh.
/// </summary>
internal sealed class UiLine : UnityEngine.UI.MaskableGraphic
{
    public readonly List<Vector2> Points = [];
    public float Width = 3f;
    public Color Head = Color.white;

    /// <summary>
    /// Changing Points, Width or Head doesn't redraw by itself; call this afterwards.
    /// </summary>
    public void Rebuild() => SetVerticesDirty();

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
    {
        vh.Clear();
        var n = Points.Count;
        if (n < 2) return;
        for (var i = 0; i < n - 1; i++)
        {
            var a = Points[i];
            var b = Points[i + 1];
            var d = b - a;
            // Near-zero segments are skipped, since their direction can't be normalized.
            if (d.sqrMagnitude < 0.01f) continue;
            var side = new Vector2(-d.y, d.x).normalized * (Width * 0.5f);
            var ca = Head;
            ca.a *= 0.15f + 0.85f * (i / (float)(n - 1)); // the tail fades; where they were stops mattering
            var cb = Head;
            // With 5 points, segment 0 runs from alpha 0.15 to 0.15 + 0.85 * 0.25 = 0.3625, and
            // the last point gets full alpha.
            cb.a *= 0.15f + 0.85f * ((i + 1f) / (n - 1));
            var v0 = vh.currentVertCount;
            vh.AddVert(a - side, ca, Vector2.zero);
            vh.AddVert(a + side, ca, Vector2.zero);
            vh.AddVert(b + side, cb, Vector2.zero);
            vh.AddVert(b - side, cb, Vector2.zero);
            vh.AddTriangle(v0, v0 + 1, v0 + 2);
            vh.AddTriangle(v0, v0 + 2, v0 + 3);
        }
    }
}
